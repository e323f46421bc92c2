// Stand-in for the DevExpress WPF grid: GridControl shows its columns in a WPF DataGrid, TableView
// exports them to .xlsx through MiniExcel and prints them through WPF's PrintDialog. Only the
// members the plug-in uses.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MiniExcelLibs;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode
    {
        None
    }

    public class GridColumn
    {
        public string FieldName { get; set; }
        public object Header { get; set; }
    }

    public class GridControl : ContentControl
    {
        private TableView _view;

        internal DataGrid DataGrid { get; } = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };

        public GridControl()
        {
            Content = DataGrid;
            // XAML sets a column's properties before adding it, so FieldName and Header are known here.
            Columns.CollectionChanged += (s, e) =>
            {
                foreach (GridColumn column in e.NewItems ?? new List<GridColumn>())
                    DataGrid.Columns.Add(new DataGridTextColumn { Header = column.Header ?? column.FieldName, Binding = new Binding(column.FieldName) });
            };
        }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; }

        public object ItemsSource
        {
            get => DataGrid.ItemsSource;
            set => DataGrid.ItemsSource = (IEnumerable)value;
        }

        public object SelectedItem
        {
            get => DataGrid.SelectedItem;
            set => DataGrid.SelectedItem = value;
        }

        public TableView View
        {
            get => _view;
            set
            {
                _view = value;
                _view.Grid = this;
                DataGrid.IsReadOnly = !_view.AllowEditing;
                DataGrid.ColumnWidth = _view.AutoWidth ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;
            }
        }

        public void RefreshData() => DataGrid.Items.Refresh();
    }

    public class TableView
    {
        internal GridControl Grid { get; set; }

        public bool AllowEditing { get; set; } = true;
        /// <summary>
        /// The stand-in has no grouping, so there is no group panel to show.
        /// </summary>
        public bool ShowGroupPanel { get; set; }
        public bool AutoWidth { get; set; }

        /// <summary>
        /// Writes the grid's columns and its rows, in the order shown, to an .xlsx workbook.
        /// </summary>
        public void ExportToXlsx(string path)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (object item in Grid.DataGrid.Items)
            {
                var row = new Dictionary<string, object>();
                foreach (GridColumn column in Grid.Columns)
                    row[column.Header?.ToString() ?? column.FieldName] = item.GetType().GetProperty(column.FieldName)?.GetValue(item);
                rows.Add(row);
            }
            MiniExcel.SaveAs(path, rows, overwriteFile: true);
        }

        public void ShowPrintPreview(FrameworkElement owner)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(Grid, Window.GetWindow(owner)?.Title ?? "Report");
        }
    }
}
