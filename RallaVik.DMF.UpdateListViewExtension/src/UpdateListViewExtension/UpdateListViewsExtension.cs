/*
 * Adds an "Update List Views" tree command for web applications, site collections, sites and
 * libraries that launches a separate app on the selected item. ExtensionAttribute exports the
 * class under the IExternalTreeCommandDefinition contract through MEF and carries its
 * IDMFExtension values as metadata. The host asks Command_CanExecute, which enables the command
 * only when the sender is a tree view with a selection. Command_Executed then reads the item's
 * path and type, looks up the app's folder in the registry, and starts the exe with a /WebApp or
 * /Url switch and the quoted path. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RallaVik.DMF.Extensibility;
using RallaVik.DMF.Extensibility.Commands;
using RallaVik.DMF.Interop;
using Microsoft.Win32;

namespace RallaVik.DMF.UpdateListViewExtension
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class ExtensionAttribute : ExportAttribute, IDMFExtension
    {
        /// <summary>
        /// Exports under the definition contract, so an import of IExternalTreeCommandDefinition
        /// finds any class marked [Extension].
        /// </summary>
        public ExtensionAttribute() : base(typeof(IExternalTreeCommandDefinition)) { }

        public string Author => "RallaVik";
        public string MinSupportedVersion => "8.9.491.0";
        public string Name => "Update List Views";
        /// <summary>
        /// Read from the assembly that holds RightClickCommand, so it follows that assembly's
        /// version.
        /// </summary>
        public string Version => typeof(RightClickCommand).Assembly.GetName().Version.ToString();
        public bool RequiresLicence => false;
        public string[] ConfigurationFiles { get; } = Array.Empty<string>();
    }

    [Extension]
    public class RightClickCommand : RoutedUICommand, IExternalTreeCommand
    {
        private const string InstallLocationSoftwareRoot = @"Software\RallaVik\UpdateListView";
        private const string InstallLocationKeyName = "Location";

        /// <summary>
        /// RoutedUICommand takes the display text, then the command name, then the owner type.
        /// </summary>
        public RightClickCommand() : base("Update List Views", "UpdateListViewsRightClickCommand", typeof(RightClickCommand))
        {
        }

        public BasePermissions RequiredPermissions => BasePermissions.EmptyMask;
        public bool ExplicitlyDisabled => false;
        public TreeModes AvailableInModes => TreeModes.SharePoint | TreeModes.Favourites | TreeModes.Recents;
        public TreeItemTypes SupportedItemTypes => TreeItemTypes.WebApplication | TreeItemTypes.SiteCollection | TreeItemTypes.Site | TreeItemTypes.Library;
        /// <summary>
        /// Returns this, so the object is its own definition.
        /// </summary>
        public IExternalTreeCommand Command => this;
        public ExecutedRoutedEventHandler CommandExecuted => Command_Executed;
        public CanExecuteRoutedEventHandler CommandCanExecute => Command_CanExecute;

        private static Image s_iconImage;

        /// <summary>
        /// Built on first use and cached in s_iconImage. A null result is not cached, so a failed
        /// lookup is tried again on the next call. Example: the FullName
        /// "RallaVik.DMF.UpdateListViewExtension.RightClickCommand" is cut before
        /// ".RightClickCommand", which gives "RallaVik.DMF.UpdateListViewExtension". That namespace
        /// is then used as the assembly name in the pack URI.
        /// </summary>
        private static Image IconImage
        {
            get
            {
                if (s_iconImage != null)
                    return s_iconImage;

                var fullName = typeof(RightClickCommand).FullName;
                if (string.IsNullOrWhiteSpace(fullName))
                    return null;

                var endPos = fullName.IndexOf(".RightClickCommand", StringComparison.Ordinal);
                // Zero or less means the suffix is missing or there is no namespace before it.
                if (endPos <= 0)
                    return null;

                var assemblyName = fullName.Substring(0, endPos);
                var icon = new BitmapImage();
                icon.BeginInit();
                // Points at an Icon.png resource at the root of that assembly.
                icon.UriSource = new Uri("pack://application:,,,/" + assemblyName + ";component/Icon.png", UriKind.Absolute);
                icon.EndInit();
                s_iconImage = new Image { Source = icon };
                return s_iconImage;
            }
        }

        public Image Icon => IconImage;
        public string InsertBefore => "CreateLibrary";
        public string InsertAt => string.Empty;
        public InsertPosition InsertPosition => InsertPosition.Before;
        public IEnumerable<IExternalTreeCommandDefinition> Children => Enumerable.Empty<IExternalTreeCommandDefinition>();
        public string InsertParent => string.Empty;

        /// <summary>
        /// Checks the Location value under HKLM in the 32-bit view first, then the 64-bit view, and
        /// returns the first non-blank value. An exception in one view moves on to the next. If
        /// nothing is found the result is empty, so Path.Combine yields only the exe file name,
        /// which File.Exists resolves against the current directory.
        /// </summary>
        private static string GetInstallLocationFromRegistry()
        {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var softwareRoot = localMachine.OpenSubKey(InstallLocationSoftwareRoot))
                    {
                        // A missing key makes softwareRoot null, and a missing value gives the
                        // empty default; both fall through to the next view.
                        var value = softwareRoot?.GetValue(InstallLocationKeyName, string.Empty)?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
                catch
                {
                    // Try next registry view.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Succeeds only when sender implements IDMFTreeView and its SelectedItem is not null.
        /// </summary>
        private static bool TryGetSelectedItemFromObject(object sender, out IDMFTreeViewItem item)
        {
            item = (sender as IDMFTreeView)?.SelectedItem;
            return item != null;
        }

        /// <summary>
        /// Follows the Windows command-line quoting convention: backslashes before a quote are
        /// doubled and the quote is escaped, and trailing backslashes are doubled so they cannot
        /// escape the closing quote. Example: C:\a"b\ becomes "C:\a\"b\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private static void Command_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (!TryGetSelectedItemFromObject(sender, out var item))
                {
                    Logging.LogWarning("Could not get valid TreeViewItem!");
                    return;
                }

                var path = item.Path;
                if (string.IsNullOrWhiteSpace(path))
                {
                    Logging.LogWarning("Path is empty!");
                    return;
                }

                // Only the WebApplication bit picks /WebApp; for example, Library (8) & 1 is 0, so
                // it gets /Url.
                var mode = (item.BaseItemType & TreeItemTypes.WebApplication) == TreeItemTypes.WebApplication ? "/WebApp" : "/Url";
                var installLocation = GetInstallLocationFromRegistry();
                var exePath = Path.Combine(installLocation, "RallaVik.DMF.UpdateListViewApp.exe");
                if (!File.Exists(exePath))
                {
                    Logging.LogWarning($"Count not find exe at \"{exePath}\"");
                    return;
                }

                // With UseShellExecute false the exe is started directly; the arguments look like
                // /Url "<path>".
                var startInfo = new ProcessStartInfo(exePath)
                {
                    Arguments = mode + " " + QuoteArgument(path),
                    UseShellExecute = false
                };

                // The process is started without waiting for it to finish, and its handle is released
                // at once; any failure is logged, never thrown to the host.
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception ex)
            {
                // Swallowed after logging, so no exception reaches the host's command routing.
                Logging.LogError(ex);
            }
        }

        private static void Command_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Checks only that something is selected; the path and the exe are checked later,
                // when the command runs.
                e.CanExecute = TryGetSelectedItemFromObject(sender, out _);
            }
            catch (Exception ex)
            {
                // Any exception while checking disables the command.
                e.CanExecute = false;
                Logging.LogError(ex);
            }
        }

        /// <summary>
        /// These explicit implementations map IDMFCommand's members onto RoutedUICommand's Name,
        /// Text and InputGestures; setting Text writes to the base property.
        /// </summary>
        string IDMFCommand.Name => Name;
        string IDMFCommand.Text { get => Text; set => base.Text = value; }
        InputGestureCollection IDMFCommand.InputGestures => InputGestures;
    }
}
