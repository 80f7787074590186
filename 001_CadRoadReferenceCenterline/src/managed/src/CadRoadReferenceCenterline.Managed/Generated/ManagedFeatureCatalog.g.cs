namespace CadRoad.FeatureCatalog.Generated
{
    public sealed class ManagedFeatureCatalogItem
    {
        public string FeatureId;
        public string DisplayName;
        public string CategoryId;
        public string CategoryDisplayName;
        public int CategoryOrder;
        public string GroupId;
        public int GroupOrder;
        public int FeatureOrder;
        public string MenuCommand;
        public string[] Commands;
        public string[] CommandRoles;
        public int[] CommandOrders;
        public bool RibbonVisible;
        public string RibbonText;
        public string RibbonCaption;
        public int RibbonRow;
        public int RibbonOrder;
        public bool RibbonSeparatorBefore;
        public bool ClassicMenuVisible;
        public string ClassicMenuText;
        public string ClassicMenuCaption;
        public int ClassicMenuOrder;
        public bool ClassicMenuSeparatorBefore;
        public string ManagedBinding;
    }
    public static class ManagedFeatureCatalog
    {
        public static readonly ManagedFeatureCatalogItem[] Items = new ManagedFeatureCatalogItem[] {
            new ManagedFeatureCatalogItem {
                FeatureId = "road.pavement-highway",
                DisplayName = "公路沥青路面计算",
                CategoryId = "road",
                CategoryDisplayName = "道路工具",
                CategoryOrder = 0,
                GroupId = "road.main",
                GroupOrder = 0,
                FeatureOrder = 3,
                MenuCommand = "RDPAVEMENTHIGHWAY",
                Commands = new string[] { "RDPAVEMENTHIGHWAY" },
                CommandRoles = new string[] { "primary" },
                CommandOrders = new int[] { 0 },
                RibbonVisible = false,
                RibbonText = "公路沥青路面计算",
                RibbonCaption = "公路沥青路面计算(&H)",
                RibbonRow = 0,
                RibbonOrder = 3,
                RibbonSeparatorBefore = false,
                ClassicMenuVisible = false,
                ClassicMenuText = "公路沥青路面计算",
                ClassicMenuCaption = "公路沥青路面计算(&H)",
                ClassicMenuOrder = 3,
                ClassicMenuSeparatorBefore = false,
                ManagedBinding = "CadRoadReferenceCenterline.Commands.PavementEntryCommands.RunHighway"
            },
            new ManagedFeatureCatalogItem {
                FeatureId = "road.pavement-urban",
                DisplayName = "城市道路沥青路面计算",
                CategoryId = "road",
                CategoryDisplayName = "道路工具",
                CategoryOrder = 0,
                GroupId = "road.main",
                GroupOrder = 0,
                FeatureOrder = 4,
                MenuCommand = "RDPAVEMENTURBAN",
                Commands = new string[] { "RDPAVEMENTURBAN" },
                CommandRoles = new string[] { "primary" },
                CommandOrders = new int[] { 0 },
                RibbonVisible = false,
                RibbonText = "城市道路沥青路面计算",
                RibbonCaption = "城市道路沥青路面计算(&U)",
                RibbonRow = 0,
                RibbonOrder = 4,
                RibbonSeparatorBefore = false,
                ClassicMenuVisible = false,
                ClassicMenuText = "城市道路沥青路面计算",
                ClassicMenuCaption = "城市道路沥青路面计算(&U)",
                ClassicMenuOrder = 4,
                ClassicMenuSeparatorBefore = false,
                ManagedBinding = "CadRoadReferenceCenterline.Commands.PavementEntryCommands.RunUrban"
            },
            new ManagedFeatureCatalogItem {
                FeatureId = "common.delete-polyline-vertex",
                DisplayName = "删除多段线节点",
                CategoryId = "common",
                CategoryDisplayName = "常用工具",
                CategoryOrder = 1,
                GroupId = "common.main",
                GroupOrder = 0,
                FeatureOrder = 7,
                MenuCommand = "RDDELETEVERTEX",
                Commands = new string[] { "RDDELETEVERTEX" },
                CommandRoles = new string[] { "primary" },
                CommandOrders = new int[] { 0 },
                RibbonVisible = true,
                RibbonText = "删除多段线节点",
                RibbonCaption = "删除多段线节点(&V)",
                RibbonRow = 0,
                RibbonOrder = 7,
                RibbonSeparatorBefore = false,
                ClassicMenuVisible = true,
                ClassicMenuText = "删除多段线节点",
                ClassicMenuCaption = "删除多段线节点(&V)",
                ClassicMenuOrder = 7,
                ClassicMenuSeparatorBefore = false,
                ManagedBinding = "CadRoadReferenceCenterline.Commands.PolylineEditCommand.DeleteNearestVertex"
            }
        };
    }
}
