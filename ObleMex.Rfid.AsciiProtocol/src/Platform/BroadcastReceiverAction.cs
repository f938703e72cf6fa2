using System;
using Android.Content;

namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    /// <summary>
    /// Implementation of BroadcastReceiver that executes an action on <see cref="Android.Content.BroadcastReceiver.OnReceive"/>
    /// </summary>
    public class BroadcastReceiverAction : BroadcastReceiver
    {
        /// <summary>
        /// The action runs on every broadcast this receiver is registered for, in the context
        /// Android supplies.
        /// </summary>
        private Action<Context, Intent> broadcastReceivedAction;

        /// <summary>
        /// Create a new instance of the BroadcastReceiverAction class
        /// </summary>
        /// <param name="broadcastReceivedAction">action to run</param>
        public BroadcastReceiverAction(Action<Context, Intent> broadcastReceivedAction)
        {
            // The action is required, so OnReceive never needs a null check.
            if (broadcastReceivedAction == null)
            {
                throw new ArgumentNullException("broadcastReceivedAction");
            }
            this.broadcastReceivedAction = broadcastReceivedAction;
        }

        /// <summary>
        /// Receive the broadcast
        /// </summary>
        /// <param name="context">context in which the broadcast was received</param>
        /// <param name="intent">data received in the broadcast</param>
        public override void OnReceive(Context context, Intent intent)
        {
            this.broadcastReceivedAction(context, intent);
        }
    }
}
