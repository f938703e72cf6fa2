using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Provides a base for Reader Connection Managers which manage connections to readers and provides
    /// support for connection state monitoring.
    /// </summary>
    public abstract class ReaderConnectionManagerBase : IDisposable
    {
        /// <summary>
        /// Guards only single reads and writes of the state; a full connect or disconnect sequence
        /// is not atomic.
        /// </summary>
        private readonly object syncLock = new object();
        private bool disposed;
        private ReaderConnectionState connectionState;

        /// <summary>
        /// Raised when the connection state of the back-end changes
        /// </summary>
        public event EventHandler ConnectionStateChanged;

        /// <summary>
        /// Provides a test of connection again using the current state machine value
        /// </summary>
        public bool IsConnected
        {
            get { return ConnectionState == ReaderConnectionState.Connected; }
        }

        /// <summary>
        /// Gets the connected back-end, if any
        /// </summary>
        public INamedReader ConnectedReader { get; private set; }

        /// <summary>
        /// Sets or returns the current connection state. This is thread safe and transitions 
        /// the connection.
        /// </summary>
        public ReaderConnectionState ConnectionState
        {
            get
            {
                lock (syncLock)
                {
                    return this.connectionState;
                }
            }
            // Setting the state raises no event; callers pair it with OnConnectionChanged.
            protected set
            {
                lock (syncLock)
                {
                    this.connectionState = value;
                }
            }
        }

        /// <summary>
        /// The current serial transport, if any
        /// </summary>
        public IAsciiSerialTransport ConnectionTransport { get; protected set; }

        /// <summary>
        /// List the readers/back-ends which can be connected to.
        /// </summary>
        public abstract Task<IEnumerable<INamedReader>> ListAvailableReadersAsync();

        /// <summary>
        /// Connect to a specific back-end
        /// </summary>
        /// <param name="target">Target back-end to connect to</param>
        public async virtual Task ConnectAsync(INamedReader target)
        {
            // Listeners get two notifications: Connecting first, then Connected on success or
            // Disconnected on failure, from the finally block.
            try
            {
                // An existing connection is torn down first, which raises its own Disconnecting
                // and Disconnected notifications.
                if (IsConnected)
                {
                    Disconnect();
                }

                ConnectionState = ReaderConnectionState.Connecting;
                OnConnectionChanged(target, ConnectionState); // both success and failure passed to front-end
                ConnectionTransport = await PerformConnectAsync(target);
                ConnectionState = ReaderConnectionState.Connected;
                ConnectedReader = target;
            }
            catch (Exception)
            {
                // The state is reset before the exception is rethrown, so callers of a failed
                // connect see Disconnected.
                ConnectionState = ReaderConnectionState.Disconnected;
                throw;
            }
            finally
            {
                OnConnectionChanged(target, ConnectionState);
            }
        }

        /// <summary>
        /// Disconnect from the connected back-end
        /// </summary>
        public virtual void Disconnect()
        {
            // Runs when either the state or the reader shows a connection, so a partly finished
            // connect is also cleaned up; otherwise it does nothing.
            if ((ConnectionState != ReaderConnectionState.Disconnected) || (ConnectedReader != null))
            {
                var connectedReader = ConnectedReader; // keep a reference so the disconnected front-end can handle (ConnectedReader will become null)
                ConnectionState = ReaderConnectionState.Disconnecting;
                OnConnectionChanged(connectedReader, ConnectionState);
                // The finally block clears the reader and reports Disconnected even if
                // PerformDisconnect throws; that exception still reaches the caller.
                try
                {
                    PerformDisconnect();
                }
                finally
                {
                    ConnectedReader = null;
                    ConnectionState = ReaderConnectionState.Disconnected;
                    OnConnectionChanged(connectedReader, ConnectionState);
                }
            }
        }

        // Standard IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implement to perform the connect back-end specific connect work
        /// </summary>
        /// <param name="target">Target back-end to connect to</param>
        /// <returns>The opened serial transport</returns>
        protected abstract Task<IAsciiSerialTransport> PerformConnectAsync(INamedReader target);

        /// <summary>
        /// Perform the steps to disconnect. Sets the ConnectionTransport to null and disposes of it.
        /// </summary>
        protected virtual void PerformDisconnect()
        {
            // The property is cleared before disposing, so it never exposes a transport that is
            // being disposed.
            var currentTransport = ConnectionTransport;
            ConnectionTransport = null;
            if (currentTransport != null)
            {
                currentTransport.Dispose();
            }
        }

        /// <summary>
        /// Disconnects only when called from Dispose(); later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disconnect(); // use back-end specific method
                }
                disposed = true;
            }
        }

        /// <summary>
        /// raises the ConnectionStateChanged event and tells any subscribers of a change of the connection state
        /// </summary>
        protected virtual void OnConnectionChanged(INamedReader reader, ReaderConnectionState state)
        {
            // Handlers run synchronously on the thread that changed the state.
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(reader, state));
            }
        }
    }
}
