/*
 * Supplies change notification and a shared busy flag for the view models. SetProperty stores a
 * value and raises PropertyChanged only when it differs under the type's default equality, and it
 * returns whether it changed so setters can chain dependent notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;

        public LocalizationManager Loc => LocalizationManager.Instance;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When no name is passed, the compiler fills in the calling property's name, so a setter
        /// can call this with no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }
    }
}
