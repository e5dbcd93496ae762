/*
 * One key/value cell of a search result, plus its value type.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
    }
}
