/*
 * Defines the get/set contract for a data holder and a check for the marker string that flags a
 * value as not to be saved.
 */
namespace FreeGrid
{
    public abstract class NorviviaDataUnit
    {
        public const string NOSAVE = "@(NOSAVE)@";
        public abstract void SetData(object o);
        public abstract object GetData();
        public static bool IsNoSaveData(object o)
        {
            if (o == null) return false;
            return o.ToString() == NOSAVE;
        }
    }
}
