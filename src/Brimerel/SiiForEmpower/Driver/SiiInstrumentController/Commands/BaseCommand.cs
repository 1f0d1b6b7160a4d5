/*
 * Shared base for queued commands: each one starts in the NotSent state, and all of them share one
 * logger named after this base type.
 */
using System.Reflection;
using log4net;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    public abstract class BaseCommand
    {
        internal BaseCommand()
        {
            CmdState = CommandState.NotSent;
        }

        public CommandState CmdState { get; set; }

        internal static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
