/*
 * Lists the view model workflow states, with explicit values from None at 0 to Loading at 10.
 */
namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public enum State
    {
        None = 0,
        ViewInfoRequired = 1,
        WebAppUrlRequired = 2,
        SelectSites = 3,
        SelectWebs = 4,
        SelectLists = 5,
        ReadyToRun = 6,
        Running = 7,
        Paused = 8,
        Completed = 9,
        Loading = 10,
    }
}
