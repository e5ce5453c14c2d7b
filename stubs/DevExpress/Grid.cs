// Stand-in for DevExpress WPF (grid): GridControl hosts a WPF DataGrid; a row handle is the row's index in the displayed rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew }
    public enum MultiSelectMode { None, Row }
    public enum GridViewNavigationStyle { Row }

    public class GridSelectionChangedEventArgs : EventArgs { }
    public delegate void GridSelectionChangedEventHandler(object sender, GridSelectionChangedEventArgs e);
    public class RowEventArgs : EventArgs { }

    /// <summary>The container of a grid row, so that TableView.RowStyle can target it; its DataContext has the item as Row.</summary>
    public class RowControl : DataGridRow { }

    public class RowData
    {
        public object Row { get; internal set; }
    }

    public class GridColumn
    {
        public string FieldName { get; set; }
        public object Header { get; set; }
        public DataGridLength Width { get; set; } = DataGridLength.Auto;
        public bool Visible { get; set; } = true;
        public bool AllowEditing { get; set; } = true;
        public DataTemplate HeaderTemplate { get; set; }
    }

    public class TableView
    {
        public bool AllowEditing { get; set; } = true;
        public bool AutoWidth { get; set; }
        /// <summary>
        /// Stored but never read. The inner DataGrid still moves focus cell by cell, while the Row
        /// style in DevExpress focuses whole rows only.
        /// </summary>
        public GridViewNavigationStyle NavigationStyle { get; set; }
        /// <summary>
        /// Stored but never read. No group panel exists here, while in DevExpress this property
        /// shows or hides the panel used to group by columns.
        /// </summary>
        public bool ShowGroupPanel { get; set; }
        public Style RowStyle { get; set; }
    }

    class RowGrid : DataGrid
    {
        protected override DependencyObject GetContainerForItemOverride() => new RowControl();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (RowStyle != null && element is RowControl row) row.DataContext = new RowData { Row = item };
        }
    }

    public class DataControlBase : ContentControl
    {
        internal readonly RowGrid Grid = new RowGrid
        {
            AutoGenerateColumns = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        bool mouseDownHandled;

        public DataControlBase()
        {
            Content = Grid;
            Grid.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == Grid) SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs());
            };
            // The DataGrid marks clicks on cells handled; MouseDown handlers on this control still run.
            AddHandler(MouseDownEvent, new MouseButtonEventHandler((s, e) => { mouseDownHandled = e.Handled; e.Handled = false; }), true);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            AddHandler(MouseDownEvent, new MouseButtonEventHandler((s, a) => a.Handled |= mouseDownHandled), true);
        }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(object), typeof(DataControlBase),
            new PropertyMetadata((d, e) => ((DataControlBase)d).Grid.ItemsSource = e.NewValue is DataTable t ? t.DefaultView : e.NewValue as IEnumerable));

        /// <summary>A DataTable, a DataView or a list of objects.</summary>
        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public object SelectedItem { get => Grid.SelectedItem; set => Grid.SelectedItem = value; }

        public event GridSelectionChangedEventHandler SelectionChanged;

        public object GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < Grid.Items.Count ? Grid.Items[rowHandle] : null;

        /// <summary>The field of a DataRowView column or of an object property; null if there is no such row or field.</summary>
        public object GetCellValue(int rowHandle, string fieldName)
        {
            object row = GetRow(rowHandle);
            return row == null ? null : TypeDescriptor.GetProperties(row).Find(fieldName, true)?.GetValue(row);
        }

        public int[] GetSelectedRowHandles() =>
            Grid.SelectedItems.Cast<object>().Select(Grid.Items.IndexOf).Where(i => i >= 0).OrderBy(i => i).ToArray();

        public void RefreshData() => Grid.Items.Refresh();
    }

    /// <summary>
    /// The DataGrid makes a column per field (so bool fields get check boxes); Columns keep, order and dress
    /// the fields they name, and other fields show only with AutoGenerateColumns = AddNew.
    /// </summary>
    public class GridControl : DataControlBase
    {
        TableView view;
        readonly Dictionary<GridColumn, DataGridColumn> made = new Dictionary<GridColumn, DataGridColumn>();

        public GridControl()
        {
            Grid.AutoGeneratingColumn += (s, e) =>
            {
                GridColumn c = Columns.FirstOrDefault(x => string.Equals(x.FieldName, e.PropertyName, StringComparison.OrdinalIgnoreCase));
                if (c == null)
                {
                    e.Cancel = AutoGenerateColumns == AutoGenerateColumnsMode.None;
                    return;
                }
                DataGridLength w = c.Width;
                // AutoWidth is approximated with star widths. An absolute width of 50 becomes 50*
                // and an Auto width becomes 100*, so of those two the Auto column gets two thirds
                // of the room. DevExpress instead stretches the columns to fill the view width.
                if (view != null && view.AutoWidth && !w.IsStar) w = new DataGridLength(w.IsAbsolute ? w.Value : 100, DataGridLengthUnitType.Star);
                e.Column.Width = w;
                e.Column.Header = c.Header ?? e.Column.Header;
                e.Column.HeaderTemplate = c.HeaderTemplate;
                e.Column.Visibility = c.Visible ? Visibility.Visible : Visibility.Collapsed;
                e.Column.IsReadOnly = !c.AllowEditing;
                made[c] = e.Column;
            };
            Grid.AutoGeneratedColumns += (s, e) =>
            {
                int i = 0;
                foreach (GridColumn c in Columns)
                    if (made.TryGetValue(c, out DataGridColumn col)) col.DisplayIndex = i++;
                made.Clear();
            };
        }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; }

        public MultiSelectMode SelectionMode
        {
            get => Grid.SelectionMode == DataGridSelectionMode.Extended ? MultiSelectMode.Row : MultiSelectMode.None;
            set => Grid.SelectionMode = value == MultiSelectMode.Row ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
        }

        public TableView View
        {
            get => view;
            // AllowEditing and RowStyle are read only once, when the view is assigned, so later
            // changes to the TableView have no effect here. DevExpress view properties are
            // dependency properties that apply whenever they change.
            set
            {
                view = value;
                Grid.IsReadOnly = !view.AllowEditing;
                Grid.RowStyle = view.RowStyle;
                if (view.RowStyle != null)
                {
                    // Rows get a RowData context for the style; cells keep the row's item.
                    var cellStyle = new Style(typeof(DataGridCell));
                    cellStyle.Setters.Add(new Setter(DataContextProperty, new Binding(nameof(DataGridRow.Item))
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
                    }));
                    Grid.CellStyle = cellStyle;
                }
            }
        }
    }
}
