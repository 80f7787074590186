// Stand-in for AutoCAD's customization library AcCui, which the plug-in loads by name: a CUIx file as the stand-in
// keeps it, an OPC package (zip) of XML parts. Not AutoCAD's own schema, except where the plug-in reads a part itself:
//   MenuGroup.cui      <MenuGroup Name="CADROAD2">
//                        <PopMenu ElementID="CADROAD2_MENU_1" Name="道路工具(&amp;R)">
//                          <MenuItem Name="生成参考中线(&amp;C)" Macro="^C^C_RDCENTERLINE " />  <Separator />
//                        </PopMenu>
//                        <Toolbar Name="…"><ToolbarButton Name="…" Macro="…" /></Toolbar>
//                      </MenuGroup>
//   Header.cui         <CustSection><Header><CommonConfiguration><CommonItems>
//                        <PartialMenuFile>path of a partial CUIx</PartialMenuFile> …
//   WorkspaceRoot.cui  <WorkspaceRoot><Workspace UID="…"><Name>…</Name>
//                        <WSPopRoot><WSPop MenuGroup="…" pUID="…" /> …   (the pop-up menus the workspace shows, in order)
// A part the file lacks reads as empty. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

[assembly: InternalsVisibleTo("AutoCadApi")]

namespace Autodesk.AutoCAD.Customization
{
    public partial class CustomizationSection
    {
        private readonly Dictionary<string, XmlDocument> _parts = new Dictionary<string, XmlDocument>(StringComparer.OrdinalIgnoreCase);

        public CustomizationSection(string fileName)
        {
            CUIFileName = Path.GetFullPath(fileName);
            using (FileStream stream = new FileStream(CUIFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                foreach (PackagePart part in package.GetParts())
                {
                    XmlDocument document = new XmlDocument();
                    using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read)) document.Load(partStream);
                    _parts[part.Uri.OriginalString.TrimStart('/')] = document;
                }
            }
        }

