// A small working grid in place of the vendor's: the columns and rows that GridControl.DataSource shows.
using System.Collections;
using System.Collections.Generic;

namespace BelneLia.Engineering.GridControls.Bindings
{
    public class BindingDataTable
    {
        public BindingDataTable(IEnumerable<BindingDataColumn> columns)
        {
            Columns = new List<BindingDataColumn>(columns);
        }

        internal List<BindingDataColumn> Columns { get; private set; }

        /// <summary>
        /// The rows, one item each; each column's Binding reads its cell from the item.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }
    }
}
