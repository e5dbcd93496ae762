/*
 * A subsite entry that also records its parent site's title; its web URL doubles as FullUrl for
 * filtering and display.
 */
namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public class Web : SelectableSharePointObject
    {
        public string SiteTitle { get; private set; }

        public Web(string siteUrl, string siteTitle, string webUrl, string title)
        {
            SiteUrl = siteUrl;
            SiteTitle = siteTitle;
            WebUrl = webUrl;
            FullUrl = webUrl;
            Title = title;
        }
    }
}
