// A small working grid in place of the vendor's: one column of a BindingDataTable, shown through the Binding it is built with.
using System.Windows.Data;

namespace BelneLia.Engineering.GridControls.Bindings
{
    public class BindingDataColumn
    {
        public BindingDataColumn(BindingBase binding)
        {
            Binding = binding;
        }

        internal BindingBase Binding { get; private set; }

        public object Header { get; set; }

        public double Width { get; set; }

        public bool IsReadOnly { get; set; }

        public bool CanSorting { get; set; }
    }
}
