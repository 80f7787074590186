/*
 * Checks how shortcut aliases saved in settings are written into acad.pgp and made live. The host
 * runs RDSHORTCUTAPPLY and the RDSHORTCUT dialog, then the tests inspect the output, acad.pgp and
 * settings.json. Direct calls to ShortcutAliasPgp show that CreatePlan validates aliases and
 * rewrites only the text between its own markers. They also show that BeginApply restores acad.pgp
 * when the replace or the reload fails; FailingReplace injects the replace failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CadRoadReferenceCenterline.Commands;
using CadRoadReferenceCenterline.CoreSettings;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class ShortcutTests
    {
        /// <summary>
        /// acad.pgp lives under the host folder's console support path. The tests compare it byte
        /// for byte.
        /// </summary>
        private static string Pgp(HostRun host) => Path.Combine(host.Folder, "config", "Autodesk", "AcCoreConsole", "Support", "acad.pgp");

        private static void SaveSettings(HostRun host, string bindings)
        {
            Directory.CreateDirectory(host.AppData);
            // Writes raw JSON holding only the bindings, so the run starts from exactly these
            // aliases.
            File.WriteAllText(Path.Combine(host.AppData, "settings.json"), "{\"ShortcutBindings\":[" + bindings + "]}");
        }

        [Fact]
        public void ApplyWritesTheSavedAliasesIntoAcadPgpLeavesConflictsOutAndTheAliasRuns()
        {
            HostRun host = new HostRun();
            // "hh" is applied upper-cased. SA and QSAVE conflict, so they are left out of both
            // acad.pgp and the settings.
            SaveSettings(host, "{\"CommandName\":\"RDCABOUT\",\"Shortcut\":\"hh\"},{\"CommandName\":\"RDAREA\",\"Shortcut\":\"SA\"},{\"CommandName\":\"RDWALL\",\"Shortcut\":\"QSAVE\"}");
            string output = host.Run("RDSHORTCUTAPPLY\nHH");

            Assert.Contains("与现有 PGP 别名或 AutoCAD 命令冲突，未保存/未应用：QSAVE, SA。已应用：HH。acad.pgp 备份：", output);
            string pgp = File.ReadAllText(Pgp(host));
            Assert.Contains("; --- CAD ROAD TOOLS SHORTCUTS BEGIN ---\nHH, *RDCABOUT\n; --- CAD ROAD TOOLS SHORTCUTS END ---", pgp);
            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 关于/帮助", output.Substring(output.IndexOf("Command: HH", StringComparison.Ordinal)));
            // QSAVE contains "SA", so this one check shows that neither conflicting alias was
            // saved.
            Assert.DoesNotContain("SA", File.ReadAllText(Path.Combine(host.AppData, "settings.json")));
        }

        [Fact]
        public void DialogOkAfterAnEditChangesAcadPgpAndSettingsAndTheNextRunLoadsThem()
        {
            HostRun host = new HostRun();
            // The edit is made in 全部命令, then the list is narrowed to another category before 确定.
            string output = host.Run("RDSHORTCUT\n>cell RDCENTERLINE 快捷命令 XC\n>select 帮助\n>click 确定");

            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 快捷键设置", output);
            Assert.Contains("快捷命令已保存并在当前 AutoCAD 会话生效。已应用：RA, RBP, RMC, RW, XC。", output);
            Assert.Contains("XC, *RDCENTERLINE", File.ReadAllText(Pgp(host)));
            Assert.Contains("{\"CommandName\":\"RDCENTERLINE\",\"Shortcut\":\"XC\"", File.ReadAllText(Path.Combine(host.AppData, "settings.json")));

            // A second apply reads the saved XC and reports the same aliases, with no backup
            // mentioned this time.
            string second = host.Run("RDSHORTCUTAPPLY");
            Assert.Contains("快捷命令已保存并在当前 AutoCAD 会话生效。已应用：RA, RBP, RMC, RW, XC。", second);
            Assert.DoesNotContain("备份", second);
        }

        [Fact]
        public void WhenTheSettingsCannotBeSavedAcadPgpIsRolledBack()
        {
            HostRun host = new HostRun();
            // An empty run creates acad.pgp so its bytes can be captured before the failing apply.
            host.Run("");
            byte[] original = File.ReadAllBytes(Pgp(host));
            // A directory at the settings path makes the settings save fail after acad.pgp has
            // been written.
            Directory.CreateDirectory(Path.Combine(host.AppData, "settings.json"));
            string output = host.Run("RDSHORTCUTAPPLY");

            Assert.Contains("快捷命令未保存/未应用：设置文件保存失败，快捷命令未保存。", output);
            Assert.Contains("；acad.pgp 已恢复。", output);
            Assert.Equal(original, File.ReadAllBytes(Pgp(host)));
        }

        [Fact]
        public void PlanRefusesDuplicateAliasesAndBadMarkersAndReplacesItsOwnBlock()
        {
            // "ra" and "RA " count as the same alias, ignoring case and surrounding space.
            var duplicate = ShortcutAliasPgp.CreatePlan("", new[] { new ShortcutBinding("RDAREA", "ra"), new ShortcutBinding("RDWALL", "RA ") });
            Assert.False(duplicate.IsValid);
            Assert.Contains("快捷命令重复（大小写不敏感）：RA", duplicate.Errors);

            string twoBlocks = ShortcutAliasPgp.BeginMarker + "\n" + ShortcutAliasPgp.EndMarker + "\n" + ShortcutAliasPgp.BeginMarker + "\n" + ShortcutAliasPgp.EndMarker + "\n";
            // Two marker blocks make the plan invalid.
            Assert.False(ShortcutAliasPgp.CreatePlan(twoBlocks, new ShortcutBinding[0]).IsValid);

            string source = "L, *LINE\n" + ShortcutAliasPgp.BeginMarker + "\nOLD, *RDAREA\n" + ShortcutAliasPgp.EndMarker + "\n; tail\n";
            var plan = ShortcutAliasPgp.CreatePlan(source, new[] { new ShortcutBinding("RDAREA", "QA"), new ShortcutBinding("RDWALL", "L") });
            Assert.Equal(new[] { "L" }, plan.ConflictingAliases);
            // Only the text between the markers changes. L, *LINE and the tail stay, while L,
            // which is already taken, is listed as a conflict and left out.
            Assert.Equal("L, *LINE\n" + ShortcutAliasPgp.BeginMarker + "\nQA, *RDAREA\n" + ShortcutAliasPgp.EndMarker + "\n; tail\n", plan.UpdatedText);
        }

        [Fact]
        public void AFailedReplaceLeavesAcadPgpAsItWasAndAFailedReloadRestoresIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cadroad-pgp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "acad.pgp");
            File.WriteAllText(path, "L, *LINE\n", new UTF8Encoding(false));
            byte[] original = File.ReadAllBytes(path);
            var bindings = new[] { new ShortcutBinding("RDAREA", "QA") };

            var replaceFails = ShortcutAliasPgp.BeginApply(path, bindings, () => { }, new FailingReplace());
            Assert.False(replaceFails.Succeeded);
            Assert.StartsWith("原子写入 acad.pgp 失败：", replaceFails.Error);
            Assert.Equal(original, File.ReadAllBytes(path));
            // After the failed replace, the folder holds only acad.pgp.
            Assert.Single(Directory.GetFiles(folder));

            int reloads = 0;
            // The first reload throws. The count of 2 shows that the apply reloads once more after
            // restoring from the backup.
            var reloadFails = ShortcutAliasPgp.BeginApply(path, bindings, () => { if (reloads++ == 0) throw new InvalidOperationException("RE-INIT"); }, new ShortcutPgpFileOperations());
            Assert.False(reloadFails.Succeeded);
            Assert.Contains("；已从备份恢复原文件和原别名。", reloadFails.Error);
            Assert.Equal(original, File.ReadAllBytes(path));
            Assert.Equal(2, reloads);
        }

        /// <summary>
        /// Delegates every file operation to the real implementation except Replace, which throws
        /// IOException.
        /// </summary>
        private sealed class FailingReplace : IShortcutPgpFileOperations
        {
            private readonly ShortcutPgpFileOperations _files = new ShortcutPgpFileOperations();
            public bool Exists(string path) => _files.Exists(path);
            public ShortcutPgpText ReadAllText(string path, Encoding fallbackEncoding) => _files.ReadAllText(path, fallbackEncoding);
            public void WriteAllText(string path, string text, Encoding encoding) => _files.WriteAllText(path, text, encoding);
            public void Replace(string sourcePath, string destinationPath, string backupPath) => throw new IOException("disk full");
            public void Copy(string sourcePath, string destinationPath) => _files.Copy(sourcePath, destinationPath);
            public void Delete(string path) => _files.Delete(path);
        }
    }
}
