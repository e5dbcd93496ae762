/*
 * Runs the toolbar commands of a WPF control by taking a ViewModels.Main from its DataContext and
 * handing each action to it. Each handler returns without doing anything when the DataContext is
 * not that view model. The async handlers send any exception to Logging.LogExceptionAsync rather
 * than letting it escape an async void event. The file commands follow one pattern: open a dialog
 * in FileHelper's initial path when that folder exists, check the chosen name, record its folder
 * with FileHelper.UpdateLastLocation, then call the view model. The CSV import also makes sure the
 * view model has a WebAppUrl, prompting for one when it is blank.
 */
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Windows;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using IO = System.IO;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    /// <summary>
    /// Interaction logic for CommandsControl.xaml
    /// </summary>
    public partial class CommandsControl : UserControl
    {
        public CommandsControl()
        {
            this.InitializeComponent();
        }


        /// <summary>
        /// Prompt for a WebApp/Server Url
        /// </summary>
        private string PromptForWebAppUrl()
        {
            var d = new InputDialog("WebAppUrl", "Enter a WebApp/Server Url", "e.g. https://constoso.SharePoint.com");
            VisualHelper.SetChildWindowStartupLocation(this, d);
            d.ShowDialog();

            return UrlUtility.GetServerUrl(d.Input?.TrimEnd('/'));
        }


        /// <summary>
        /// Shared open flow for config files. executeOnOpen is passed straight to the view model,
        /// and the only caller in this control passes false.
        /// </summary>
        private async System.Threading.Tasks.Task OpenAsync(bool executeOnOpen)
        {
            try
            {
                if (!(this.DataContext is ViewModels.Main vm))
                    return;

                var ofd = new OpenFileDialog()
                {
                    Multiselect = false,
                    Filter = "Config Files (*.json)|*.json|All files (*.*)|*.*"
                };

                var initialPath = FileHelper.GetInitialOpenSavePath();
                // The remembered folder is used only if it still exists; otherwise the dialog
                // opens in its default directory.
                if (IO.Directory.Exists(initialPath))
                    ofd.InitialDirectory = initialPath;

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or
                // null) ends the command.
                if (ofd.ShowDialog() != true)
                    return;

                // Get the selected file name and directory.
                var fileName = ofd.FileName;

                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                if (!System.IO.File.Exists(fileName))
                    return;

                // The folder is remembered before loading, so it is kept even if
                // OpenConfigFileAsync throws.
                FileHelper.UpdateLastLocation(new IO.FileInfo(fileName).DirectoryName);

                await vm.OpenConfigFileAsync(fileName, executeOnOpen);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }


        private async void OpenConfig_OnClick(object sender, RoutedEventArgs e)
        {
            await OpenAsync(false);
        }


        private async void OpenUrl_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(this.DataContext is ViewModels.Main vm))
                    return;

                // Setting ToggleOptionText adds the option whose state decides where the URL is
                // opened.
                var d = new InputDialog("Open Url", "Url", string.Empty) { ToggleOptionText = "Open in new Window?" };
                VisualHelper.SetChildWindowStartupLocation(this, d);
                if (d.ShowDialog() != true)
                    return;

                var url = d.Input;
                if (string.IsNullOrWhiteSpace(url))
                    return;

                // When the option is unchecked, the URL loads into the current view model. When it
                // is checked, MainWindow.OpenCloneWithUrl gets the URL, this control and the view
                // model.
                if (!d.ToggleOptionIsChecked)
                {
                    await vm.OpenFromUrlAsync(url, false, false);
                    return;
                }

                View.Windows.MainWindow.OpenCloneWithUrl(url, this, vm);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }


        private async void Run_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(this.DataContext is ViewModels.Main vm))
                    return;

                await vm.RunAsync();
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }


        private async void Save_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(this.DataContext is ViewModels.Main vm))
                    return;

                var sfd = new SaveFileDialog
                {
                    Filter = "Config Files (*.json)|*.json|All files (*.*)|*.*"
                };

                var initialPath = FileHelper.GetInitialOpenSavePath();
                if (IO.Directory.Exists(initialPath))
                {
                    sfd.InitialDirectory = initialPath;
                    // The default name Export.json is suggested only when the remembered folder
                    // exists; otherwise the dialog starts with no name.
                    sfd.FileName = "Export.json";
                }

                if (sfd.ShowDialog() != true)
                    return;

                // Get the selected file name and directory.
                var fileName = sfd.FileName;

                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                FileHelper.UpdateLastLocation(new IO.FileInfo(fileName).DirectoryName);

                // Unlike the loading commands, this call is not awaited.
                vm.ExportConfig(fileName);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }


        private void Pause_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is ViewModels.Main vm))
                return;

            // Pausing only sets the view model's Paused flag; no code in this control clears it.
            vm.Paused = true;
        }


        private void Stop_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is ViewModels.Main vm))
                return;

            vm.Stop();
        }

        private async void ImportCSV_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(this.DataContext is ViewModels.Main vm))
                    return;

                var ofd = new OpenFileDialog()
                {
                    Multiselect = false,
                    Filter = "CSV Files (*.csv)|*.csv|All files (*.*)|*.*"
                };

                var initialPath = FileHelper.GetInitialOpenSavePath();
                if (IO.Directory.Exists(initialPath))
                    ofd.InitialDirectory = initialPath;

                if (ofd.ShowDialog() != true)
                    return;

                // Get the selected file name and directory.
                var fileName = ofd.FileName;

                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                if (!System.IO.File.Exists(fileName))
                    return;

                // The prompt appears only when the view model has no URL, and its result is stored
                // on the view model for later imports.
                if (string.IsNullOrWhiteSpace(vm.WebAppUrl))
                    vm.WebAppUrl = this.PromptForWebAppUrl();

                // A blank result from the prompt ends the import before the folder is remembered
                // or the file is read.
                if (string.IsNullOrWhiteSpace(vm.WebAppUrl))
                    return;

                FileHelper.UpdateLastLocation(new IO.FileInfo(fileName).DirectoryName);

                await vm.ImportCsvAsync(fileName, false);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
