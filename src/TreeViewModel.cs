/*
 * A node of a report selection tree, bound to a WPF tree view and stored in Reporter.xml through
 * XmlSerializer. Checking a node pushes the value down to its children and rolls a combined value
 * up through Parent, so a parent becomes true, false, or null for a mixed set. Expanding swaps the
 * folder icon, while leaves always show the report icon. Parent is not serialized, so
 * SetChildrenParent must run after loading before roll-up works.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml;
namespace RaltaBex
{
    [XmlType("TreeViewModel")]
    public class TreeViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Properities
        private string _id = null;
        [XmlAttribute]
        public string Id { 
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        private string _name = null;
        [XmlAttribute]
        public string Name { 
            get
            {
                return _name;
            }
            set 
            {
                _name = value;
            }
        }

        private string _icon = null;
        private System.Nullable<bool> _isChecked = false;
        private bool _isExpanded = false;

        [XmlAttribute]
        public string Icon
        {
            // Leaves report the report icon whatever was set, so expand and collapse only change
            // the look of nodes that have children.
            get 
            {
                if (_children.Count == 0)
                {
                    _icon = "/Images/Report.ico";
                }
                return _icon; 
            }
            set
            {
                _icon = value;
                OnPropertyChanged("Icon");
            }
        }

        [XmlElement]
        public System.Nullable<bool> IsChecked
        {
            get { return _isChecked; }
            // Non-null values go down to every child, and then the parent is recomputed. The early
            // return when the parent already matches keeps a parent that is pushing its own value
            // down from being changed back. Example: with children A and B both false, checking A
            // finds B different and sets the parent to null. Checking B then finds all children
            // equal and sets the parent to true, which carries on upward.
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                    if (_isChecked != null)
                    {
                        foreach (TreeViewModel child in Children)
                            child.IsChecked = _isChecked;
                    }
                    if (_parent != null)
                    {
                        if (_isChecked == _parent.IsChecked)
                        {
                            return;
                        }
                        foreach (TreeViewModel child in _parent.Children)
                        {
                            if (child.IsChecked != _isChecked)
                            {
                                _parent.IsChecked = new Nullable<bool>();
                                return;
                            }
                        }
                        if (_parent.IsChecked != _isChecked)
                        {
                            _parent.IsChecked = _isChecked;
                        }
                    }
                }
            }
        }

        [XmlAttribute]
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // Expanding changes the icon only for nodes with children. Collapsing always sets the
            // closed folder icon, which the Icon getter hides on leaves.
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    if (_isExpanded)
                    {
                        if (Children.Count > 0)
                        {
                            Icon = "/Images/Open.32.png";
                        }
                    }
                    else
                    {
                        Icon = "/Images/FolderClosed16.ico";
                    }
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        private ObservableCollection<TreeViewModel> _children = null;
        public ObservableCollection<TreeViewModel> Children
        {
            get
            {
                return _children;
            }
            set
            {
                if (this._children != value)
                {
                    _children = value;
                }
            }
        }

        private TreeViewModel _parent;
        /// <summary>
        /// Not serialized, because a child pointing back to its parent would make the object graph
        /// circular; SetChildrenParent restores it.
        /// </summary>
        [XmlIgnore]
        public TreeViewModel Parent 
        { 
            get 
            { 
                return _parent; 
            }
            set
            {
                _parent = value;
            }
        }

        /// <summary>
        /// Always the node's name. Being get-only, it is not written by XmlSerializer.
        /// </summary>
        [XmlAttribute]
        public string ToolTip { 
            get
            {
                return Name;
            }
        }

        private string _prompt = null;
        /// <summary>
        /// A null or empty prompt falls back to Name.
        /// </summary>
        [XmlAttribute]
        public string Prompt
        {
            get
            {
                if (String.IsNullOrEmpty(_prompt))
                {
                    return _name;
                }
                return _prompt;
            }
            set
            {
                _prompt = value;
            }
        }
        #endregion
        /// <summary>
        /// Children must exist before anything reads Icon, because its getter counts them.
        /// </summary>
        public TreeViewModel()
        {
            Children = new ObservableCollection<TreeViewModel>();
            Icon = "/Images/FolderClosed16.ico";
        }

        /// <summary>
        /// Null is ignored. The explicit recursion also reaches grandchildren in cases where a
        /// child's setter returns early because the child already held the value.
        /// </summary>
        public void SetChildrenChecked(System.Nullable<bool> isChecked)
        {
            if (isChecked == null)
                return;
            foreach (TreeViewModel child in Children)
            {
                child.IsChecked = isChecked;
                child.SetChildrenChecked(isChecked);
            }
        }

        /// <summary>
        /// Expansion has no propagation of its own, so every descendant is set here.
        /// </summary>
        public void SetChildrenExpanded(bool isExpanded)
        {
            foreach (TreeViewModel child in Children)
            {
                child.IsExpanded = isExpanded;
                child.SetChildrenExpanded(isExpanded);
            }
        }

        /// <summary>
        /// Must run on each root after deserialization, before check changes can roll up.
        /// </summary>
        public void SetChildrenParent()
        {
            foreach (TreeViewModel child in Children)
            {
                child.Parent = this;
                child.SetChildrenParent();
            }
        }
    }
}
