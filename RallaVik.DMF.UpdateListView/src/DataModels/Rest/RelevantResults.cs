/*
 * Relevant-results block of a search response; GetSitesAsync takes site data from the rows of
 * Table and uses TotalRows to decide whether to request more pages.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class RelevantResults
    {
        public object GroupTemplateId { get; set; }
        public object ItemTemplateId { get; set; }
        public Results<KeyValue> Properties { get; set; }
        public object ResultTitle { get; set; }
        public object ResultTitleUrl { get; set; }
        public int RowCount { get; set; }
        public Table Table { get; set; }
        public int TotalRows { get; set; }
        public int TotalRowsIncludingDuplicates { get; set; }

    }
}
