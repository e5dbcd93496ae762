/*
 * Handles the review page's buttons: Back moves the enclosing MainContent one page back, Run
 * starts the Main view model's run, and Export CSV asks for a file and has the view model write it
 * there. Failures of Run and of the export are caught and logged, so they don't escape the async
 * void handlers.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Controls;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    /// <summary>
    /// Interaction logic for ReviewPage.xaml: the chosen lists with their update status, the
    /// report-only choice, Run and the CSV export.
    /// </summary>
    public partial class ReviewPage
    {
        public ReviewPage()
        {
            InitializeComponent();
        }

        private void Back_OnClick(object sender, RoutedEventArgs e)
        {
            if (VisualHelper.TryGetParent(this, out MainContent content)) content.PreviousPage();
        }

        private async void Run_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is Main viewModel) await viewModel.RunAsync();
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }

        private async void ExportCsv_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is Main viewModel)) return;
                var sfd = new SaveFileDialog
                {
                    Filter = "CSV Files (*.csv)|*.csv|All files (*.*)|*.*",
                    FileName = "Export.csv"
                };
                var initialPath = FileHelper.GetInitialOpenSavePath();
                // The last used folder is offered only if it still exists; otherwise the dialog
                // picks its own start folder.
                if (Directory.Exists(initialPath)) sfd.InitialDirectory = initialPath;
                // Cancel, or a blank name, ends here with no export and no change to the
                // remembered folder.
                if (sfd.ShowDialog() != true || string.IsNullOrWhiteSpace(sfd.FileName)) return;
                // The folder is remembered before the export, so it is kept even when ExportCsv
                // throws.
                FileHelper.UpdateLastLocation(new FileInfo(sfd.FileName).DirectoryName);
                viewModel.ExportCsv(sfd.FileName);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
