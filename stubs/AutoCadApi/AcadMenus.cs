// Stand-in for AutoCAD's COM application object (Application.AcadApplication) as far as the plug-in reaches it
// late-bound: the loaded menu groups (from CUIx files, through the AcCui stand-in), their pop-up menus and toolbars,
// and the menu bar. The main CUIx is the one MENUNAME names; the menu bar shows what its current workspace (WSCURRENT)
// lists. Menus added or changed here live for the session only. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.Interop
{
    public sealed partial class AcadApplication
    {
        internal static readonly AcadApplication Instance = new AcadApplication();
        private readonly List<string> _loadedFiles = new List<string>();

        private AcadApplication()
        {
            MenuGroups = new AcadMenuGroups(this);
            MenuBar = new AcadMenuBar();
        }

        public AcadMenuGroups MenuGroups { get; }
        public AcadMenuBar MenuBar { get; }

        /// <summary>Reads again the main CUIx, the partial files it lists and those loaded this session; shows the current workspace.</summary>
        internal void ReloadAllMenus()
        {
            MenuGroups.Groups.Clear();
            MenuBar.Menus.Clear();
            string menuName = Convert.ToString(CoreApp.GetSystemVariable("MENUNAME"));
            string mainPath = menuName.Length == 0 ? null : new[] { menuName, menuName + ".cuix" }.FirstOrDefault(File.Exists);
            CustomizationSection main = mainPath == null ? null : new CustomizationSection(mainPath);
            List<string> files = new List<string>();
            if (main != null) files.Add(main.CUIFileName);
            if (main != null) files.AddRange(main.PartialMenuFiles);
            files.AddRange(_loadedFiles);
            foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists))
            {
                CustomizationSection section = new CustomizationSection(file);
                if (MenuGroups.Find(section.MenuGroup.Name) == null) MenuGroups.Groups.Add(new AcadMenuGroup(MenuGroups, section));
            }
            if (main == null || main.Workspaces.Count == 0) return;
            string current = Convert.ToString(CoreApp.GetSystemVariable("WSCURRENT"));
            Workspace workspace = Enumerable.Range(0, main.Workspaces.Count).Select(i => main.Workspaces[i])
                .FirstOrDefault(w => string.Equals(w.Name, current, StringComparison.OrdinalIgnoreCase)) ?? main.Workspaces[0];
            foreach (WorkspacePopMenu reference in workspace.WorkspacePopMenus.Items)
            {
                AcadPopupMenu menu = MenuGroups.Find(reference.MenuGroup)?.Menus.Menus
                    .FirstOrDefault(m => string.Equals(m.ElementId, reference.PopMenuElementID, StringComparison.OrdinalIgnoreCase));
                if (menu != null && !MenuBar.Menus.Contains(menu)) MenuBar.Menus.Add(menu);
            }
        }

        internal void Remember(string fileName) { if (!_loadedFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase)) _loadedFiles.Add(fileName); }
        internal void Forget(string fileName) => _loadedFiles.RemoveAll(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class AcadMenuGroups
    {
        private readonly AcadApplication _application;
        internal readonly List<AcadMenuGroup> Groups = new List<AcadMenuGroup>();
        internal AcadMenuGroups(AcadApplication application) { _application = application; }
        public int Count => Groups.Count;
        /// <summary>
        /// Item here takes only an integer position, while AutoCAD's COM Item also accepts a group
        /// name.
        /// </summary>
        public AcadMenuGroup Item(int index) => Groups[index];

        /// <summary>Loads a CUIx file as a partial menu group of this session; its menus appear where a workspace or the plug-in puts them.</summary>
        public AcadMenuGroup Load(string menuFileName)
        {
            CustomizationSection section = new CustomizationSection(menuFileName);
            if (Find(section.MenuGroup.Name) != null)
                throw new InvalidOperationException("Menu group " + section.MenuGroup.Name + " is already loaded.");
            AcadMenuGroup group = new AcadMenuGroup(this, section);
            Groups.Add(group);
            _application.Remember(section.CUIFileName);
            return group;
        }

        internal AcadMenuGroup Find(string name) => Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        internal void Remove(AcadMenuGroup group)
        {
            Groups.Remove(group);
            _application.Forget(group.MenuFileName);
            foreach (AcadPopupMenu menu in group.Menus.Menus) AcadApplication.Instance.MenuBar.Menus.Remove(menu);
        }
    }

    public sealed partial class AcadMenuGroup
    {
        private readonly AcadMenuGroups _owner;

        internal AcadMenuGroup(AcadMenuGroups owner, CustomizationSection section)
        {
            _owner = owner;
            Name = section.MenuGroup.Name;
            MenuFileName = section.CUIFileName;
            Menus = new AcadPopupMenus();
            PopMenuCollection popMenus = section.MenuGroup.PopMenus;
            for (int i = 0; i < popMenus.Count; i++)
            {
                AcadPopupMenu menu = Menus.Add(popMenus[i].Name);
                menu.ElementId = popMenus[i].ElementID;
                foreach (PopMenuItem item in popMenus[i].PopMenuItems)
                {
                    if (item.IsSeparator) menu.AddSeparator(menu.Count);
                    else menu.AddMenuItem(menu.Count, item.Name, item.Macro);
                }
            }
            Toolbars = new AcadToolbars();
            foreach ((string name, PopMenuItem[] buttons) in section.MenuGroup.Toolbars)
                Toolbars.Toolbars.Add(new AcadToolbar(Toolbars, name, buttons.Select(b => new AcadToolbarItem(b.Macro))));
        }

        public string Name { get; }
        public string MenuFileName { get; }
        public AcadPopupMenus Menus { get; }
        public AcadToolbars Toolbars { get; }
        public void Unload() => _owner.Remove(this);
    }

    public sealed partial class AcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(int index) => Menus[index];
    }

    public sealed partial class AcadPopupMenus
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(int index) => Menus[index];

        public AcadPopupMenu Add(string menuName)
        {
            AcadPopupMenu menu = new AcadPopupMenu(menuName, this);
            Menus.Add(menu);
            return menu;
        }
    }

    public sealed partial class AcadPopupMenu
    {
        private readonly AcadPopupMenus _owner;
        internal readonly List<AcadPopupMenuItem> Items = new List<AcadPopupMenuItem>();
        internal AcadPopupMenu(string name, AcadPopupMenus owner) { Name = name; _owner = owner; }
        internal string ElementId;

        public string Name { get; }
        public int Count => Items.Count;
        public AcadPopupMenuItem Item(int index) => Items[index];
        public AcadPopupMenuItem AddMenuItem(int index, string label, string macro) => Insert(index, new AcadPopupMenuItem(this, 0, label, macro, null));
        public AcadPopupMenuItem AddSeparator(int index) => Insert(index, new AcadPopupMenuItem(this, 1, "", "", null));
        public AcadPopupMenu AddSubMenu(int index, string label) => Insert(index, new AcadPopupMenuItem(this, 2, label, "", new AcadPopupMenu(label, null))).SubMenu;

        public void InsertInMenuBar(int index)
        {
            List<AcadPopupMenu> bar = AcadApplication.Instance.MenuBar.Menus;
            if (bar.Contains(this)) throw new InvalidOperationException("The menu " + Name + " is on the menu bar already.");
            bar.Insert(Math.Max(0, Math.Min(index, bar.Count)), this);
        }

        public void RemoveFromMenuBar()
        {
            if (!AcadApplication.Instance.MenuBar.Menus.Remove(this)) throw new InvalidOperationException("The menu " + Name + " is not on the menu bar.");
        }

        public void Delete()
        {
            AcadApplication.Instance.MenuBar.Menus.Remove(this);
            _owner?.Menus.Remove(this);
        }

        private AcadPopupMenuItem Insert(int index, AcadPopupMenuItem item)
        {
            Items.Insert(Math.Max(0, Math.Min(index, Items.Count)), item);
            return item;
        }
    }

    /// <summary>A menu entry: Type 0 a command (Macro), 1 a separator, 2 a submenu (SubMenu).</summary>
    public sealed partial class AcadPopupMenuItem
    {
        private readonly AcadPopupMenu _parent;

        internal AcadPopupMenuItem(AcadPopupMenu parent, int type, string caption, string macro, AcadPopupMenu subMenu)
        {
            _parent = parent;
            Type = type;
            Caption = caption;
            Macro = macro;
            SubMenu = subMenu;
        }

        public int Type { get; }
        public string Caption { get; }
        public string Macro { get; }
        public AcadPopupMenu SubMenu { get; }
        public string TagString { get; set; } = "";
        public string HelpString { get; set; } = "";
        public bool Enable { get; set; } = true;
        public void Delete() => _parent.Items.Remove(this);
    }

    public sealed partial class AcadToolbars
    {
        internal readonly List<AcadToolbar> Toolbars = new List<AcadToolbar>();
        public int Count => Toolbars.Count;
        public AcadToolbar Item(int index) => Toolbars[index];
    }

    public sealed partial class AcadToolbar
    {
        private readonly AcadToolbars _owner;
        private readonly List<AcadToolbarItem> _items;
        internal AcadToolbar(AcadToolbars owner, string name, IEnumerable<AcadToolbarItem> items) { _owner = owner; Name = name; _items = items.ToList(); }
        public string Name { get; }
        public int Count => _items.Count;
        public AcadToolbarItem Item(int index) => _items[index];
        public void Delete() => _owner.Toolbars.Remove(this);
    }

    public sealed partial class AcadToolbarItem
    {
        internal AcadToolbarItem(string macro) { Macro = macro; }
        public string Macro { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        /// <summary>Reloads the main and partial menus (see Interop.AcadApplication.ReloadAllMenus).</summary>
        public static void ReloadAllMenus() => Interop.AcadApplication.Instance.ReloadAllMenus();

        /// <summary>Loads a partial CUIx into this session.</summary>
        public static void LoadPartialMenu(string fileName) => Interop.AcadApplication.Instance.MenuGroups.Load(fileName);
    }
}
