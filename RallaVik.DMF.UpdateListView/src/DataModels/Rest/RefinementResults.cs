/*
 * Refinement block of a search result; Refiners carries each refiner with its entries, while
 * template and title fields stay untyped.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class RefinementResults
    {
        public object GroupTemplateId { get; set; }
        public object ItemTemplateId { get; set; }
        public Results<KeyValue> Properties { get; set; }
        public Results<Refiner> Refiners { get; set; }
        public object ResultTitle { get; set; }
        public object ResultTitleUrl { get; set; }
    }
}
