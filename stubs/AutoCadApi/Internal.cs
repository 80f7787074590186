// Stand-in for AutoCAD's Autodesk.AutoCAD.Internal (written from the plug-in's calls; not AutoCAD).
using AcCoreConsoleStandIn;

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>What a name stands for at the command line; zero when it is no command.</summary>
    public enum CommandTypeFlags
    {
        NoCommand = 0,
        HostCommand = 1,
        LoadedCommand = 2,
    }

    public static partial class Utils
    {
        /// <summary>Answers from the commands the host knows: its own and those of the loaded assemblies.</summary>
        public static CommandTypeFlags IsCommandNameInUse(string name) => (CommandTypeFlags)HostSession.CommandTypeOf(name);
    }
}
