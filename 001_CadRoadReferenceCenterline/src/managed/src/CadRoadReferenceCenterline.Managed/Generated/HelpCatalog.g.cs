namespace CadRoad.FeatureCatalog.Generated
{
    public sealed class HelpCatalogItem
    {
        public string FeatureId;
        public string DisplayName;
        public bool Visible;
        public string Summary;
        public string Description;
    }
    public static class HelpCatalog
    {
        public static readonly HelpCatalogItem[] Items = new HelpCatalogItem[] {
            new HelpCatalogItem { FeatureId = "road.pavement-highway", DisplayName = "公路沥青路面计算", Visible = false, Summary = "按冻结文件协议执行公路沥青路面计算", Description = "用途：调用已验收的公路沥青路面独立计算引擎。\n基本操作：按提示选择本机 Engine、三份冻结 Schema、严格 UTF-8 无 BOM 输入 JSON 和交换目录。\n结果：输入通过冻结 Schema 后，以 engine input.json output.json 协议执行并返回正式输出文件；外部载荷不随 CAD 插件分发。" },
            new HelpCatalogItem { FeatureId = "road.pavement-urban", DisplayName = "城市道路沥青路面计算", Visible = false, Summary = "核验并启动城市道路沥青路面独立程序", Description = "用途：启动已验收的城市道路沥青路面独立程序。\n基本操作：按提示选择本机发布目录、冻结 Manifest、Independent Review 和 Payload Inventory。\n结果：完整载荷通过冻结身份与哈希核验后，只以无参数方式启动独立程序；不存在自动计算或文件交换协议，外部载荷不随 CAD 插件分发。" },
            new HelpCatalogItem { FeatureId = "common.delete-polyline-vertex", DisplayName = "删除多段线节点", Visible = true, Summary = "删除选定节点", Description = "用途：删除多段线中不需要的节点。\n基本操作：选择多段线，再选择需要删除的节点位置。\n结果：多段线保留其余节点并更新形状。" }
        };
    }
}
