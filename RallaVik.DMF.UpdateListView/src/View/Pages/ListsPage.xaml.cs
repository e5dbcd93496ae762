using System;
using System.Threading.Tasks;
using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for ListsPage.xaml: the matching lists are loaded when the page is shown, and again on Reload.
    /// </summary>
    public partial class ListsPage : IReloadPage
    {
        public ListsPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public async Task ReloadAsync()
        {
            if (DataContext is Main viewModel) await viewModel.LoadListsAsync(true);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            try
            {
                if (DataContext is Main viewModel) await viewModel.LoadListsAsync(false);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
