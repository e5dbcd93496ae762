/*
 * Shows a collection of selectable SharePoint objects in a GridView. The columns depend on the
 * runtime type of the collection's first item: List, Web or Site. Changing the Collection
 * property, or its contents, rebuilds the columns or only resizes them, and so does the first
 * Loaded event. The _showingListColumns flag records which kind of column set is shown; it decides
 * whether a rebuild is needed and whether the last column is stretched to fill spare width. The
 * two click handlers read a URL from the clicked cell, choosing it by the name of the enclosing
 * Grid, then either copy it to the clipboard or open it through MainWindow, and report this
 * through the Main view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RallaVik.DMF.UpdateListView.Utilities;
using RallaVik.DMF.UpdateListView.View.Windows;
using RallaVik.DMF.UpdateListView.ViewModels;
using List = RallaVik.DMF.UpdateListView.ViewModels.List;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    public partial class TableViewControl : UserControl
    {
        /// <summary>
        /// Registered with no change callback, so changes are handled in the OnPropertyChanged
        /// override, which matches this field by reference.
        /// </summary>
        private static readonly DependencyProperty s_collectionProperty = DependencyProperty.Register(
            nameof(Collection), typeof(ObservableCollection<SelectableSharePointObject>), typeof(TableViewControl));

        private static readonly DependencyProperty s_showUpdateStatusColumnProperty = DependencyProperty.Register(
            nameof(ShowUpdateStatusColumn), typeof(bool), typeof(TableViewControl), new PropertyMetadata(default(bool)));
        
        private static readonly DependencyProperty s_showSelectionColumnProperty = DependencyProperty.Register(
            nameof(ShowSelectionColumn), typeof(bool), typeof(TableViewControl), new PropertyMetadata(default(bool)));

        /// <summary>
        /// True when the current columns were built for List items. SetVisibleColumns compares it
        /// with the new item kind to skip a rebuild, and AutoResizeColumns stretches the last
        /// column only while it is set.
        /// </summary>
        private bool _showingListColumns;


        public TableViewControl()
        {
            InitializeComponent();

            // Column widths are derived from ActualWidth, which is zero until layout has run, so
            // the columns are set up again once the control has loaded.
            Loaded += OnLoaded;
        }


        public ObservableCollection<SelectableSharePointObject> Collection
        {
            get => (ObservableCollection<SelectableSharePointObject>)GetValue(s_collectionProperty);
            set => SetValue(s_collectionProperty, value);
        }

        public bool ShowUpdateStatusColumn
        {
            get => (bool)GetValue(s_showUpdateStatusColumnProperty);
            set => SetValue(s_showUpdateStatusColumnProperty, value);
        }
        
        public bool ShowSelectionColumn
        {
            get => (bool)GetValue(s_showSelectionColumnProperty);
            set => SetValue(s_showSelectionColumnProperty, value);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing here makes the setup run only on the first load, even if the control
            // is loaded again later.
            Loaded -= OnLoaded;

            SetVisibleColumns();
        }


        private void SetVisibleColumns()
        {
            if (Collection == null)
            {
                // A null collection leaves the grid with no columns at all.
                GridViewElement.Columns.Clear();
                return;
            }

            // The selection header is always the first entry, whatever the item type.
            var dict = new Dictionary<string, string> { { "☐", "SelectedCellTemplate" } };

            var isList = false;

            // Only the first item is inspected. An empty collection gives null, which falls to the
            // default branch and returns without touching the current columns.
            switch (Collection.FirstOrDefault())
            {
                case List _:
                {
                    // The status column appears only for lists, and only when
                    // ShowUpdateStatusColumn is true at the moment the columns are built.
                    if (ShowUpdateStatusColumn)
                    {
                        dict.Add("Status", "StatusCellTemplate");
                    }

                    dict.Add("Title", "TitleCellTemplate");
                    dict.Add("Url", "UrlCellTemplate");
                    dict.Add("Web", "WebCellTemplate");
                    dict.Add("Site", "SiteCellTemplate");
                    dict.Add("Update Results", "UpdateResultsCellTemplate");

                    isList = true;

                    break;
                }

                case Web _:
                    dict.Add("Title", "TitleCellTemplate");
                    dict.Add("Web", "WebCellTemplate");
                    dict.Add("Site", "SiteCellTemplate");

                    break;

                case Site _:
                    dict.Add("Title", "TitleCellTemplate");
                    dict.Add("Site", "SiteCellTemplate");

                    break;

                default:
                    return;
            }

            // Only the list versus non-list distinction counts here. Switching from Web items to
            // Site items keeps the existing columns and just resizes them.
            if (GridViewElement.Columns.Any() && _showingListColumns == isList)
            {
                AutoResizeColumns(force: false);
                return;
            }

            _showingListColumns = isList;

            GridViewElement.Columns.Clear();

            var count = dict.Count;
            // Example: an ActualWidth of 700 with seven entries (List items with the status column
            // shown) gives each column a starting width of 100.
            var width = count <= 0 ? (int) ActualWidth : (int) (ActualWidth / count);

            foreach (var pair in dict)
            {
                var cellTemplate = GetCellTemplate(pair.Value);

                // A template name that cannot be found in the control's resource scope drops that
                // column silently.
                if (cellTemplate is null)
                {
                    continue;
                }

                var column = new GridViewColumn
                {
                    Header = pair.Key,
                    Width = width,
                    CellTemplate = cellTemplate
                };

                GridViewElement.Columns.Add(column);
            }

            AutoResizeColumns(force: true);
        }


        internal void AutoResizeColumns(bool force)
        {
            if (!GridViewElement.Columns.Any())
            {
                return;
            }

            if (force)
            {
                foreach (var c in GridViewElement.Columns)
                {
                    if (c is null)
                    {
                        continue;
                    }

                    // Setting Width to NaN when it is already NaN would change nothing. Assigning
                    // the actual width first makes the NaN assignment a real change, so the column
                    // re-measures to fit its content.
                    c.Width = c.ActualWidth; 
                    c.Width = double.NaN;
                }
            }

            // Non-list layouts keep their content-sized widths and are not stretched.
            if(!_showingListColumns)
            {
                return;
            }

            // Example: ActualWidth 1000 and column widths summing to 900 leave 96 after the fixed
            // 4 is taken off. A last column of width 150 then grows to 246.
            var useableSpace = ActualWidth;

            foreach (var c in GridViewElement.Columns)
            {
                if (c is null)
                {
                    continue;
                }
                
                useableSpace -= c.ActualWidth;
            }

            useableSpace -= 4;

            var lastColumn = GridViewElement.Columns.Last();

            // A last column with no actual width yet has not been laid out, so it is left alone.
            if (useableSpace > 0 && lastColumn.ActualWidth > 0)
            {
                lastColumn.Width = lastColumn.ActualWidth + useableSpace;
            }
        }


        private DataTemplate GetCellTemplate(string cellTemplateName)
        {
            return TryFindResource(cellTemplateName) as DataTemplate;
        }

        /// <summary>
        /// Returns a null URL when the view model, the sender or the row item is missing, and an
        /// empty URL when there is no Grid ancestor. Callers reject both with IsNullOrWhiteSpace,
        /// so main is non-null whenever a URL is used.
        /// </summary>
        private (Main main, string url) GetLinkContextItems(object sender)
        {
            if (!(DataContext is Main main))
            {
                return (null, null);
            }
            
            if(!(sender is FrameworkElement element))
            {
                return (null, null);
            }

            if (!(element.DataContext is SelectableSharePointObject item))
            {
                return (null, null);
            }

            if (!VisualHelper.TryGetParent(element, out Grid grid))
            {
                return (null, string.Empty);
            }

            return (main, GetUrlFromGridName(grid, item));
        }

        private static string GetUrlFromGridName(IFrameworkInputElement grid, SelectableSharePointObject item)
        {
            // The name of the cell template's Grid selects the URL. "SiteTemplate" gives the site
            // URL, "WebTemplate" gives the web URL, and any other name gives the item's full URL.
            return grid.Name switch
            {
                "SiteTemplate" => item.SiteUrl,
                "WebTemplate" => item.WebUrl,
                _ => item.FullUrl
            };
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Every other dependency property change is passed to the base class only.
            if (e.Property is null || ReferenceEquals(e.Property, s_collectionProperty) == false)
            {
                return;
            }

            if (e.OldValue is ObservableCollection<SelectableSharePointObject> oldObservable)
            {
                // Detaching from the old collection stops its later changes from rebuilding this
                // control's columns.
                oldObservable.CollectionChanged -= Collection_OnCollectionChanged;
            }

            if (e.NewValue is ObservableCollection<SelectableSharePointObject> newObservable)
            {
                newObservable.CollectionChanged += Collection_OnCollectionChanged;
            }

            SetVisibleColumns();
        }

        private void Collection_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Every add, remove, move or reset re-evaluates the columns, because the first item,
            // and so the column set, may have changed.
            SetVisibleColumns();
        }

        /// <summary>
        /// This is an async void handler, so any exception, including one from clipboard access, is
        /// caught and logged here instead of reaching the dispatcher.
        /// </summary>
        private async void CopyUrl_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var (main, url) = GetLinkContextItems(sender);

                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                Clipboard.SetText(url);

                await main.SetTempLoadingTextAsync($"Copied to clipboard: {url}");
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }

        private void TableViewControl_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Not forced, so columns keep their widths and only the last-column stretch for lists
            // is recomputed.
            AutoResizeColumns(force: false);
        }

        private async void OpenLink_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var (main, url) = GetLinkContextItems(sender);

                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                MainWindow.OpenCloneWithUrl(url, this, main);

                // The status message is shown only after OpenCloneWithUrl has returned without
                // throwing.
                await main.SetTempLoadingTextAsync($"Opening Location: {url}");
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
            }
        }
    }
}
