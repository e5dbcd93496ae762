/*
 * Carries the site and web full URLs from ContextInfo; both default to empty.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class ContextWebInformation
    {
        public string WebFullUrl { get; set; } = string.Empty;
        public string SiteFullUrl { get; set; } = string.Empty;
    }
}
