/*
 * Runs an ASCII command through a commander, passing the command's own Responder, and returns the
 * same command instance, either on the calling thread or via Task.Run.
 */
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Commands;

namespace ObleMex.Rfid.AsciiProtocol
{
    public static class ExecuteExtensions
    {
        public static TCommand Execute<TCommand>(this IAsciiCommander commander, TCommand command)
            where TCommand : AsciiCommandBase
        {
            commander.ExecuteCommand(command, command.Responder);
            return command;
        }

        public static Task<TCommand> ExecuteAsync<TCommand>(this IAsciiCommander commander, TCommand command)
            where TCommand : AsciiCommandBase
        {
            // The task faults if Execute throws.
            return System.Threading.Tasks.Task.Run(() => commander.Execute(command));
        }
    }
}
