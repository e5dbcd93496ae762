/*
 * Base view model for a selectable site or web shown in the choosers, described by a title and
 * three absolute URLs. Each URL setter also derives the matching server-relative form through
 * UrlUtility and raises change notifications for both, so bindings on either stay current.
 * Filtering takes two steps: GetSplitFilter turns the raw filter text into terms once, then
 * PassesFilter is called for each item with those terms.
 */
using System;
using System.Linq;
using RallaVik.DMF.UpdateListView.Utilities;

namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public abstract class SelectableSharePointObject : ViewModelBase
    {
        #region private fields

        private string _siteUrl;
        private string _webUrl;
        private string _fullUrl;
        private bool _selected;

        #endregion

        #region public properties

        public string Title { get; protected set; }

        public string SiteServerRelativeUrl { get; private set; }

        public string SiteUrl
        {
            get => _siteUrl;
            protected set
            {
                _siteUrl = value;
                SiteServerRelativeUrl = UrlUtility.GetServerRelativeUrl(value);
                OnPropertyChanged(nameof(SiteUrl));
                OnPropertyChanged(nameof(SiteServerRelativeUrl));
            }
        }

        public string WebServerRelativeUrl { get; private set; }

        public string WebUrl
        {
            get => _webUrl;
            protected set
            {
                _webUrl = value;
                WebServerRelativeUrl = UrlUtility.GetServerRelativeUrl(value);
                OnPropertyChanged(nameof(WebUrl));
                OnPropertyChanged(nameof(WebServerRelativeUrl));
            }
        }

        public string FullUrl
        {
            get => _fullUrl;
            protected set
            {
                _fullUrl = value;
                ServerRelativeUrl = UrlUtility.GetServerRelativeUrl(value);
                OnPropertyChanged(nameof(FullUrl));
                OnPropertyChanged(nameof(ServerRelativeUrl));
            }
        }

        public string ServerRelativeUrl { get; private set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }

        #endregion

        #region public method

        /// <summary>
        /// The choosers show each item as its title and URL.
        /// </summary>
        public override string ToString()
        {
            return $"{Title} ({FullUrl})";
        }

        public static string[] GetSplitFilter(string filter)
        {
            // Splitting on "." as well means "hr.finance" becomes two terms. A null filter yields
            // an empty array, which PassesFilter treats as matching everything.
            return filter?.Split(new string[] { ";", ",", ":", "." }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        }

        public bool PassesFilter(string[] split)
        {
            if (split == null) split = Array.Empty<string>();
            // No terms means no filtering, so every item passes.
            if (!split.Any()) return true;

            foreach (string s in split)
            {
                var k = s.Trim();
                // Blank terms are skipped rather than matched, so a filter whose terms are all
                // blank, such as " ; ", fails every item.
                if (!string.IsNullOrWhiteSpace(k))
                {
                    // if the input is part of the title or URL we allow adding
                    if (Title.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        FullUrl.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Terms are ORed: the first term found anywhere in Title or FullUrl,
                        // ignoring case, accepts the item.
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

    }
}
