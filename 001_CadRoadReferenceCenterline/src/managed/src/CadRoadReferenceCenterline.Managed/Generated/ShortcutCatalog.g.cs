namespace CadRoad.FeatureCatalog.Generated
{
    public sealed class ShortcutCatalogItem
    {
        public string FeatureId;
        public string Command;
        public string Role;
        public bool Visible;
        public bool Assignable;
        public string DefaultAlias;
    }
    public static class ShortcutCatalog
    {
        public static readonly ShortcutCatalogItem[] Items = new ShortcutCatalogItem[] {
            new ShortcutCatalogItem { FeatureId = "road.pavement-highway", Command = "RDPAVEMENTHIGHWAY", Role = "primary", Visible = false, Assignable = false, DefaultAlias = null },
            new ShortcutCatalogItem { FeatureId = "road.pavement-urban", Command = "RDPAVEMENTURBAN", Role = "primary", Visible = false, Assignable = false, DefaultAlias = null },
            new ShortcutCatalogItem { FeatureId = "common.delete-polyline-vertex", Command = "RDDELETEVERTEX", Role = "primary", Visible = true, Assignable = true, DefaultAlias = null }
        };
    }
}
