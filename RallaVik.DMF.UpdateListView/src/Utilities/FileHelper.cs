/*
 * Supplies starting folders for open and save dialogs and reads text files for the rest of the
 * tool. A remembered folder in a static field is returned as the initial path while it still
 * exists; otherwise the application base directory is used. Both readers first check IsFile, so a
 * missing path or a directory yields nothing to read.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class FileHelper
    {
        private static string s_lastLocation;

        internal static string GetInitialOpenSavePath()
        {
            return !string.IsNullOrWhiteSpace(s_lastLocation) && Directory.Exists(s_lastLocation)
                ? s_lastLocation
                : AppDomain.CurrentDomain.BaseDirectory;
        }

        internal static void UpdateLastLocation(string location)
        {
            // Only existing folders are remembered, so a bad path leaves the previous folder in
            // place.
            if (Directory.Exists(location)) s_lastLocation = location;
        }

        internal static async Task<string> ReadTextFileAsync(string filePath)
        {
            try
            {
                // Missing files, directories and read errors all give an empty string, so callers
                // cannot tell them apart from an empty file.
                if (!File.Exists(filePath) || !IsFile(filePath)) return string.Empty;
                using (var reader = new StreamReader(filePath))
                {
                    return await reader.ReadToEndAsync();
                }
            }
            catch (Exception e)
            {
                await Logging.LogExceptionAsync(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike ReadTextFileAsync, read errors are not caught here and reach the caller; each
        /// line is passed without its line terminator.
        /// </summary>
        internal static async Task OpenFileByLineAsync(string filePath, Action<string> lineReadAction)
        {
            if (!File.Exists(filePath) || !IsFile(filePath)) return;
            using (var reader = new StreamReader(filePath))
            {
                while (true)
                {
                    var currentLine = await reader.ReadLineAsync();
                    if (currentLine == null) break;
                    lineReadAction(currentLine);
                }
            }
        }


        internal static bool IsFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                return (File.GetAttributes(path) & FileAttributes.Directory) != FileAttributes.Directory;
            }
            catch { return false; }
        }
    }
}
