// Stand-in for Google Play services' base (Android.Gms.Common, Android.Gms.Common.Apis): the API
// client that location services connect through. Play services are present on this device, so a
// client connects at once (its callback comes on the UI thread).
using System;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common
{
    public partial class ConnectionResult : Java.Lang.Object
    {
    }
}

namespace Android.Gms.Common.Api
{
    // The app imports this namespace next to Android.Gms.Common.Apis and uses nothing from it.
    internal static class NamespaceAnchor { }
}

namespace Android.Gms.Common.Apis
{
    /// <summary>One of the Play services APIs a client can be built with.</summary>
    public partial class Api : Java.Lang.Object
    {
        internal Api() { }
    }

    public partial class GoogleApiClient : Java.Lang.Object
    {
        private readonly IConnectionCallbacks _Callbacks;
        private bool _Connecting;

        private GoogleApiClient(Context context, IConnectionCallbacks callbacks)
        {
            Context = context;
            _Callbacks = callbacks;
        }

        internal Context Context { get; }

        public bool IsConnected { get; private set; }

        /// <summary>Connects: OnConnected follows on the UI thread.</summary>
        public void Connect()
        {
            if (IsConnected || _Connecting)
                return;
            _Connecting = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                if (!_Connecting)
                    return;
                _Connecting = false;
                IsConnected = true;
                _Callbacks?.OnConnected(null);
            });
        }

        public void Disconnect()
        {
            _Connecting = false;
            IsConnected = false;
        }

        public partial interface IConnectionCallbacks
        {
            void OnConnected(Bundle connectionHint);
            void OnConnectionSuspended(int cause);
        }

        public partial interface IOnConnectionFailedListener
        {
            void OnConnectionFailed(Android.Gms.Common.ConnectionResult result);
        }

        public partial class Builder : Java.Lang.Object
        {
            private readonly Context _Context;
            private readonly IConnectionCallbacks _Callbacks;

            /// <summary>The client always connects, so the failure listener is never called.</summary>
            public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener)
            {
                _Context = context ?? throw new ArgumentNullException(nameof(context));
                _Callbacks = connectedListener;
            }

            public Builder AddApi(Api api)
            {
                if (api == null)
                    throw new ArgumentNullException(nameof(api));
                return this;
            }

            public GoogleApiClient Build() { return new GoogleApiClient(_Context, _Callbacks); }
        }
    }
}
