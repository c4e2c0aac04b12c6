/*
 * A user control that wraps the inner tree view named eeTreeView and reports what happens inside
 * it. ItemsSource is forwarded to that tree through a property-changed callback. The checkbox
 * handlers keep CurrentDescription up to date and raise the bubbling CheckChanged event. Expander
 * clicks raise ExpanderChanged, so an ancestor can react without reaching into the item templates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections;

namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for EETreeView.xaml
    /// </summary>
    public partial class EETreeView : UserControl
    {
        /// <summary>
        /// Nothing binds the inner tree to this property directly. The callback copies each new
        /// value onto eeTreeView, so setting ItemsSource on this control is how items reach the
        /// tree.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(EETreeView),
                                        new PropertyMetadata(OnItemsSourcePropertyChanged));

        /// <summary>
        /// Holds the Tag (Prompt) of the most recently checked box. It is cleared on any
        /// uncheck, even when other boxes stay checked.
        /// </summary>
        public static readonly DependencyProperty CurrentDescriptionProperty = DependencyProperty.Register(
            "CurrentDescription", typeof(string), typeof(EETreeView),
            new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty SelectedNodeIDProperty = DependencyProperty.Register(
            "SelectedNodeID", typeof(string), typeof(EETreeView),
            new FrameworkPropertyMetadata(""));

        /// <summary>
        /// With Bubble routing, handlers on this control and on its ancestors all receive the
        /// event. Its Source is the CheckBox that changed, for both a check and an uncheck.
        /// </summary>
        public static readonly RoutedEvent CheckChangedEvent =
            EventManager.RegisterRoutedEvent("ChecKChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(EETreeView));

        public static readonly RoutedEvent ExpanderChangedEvent =
            EventManager.RegisterRoutedEvent("ExpanderChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(EETreeView));

        /// <summary>
        /// This CLR wrapper lets XAML and code subscribe with += to the routed event registered
        /// above.
        /// </summary>
        public event RoutedEventHandler CheckChanged
        {
            add { AddHandler(CheckChangedEvent, value); }
            remove { RemoveHandler(CheckChangedEvent, value); }
        }

        public event RoutedEventHandler ExpanderChanged
        {
            add { AddHandler(ExpanderChangedEvent, value); }
            remove { RemoveHandler(ExpanderChangedEvent, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable) GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string CurrentDescription
        {
            get { return (string) GetValue(CurrentDescriptionProperty); }
            set { SetValue(CurrentDescriptionProperty, value); }
        }

        public string SelectedNodeID
        {
            get { return (string) GetValue(SelectedNodeIDProperty); }
            set { SetValue(SelectedNodeIDProperty, value); }
        }

        /// <summary>
        /// The callback is static, so d is the instance whose property changed. A null new value is
        /// passed on as well and empties the inner tree.
        /// </summary>
        private static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EETreeView objectEETreeView = d as EETreeView;
            if (objectEETreeView == null) return;
            objectEETreeView.eeTreeView.ItemsSource = (IEnumerable) e.NewValue;
        }

        public EETreeView()
        {
            InitializeComponent();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox objCheckBox = sender as CheckBox;
            if (objCheckBox != null)
            {
                // Tag is bound to Prompt, the report's description.
                CurrentDescription = objCheckBox.Tag.ToString();
                // The event is raised after CurrentDescription is set, so a handler that reads the
                // property sees the new text.
                RaiseEvent(new RoutedEventArgs(EETreeView.CheckChangedEvent, objCheckBox));
            }
        }

        private void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox objCheckBox = sender as CheckBox;
            if (objCheckBox != null)
            {
                CurrentDescription = "";
                RaiseEvent(new RoutedEventArgs(EETreeView.CheckChangedEvent, objCheckBox));
            }
        }

        /// <summary>
        /// The sender, whatever element raised Click, becomes the Source of the event.
        /// </summary>
        private void Expander_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(EETreeView.ExpanderChangedEvent, sender));
        }

        /// <summary>
        /// This restores the description for a box that is already checked when its template loads,
        /// and it raises no event. When several checked boxes load, the one loaded last sets the
        /// text.
        /// </summary>
        private void checkBox_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox objCheckBox = sender as CheckBox;
            if (objCheckBox != null)
            {
                if (objCheckBox.IsChecked == true)
                {
                    CurrentDescription = objCheckBox.Tag.ToString();
                }
            }
        }
    }
}
