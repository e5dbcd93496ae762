/*
 * Supplies INotifyPropertyChanged to the view models; subclasses call OnPropertyChanged with the
 * property's name after changing a value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RallaVik.DMF.UpdateListView.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
