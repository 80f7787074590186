/*
 * Builds the whole menu group as one XML tree in memory, then writes it as the only part of a new
 * package at the given path. The captions come from PluginMenuDefinition, and each item's macro
 * comes from CuiCommandMacroPolicy.Build applied to its command.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using CadRoadReferenceCenterline.Plugin;

namespace CadRoadReferenceCenterline.PartialMenuFile
{
    /// <summary>
    /// Writes the partial menu file CadRoadReferenceCenterline.cuix: menu group CADROAD2 with one pop-up menu
    /// CADROAD2_MENU_n per group of PluginMenuDefinition.Groups, holding its items with the macros of
    /// CuiCommandMacroPolicy. Usage: CadRoadReferenceCenterline.PartialMenuFile.exe &lt;output .cuix&gt;
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 means wrong usage, and no file is written in that case.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CadRoadReferenceCenterline.PartialMenuFile.exe <output .cuix>");
                return 2;
            }
            XElement group = new XElement("MenuGroup", new XAttribute("Name", WorkspacePopMenuPlanner.OwnedMenuGroup));
            // The index pairs each group with the pop-up UID at the same position in
            // ExpectedPopupUids, so that list must keep the order of Groups and be at least as
            // long, or the lookup throws.
            for (int index = 0; index < PluginMenuDefinition.Groups.Length; index++)
            {
                PluginMenuGroupDefinition definition = PluginMenuDefinition.Groups[index];
                group.Add(new XElement("PopMenu",
                    new XAttribute("ElementID", WorkspacePopMenuPlanner.ExpectedPopupUids[index]),
                    new XAttribute("Name", definition.ClassicCaption),
                    definition.Items.Select(item => new XElement("MenuItem",
                        new XAttribute("Name", item.ClassicCaption),
                        new XAttribute("Macro", CuiCommandMacroPolicy.Build(item.Command))))));
            }
            // FileMode.Create replaces any file already at the path, so parts from an earlier run
            // do not remain.
            using (Package package = Package.Open(args[0], FileMode.Create))
            {
                // CreatePartUri turns the relative name into the absolute part URI /MenuGroup.cui,
                // which is stored with content type text/xml.
                PackagePart part = package.CreatePart(
                    PackUriHelper.CreatePartUri(new Uri("MenuGroup.cui", UriKind.Relative)), "text/xml");
                using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                {
                    group.Save(stream);
                }
            }
            return 0;
        }
    }
}
