/*
 * A list's title, root folder and parent web, as GetList returns them.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class List
    {
        public Folder RootFolder { get; set; }
        public string Title { get; set; }
        public Web ParentWeb { get; set; }
    }
}
