/*
 * Declares how the app opens or creates a main window for a URL, with or without a default config
 * file path.
 */
using RallaVik.DMF.UpdateListView.View.Windows;

namespace RallaVik.DMF.UpdateListView.View
{
    public interface IApp
    {
        MainWindow OpenNewWindow(string defaultConfigFilePath, string url, bool startAtWebAppRoot);

        MainWindow CreateNewWindow(string defaultConfigFilePath, string url, bool startAtWebAppRoot);
        MainWindow CreateNewWindow(string url, bool startAtWebAppRoot);
    }
}
