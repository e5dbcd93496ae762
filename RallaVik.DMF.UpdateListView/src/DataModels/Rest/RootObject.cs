/*
 * Envelope for REST responses whose payload sits under d; RestHelper unwraps it.
 */
namespace RallaVik.DMF.UpdateListView.DataModels.Rest
{
    public class RootObject<T>
    {
        public T d { get; set; }
    }
}
