// A small working grid in place of the vendor's: what GridControl.DefaultContextMenuOpening hands its handler.
using System.Windows.Controls;

namespace BelneLia.Engineering.GridControls.EventArgs
{
    public class DefaultContextMenuEventArgs : System.EventArgs
    {
        internal DefaultContextMenuEventArgs(ContextMenu defaultContextMenu, GridControl gridControl, bool isOpenFromGridCell, bool isOpenFromRowHeader)
        {
            DefaultContextMenu = defaultContextMenu;
            GridControl = gridControl;
            IsOpenFromGridCell = isOpenFromGridCell;
            IsOpenFromRowHeader = isOpenFromRowHeader;
        }

        /// <summary>
        /// The menu about to open; items added to it are shown.
        /// </summary>
        public ContextMenu DefaultContextMenu { get; private set; }

        public GridControl GridControl { get; private set; }

        public bool IsOpenFromGridCell { get; private set; }

        public bool IsOpenFromRowHeader { get; private set; }
    }
}
