/*
 * Runs the WPF application's window lifecycle: at startup it reads a URL and a web-app-root flag
 * from command-line argument pairs, then shows a first window, passing it DefaultConfig.json if
 * that file exists. Every window is created through AddWindow, which hooks its Loaded and Closed
 * events and records it in a shared list. Windows opened later through OpenNewWindow are centred
 * on the earliest window still in that list. Closing a window removes it from the list, and the
 * app shuts down once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View;
using RallaVik.DMF.UpdateListView.View.Windows;

namespace RallaVik.DMF.UpdateListViewApp
{
    public partial class App : IApp
    {
        public MainWindow OpenNewWindow(string defaultConfigFilePath, string url, bool startAtWebAppRoot)
        {
            // Callers get null, never an exception, when Current is not this App type or when
            // creating or showing the window fails.
            try
            {
                if (!(Current is App application))
                {
                    return null;
                }

                var window = application.CreateNewWindow(defaultConfigFilePath, url, startAtWebAppRoot);
                // This runs before Show because the startup location only takes effect when a
                // window is first shown.
                SetChildWindowStartupLocation(window);
                window.Show();

                return window;
            }
            catch
            {
                return null;
            }
        }

        public MainWindow CreateNewWindow(string defaultConfigFilePath, string url, bool startAtWebAppRoot)
        {
            var window = new MainWindow(this, defaultConfigFilePath, url, startAtWebAppRoot, false);
            AddWindow(window);

            return window;
        }

        public MainWindow CreateNewWindow(string url, bool startAtWebAppRoot)
        {
            var window = new MainWindow(this, url, startAtWebAppRoot, false);
            AddWindow(window);

            return window;
        }

        private void AddWindow(MainWindow window)
        {
            window.Loaded += MainWindow_OnLoaded;
            window.Closed += MainWindow_OnClosed;
            // This list decides when the app shuts down, and its first entry is the owner for
            // child windows.
            _openedWindows.Add(window);
        }

        private void SetChildWindowStartupLocation(Window childWindow)
        {
            var ownerWindow = _openedWindows.FirstOrDefault();
            // The new window is already in the list, so when it is the only one it is also the
            // first one, and no owner is set.
            if (ownerWindow == null || childWindow == ownerWindow)
            {
                return;
            }

            childWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            childWindow.Owner = ownerWindow;
        }

        /// <summary>
        /// Every argument is tried as a key with the next one as its value, and the first supported
        /// pair wins; for example "--WebApp" followed by a supported URL trims to "WebApp" and
        /// returns that URL with the flag true. With no match, the URL is an empty string and the
        /// flag is false.
        /// </summary>
        private static (string url, bool startAtWebAppRoot) GetInitialUrlFromArgs(IReadOnlyList<string> args)
        {
            var argsLength = args.Count;
            var startAtWebAppRoot = false;
            var url = string.Empty;

            for (var i = 0; i < argsLength; i++)
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    break;
                }

                var valueIndex = i + 1;
                if (valueIndex >= argsLength)
                {
                    break;
                }

                // Slashes are trimmed before dashes, so "-/url" becomes "/url" and matches no key.
                var key = args[i].TrimStart('/').TrimStart('-');
                var value = args[valueIndex];

                if (!UrlUtility.IsSupportedUrl(value))
                {
                    continue;
                }

                switch (key.ToUpperInvariant())
                {
                    case "URL":
                        url = value;
                        break;

                    case "WEBAPP":
                        url = value;
                        startAtWebAppRoot = true;
                        break;
                }
            }

            return (url, startAtWebAppRoot);
        }

        private static void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is MainWindow window))
            {
                return;
            }

            // Unhooking first means the bring-to-front below runs only on the first load.
            window.Loaded -= MainWindow_OnLoaded;
            // Turning Topmost on and straight off brings the new window to the front without
            // keeping it above other windows.
            window.Topmost = true;
            window.Topmost = false;
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            if (!(sender is MainWindow window))
            {
                return;
            }

            window.Closed -= MainWindow_OnClosed;
            if (_openedWindows.Contains(window))
            {
                _openedWindows.Remove(window);
            }

            // Only closing the last tracked window ends the app.
            if (_openedWindows.Any())
            {
                return;
            }

            Shutdown();
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                var (url, startAtWebAppRoot) = GetInitialUrlFromArgs(e.Args);
                // The file is looked up next to the executable, not in the working directory.
                var defaultConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultConfig.json");

                if (File.Exists(defaultConfigFilePath))
                {
                    var window = CreateNewWindow(defaultConfigFilePath, url, startAtWebAppRoot);
                    window.Show();
                }
                else
                {
                    var window = CreateNewWindow(url, startAtWebAppRoot);
                    window.Show();
                }
            }
            catch
            {
                // With no window, no close would ever shut the app down, so it ends here with a
                // failure code instead of running on unseen.
                Shutdown(1);
            }
        }

        private readonly IList<MainWindow> _openedWindows = new List<MainWindow>();
    }
}
