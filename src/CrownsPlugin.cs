using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CrownsAndTiaras;

/// <summary>
/// The plugin that BepInEx loads: it puts the crowns into the game through Jotunn, gives them their
/// English texts, and starts the diagnostics with the switches from its config file.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
internal sealed class CrownsPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.crownsandtiaras";
    public const string PluginName = "CrownsAndTiaras";
    public const string PluginVersion = "1.0.0";

    /// <summary>Every crown is a clone of this vanilla helmet, so that the game treats it as a helmet.</summary>
    private const string BasePrefab = "HelmetBronze";

    /// <summary>The plugin's logger, for the diagnostics, which are not a plugin themselves.</summary>
    internal static ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;

        // Both switches are off by default: a user turns them on in the config file.
        ConfigEntry<bool> diagnostics = Config.Bind("Debug", "Diagnostics", false,
            "Writes [test] reports on the crowns to the log: their registration, the inventory, the crafting menu, " +
            "the worn helmet, and a head reference file.");
        ConfigEntry<bool> giveItems = Config.Bind("Debug", "GiveItemsOnSpawn", false,
            "Puts one of each crown that the character does not hold into its inventory, once it has arrived.");
        CrownDiagnostics crownDiagnostics = gameObject.AddComponent<CrownDiagnostics>();
        crownDiagnostics.LogState = diagnostics.Value;
        crownDiagnostics.GiveItems = giveItems.Value;

        Dictionary<string, string> english = new();
        foreach (CrownDef crown in CrownDefs.All)
        {
            english[crown.NameToken] = crown.Name;
            english[crown.DescriptionToken] = crown.Description;
        }
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", english);

        PrefabManager.OnVanillaPrefabsAvailable += AddCrowns;
    }

    /// <summary>
    /// Runs once: Jotunn keeps the items and puts them into every item database the game loads. A
    /// recipe entry's MinLevel has no counterpart in Jotunn, so it is not passed on.
    /// </summary>
    private void AddCrowns()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddCrowns;
        foreach (CrownDef crown in CrownDefs.All)
        {
            CustomItem item = new(crown.Id, BasePrefab, new ItemConfig
            {
                Name = "$" + crown.NameToken,
                Description = "$" + crown.DescriptionToken,
                CraftingStation = crown.CraftingStation,
                Requirements = crown.Recipe.Select(entry => new RequirementConfig(entry.Prefab, entry.Amount)).ToArray()
            });
            // Jotunn's ItemConfig has no armour or quality, so they are set on the item's data.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_armor = crown.Armor;
            shared.m_armorPerLevel = crown.ArmorPerLevel;
            shared.m_maxQuality = crown.MaxQuality;
            ItemManager.Instance.AddItem(item);
        }
    }
}
