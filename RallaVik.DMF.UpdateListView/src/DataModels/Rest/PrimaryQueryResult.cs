/*
 * Primary result block of a search query; GetSitesAsync reads the rows and total row count of its
 * RelevantResults.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class PrimaryQueryResult
    {
        public Results<object> CustomResults { get; set; }
        public string QueryId { get; set; }
        public string QueryRuleId { get; set; }
        public RefinementResults RefinementResults { get; set; }
        public RelevantResults RelevantResults { get; set; }
        public object SpecialTermResults { get; set; }
    }
}
