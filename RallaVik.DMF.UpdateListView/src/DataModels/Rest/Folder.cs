/*
 * A folder's server-relative URL as read from a REST response.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Folder
    {
        public string ServerRelativeUrl { get; set; }
    }
}
