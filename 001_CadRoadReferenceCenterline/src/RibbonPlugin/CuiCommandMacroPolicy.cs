/*
 * Builds the menu macro that runs a command. Null or blank input throws. Commands known to
 * CommandPreselectionPolicy get that policy's macro; any other command gets a plain cancel-and-run
 * macro.
 */
using System;
using CadRoadReferenceCenterline.Commands;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class CuiCommandMacroPolicy
    {
        internal static string Build(string command)
        {
            if (command == null || command.Trim().Length == 0)
            {
                throw new ArgumentException("Command is required.", "command");
            }
            if (CommandPreselectionPolicy.SupportsCommand(command))
            {
                return CommandPreselectionPolicy.BuildMenuMacro(command, false);
            }
            // Here "^C^C" cancels any running command, "_" asks for the global command name, and
            // the trailing space acts as Enter.
            return "^C^C_" + command + " ";
        }
    }
}
