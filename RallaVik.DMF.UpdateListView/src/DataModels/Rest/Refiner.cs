/*
 * One named refiner and its list of refinement entries.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Refiner
    {
        public Results<Entry> Entries { get; set; }
        public string Name { get; set; }
    }
}
