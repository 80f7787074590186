// Part of the AutoCAD stand-in host: the user interface a plug-in adds to, shown at the command line. At start the
// host loads the user's main CUIx (MENUNAME; written with the stand-in's own small main menu when missing) and the
// bundles in %APPDATA%/Autodesk/ApplicationPlugins (PackageContents.xml: .Net modules loaded at startup, CuiX menus).
// Host commands: RIBBON lists the ribbon and clicks a button by its text or id; MENUBAR lists the menu bar and picks
// an item, running its macro; PALETTES lists the shown palette windows and clicks a button in them. A click is no
// command: it runs with no command active, as a click at AutoCAD's command prompt. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsoleStandIn
{
    public static partial class HostSession
    {
        private const string DefaultMainMenuGroup =
            "<MenuGroup Name=\"ACAD\"><PopMenu ElementID=\"ID_MnFile\" Name=\"&amp;File\">" +
            "<MenuItem Name=\"&amp;New\" Macro=\"^C^C_qnew \" /><MenuItem Name=\"&amp;Open...\" Macro=\"^C^C_open \" />" +
            "<MenuItem Name=\"&amp;Save\" Macro=\"^C^C_qsave \" /><Separator /><MenuItem Name=\"&amp;Close\" Macro=\"^C^C_close \" />" +
            "</PopMenu></MenuGroup>";
        private const string DefaultWorkspaces =
            "<WorkspaceRoot><Workspace UID=\"WS_Drafting\"><Name>Drafting &amp; Annotation</Name>" +
            "<WSPopRoot><WSPop MenuGroup=\"ACAD\" pUID=\"ID_MnFile\" /></WSPopRoot></Workspace></WorkspaceRoot>";
        private const string DefaultHeader = "<CustSection><Header><CommonConfiguration><CommonItems /></CommonConfiguration></Header></CustSection>";

        /// <summary>Registers the user-interface commands, loads the main menu and the application bundles, then waits at the prompt (Idle).</summary>
        internal static void StartUserInterface()
        {
            RegisterHostCommand("RIBBON", ShowRibbon);
            RegisterHostCommand("MENUBAR", ShowMenuBar);
            RegisterHostCommand("PALETTES", ShowPalettes);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string support = Path.Combine(appData, "Autodesk", "AutoCAD R" + CoreApp.Version.ToString(2), "Support");
            if (!File.Exists(Path.Combine(support, "acad.cuix")))
            {
                Directory.CreateDirectory(support);
                new CustomizationSection(Path.Combine(support, "acad.cuix"), ("MenuGroup.cui", DefaultMainMenuGroup),
                    ("WorkspaceRoot.cui", DefaultWorkspaces), ("Header.cui", DefaultHeader)).Save();
            }
            CoreApp.SetSystemVariable("MENUNAME", Path.Combine(support, "acad"));
            AcadApplication.Instance.ReloadAllMenus();
            string plugins = Path.Combine(appData, "Autodesk", "ApplicationPlugins");
            foreach (string bundle in (Directory.Exists(plugins) ? Directory.GetDirectories(plugins, "*.bundle") : new string[0]).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                string contents = Path.Combine(bundle, "PackageContents.xml");
                if (!File.Exists(contents)) continue;
                // Every ComponentEntry is considered, with any RuntimeRequirements ignored.
                // AutoCAD skips components whose requirements, such as platform or release range,
                // do not match the running program.
                foreach (XElement entry in XDocument.Load(contents).Descendants("ComponentEntry"))
                {
                    string module = Path.GetFullPath(Path.Combine(bundle, (string)entry.Attribute("ModuleName") ?? ""));
                    string type = (string)entry.Attribute("AppType");
                    try
                    {
                        if (type == "CuiX" && AcadApplication.Instance.MenuGroups.Groups.Any(g => string.Equals(g.MenuFileName, module, StringComparison.OrdinalIgnoreCase))) continue;
                        if (type == "CuiX") WriteLine("Menu group " + AcadApplication.Instance.MenuGroups.Load(module).Name + " loaded from " + module);
                        else if (type == ".Net" && string.Equals((string)entry.Attribute("LoadOnAutoCADStartup"), "True", StringComparison.OrdinalIgnoreCase)) NetLoad(module);
                    }
                    catch (System.Exception ex) { WriteLine("Cannot load " + module + ": " + ex.Message); }
                }
            }
            CoreApp.RaiseIdle();
        }

        private static void ShowRibbon()
        {
            List<RibbonCommandItem> buttons = new List<RibbonCommandItem>();
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs.Where(t => t.IsVisible))
            {
                WriteLine("Tab: " + tab.Title + " [" + tab.Id + "]" + (tab.IsActive ? " (active)" : ""));
                foreach (RibbonPanel panel in tab.Panels.Where(p => p.IsVisible && p.Source != null))
                {
                    WriteLine("  Panel: " + panel.Source.Title);
                    List<string> row = new List<string>();
                    ListRibbonItems(panel.Source.Items, buttons, row);
                    if (row.Count > 0) WriteLine("    " + string.Join(" | ", row));
                }
            }
            string key = Ask("Button to click (text or id, Enter for none): ");
            if (string.IsNullOrEmpty(key)) return;
            RibbonCommandItem button = buttons.FirstOrDefault(b => b.Text == key || b.Id == key);
            if (button == null || !button.IsEnabled || button.CommandHandler == null) { Write("No such ribbon button.\n"); return; }
            Click(() => { if (button.CommandHandler.CanExecute(button)) button.CommandHandler.Execute(button); });
        }

        private static void ListRibbonItems(IEnumerable<RibbonItem> items, List<RibbonCommandItem> buttons, List<string> row)
        {
            foreach (RibbonItem item in items.Where(i => i.IsVisible))
            {
                if (item is RibbonRowPanel rowPanel) ListRibbonItems(rowPanel.Items, buttons, row);
                else if (item is RibbonRowBreak && row.Count > 0) { WriteLine("    " + string.Join(" | ", row)); row.Clear(); }
                else if (item is RibbonCommandItem button) { buttons.Add(button); row.Add(button.Text + " [" + button.Id + "]"); }
            }
        }

        private static void ShowMenuBar()
        {
            List<AcadPopupMenu> bar = Enumerable.Range(0, AcadApplication.Instance.MenuBar.Count).Select(AcadApplication.Instance.MenuBar.Item).ToList();
            foreach (AcadPopupMenu menu in bar) { WriteLine(menu.Name); ListMenu(menu, "  "); }
            string name = Ask("Menu to open (Enter for none): ");
            if (string.IsNullOrEmpty(name)) return;
            AcadPopupMenu open = bar.FirstOrDefault(m => SameCaption(m.Name, name));
            while (open != null)
            {
                string label = Ask("Item: ");
                AcadPopupMenuItem item = label == null ? null : open.Items.FirstOrDefault(i => i.Type != 1 && SameCaption(i.Caption, label));
                if (item == null) break;
                if (item.Type == 2) { open = item.SubMenu; continue; }
                if (item.Enable) Click(() => RunMenuMacro(item.Macro));
                return;
            }
            Write("No such menu item.\n");
        }

        private static void ListMenu(AcadPopupMenu menu, string indent)
        {
            foreach (AcadPopupMenuItem item in menu.Items)
            {
                if (item.Type == 1) WriteLine(indent + "----");
                else if (item.Type == 2) { WriteLine(indent + item.Caption + " >"); ListMenu(item.SubMenu, indent + "  "); }
                else WriteLine(indent + item.Caption + "    " + item.Macro.Replace("\u0003", "<ETX>").Replace("\u001A", "<SUB>"));
            }
        }

        /// <summary>A caption as typed: as written, or without its access key ("帮助(&amp;H)" is also "帮助").</summary>
        private static bool SameCaption(string caption, string typed) =>
            caption == typed || Regex.Replace(caption, @"\(&.\)|&", "") == typed;

        /// <summary>A menu macro: "$M=" evaluates DIESEL first; ^C (or ETX) is Esc, which has nothing to cancel at a pick;
        /// ^Z (or SUB) at the end means no closing Enter, and the stand-in adds none; the rest is typed.</summary>
        private static void RunMenuMacro(string macro)
        {
            string text = macro.StartsWith("$M=", StringComparison.Ordinal) ? Diesel(macro.Substring(3)) : macro;
            text = text.Replace("\u0003", "^C").Replace("\u001A", "^Z");
            while (text.StartsWith("^C", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            if (text.EndsWith("^Z", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 2);
            SendString(text);
        }

        /// <summary>DIESEL as the plug-in's macros use it: $(getvar,name) and $(if,test,then[,else]); other text stays.</summary>
        private static string Diesel(string text)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length;)
            {
                if (text[i] != '$' || i + 1 >= text.Length || text[i + 1] != '(') { result.Append(text[i++]); continue; }
                List<string> arguments = new List<string>();
                StringBuilder current = new StringBuilder();
                int depth = 0;
                for (i += 2; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == ')' && depth == 0) { i++; break; }
                    if (c == ',' && depth == 0) { arguments.Add(current.ToString()); current.Clear(); continue; }
                    if (c == '(') depth++;
                    if (c == ')') depth--;
                    current.Append(c);
                }
                arguments.Add(current.ToString());
                List<string> values = arguments.Select(Diesel).ToList();
                switch (values[0].Trim().ToLowerInvariant())
                {
                    case "getvar":
                        result.Append(Convert.ToString(CoreApp.GetSystemVariable(values[1].Trim()), CultureInfo.InvariantCulture));
                        break;
                    case "if":
                        bool zero = double.TryParse(values[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number == 0;
                        result.Append(!zero && values[1].Trim().Length > 0 ? values[2] : values.Count > 3 ? values[3] : "");
                        break;
                    default: throw new InvalidOperationException("DIESEL function not supported: " + values[0]);
                }
            }
            return result.ToString();
        }

        private static void ShowPalettes()
        {
            System.Windows.Forms.Application.DoEvents();
            List<PaletteSet> shown = PaletteSet.Sets.Where(p => p.Visible).ToList();
            foreach (PaletteSet palette in shown)
            {
                WriteLine("[palette] " + palette.Name + " (docked " + palette.Dock + ")");
                DialogWatcher.PrintTexts(palette.Window.Controls, "  ");
            }
            string key = Ask("Button to click (its text, or the text beside it/its text; Enter for none): ");
            if (string.IsNullOrEmpty(key)) return;
            int slash = key.LastIndexOf('/');
            string beside = slash < 0 ? null : key.Substring(0, slash), text = key.Substring(slash + 1);
            Button button = shown.SelectMany(p => Descendants(p.Window)).OfType<Button>().FirstOrDefault(b => b.Text == text &&
                (beside == null || b.Parent.Controls.Cast<Control>().Any(c => c.Text == beside)));
            if (button == null) { Write("No such button.\n"); return; }
            Click(button.PerformClick);
        }

        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        private static void Click(Action action)
        {
            CommandActive = false;
            try { action(); }
            finally { CommandActive = true; }
        }
    }
}
