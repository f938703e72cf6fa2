using System;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Follows the reply to one command: "CS:" naming the command starts it, "OK:" or "ER:" ends
    /// it, and the lines between go to the command. Lines outside a reply of this command are left
    /// to other responders.
    /// </summary>
    public class AsciiCommandResponder : IAsciiCommandSynchronousResponder
    {
        private readonly AsciiCommandBase command;
        private bool started;

        public AsciiCommandResponder(AsciiCommandBase command)
        {
            this.command = command;
        }

        /// <summary>
        /// Raised when the reader starts the command
        /// </summary>
        public event EventHandler CommandStarted;

        /// <summary>
        /// Raised when the reply has ended, after all its lines were handled
        /// </summary>
        public event EventHandler CommandComplete;

        public bool IsResponseFinished { get; private set; }

        /// <summary>
        /// True when the last reply ended with "OK:"
        /// </summary>
        public bool IsSuccessful { get; private set; }

        public void ClearLastResponse()
        {
            started = false;
            IsResponseFinished = false;
            IsSuccessful = false;
            command.ResponseStarted();
        }

        public bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            if (line.Header == "CS")
            {
                if (line.Value == command.CommandName || line.Value.StartsWith(command.CommandName + " ", StringComparison.Ordinal))
                {
                    ClearLastResponse();
                    started = true;
                    Raise(CommandStarted);
                    return true;
                }
                return false;
            }
            if (!started)
            {
                return false;
            }
            switch (line.Header)
            {
                case "OK":
                    Finish(true);
                    return true;
                case "ER":
                    Finish(false);
                    return true;
                default:
                    return command.ProcessResponseLine(line);
            }
        }

        private void Finish(bool successful)
        {
            command.ResponseFinished();
            started = false;
            IsSuccessful = successful;
            IsResponseFinished = true;
            Raise(CommandComplete);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(command, EventArgs.Empty);
            }
        }
    }
}
