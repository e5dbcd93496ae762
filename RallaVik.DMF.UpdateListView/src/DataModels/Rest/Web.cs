/*
 * Title and URL of one site collection, filled in by GetSitesAsync.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Web
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
