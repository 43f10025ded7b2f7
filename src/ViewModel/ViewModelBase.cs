/*
 * Base class for view models: OnPropertyChanged raises PropertyChanged, using the caller's member
 * name when none is passed, so WPF bindings refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixdalin.CertificateTool.Wpf.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
