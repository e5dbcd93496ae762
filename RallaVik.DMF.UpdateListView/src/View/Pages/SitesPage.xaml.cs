using System;
using System.Threading.Tasks;
using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for SitesPage.xaml: the site collections are loaded when the page is shown, and again on Reload.
    /// </summary>
    public partial class SitesPage : IReloadPage
    {
        public SitesPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public async Task ReloadAsync()
        {
            if (DataContext is Main viewModel) await viewModel.LoadSitesAsync(true);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            try
            {
                if (DataContext is Main viewModel) await viewModel.LoadSitesAsync(false);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
