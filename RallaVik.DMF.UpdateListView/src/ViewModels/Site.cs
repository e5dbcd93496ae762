/*
 * A site collection root, whose single URL serves as its site, web and full URL.
 */
namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public class Site : SelectableSharePointObject
    {
        internal Site(string url, string title)
        {
            Title = title;
            SiteUrl = url;
            WebUrl = url;
            FullUrl = url;
        }
    }
}
