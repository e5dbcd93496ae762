/*
 * Wraps the GetContextWebInformation payload; the property starts non-null.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class ContextInfo
    {
        public ContextWebInformation GetContextWebInformation { get; set; } = new ContextWebInformation();
    }
}
