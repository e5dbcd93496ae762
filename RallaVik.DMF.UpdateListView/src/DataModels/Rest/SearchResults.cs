/*
 * Search response whose query property points back at the object itself: reading it returns this,
 * and assigning it copies each Query field onto this instance, so JSON nested under query fills
 * the inherited properties.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class SearchResults : Query
    {
        public Query query
        {
            get => this;
            set
            {
                ElapsedTime = value.ElapsedTime;
                PrimaryQueryResult = value.PrimaryQueryResult;
                Properties = value.Properties;
                SecondaryQueryResults = value.SecondaryQueryResults;
                SpellingSuggestion = value.SpellingSuggestion;
                TriggeredRules = value.TriggeredRules;
            }
        }
    }
}
