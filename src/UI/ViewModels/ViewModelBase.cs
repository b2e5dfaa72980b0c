using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// Liten MVVM-bas: INotifyPropertyChanged + hjälpmetoder för attribut-baserade properties.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values return false and raise no PropertyChanged, so bindings do not refresh
            // needlessly. Callers can use the result to skip dependent work.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Meddela WPF att ALLA properties på denna instans kan ha ändrats
        /// (signal med tomt propertynamn). Används typiskt när många fält har satts
        /// direkt utan <see cref="SetProperty{T}"/>.
        /// Lättare än att wira upp explicita <c>OnPropertyChanged(nameof(X))</c>-anrop för
        /// varje X separat.
        /// </summary>
        protected void OnAllPropertiesChanged()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
