/*
 * Groups a named set of NorviviaDBTable objects and runs select, save or delete on each of them in
 * list order. Each table gets the adapter that the document returns for this source's Name. Tables
 * starts empty and is filled through the list that the property exposes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using NorviviaCommon;

namespace FreeGrid
{
    public class NorviviaDataSource
    {
        private string _name;
        private List<NorviviaDBTable> _list;

        public NorviviaDataSource(string strName)
        {
            this.Name = strName;


            this.Tables = new List<NorviviaDBTable>();
        }

        public string Name
        {
            get { return this._name; }
            private set { this._name = value; }
        }

        public List<NorviviaDBTable> Tables
        {
            get { return this._list; }
            private set { this._list = value; }
        }

        public void Select(NorviviaDocument doc)
        {
            foreach (NorviviaDBTable tb in this.Tables)
            {
                tb.Select(doc.GetDBAdapter(this.Name));
            }
        }

        /// <summary>
        /// Returns the last non-null result that any table's Save produced, or null when the list
        /// is empty or every table returned null.
        /// </summary>
        public object Save(NorviviaDocument doc)
        {
            object value = null;
            object returnValue;
            foreach (NorviviaDBTable tb in this.Tables)
            {
                returnValue = tb.Save(doc.GetDBAdapter(this.Name));

                if (returnValue != null)
                    value = returnValue;
            }

            return value;
        }

        public void Delete(NorviviaDocument doc)
        {
            foreach (NorviviaDBTable tb in this.Tables)
            {
                tb.Delete(doc.GetDBAdapter(this.Name));
            }
        }


    }


}
