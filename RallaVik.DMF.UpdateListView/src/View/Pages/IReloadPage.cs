/*
 * Lets a page offer an asynchronous reload that callers can await.
 */
using System.Threading.Tasks;

namespace RallaVik.DMF.UpdateListView.View.Pages
{
    internal interface IReloadPage
    {
        Task ReloadAsync();
    }
}
