/*
 * A ComboBox whose MultiCbxBaseData items are ticked by checkboxes instead of selected:
 * CheckedValues holds the ticked IDs as a comma string and Text shows the ticked names. Setting
 * CheckedValues ticks matching items, and a checkbox change rebuilds the string. Setting
 * ItemsSource refills Items and reapplies the kept string, so values set before the items load
 * still take effect.
 */
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MultiComboBox;

namespace MultiComboBox
{
    /// <summary>
    /// 多选下拉框的一项
    /// </summary>
    public class MultiCbxBaseData
    {
        public int ID { get; set; }

        public string ViewName { get; set; }

        public bool IsCheck { get; set; }
    }
}

namespace fenriFen.UserControls
{
    /// <summary>
    /// 多选下拉框：每项一个勾选框，CheckedValues 为勾选项 ID 的逗号串（如 "4,9"）。
    /// </summary>
    public partial class MultiComboBox : ComboBox
    {
        private string checkedValues = "";

        public MultiComboBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies the items into Items, so Items.Clear() still works before the next load.
        /// </summary>
        public new IEnumerable ItemsSource
        {
            get { return Items; }
            set
            {
                Items.Clear();
                if (value != null)
                {
                    foreach (object item in value) Items.Add(item);
                }
                CheckedValues = checkedValues;
            }
        }

        public string CheckedValues
        {
            get { return checkedValues; }
            set
            {
                checkedValues = value ?? "";
                // "4, 9" ticks items 4 and 9; an empty string splits to one empty entry and ticks
                // none.
                string[] ids = checkedValues.Split(',').Select(s => s.Trim()).ToArray();
                foreach (MultiCbxBaseData item in Items.OfType<MultiCbxBaseData>())
                {
                    item.IsCheck = ids.Contains(item.ID.ToString());
                }
                // MultiCbxBaseData raises no change notification, so the item views are
                // regenerated here to show the new IsCheck values.
                Items.Refresh();
                ShowText();
            }
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            MultiCbxBaseData item = cb.DataContext as MultiCbxBaseData;
            if (item == null) return;
            item.IsCheck = cb.IsChecked == true;
            // Rebuilt in item order, not click order: ticking 9 then 4 gives "4,9" when 4 is
            // listed first.
            checkedValues = string.Join(",", Items.OfType<MultiCbxBaseData>().Where(d => d.IsCheck).Select(d => d.ID));
            ShowText();
        }

        /// <summary>
        /// Items are checked, not selected: a selection is undone and the text shows the checked names.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Clearing the selection reenters this method once with index -1, which stops there.
            if (SelectedIndex >= 0) SelectedIndex = -1;
            ShowText();
        }

        private void ShowText()
        {
            Text = string.Join(",", Items.OfType<MultiCbxBaseData>().Where(d => d.IsCheck).Select(d => d.ViewName));
        }
    }
}
