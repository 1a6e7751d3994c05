/*
 * Tracks whether the profile view model is busy and whether the device has internet access, and
 * exposes derived flags for binding. The constructor reads current connectivity and subscribes to
 * the static connectivity event; the finalizer unsubscribes. Changing either flag also raises
 * notifications for the properties computed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VELVELIA.Mobile.ViewModels.Profile
{
    public abstract partial class BaseProfileViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private bool isOnline;

        public bool IsOffline => !IsOnline;
        public bool IsNotBusy => !IsBusy;
        /// <summary>
        /// True only when online and idle: IsOnline true with IsBusy true gives false.
        /// </summary>
        public bool CanUpdate => IsOnline && !IsBusy;

        /// <summary>
        /// Kept in a field so the finalizer removes the same delegate instance that was added.
        /// </summary>
        private readonly EventHandler<ConnectivityChangedEventArgs> _connectivityChanged;

        protected BaseProfileViewModel()
        {
            // Assigns the field directly, so no change notification fires during construction.
            isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
            // The static event holds the view model only weakly, so a discarded one can be
            // collected and its finalizer removes the handler.
            var weakSelf = new WeakReference<BaseProfileViewModel>(this);
            _connectivityChanged = (sender, e) =>
            {
                if (weakSelf.TryGetTarget(out var viewModel))
                    viewModel.OnConnectivityChanged(sender, e);
            };
            Connectivity.ConnectivityChanged += _connectivityChanged;
        }

        ~BaseProfileViewModel()
        {
            Connectivity.ConnectivityChanged -= _connectivityChanged;
        }

        private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
        {
            IsOnline = e.NetworkAccess == NetworkAccess.Internet;
        }

        partial void OnIsBusyChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNotBusy));
            // CanUpdate depends on both flags, so both change hooks must notify it.
            OnPropertyChanged(nameof(CanUpdate));
        }

        partial void OnIsOnlineChanged(bool value)
        {
            OnPropertyChanged(nameof(IsOffline));
            OnPropertyChanged(nameof(CanUpdate));
        }
    }
}
