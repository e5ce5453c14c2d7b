// Stand-in for DevExpress WPF (bars, editors): a WPF ToolBar of Buttons and labelled editors.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Bars
{
    public class ToolBarControl : ToolBar
    {
        /// <summary>
        /// Only stored here; in DevExpress these turn the toolbar's customization menu and quick
        /// customization on or off.
        /// </summary>
        public bool AllowCustomizationMenu { get; set; }
        public bool AllowQuickCustomization { get; set; }
    }

    // A RoutedEventArgs, so handlers declared with RoutedEventArgs also fit.
    public class ItemClickEventArgs : RoutedEventArgs
    {
        public ItemClickEventArgs(BarButtonItem item) { Item = item; }
        public BarButtonItem Item { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class BarButtonItem : Button
    {
        public event ItemClickEventHandler ItemClick;

        protected override void OnClick()
        {
            base.OnClick();
            ItemClick?.Invoke(this, new ItemClickEventArgs(this));
        }
    }

    /// <summary>A label (Content) and the editor that EditSettings makes; EditValue follows the editor both ways.</summary>
    public class BarEditItem : StackPanel
    {
        readonly Label label = new Label { VerticalAlignment = VerticalAlignment.Center };
        BaseEditSettings settings;
        object editValue;
        double editWidth = double.NaN;

        public BarEditItem()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(label);
        }

        public object Content { get => label.Content; set => label.Content = value; }

        public double EditWidth
        {
            get => editWidth;
            set { editWidth = value; if (settings != null) settings.Editor.Width = value; }
        }

        public BaseEditSettings EditSettings
        {
            get => settings;
            set
            {
                settings = value;
                settings.Editor.Width = editWidth;
                settings.Post = v => EditValue = v;
                Children.Add(settings.Editor);
                settings.Show(editValue);
            }
        }

        public object EditValue
        {
            get => editValue;
            set
            {
                if (Equals(editValue, value)) return;
                editValue = value;
                settings?.Show(value);
                EditValueChanged?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler EditValueChanged;

        public new bool Focus() => settings != null ? settings.Editor.Focus() : base.Focus();
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    public abstract class BaseEditSettings
    {
        bool showing;
        internal Action<object> Post;
        internal object Value;
        internal abstract Control Editor { get; }
        protected abstract void Display(object value);

        internal void Show(object value)
        {
            Value = value;
            showing = true;
            try { Display(value); } finally { showing = false; }
        }

        // The editor changed the value: pass it to the owner, unless the change came from Show.
        protected void Changed(object value)
        {
            if (!showing) Post?.Invoke(value);
        }
    }

    public class ComboBoxEditSettings : BaseEditSettings
    {
        readonly ComboBox box = new ComboBox();
        readonly object sync = new object();

        public ComboBoxEditSettings()
        {
            // Items may be filled from a worker thread; WPF then marshals the changes.
            BindingOperations.EnableCollectionSynchronization(Items, sync);
            box.ItemsSource = Items;
            box.SelectionChanged += (s, e) => { if (box.SelectedItem != null) Changed(box.SelectedItem); };
            // A value set before its item was listed is selected once the item arrives.
            ((INotifyCollectionChanged)box.Items).CollectionChanged += (s, e) => { if (box.SelectedItem == null && Value != null) Show(Value); };
        }

        internal override Control Editor => box;
        protected override void Display(object value) => box.SelectedItem = value;

        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
        public IEnumerable ItemsSource { get => box.ItemsSource == Items ? null : box.ItemsSource; set => box.ItemsSource = value ?? Items; }
        public bool IsTextEditable { get => box.IsEditable; set => box.IsEditable = value; }
        /// <summary>
        /// Only stored here; in DevExpress it shows or hides the editor's default drop-down button.
        /// </summary>
        public bool AllowDefaultButton { get; set; }
    }

    /// <summary>EditValue is the text; it is posted when the editor loses focus or Enter is pressed.</summary>
    public class TextEditSettings : BaseEditSettings
    {
        readonly TextBox box = new TextBox();

        public TextEditSettings()
        {
            box.LostKeyboardFocus += (s, e) => Changed(box.Text);
            box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Changed(box.Text); };
        }

        internal override Control Editor => box;
        protected override void Display(object value) => box.Text = Convert.ToString(value);
    }

    /// <summary>A DatePicker; a picked date is posted as a "yyyy-MM-dd" string, the form the callers write.</summary>
    public class DateEditSettings : BaseEditSettings
    {
        readonly DatePicker picker = new DatePicker();

        public DateEditSettings()
        {
            picker.SelectedDateChanged += (s, e) => Changed(picker.SelectedDate?.ToString("yyyy-MM-dd"));
        }

        internal override Control Editor => picker;
        protected override void Display(object value) =>
            picker.SelectedDate = DateTime.TryParse(Convert.ToString(value), out DateTime d) ? d : (DateTime?)null;

        /// <summary>
        /// Ignored here, where the picker keeps its own date format; DevExpress applies Mask to
        /// input and, with MaskUseAsDisplayFormat, to display.
        /// </summary>
        public string Mask { get; set; }
        public bool MaskUseAsDisplayFormat { get; set; }
    }
}

namespace DevExpress.Xpf.Editors
{
    public class PasswordBoxEdit : ContentControl
    {
        readonly PasswordBox box = new PasswordBox();

        public PasswordBoxEdit()
        {
            Focusable = false;
            Content = box;
        }

        public string Password { get => box.Password; set => box.Password = value; }
        public string Text { get => box.Password; set => box.Password = value; }
        public new bool Focus() => box.Focus();
    }
}
