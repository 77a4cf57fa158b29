// Stand-in for Jotunn's configs (Jotunn.dll): how a mod describes an item and its recipe, by prefab
// names that are resolved when the game's item database is ready.
namespace Jotunn.Configs;

/// <summary>The prefab names of the game's crafting stations.</summary>
public static class CraftingStations
{
    public static string Workbench => "piece_workbench";
    public static string Forge => "forge";
    public static string BlackForge => "blackforge";
}

public sealed class ItemConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string CraftingStation { get; set; }
    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
}

public sealed class RequirementConfig
{
    public RequirementConfig(string item, int amount)
    {
        Item = item;
        Amount = amount;
    }

    public string Item { get; }
    public int Amount { get; }
}
