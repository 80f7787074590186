/*
 * Drives the IME auto-switch runtime by feeding it command start, end and cancel events. The
 * runtime is an ImeAutoSwitchRuntime built from a settings file and a recording adapter, and the
 * tests check in order the layouts the adapter is asked to apply. One test instead runs the whole
 * host with switching enabled and checks that an adapter failure shows up only as a trace line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CadRoadReferenceCenterline.Ime;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class ImeAutoSwitchTests
    {
        private const string Settings = "{\"SchemaVersion\":1,\"Enabled\":true," +
            "\"EnglishState\":{\"LayoutId\":\"00000409\",\"IsOpen\":false,\"ConversionMode\":0,\"SentenceMode\":0,\"KeyboardLayoutHandle\":67699721}," +
            "\"ChineseState\":{\"LayoutId\":\"00000804\",\"IsOpen\":true,\"ConversionMode\":1,\"SentenceMode\":8,\"KeyboardLayoutHandle\":134481924}}";

        [Fact]
        public void WithSwitchingOnTheHostCommandsReachTheWindowsAdapterWhoseFailureIsOnlyTraced()
        {
            HostRun host = new HostRun();
            Directory.CreateDirectory(host.AppData);
            // The settings file is written into the host's AppData folder before the command runs.
            File.WriteAllText(Path.Combine(host.AppData, "ime-auto-switch.json"), Settings);
            string output = host.Run("RDPAVEMENTHIGHWAY");

            // A trace line naming a System exception type is expected, while the command's own
            // message still appears and no unhandled exception escapes.
            Assert.Contains("CadRoadReferenceCenterline.IME: System.", output);
            Assert.Contains("本产品已停用路面设计整合", output);
            Assert.DoesNotContain("Unhandled exception", output);
        }

        [Fact]
        public void TextCommandsSwitchToChineseAndTheCommandLineBackToEnglish()
        {
            var adapter = new RecordingAdapter();
            var runtime = new ImeAutoSwitchRuntime(new ImeAutoSwitchSettingsStore(Write(Settings)), adapter);

            // Trace of the six layouts. _MTEXT starts and gives Chinese, and the transparent 'ZOOM
            // gives English. Ending ZOOM returns to Chinese because MTEXT is still running, and
            // ending MTEXT gives English. LINE adds nothing, DDEDIT gives Chinese, and cancelling
            // a different command name gives English again.
            Assert.Equal(ImeSwitchOutcome.Applied, runtime.OnCommandStarted("_MTEXT").Outcome);
            runtime.OnCommandStarted("'ZOOM");
            runtime.OnCommandEnded("ZOOM");
            runtime.OnCommandEnded("MTEXT");
            // LINE is not a text command, so nothing is applied and the layout list does not grow.
            Assert.Equal(ImeSwitchOutcome.NoContextChange, runtime.OnCommandStarted("LINE").Outcome);
            runtime.OnCommandStarted("DDEDIT");
            runtime.OnCommandCancelled("SOMETHINGELSE");
            Assert.Equal(new[] { "00000804", "00000409", "00000804", "00000409", "00000804", "00000409" }, adapter.Layouts);

            // With Fails set the adapter records nothing, and its diagnostic is passed through
            // unchanged in the result.
            adapter.Fails = true;
            ImeSwitchResult failed = runtime.OnCommandStarted("TEXT");
            Assert.Equal(ImeSwitchOutcome.PlatformFailed, failed.Outcome);
            Assert.Equal("no IME", failed.Diagnostic);
        }

        [Fact]
        public void SwitchingStaysOffWithoutTwoValidStatesOrTheKnownSchema()
        {
            var adapter = new RecordingAdapter();
            // Four settings that must each turn switching off: a Chinese layout id shorter than
            // eight digits, a zero Chinese layout handle, an unknown schema version and
            // unparseable JSON.
            foreach (string settings in new[] { Settings.Replace("\"00000804\"", "\"804\""), Settings.Replace("134481924", "0"), Settings.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":2"), "{broken" })
            {
                var runtime = new ImeAutoSwitchRuntime(new ImeAutoSwitchSettingsStore(Write(settings)), adapter);
                Assert.Equal(ImeSwitchOutcome.IgnoredDisabled, runtime.OnCommandStarted("TEXT").Outcome);
            }
            // One adapter is shared by all four runtimes, so an empty list shows that none of them
            // applied anything.
            Assert.Empty(adapter.Layouts);
        }

        private static string Write(string json)
        {
            // A fresh temp file per call keeps runtimes from reading each other's settings; the
            // files are not deleted.
            string path = Path.Combine(Path.GetTempPath(), "cadroad-ime-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return path;
        }

        private sealed class RecordingAdapter : IImePlatformAdapter
        {
            public readonly List<string> Layouts = new List<string>();
            public bool Fails;
            public ImePlatformResult Apply(ImeInputState target)
            {
                if (Fails) return ImePlatformResult.Failure("no IME");
                Layouts.Add(target.LayoutId);
                return ImePlatformResult.Success();
            }
        }
    }
}
