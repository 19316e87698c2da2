/*
 * Holds one arbitrary object: GetData returns whatever SetData last stored, and null until then.
 */
namespace FreeGrid
{
    public class NorviviaBaseDataUnit:NorviviaDataUnit
    {
        public override void SetData(object o)
        {
            oData = o;
        }
        public override object GetData()
        {
            return oData;
        }
        private object oData = null;
    }
}
