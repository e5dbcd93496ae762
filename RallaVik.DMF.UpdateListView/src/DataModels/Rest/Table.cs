/*
 * Holds the rows of a relevant-results table.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class Table
    {
        public Results<Row> Rows { get; set; }
    }
}
