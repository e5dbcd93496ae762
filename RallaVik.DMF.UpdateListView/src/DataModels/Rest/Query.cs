/*
 * Top-level search query payload; SearchResults derives from it so that its query setter can copy
 * these fields onto itself.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Query
    {
        public int ElapsedTime { get; set; }
        public PrimaryQueryResult PrimaryQueryResult { get; set; }
        public Results<KeyValue> Properties { get; set; }
        public Results<object> SecondaryQueryResults { get; set; }
        public string SpellingSuggestion { get; set; }
        public Results<object> TriggeredRules { get; set; }
    }
}
