// A small working grid in place of the vendor's: a WPF DataGrid that shows the rows of the BindingDataTable it is given.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelneLia.Engineering.GridControls.Bindings;
using BelneLia.Engineering.GridControls.EventArgs;

namespace BelneLia.Engineering.GridControls
{
    public class GridControl : DataGrid
    {
        private BindingDataTable _dataSource;

        public GridControl()
        {
            AutoGenerateColumns = false;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            ContextMenu = new ContextMenu();
        }

        /// <summary>
        /// Raised as the context menu opens, with the menu emptied, for the handler to fill.
        /// </summary>
        public event EventHandler<DefaultContextMenuEventArgs> DefaultContextMenuOpening;

        /// <summary>
        /// Builds one column for each BindingDataColumn and shows the table's ItemsSource; null
        /// clears the grid.
        /// </summary>
        public BindingDataTable DataSource
        {
            get { return _dataSource; }
            set
            {
                _dataSource = value;
                ItemsSource = null;
                Columns.Clear();
                if (_dataSource == null)
                {
                    return;
                }
                foreach (BindingDataColumn column in _dataSource.Columns)
                {
                    Columns.Add(new DataGridTextColumn
                    {
                        Header = column.Header,
                        Width = new DataGridLength(column.Width),
                        IsReadOnly = column.IsReadOnly,
                        CanUserSort = column.CanSorting,
                        Binding = column.Binding
                    });
                }
                ItemsSource = _dataSource.ItemsSource;
            }
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            ContextMenu.Items.Clear();
            DependencyObject source = e.OriginalSource as DependencyObject;
            var handler = DefaultContextMenuOpening;
            if (handler != null)
            {
                handler(this, new DefaultContextMenuEventArgs(ContextMenu, this,
                    FindAncestor<DataGridCell>(source) != null, FindAncestor<DataGridRowHeader>(source) != null));
            }
            // An empty menu is not shown.
            if (ContextMenu.Items.Count == 0)
            {
                e.Handled = true;
            }
            base.OnContextMenuOpening(e);
        }

        private T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null && element != this && !(element is T))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as T;
        }
    }
}
