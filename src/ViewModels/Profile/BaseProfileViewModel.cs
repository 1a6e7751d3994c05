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
        public bool CanUpdate => IsOnline && !IsBusy;

        protected BaseProfileViewModel()
        {
            // Writes the field, not the property, so no change events fire during construction.
            isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
        }

        ~BaseProfileViewModel()
        {
            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
        }

        private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
        {
            IsOnline = e.NetworkAccess == NetworkAccess.Internet;
        }

        /// <summary>
        /// Computed properties raise no change events themselves; without these calls, bound views
        /// would keep stale IsNotBusy and CanUpdate values.
        /// </summary>
        partial void OnIsBusyChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNotBusy));
            OnPropertyChanged(nameof(CanUpdate));
        }

        /// <summary>
        /// CanUpdate depends on both flags, so both handlers raise it.
        /// </summary>
        partial void OnIsOnlineChanged(bool value)
        {
            OnPropertyChanged(nameof(IsOffline));
            OnPropertyChanged(nameof(CanUpdate));
        }
    }
}
