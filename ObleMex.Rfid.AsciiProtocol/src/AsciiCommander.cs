using System;
using System.Collections.Generic;
using System.Threading;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Writes commands through a transport and offers every received line to a chain of
    /// responders, in the order they were added, until one handles it.
    /// </summary>
    /// <remarks>
    /// The place taken by <see cref="AddSynchronousResponder"/> in the chain is filled by the
    /// responder of the command being executed, so the reply to a command reaches it first while
    /// the reader's unsolicited output (trigger presses and their reads) goes on to the other
    /// responders.
    /// </remarks>
    public class AsciiCommander : IAsciiCommander
    {
        private readonly object chainLock = new object();
        private readonly object receiveLock = new object();
        private readonly object executeLock = new object();
        private readonly List<IAsciiCommandResponder> responders = new List<IAsciiCommandResponder>();
        private readonly ManualResetEventSlim lineProcessed = new ManualResetEventSlim(false);
        private IAsciiCommandSynchronousResponder executingResponder;
        private IAsciiSerialTransport transport;

        /// <summary>
        /// How long <see cref="ExecuteCommand"/> waits for the end of a reply
        /// </summary>
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

        public AsciiCommander()
        {
        }

        /// <summary>
        /// The connection to the reader; null when there is none. Setting it stops listening to
        /// the previous transport, which is not disposed here.
        /// </summary>
        public IAsciiSerialTransport Transport
        {
            get { return transport; }
            set
            {
                var previous = transport;
                if (previous == value)
                {
                    return;
                }
                if (previous != null)
                {
                    previous.Received -= TransportReceived;
                }
                transport = value;
                if (value != null)
                {
                    value.Received += TransportReceived;
                    // Lines that arrived before anyone listened are handled now
                    ProcessAvailableLines(value);
                }
            }
        }

        /// <summary>
        /// Marks where in the chain the executing command's responder is asked
        /// </summary>
        public void AddSynchronousResponder()
        {
            AddResponder(new SynchronousResponderPlaceholder(this));
        }

        /// <summary>
        /// Adds a responder at the end of the chain
        /// </summary>
        public void AddResponder(IAsciiCommandResponder responder)
        {
            if (responder == null)
            {
                throw new ArgumentNullException("responder");
            }
            lock (chainLock)
            {
                responders.Add(responder);
            }
        }

        /// <summary>
        /// Sends the command line and blocks until the responder has seen the terminator of the
        /// reply; throws <see cref="TimeoutException"/> when it does not come within
        /// <see cref="CommandTimeout"/>. One command runs at a time.
        /// </summary>
        public void ExecuteCommand(IAsciiCommand command, IAsciiCommandSynchronousResponder responder)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            lock (executeLock)
            {
                var current = transport;
                if (current == null)
                {
                    throw new InvalidOperationException("No reader is connected");
                }

                if (responder != null)
                {
                    responder.ClearLastResponse();
                }
                lock (chainLock)
                {
                    executingResponder = responder;
                }
                try
                {
                    lineProcessed.Reset();
                    current.WriteLine(command.CommandLine);
                    if (responder == null)
                    {
                        return;
                    }

                    var deadline = DateTime.UtcNow + CommandTimeout;
                    while (!responder.IsResponseFinished)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            throw new TimeoutException("No reply to " + command.CommandLine);
                        }
                        // Woken by each handled line; the short poll also picks up lines whose
                        // Received event was raised before this transport was attached.
                        lineProcessed.Wait(left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
                        lineProcessed.Reset();
                        ProcessAvailableLines(current);
                    }
                }
                finally
                {
                    lock (chainLock)
                    {
                        executingResponder = null;
                    }
                }
            }
        }

        private void TransportReceived(object sender, EventArgs e)
        {
            var source = sender as IAsciiSerialTransport;
            if (source != null && source == transport)
            {
                ProcessAvailableLines(source);
            }
        }

        /// <summary>
        /// Reads every waiting line and passes it along the chain. Empty lines (keep-alives) are
        /// dropped.
        /// </summary>
        private void ProcessAvailableLines(IAsciiSerialTransport source)
        {
            lock (receiveLock)
            {
                while (source.IsLineAvailable)
                {
                    string text = source.ReadLine();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    var line = new AsciiResponseLine(text.TrimEnd('\r', '\n'));
                    ProcessReceivedLine(line, source.IsLineAvailable);
                    lineProcessed.Set();
                }
            }
        }

        private void ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            IAsciiCommandResponder[] chain;
            lock (chainLock)
            {
                chain = responders.ToArray();
            }
            foreach (var responder in chain)
            {
                if (responder.ProcessReceivedLine(line, moreLinesAvailable))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Stands in the chain for whichever command is being executed
        /// </summary>
        private class SynchronousResponderPlaceholder : IAsciiCommandResponder
        {
            private readonly AsciiCommander owner;

            public SynchronousResponderPlaceholder(AsciiCommander owner)
            {
                this.owner = owner;
            }

            public bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
            {
                IAsciiCommandSynchronousResponder current;
                lock (owner.chainLock)
                {
                    current = owner.executingResponder;
                }
                return current != null && current.ProcessReceivedLine(line, moreLinesAvailable);
            }
        }
    }
}
