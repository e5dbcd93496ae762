using System;
using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.ViewModels;

namespace RallaVik.DMF.UpdateListView.View.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private readonly IApp _app;
        private readonly string _defaultConfigFilePath;
        private readonly string _url;
        private readonly bool _startAtWebAppRoot;
        private readonly bool _autoRun;

        public MainWindow(IApp app, string defaultConfigFilePath, string url, bool startAtWebAppRoot, bool autoRun)
        {
            _app = app;
            _defaultConfigFilePath = defaultConfigFilePath;
            _url = url;
            _startAtWebAppRoot = startAtWebAppRoot;
            _autoRun = autoRun;
            InitializeComponent();
            MainContentControl.App = app;
            // The commands and the loading overlay bind to the same view model as the pages.
            DataContext = MainContentControl.DataContext;
            Loaded += OnLoaded;
        }

        public MainWindow(IApp app, string url, bool startAtWebAppRoot, bool autoRun)
            : this(app, null, url, startAtWebAppRoot, autoRun)
        {
        }

        internal Main ViewModel => (Main)MainContentControl.DataContext;

        /// <summary>
        /// Opens the URL in a new window of the source window's app, which starts from a copy of
        /// the current settings.
        /// </summary>
        public static void OpenCloneWithUrl(string url, DependencyObject source, Main viewModel)
        {
            if (!(Window.GetWindow(source) is MainWindow sourceWindow)) return;
            var window = sourceWindow._app?.OpenNewWindow(null, url, false);
            // The new window opens its URL when it loads, so the settings are in place first.
            window?.ViewModel.SetConfig(viewModel.CloneConfig());
        }

        /// <summary>
        /// Opens the settings file, then the start URL, once; a dmf:// or dmfs:// link is turned
        /// into http or https first.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            try
            {
                if (!string.IsNullOrWhiteSpace(_defaultConfigFilePath))
                    await ViewModel.OpenConfigFileAsync(_defaultConfigFilePath, _autoRun);
                if (!string.IsNullOrWhiteSpace(_url))
                    await ViewModel.OpenFromUrlAsync(UrlUtility.ConvertProtocolLinkToUrl(_url), _startAtWebAppRoot, _autoRun);
                if (ViewModel.AutoRun) await ViewModel.RunAsync();
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
