/*
 * Tracks one SharePoint list's place in a view-update run and moves it to and from CSV rows. The
 * Updating and UpdateComplete setters flip each other and re-announce every derived status
 * property, which the review table then reads. CreateFromCsvImport rebuilds a list from a row
 * whose fields sit in the same order as the export's first seven entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public class List : SelectableSharePointObject
    {
        /// <summary>
        /// These two flags are never both true after a setter stores true, since each setter clears
        /// the other when given true.
        /// </summary>
        private bool _updating;
        private bool _updateComplete;

        public bool Updating
        {
            get => _updating;
            set
            {
                _updating = value;
                OnPropertyChanged(nameof(Updating));
                // Starting a run drops the previous results, so the derived properties fall back
                // to their in-progress values.
                if (value)
                {
                    _updateComplete = false;
                    OnPropertyChanged(nameof(UpdateComplete));
                    UpdateErrors.Clear();
                    UpdatedViews.Clear();
                }
                // The derived properties have no backing fields, so they must be announced each
                // time either flag changes.
                OnPropertyChanged(nameof(UpdateHasErrors));
                OnPropertyChanged(nameof(HasUpdatedViews));
                OnPropertyChanged(nameof(UpdateSuccess));
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(UpdateResults));
            }
        }

        public bool UpdateComplete
        {
            get => _updateComplete;
            set
            {
                _updateComplete = value;
                OnPropertyChanged(nameof(UpdateComplete));
                // Storing false leaves Updating as it was, so both flags can be false at once,
                // which Status reports as "Not run".
                if (value)
                {
                    _updating = false;
                    OnPropertyChanged(nameof(Updating));
                }
                OnPropertyChanged(nameof(UpdateHasErrors));
                OnPropertyChanged(nameof(HasUpdatedViews));
                OnPropertyChanged(nameof(UpdateSuccess));
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(UpdateResults));
            }
        }

        /// <summary>
        /// All three are false during a run and before completion. A completed run with no views
        /// and no errors shows "Updated" but gives UpdateSuccess false.
        /// </summary>
        public bool UpdateHasErrors => !Updating && UpdateComplete && UpdateErrors.Any();
        public bool UpdateSuccess => !Updating && UpdateComplete && UpdatedViews.Any() && !UpdateErrors.Any();
        public bool HasUpdatedViews => !Updating && UpdateComplete && UpdatedViews.Any();

        /// <summary>
        /// The review table's outcome: not run, updating, updated, or errors.
        /// </summary>
        public string Status => Updating ? "Updating"
            : UpdateHasErrors ? "Errors"
            : UpdateComplete ? "Updated"
            : "Not run";

        /// <summary>
        /// The updated views, then the errors, as text for the review table.
        /// </summary>
        public string UpdateResults => string.Join(Environment.NewLine,
            UpdatedViews.Select(v => $"View \"{v}\" updated").Concat(UpdateErrors));

        public string SiteTitle { get; private set; }

        public string WebTitle { get; private set; }

        /// <summary>
        /// Add entries before setting UpdateComplete to true, because Status and UpdateResults are
        /// re-announced only by the flag setters.
        /// </summary>
        public IList<string> UpdateErrors { get; } = new ObservableCollection<string>();
        public IList<string> UpdatedViews { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Used by ExportCsvHeaders to read the column names from an instance holding default
        /// values.
        /// </summary>
        private List()
        {

        }

        public List(string siteUrl, string siteTitle, string webUrl, string webTitle, string url, string title)
        {
            SiteUrl = siteUrl;
            SiteTitle = siteTitle;
            WebUrl = webUrl;
            WebTitle = webTitle;
            FullUrl = url;
            Title = title;
        }
        internal static List CreateFromCsvImport(string webAppUrl, string csvLine)
        {
            // Blank input yields null rather than an exception, so callers must skip null results.
            if (string.IsNullOrWhiteSpace(csvLine) || string.IsNullOrWhiteSpace(webAppUrl)) return null;
            // A header row, or any prefix of one, is skipped after spaces are removed and case is
            // ignored. For example, "Site Title,SiteUrl" becomes "SiteTitle,SiteUrl", which is a
            // prefix of the headers.
            if (ExportCsvHeaders().Replace(" ", string.Empty).StartsWith(csvLine.Replace(" ", string.Empty),
                StringComparison.OrdinalIgnoreCase)) return null;
            // Every data row carries URL fields, so a row with no "/" is dropped.
            if (csvLine.IndexOf("/", StringComparison.OrdinalIgnoreCase) < 0) return null;

            // Splitting on every comma means a title that contains a comma shifts the later
            // fields.
            var csvLineArr = csvLine.Split(new[] { "," }, StringSplitOptions.None);

            var numItems = csvLineArr.Length;
            if (numItems < 6) return null;
            // The fields are title and URL pairs for site, web and list. webAppUrl is put in front
            // of each URL field, so "/sites/a" becomes webAppUrl + "/sites/a". Selected is true
            // only when a seventh field is exactly "1".
            return new List(webAppUrl + csvLineArr[1],
                    csvLineArr[0],
                    webAppUrl + csvLineArr[3],
                    csvLineArr[2],
                    webAppUrl + csvLineArr[5],
                    csvLineArr[4])
                {
                    Selected = (numItems > 6 && csvLineArr[6].Equals("1"))
        };
        }
        /// <summary>
        /// Commas and line breaks in views and errors become spaces, so each stays a single field
        /// on one line.
        /// </summary>
        private IDictionary<string, string> GetExportToCsvDictionary()
        {
            return new Dictionary<string, string>
            {
                {"SiteTitle", SiteTitle},
                {"SiteUrl", SiteServerRelativeUrl},
                {"WebTitle", WebTitle},
                {"WebUrl", WebServerRelativeUrl},
                {"ListTitle", Title},
                {"Url", ServerRelativeUrl},
                {"Selected", Selected ? "1" : "0"},
                {"UpdateComplete", UpdateComplete ? "1" : "0"},
                {"UpdateHasErrors", UpdateHasErrors ? "1" : "0"},
                {"HasUpdatedViews", HasUpdatedViews ? "1" : "0"},
                {"Updated Views", string.Join(";", UpdatedViews).Replace(",", " ").Replace(Environment.NewLine, " ")},
                {"Errors", string.Join(";", UpdateErrors).Replace(",", " ").Replace(Environment.NewLine, " ")}
            };
        }

        internal string ExportAsCsv()
        {
            return string.Join(",", GetExportToCsvDictionary().Values);
        }

        internal static string ExportCsvHeaders()
        {
            return string.Join(",", new List().GetExportToCsvDictionary().Keys);
        }


    }
}
