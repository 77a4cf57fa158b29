using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrownsAndTiaras.Example;

/// <summary>
/// Does the host's part, which BepInEx and the game do in a real install: it loads the mod's plugin,
/// starts the game stand-in and plays a short session, so that the mod runs here as it would there.
/// </summary>
public static class Host
{
    public static void Main()
    {
        LoadPlugins();
        Game.Start();
        PlaySession(Game.SpawnPlayer());
    }

    /// <summary>As BepInEx's chainloader does: each [BepInPlugin] class of the mod is added to one GameObject, so that its Awake runs.</summary>
    public static void LoadPlugins()
    {
        GameObject manager = new("BepInEx_Manager");
        foreach (Type type in Assembly.Load("CrownsAndTiaras").GetTypes())
        {
            BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
            if (plugin != null)
            {
                Console.WriteLine($"Loading [{plugin.Name} {plugin.Version}]");
                manager.AddComponent(type);
            }
        }
    }

    /// <summary>
    /// The character arrives with the Rose Crown's materials and knows its recipe, waits past the 3 s,
    /// opens the inventory at the forge, wears a crown that it was given for more than 1 s, and takes it off.
    /// </summary>
    public static void PlaySession(Player player)
    {
        Recipe rose = ObjectDB.instance.m_recipes.First(recipe => recipe.m_item.name == "SkaRoseCrown");
        player.AddKnownRecipe(rose);
        foreach (Piece.Requirement resource in rose.m_resources)
        {
            player.GetInventory().AddItem(resource.m_resItem.gameObject, resource.m_amount);
        }
        Engine.Run(4);

        player.SetCraftingStation(Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>());
        InventoryGui.instance.Show();
        Engine.Run(1);
        InventoryGui.instance.Hide();

        ItemDrop.ItemData crown = player.GetInventory().GetAllItems().FirstOrDefault(item => item.m_dropPrefab.name == "SkaRoseCrown");
        if (crown != null)
        {
            player.EquipItem(crown);
            Engine.Run(2);
            player.UnequipItem(crown);
            Engine.Run(1);
        }
    }
}
