// Example of the DMF desktop host's part, and no more (Windows only: it needs WPF's runtime):
// composes the extension assembly with MEF, prints the export's metadata, binds the exported
// command to a tree element with a selected item, and executes it, which starts the app.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using System.Windows.Input;
using RallaVik.DMF.Extensibility;
using RallaVik.DMF.Extensibility.Commands;

namespace DmfHostExample
{
    internal static class Program
    {
        /// <summary>
        /// DmfHostExample [item type] [path], e.g. "WebApplication https://host" or
        /// "SiteCollection https://host/sites/hr".
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var itemType = args.Length > 0 ? (TreeItemTypes)Enum.Parse(typeof(TreeItemTypes), args[0], true) : TreeItemTypes.SiteCollection;
            var path = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/sites/hr";
            var extensionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaVik.DMF.UpdateListViewExtension.dll");

            using (var catalog = new AssemblyCatalog(extensionPath))
            using (var container = new CompositionContainer(catalog))
            {
                foreach (var export in container.GetExports<IExternalTreeCommandDefinition, IDictionary<string, object>>())
                {
                    var metadata = export.Metadata;
                    Console.WriteLine($"{metadata[nameof(IDMFExtension.Name)]} by {metadata[nameof(IDMFExtension.Author)]}, version {metadata[nameof(IDMFExtension.Version)]}");

                    var definition = export.Value;
                    var tree = new TreeElement(new TreeItem(itemType, path));
                    tree.CommandBindings.Add(new CommandBinding(definition.Command, definition.CommandExecuted, definition.CommandCanExecute));
                    var command = (RoutedCommand)definition.Command;
                    if (!command.CanExecute(null, tree))
                    {
                        Console.WriteLine("The command cannot run on this item.");
                        return 1;
                    }
                    Console.WriteLine($"Running \"{definition.Command.Text}\" on {itemType} {path}");
                    command.Execute(null, tree);
                }
            }
            return 0;
        }

        /// <summary>
        /// The host's tree, reduced to its selected item.
        /// </summary>
        private sealed class TreeElement : FrameworkElement, IDMFTreeView
        {
            public TreeElement(IDMFTreeViewItem selectedItem)
            {
                SelectedItem = selectedItem;
            }

            public IDMFTreeViewItem SelectedItem { get; }
        }

        private sealed class TreeItem : IDMFTreeViewItem
        {
            public TreeItem(TreeItemTypes baseItemType, string path)
            {
                BaseItemType = baseItemType;
                Path = path;
            }

            public TreeItemTypes BaseItemType { get; }

            public string Path { get; }
        }
    }
}
