/*
 * Runs plug-in commands through HostRun, which takes a newline-separated command script, returns
 * the console output and reads the plug-in's log files by name. The checks cover the replies to
 * the file-tab, about and pavement commands. They also check that the logs record startup, a
 * dispatched command and shutdown at the end of the run.
 */
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class StartupTests
    {
        [Fact]
        public void NetloadInitializesEverySubsystemAndTerminateRunsAtExit()
        {
            HostRun host = new HostRun();
            // One run covers startup, both commands and the shutdown, so the log assertions below
            // see the whole lifetime.
            string output = host.Run("RDCFILETAB\nRDCABOUT");

            Assert.DoesNotContain("Unhandled exception", output);
            Assert.Contains("Command: _.FILETAB", output);
            Assert.Contains("已请求显示 AutoCAD 原生 FILETAB。", output);
            string menuLog = host.Log("Menu.log");
            Assert.Contains("Legacy classic menu cleanup", menuLog);
            Assert.Contains("UI dispatch monitor initialized", menuLog);
            Assert.Contains("Entry dispatch: Command=RDCABOUT", menuLog);
            Assert.Contains("Classic menu host terminated.", menuLog);
            Assert.Contains("PARTIAL_INIT", host.Log("CuiMenu.log"));
        }

        [Fact]
        public void BeforeAutoCad2014NoNativeFileTabIsRequested()
        {
            // Version 18.2 runs the host as a release before 2014, where the command only reports
            // that no native FILETAB exists and never sends _.FILETAB.
            string output = new HostRun().Run("RDCFILETAB", version: "18.2");

            Assert.Contains("当前 AutoCAD 版本不提供原生 FILETAB 命令。", output);
            Assert.DoesNotContain("_.FILETAB", output);
        }

        [Fact]
        public void PavementCommandsSayTheFeatureMovedToItsOwnProduct()
        {
            string output = new HostRun().Run("RDPAVEMENTHIGHWAY\nRDPAVEMENTURBAN");

            // Splitting on the message and subtracting one counts its occurrences, so each of the
            // two commands must print it once, two in total.
            Assert.Equal(2, output.Split(new[] { "本产品已停用路面设计整合，请使用独立路面设计产品。" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void AboutOpensAWindowWithTheHelpText()
        {
            string output = new HostRun().Run("RDCABOUT");

            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 关于/帮助", output);
            Assert.Contains("生成参考中线", output);
            Assert.Contains("Button: 确定", output);
        }
    }
}
