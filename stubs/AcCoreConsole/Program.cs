// Entry point of the AutoCAD Core Console stand-in (see AcCoreConsoleStandIn.HostSession). Not AutoCAD.
namespace AcCoreConsoleStandIn
{
    internal static class Program
    {
        [System.STAThread]
        private static int Main(string[] args) => HostSession.Run(args);
    }
}