        /// <summary>A new file from its parts (part name, XML text); written by Save.</summary>
        internal CustomizationSection(string fileName, params (string Part, string Xml)[] parts)
        {
            CUIFileName = Path.GetFullPath(fileName);
            foreach ((string name, string xml) in parts)
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(xml);
                _parts[name] = document;
            }
        }

        public string CUIFileName { get; }
        public MenuGroup MenuGroup => new MenuGroup(Root("MenuGroup.cui", "MenuGroup"));
        public WorkspaceCollection Workspaces => new WorkspaceCollection(Root("WorkspaceRoot.cui", "WorkspaceRoot"));

        internal IEnumerable<string> PartialMenuFiles =>
            Child(Child(Child(Root("Header.cui", "CustSection"), "Header"), "CommonConfiguration"), "CommonItems")
                .SelectNodes("PartialMenuFile").Cast<XmlElement>().Select(e => e.InnerText.Trim()).ToList();

        /// <summary>Lists a partial CUIx in this (main) file's header; false when it is listed already.</summary>
        public bool AddPartialMenu(string fileName)
        {
            XmlElement items = Child(Child(Child(Root("Header.cui", "CustSection"), "Header"), "CommonConfiguration"), "CommonItems");
            if (PartialMenuFiles.Any(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase))) return false;
            items.AppendChild(items.OwnerDocument.CreateElement("PartialMenuFile")).InnerText = fileName;
            return true;
        }

        /// <summary>Makes the workspace show a pop-up menu of the named menu group.</summary>
        public WorkspacePopMenu CreateWSPop(Workspace workspace, PopMenu popMenu, string menuGroupName)
        {
            XmlElement reference = workspace.Element.OwnerDocument.CreateElement("WSPop");
            reference.SetAttribute("MenuGroup", menuGroupName);
            reference.SetAttribute("pUID", popMenu.ElementID);
            Child(workspace.Element, "WSPopRoot").AppendChild(reference);
            return new WorkspacePopMenu(reference);
        }

        public bool Save()
        {
            using (Package package = Package.Open(CUIFileName, FileMode.Create))
            {
                foreach (KeyValuePair<string, XmlDocument> part in _parts)
                {
                    PackagePart created = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(part.Key, UriKind.Relative)), "text/xml");
                    using (Stream stream = created.GetStream(FileMode.Create, FileAccess.Write)) part.Value.Save(stream);
                }
            }
            return true;
        }

        private XmlElement Root(string part, string name)
        {
            if (!_parts.TryGetValue(part, out XmlDocument document))
            {
                _parts[part] = document = new XmlDocument();
                document.AppendChild(document.CreateElement(name));
            }
            return document.DocumentElement;
        }

        internal static XmlElement Child(XmlElement parent, string name) =>
            parent[name] ?? (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
    }

    public sealed partial class MenuGroup
    {
        private readonly XmlElement _element;
        internal MenuGroup(XmlElement element) { _element = element; }
        public string Name => _element.GetAttribute("Name");
        public PopMenuCollection PopMenus => new PopMenuCollection(_element.SelectNodes("PopMenu").Cast<XmlElement>().Select(e => new PopMenu(e)).ToList());
        internal IEnumerable<(string Name, PopMenuItem[] Buttons)> Toolbars =>
            _element.SelectNodes("Toolbar").Cast<XmlElement>()
                .Select(e => (e.GetAttribute("Name"), e.SelectNodes("ToolbarButton").Cast<XmlElement>().Select(b => new PopMenuItem(b)).ToArray()));
    }

    public sealed partial class PopMenuCollection
    {
        private readonly List<PopMenu> _menus;
        internal PopMenuCollection(List<PopMenu> menus) { _menus = menus; }
        public int Count => _menus.Count;
        public PopMenu this[int index] => _menus[index];
    }

    public sealed partial class PopMenu
    {
        private readonly XmlElement _element;
        internal PopMenu(XmlElement element) { _element = element; }
        public string ElementID => _element.GetAttribute("ElementID");
        public string Name => _element.GetAttribute("Name");
        internal IEnumerable<PopMenuItem> PopMenuItems => _element.ChildNodes.OfType<XmlElement>().Select(e => new PopMenuItem(e));
    }

    /// <summary>A menu item, separator or toolbar button: its caption and macro.</summary>
    internal sealed partial class PopMenuItem
    {
        private readonly XmlElement _element;
        internal PopMenuItem(XmlElement element) { _element = element; }
        internal bool IsSeparator => _element.Name == "Separator";
        internal string Name => _element.GetAttribute("Name");
        internal string Macro => _element.GetAttribute("Macro");
    }

    public sealed partial class WorkspaceCollection
    {
        private readonly List<Workspace> _workspaces;
        internal WorkspaceCollection(XmlElement root) { _workspaces = root.SelectNodes("Workspace").Cast<XmlElement>().Select(e => new Workspace(e)).ToList(); }
        public int Count => _workspaces.Count;
        public Workspace this[int index] => _workspaces[index];
    }

    public sealed partial class Workspace
    {
        internal Workspace(XmlElement element) { Element = element; }
        internal XmlElement Element { get; }
        public string ElementID => Element.GetAttribute("UID");
        public string Name => Element["Name"]?.InnerText ?? ElementID;
        public WorkspacePopMenuCollection WorkspacePopMenus => new WorkspacePopMenuCollection(Element);
    }

    public sealed partial class WorkspacePopMenuCollection
    {
        private readonly XmlElement _workspace;
        internal WorkspacePopMenuCollection(XmlElement workspace) { _workspace = workspace; }
        internal IEnumerable<WorkspacePopMenu> Items =>
            _workspace.SelectNodes("WSPopRoot/WSPop").Cast<XmlElement>().Select(e => new WorkspacePopMenu(e));

        /// <summary>The workspace's reference to the pop-up menu of that element id in that menu group, or null.</summary>
        public WorkspacePopMenu FindWorkspacePopMenu(string elementId, string menuGroupName) =>
            Items.FirstOrDefault(r => string.Equals(r.PopMenuElementID, elementId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.MenuGroup, menuGroupName, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class WorkspacePopMenu
    {
        private readonly XmlElement _element;
        internal WorkspacePopMenu(XmlElement element) { _element = element; }
        internal string MenuGroup => _element.GetAttribute("MenuGroup");
        internal string PopMenuElementID => _element.GetAttribute("pUID");
    }
}
