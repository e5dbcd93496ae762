/*
 * One search result row, its cells held as key/value pairs.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Row
    {
        public Results<KeyValue> Cells { get; set; }
    }
}
