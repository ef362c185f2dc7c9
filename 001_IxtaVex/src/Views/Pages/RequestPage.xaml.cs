/*
 * Request history page. Choosing a row copies its active flag, the row itself and its reformatted
 * payload into RequestViewModel for the payload grid. Clicking a column header replaces the grid's
 * own sorting with a sort on that one column, and the header shows an arrow for the direction.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Wpf.Ui.Controls;
using IxtaVex.ViewModels.Pages;
using IxtaVex.Sdk.Entities;
using System.Text.Json;

namespace IxtaVex.Views.Pages
{
    public partial class RequestPage : Page, INavigableView<RequestViewModel>
    {
        public RequestViewModel ViewModel
        {
            get;
        }

        public RequestPage(RequestViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = this;

            InitializeComponent();

        }

        void ShowRequest(object sender, MouseButtonEventArgs e)
        {
            var select  = (RequestHistoryItem)RequestDataGrid.SelectedItem;

            // Only the exact string "active" sets IsSelected. Any other status, including
            // "Active", clears it.
            if(select.RequestStatus == "active")
            {
                ViewModel.IsSelected = true;
            }
            else
            {
                ViewModel.IsSelected = false;
            }

            var payload = select.Payload;
            
            ViewModel.SelectRequest = select;
            PayloadDataGrid.Header = $"送信内容";
            // Parsing and re-serialising reformats the payload for display. A null payload shows
            // as empty; any other payload must be valid JSON, or Parse throws.
            ViewModel.Payloads = new List<string>(new string[] { payload == null ? string.Empty : System.Text.Json.Nodes.JsonNode.Parse(payload).ToString() });
        }

        /// <summary>
        /// Marking the event handled stops the grid's built-in sort. The default collection view is
        /// then sorted on the clicked column alone.
        /// </summary>
        private void DataGridSorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            var dataGrid = (Wpf.Ui.Controls.DataGrid)sender;
            // A column that is descending or unsorted becomes ascending, and an ascending column
            // becomes descending.
            var direction = e.Column.SortDirection != ListSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;

            ICollectionView view = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription
            {
                Direction = direction,
                PropertyName = e.Column.SortMemberPath
            });
            view.Refresh();

            // ヘッダ文字の修正
            foreach (var column in dataGrid.Columns)
            {
                column.SortDirection = null;
                column.Header = "　" + column.Header.ToString().Substring(1);
            }
            e.Column.SortDirection = direction;
            e.Column.Header = (direction == ListSortDirection.Ascending ? "↑" : "↓") + e.Column.Header.ToString().Substring(1);
        }
    }
}
