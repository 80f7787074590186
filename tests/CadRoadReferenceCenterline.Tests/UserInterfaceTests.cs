/*
 * Drives the plug-in's user interface through HostRun scripts: the ribbon, menus mounted from the
 * built bundle, the Office worker found inside the bundle, the 18.2 menu mapping and the 18.2
 * document-tab palette. Tests that need the bundle first copy the build output into the host
 * folder's ApplicationPlugins tree with WithBundle. The refresh gate, mount and workspace planners
 * and macro policies are called directly with hand-made inputs. The last test builds menus on the
 * COM objects returned by AcAp.AcadApplication.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Interop;
using CadRoadReferenceCenterline.Plugin;
using Xunit;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadRoadReferenceCenterline.Tests
{
    /// <summary>Ribbon tab, classic menus from the partial CUIx (bundle) and the pre-2014 document tabs.</summary>
    public class UserInterfaceTests
    {
        /// <summary>
        /// Top-level titles of the six owned menus with their accelerator markers; each must appear
        /// as a line of its own in the MENUBAR listing.
        /// </summary>
        private static readonly string[] OwnedMenus = { "道路工具(&R)", "常用工具(&C)", "图层工具(&L)", "挡土墙工具(&W)", "批量打印(&B)", "帮助(&H)" };

        /// <summary>A host run with the built bundle installed where AutoCAD looks for application plug-ins.</summary>
        private static HostRun WithBundle()
        {
            HostRun host = new HostRun();
            string source = Path.Combine(HostRun.Root, "bin", "CadRoadReferenceCenterline.bundle");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring(source.Length + 1) strips the source folder and its separator, so the
                // bundle's relative layout is kept; File.Copy is called without overwrite, so a
                // file already at the target would throw.
                string target = Path.Combine(host.Folder, "config", "Autodesk", "ApplicationPlugins", "CadRoadReferenceCenterline.bundle", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return host;
        }

        [Fact]
        public void RibbonTabListsAllButtonsAndAClickRunsTheCommand()
        {
            // The second script line is a ribbon button caption, and entering it clicks that
            // button.
            string output = new HostRun().Run("RIBBON\n关于/帮助");

            Assert.Contains("Tab: 筑衡云道路CAD整合插件 1.0 [CadRoadReferenceCenterline.RibbonTab] (active)", output);
            // Splitting on the RD ID prefix and subtracting one counts the listed plug-in buttons:
            // exactly 26.
            Assert.Equal(26, output.Split(new[] { "[CadRoadReferenceCenterline.RD" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Command: RDCABOUT", output);
            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 关于/帮助", output);
        }

        [Fact]
        public void BundleMenusAreMountedAndPickingAnItemRunsItsMacro()
        {
            HostRun host = WithBundle();
            string output = host.Run("MENUBAR\n帮助\n关于/帮助\nMENUBAR\n常用工具\n单行文字居中");

            // Only output from the first MENUBAR command onward is searched, and wrapping each
            // title in newlines requires it as a whole listing line.
            string firstListing = output.Substring(output.IndexOf("Command: MENUBAR", StringComparison.Ordinal));
            foreach (string menu in OwnedMenus) Assert.Contains("\n" + menu + "\n", firstListing);
            // Picking a menu item runs its macro, which enters the command with a leading
            // underscore.
            Assert.Contains("Command: _RDCABOUT", output);
            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 关于/帮助", output);
            Assert.Contains("Command: _RDTEXTCENTER", output);
            Assert.Contains("Entry dispatch: Command=RDCABOUT", host.Log("Menu.log"));
        }

        [Fact]
        public void ABundleStartedPlugInFindsTheOfficeWorkerBesideItInTheBundle()
        {
            HostRun host = WithBundle();
            File.WriteAllText(host.PathOf("report.docx"), "Word is needed to open this");
            // With netload: false the plug-in comes only from the copied bundle, so the worker has
            // to be located beside it there; the .docx holds plain text, so opening it needs
            // Office.
            string output = host.Run("RDBATCHPLOT\n>set device DWG To PDF.pc3\n>set media ISO_full_bleed_A3_(420.00_x_297.00_MM)\n>set styleSheet monochrome.ctb\n" +
                ">click 添加Office文档...\n>type " + host.PathOf("report.docx") + "\n>click Open\n>click 关闭", netload: false);

            Assert.Contains("report.docx 不可输出：", output); // the worker's own answer: Office cannot be had here
            // The worker's file name must not appear, so a message naming the worker file itself
            // fails the test.
            Assert.DoesNotContain("CadRoadReferenceCenterline.OfficeWorker.exe", output);
        }

        [Fact]
        public void OnAutoCad2012TheBundleMenuIsMappedIntoTheMainCuiThenUnloaded()
        {
            HostRun host = WithBundle();
            // Twenty MENUBAR commands separated by empty lines give the run many command cycles,
            // and the owned menu title must not show as a line in any of the listings.
            string output = host.Run(string.Concat(Enumerable.Repeat("MENUBAR\n\n", 20)), version: "18.2");

            Assert.Contains("Menu group CADROAD2 loaded", output);
            Assert.DoesNotContain("\n道路工具(&R)\n", output);
            string log = host.Log("CuiMenu.log");
            Assert.Contains("WORKSPACE_MAPPING_RESULT; Added=6; StartupVisibility=Hidden", log);
            Assert.Contains("PARTIAL_STARTUP_HIDDEN; MenuGroup=CADROAD2; State=NotLoaded", log);
            // Exactly one backup of the main acad CUIx is written to the 18.2 Support folder when
            // the owned popups are mapped into it.
            Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "config", "Autodesk", "AutoCAD R18.2", "Support"), "acad.cadroad2-before-*.cuix"));
        }

        [Fact]
        public void DocumentTabsBeforeAutoCad2014SwitchCloseAndAddDrawings()
        {
            HostRun host = new HostRun();
            // On 18.2 the plug-in shows its own tab palette; each PALETTES prints one listing,
            // Drawing1/× is the close button of the Drawing1 tab, and + adds a drawing.
            string output = host.Run("RDCTABS\nQNEW\nPALETTES\ndrawing\nQSAVE\nPALETTES\nDrawing1/×\nPALETTES\n+\nPALETTES\n", version: "18.2");

            // Splitting on the palette header yields the text before the first listing plus one
            // piece per listing: five pieces for four PALETTES commands, each also holding what
            // the following script lines printed.
            string[] listings = output.Split(new[] { "[palette] CAD整合插件图纸标签 (docked Top)" }, StringSplitOptions.None);
            Assert.Contains("[palette shown] CAD整合插件图纸标签", listings[0]);
            Assert.Equal(5, listings.Length);
            Assert.Contains("Button: Drawing1", listings[1]);
            Assert.Contains("Saved " + host.PathOf("drawing.dwg"), listings[1]);
            Assert.Contains("Command: _.CLOSE", listings[2]);
            Assert.DoesNotContain("Drawing1", listings[3]);
            Assert.Contains("Button: Drawing2", listings[4]);
            Assert.Contains("FOCUS_RESTORE_FAILED", host.Log("DocumentTabs.log"));
            // Without the 18.2 version argument, RDCTABS shows no palette.
            Assert.DoesNotContain("[palette shown]", new HostRun().Run("RDCTABS"));
        }

        [Fact]
        public void RefreshGateLetsOneRefreshAtATimeSettleAndStopsAtItsLimit()
        {
            // A limit of 1 allows a single refresh over the gate's lifetime.
            PartialCuiMenuRefreshGate gate = new PartialCuiMenuRefreshGate(1);

            // Only some system variables schedule a refresh: CLAYER does not, WSCURRENT does even
            // in lower case, and none does while a refresh is running.
            Assert.False(gate.ShouldScheduleSystemVariableChange("CLAYER"));
            Assert.True(gate.ShouldScheduleSystemVariableChange("wscurrent"));
            Assert.True(gate.TryBeginRefresh());
            Assert.False(gate.ShouldScheduleSystemVariableChange("MENUNAME"));
            gate.CompleteRefresh();
            // After a refresh the gate needs one settling idle, consumed once; with the single
            // refresh spent, none begins again, and completing a refresh that was never begun
            // throws.
            Assert.False(gate.TryBeginRefresh());
            Assert.True(gate.ConsumeSettlingIdle());
            Assert.False(gate.ConsumeSettlingIdle());
            Assert.False(gate.TryBeginRefresh());
            Assert.Throws<InvalidOperationException>(() => gate.CompleteRefresh());
        }

        [Fact]
        public void MountPlanListsOwnedPopupsMissingFromTheMenuBarAndRefusesAmbiguity()
        {
            // Build takes the owned popups, the menu-bar entries, the expected count and an
            // equality test; reference equality decides here which objects are the same popup.
            object a = new object(), b = new object(), c = new object();
            Func<object, object, bool> same = ReferenceEquals;

            // b is already on the bar and the fresh object matches nothing, so a and c, at indexes
            // 0 and 2, are missing.
            Assert.Equal(new[] { 0, 2 }, PartialCuiOwnedPopupMountPlanner.Build(new[] { a, b, c }, new[] { new object(), b }, 3, same).MissingIndexes);
            Assert.True(PartialCuiOwnedPopupMountPlanner.Build(new[] { a, b, c }, new[] { a, b, c }, 3, same).IsAlreadyMounted);
            // Refused as ambiguous: two owned popups where three are expected, a duplicated owned
            // popup, and an owned popup on the bar twice.
            Assert.True(PartialCuiOwnedPopupMountPlanner.Build(new[] { a, b }, new object[0], 3, same).IsAmbiguous);
            Assert.True(PartialCuiOwnedPopupMountPlanner.Build(new[] { a, a, c }, new object[0], 3, same).IsAmbiguous);
            Assert.True(PartialCuiOwnedPopupMountPlanner.Build(new[] { a, b, c }, new[] { a, a }, 3, same).IsAmbiguous);
        }

        [Fact]
        public void WorkspacePlanListsMissingOwnedPopupsPerWorkspaceAndRefusesAmbiguity()
        {
            // Every expected popup UID under the lower-case group cadroad2, plus an unrelated ACAD
            // popup, makes a complete workspace.
            WorkspacePopMenuReference[] all = WorkspacePopMenuPlanner.ExpectedPopupUids.Select(u => new WorkspacePopMenuReference("cadroad2", u))
                .Concat(new[] { new WorkspacePopMenuReference("ACAD", "ID_MnFile") }).ToArray();
            WorkspacePopMenuPlan plan = WorkspacePopMenuPlanner.Build(new[]
            {
                new WorkspacePopMenuSnapshot("WS1", "Drafting", all),
                new WorkspacePopMenuSnapshot("WS2", "Classic", new[] { new WorkspacePopMenuReference("CADROAD2", "CADROAD2_MENU_1") }),
            });

            Assert.False(plan.IsAmbiguous);
            // WS1 counts as complete although its group is written cadroad2, so group names match
            // regardless of case; WS2 lacks popups 2 to 6, and only those are planned.
            Assert.Equal(new[] { "CADROAD2_MENU_2", "CADROAD2_MENU_3", "CADROAD2_MENU_4", "CADROAD2_MENU_5", "CADROAD2_MENU_6" }, plan.Missing.Select(m => m.PopupUid));
            Assert.All(plan.Missing, m => Assert.Equal("WS2", m.WorkspaceId));
            Assert.True(WorkspacePopMenuPlanner.Build(new[] { new WorkspacePopMenuSnapshot("WS1", "A", all) }).IsAlreadyValid);
            // Refused as ambiguous: no workspaces, two IDs differing only in case, an unexpected
            // CADROAD2_MENU_7, and a duplicated reference.
            Assert.True(WorkspacePopMenuPlanner.Build(new WorkspacePopMenuSnapshot[0]).IsAmbiguous);
            Assert.True(WorkspacePopMenuPlanner.Build(new[] { new WorkspacePopMenuSnapshot("WS1", "A", all), new WorkspacePopMenuSnapshot("ws1", "B", all) }).IsAmbiguous);
            Assert.True(WorkspacePopMenuPlanner.Build(new[] { new WorkspacePopMenuSnapshot("WS1", "A", all.Concat(new[] { new WorkspacePopMenuReference("CADROAD2", "CADROAD2_MENU_7") }).ToArray()) }).IsAmbiguous);
            Assert.True(WorkspacePopMenuPlanner.Build(new[] { new WorkspacePopMenuSnapshot("WS1", "A", all.Concat(all.Take(1)).ToArray()) }).IsAmbiguous);
        }

        [Fact]
        public void MacroPoliciesGiveCaretMacrosForCuiEtxForComAndDieselForPreselectionCommands()
        {
            // CUI macros use caret codes: ^C^C cancels any active command before the underscored
            // name and its trailing space.
            Assert.Equal("^C^C_RDCENTERLINE ", CuiCommandMacroPolicy.Build("RDCENTERLINE"));
            // A preselection command gets a DIESEL macro that cancels only while CMDACTIVE is set,
            // so an idle command line keeps the selection, and ^Z suppresses the space that would
            // otherwise end the macro.
            Assert.Equal("$M=$(if,$(getvar,cmdactive),^C^C,_RDTEXTCENTER )^Z", CuiCommandMacroPolicy.Build("RDTEXTCENTER"));
            Assert.Equal("\u0003\u0003RDCENTERLINE ", ClassicCommandMacroPolicy.Build(25, "RDCENTERLINE"));
            Assert.Equal("$M=$(if,$(getvar,cmdactive),\u0003\u0003,_RDTEXTCENTER )\u001A", ClassicCommandMacroPolicy.Build(18, "RDTEXTCENTER"));
            Assert.Throws<ArgumentException>(() => CuiCommandMacroPolicy.Build(" "));
        }

        [Fact]
        public void LegacyTopLevelMenusAreRemovedOnlyWhenAllSixAreExactlyTheOwnedEtxMenus()
        {
            AcadApplication application = (AcadApplication)AcAp.AcadApplication;
            AcadPopupMenus menus = application.MenuGroups.Load(Path.Combine(HostRun.Root, "bin", "CadRoadReferenceCenterline.cuix")).Menus;
            foreach (PluginMenuGroupDefinition group in PluginMenuDefinition.Groups)
            {
                AcadPopupMenu menu = menus.Add(group.Title);
                for (int i = 0; i < group.Items.Length; i++) menu.AddMenuItem(i, group.Items[i].ClassicCaption, "\u0003\u0003" + group.Items[i].Command + " ");
                menu.InsertInMenuBar(application.MenuBar.Count);
            }
            // An extra item on the last added menu means that menu no longer matches the owned
            // definition exactly.
            AcadPopupMenuItem customized = menus.Item(menus.Count - 1).AddMenuItem(9, "我的命令", "\u0003\u0003MYCMD ");

            // With one menu customized, nothing is removed and all 12 popups stay; once the item
            // is deleted, all six added menus go and the menu bar is empty.
            Assert.False(ClassicMenuSynchronizer.TryRemoveExactOwnedTopLevelMenus(application.MenuBar, menus, PluginMenuDefinition.Groups, null));
            Assert.Equal(12, menus.Count);
            customized.Delete();
            Assert.True(ClassicMenuSynchronizer.TryRemoveExactOwnedTopLevelMenus(application.MenuBar, menus, PluginMenuDefinition.Groups, null));
            Assert.Equal(6, menus.Count);
            Assert.Equal(0, application.MenuBar.Count);
        }
    }
}
