/*
 * One refinement entry from a search response; every field, including the count, is kept as text.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Entry
    {
        public string RefinementCount { get; set; }
        public string RefinementName { get; set; }
        public string RefinementToken { get; set; }
        public string RefinementValue { get; set; }
    }
}
