// Stand-in for the Xceed.Wpf.Toolkit control library (not served by any registry here), in its
// plainest working form and with only the members the admin program calls: DateTimeUpDown is a
// text box that shows and parses its Value; CheckComboBox is a drop-down list of check boxes;
// DropDownButton is a toggle button with a pop-up (PART_Popup). Templates: Themes/Generic.xaml.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Only two formats exist here; the toolkit's DateTimeFormat also has others, such as
    /// ShortDate, LongDate and Custom.
    /// </summary>
    public enum DateTimeFormat { FullDateTime, ShortTime }

    /// <summary>
    /// This is a plain text box: it has no spinner buttons, and the arrow keys do not step the
    /// value as they do in the toolkit's control.
    /// </summary>
    public class DateTimeUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime?), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DateTimeUpDown)d).OnValueChanged()));
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(DateTimeFormat), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(DateTimeFormat.FullDateTime, (d, e) => ((DateTimeUpDown)d).ShowValue()));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DateTimeUpDown));

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public DateTimeFormat Format
        {
            get { return (DateTimeFormat)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        private void OnValueChanged()
        {
            ShowValue();
            RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
        }

        private void ShowValue()
        {
            Text = Value == null ? "" : Format == DateTimeFormat.ShortTime ? Value.Value.ToShortTimeString() : Value.Value.ToString();
        }

        /// <summary>
        /// Typed text becomes the Value (a time keeps the date it had); text that does not parse
        /// is put back.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            DateTime parsed;
            if (Text.Trim() == "")
            {
                Value = null;
            }
            else if (DateTime.TryParse(Text, out parsed))
            {
                Value = Format == DateTimeFormat.ShortTime ? (Value ?? DateTime.Today).Date + parsed.TimeOfDay : parsed;
            }
            ShowValue();
        }
    }

    public class DropDownButton : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(DropDownButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DropDownButton)d).RaiseEvent(new RoutedEventArgs((bool)e.NewValue ? OpenedEvent : ClosedEvent, d))));
        public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register("DropDownContent", typeof(object), typeof(DropDownButton));
        public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent("Opened", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DropDownButton));
        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent("Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DropDownButton));

        static DropDownButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public object DropDownContent
        {
            get { return GetValue(DropDownContentProperty); }
            set { SetValue(DropDownContentProperty, value); }
        }

        public event RoutedEventHandler Opened
        {
            add { AddHandler(OpenedEvent, value); }
            remove { RemoveHandler(OpenedEvent, value); }
        }

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }
    }

    public class CheckComboBox : Primitives.Selector
    {
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(CheckComboBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static CheckComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckComboBox), new FrameworkPropertyMetadata(typeof(CheckComboBox)));
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }
    }
}

namespace Xceed.Wpf.Toolkit.Primitives
{
    public delegate void ItemSelectionChangedEventHandler(object sender, ItemSelectionChangedEventArgs e);

    public class ItemSelectionChangedEventArgs : RoutedEventArgs
    {
        public ItemSelectionChangedEventArgs(RoutedEvent routedEvent, object source, object item, bool isSelected) : base(routedEvent, source)
        {
            Item = item;
            IsSelected = isSelected;
        }

        public object Item { get; private set; }
        public bool IsSelected { get; private set; }
    }

    /// <summary>
    /// An items control whose items are check boxes; the checked items are SelectedItems, and
    /// SelectedValue shows them joined with commas.
    /// </summary>
    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(string), typeof(Selector),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly RoutedEvent ItemSelectionChangedEvent = EventManager.RegisterRoutedEvent("ItemSelectionChanged", RoutingStrategy.Bubble, typeof(ItemSelectionChangedEventHandler), typeof(Selector));

        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();

        public Selector()
        {
            selectedItems.CollectionChanged += SelectedItemsChanged;
        }

        public IList SelectedItems
        {
            get { return selectedItems; }
        }

        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CheckBox();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is CheckBox;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            CheckBox box = (CheckBox)element;
            box.IsChecked = selectedItems.Contains(item);
            box.Checked += (s, e) => { if (!selectedItems.Contains(item)) selectedItems.Add(item); };
            box.Unchecked += (s, e) => selectedItems.Remove(item);
        }

        private void SelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The separator is always a comma here, while the toolkit's Selector takes it from its
            // Delimiter property, which defaults to a comma.
            SelectedValue = string.Join(",", selectedItems.Select(Display));
            foreach (object item in Items)
            {
                CheckBox box = ItemContainerGenerator.ContainerFromItem(item) as CheckBox;
                if (box != null)
                {
                    box.IsChecked = selectedItems.Contains(item);
                }
            }
            foreach (object item in e.NewItems ?? new object[0])
            {
                RaiseEvent(new ItemSelectionChangedEventArgs(ItemSelectionChangedEvent, this, item, true));
            }
            foreach (object item in e.OldItems ?? new object[0])
            {
                RaiseEvent(new ItemSelectionChangedEventArgs(ItemSelectionChangedEvent, this, item, false));
            }
        }

        private string Display(object item)
        {
            object value = string.IsNullOrEmpty(DisplayMemberPath) ? item : item?.GetType().GetProperty(DisplayMemberPath)?.GetValue(item);
            return Convert.ToString(value);
        }
    }
}
