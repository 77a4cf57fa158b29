// Stand-in for Jotunn's entities (Jotunn.dll): a mod's item, cloned from a game prefab, and a mod's
// translations.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities;

public sealed class CustomItem
{
    private readonly ItemConfig m_config;

    /// <summary>Clones the base prefab under the new name, with item data of its own, and applies the config.</summary>
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        m_config = itemConfig;
        ItemPrefab = Object.Instantiate(ZNetScene.instance.GetPrefab(basePrefabName));
        ItemPrefab.name = name;
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
        ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
    }

    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }

    /// <summary>The recipe, with its station and each requirement resolved by prefab name; null when a name does not resolve.</summary>
    internal Recipe BuildRecipe(ObjectDB objectDB)
    {
        GameObject station = ZNetScene.instance.GetPrefab(m_config.CraftingStation);
        string unknown = station ? m_config.Requirements.Select(requirement => requirement.Item)
            .FirstOrDefault(item => !objectDB.GetItemPrefab(item)) : m_config.CraftingStation;
        if (unknown != null)
        {
            Main.Logger.LogWarning($"The recipe of {ItemPrefab.name} is skipped: '{unknown}' is no prefab of the game");
            return null;
        }
        return new Recipe
        {
            name = "Recipe_" + ItemPrefab.name,
            m_item = ItemDrop,
            m_craftingStation = station.GetComponent<CraftingStation>(),
            m_resources = m_config.Requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = objectDB.GetItemPrefab(requirement.Item).GetComponent<ItemDrop>(),
                m_amount = requirement.Amount
            }).ToArray()
        };
    }
}

public sealed class CustomLocalization
{
    /// <summary>The game stand-in speaks English only, so only English words reach it.</summary>
    public void AddTranslation(string language, Dictionary<string, string> tokenValue)
    {
        if (language != "English")
        {
            return;
        }
        foreach (KeyValuePair<string, string> word in tokenValue)
        {
            Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
