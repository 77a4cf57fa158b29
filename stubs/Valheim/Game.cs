// Stand-in for the Valheim game program itself (not one of its classes): it loads the prefabs, the
// item database and the menus in the order the game does, with two points where a mod library hooks
// in as Jotunn patches the game, and spawns the character. Its models are blank placeholder art.
using System;
using System.Linq;
using UnityEngine;

public static class Game
{
    /// <summary>The items that the crowns' recipes name.</summary>
    private static readonly string[] Materials =
    {
        "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Coins", "Ruby", "Thistle", "Dandelion",
        "Crystal", "AmberPearl", "Chain", "Obsidian", "GemstoneBlue", "GemstoneRed", "GemstoneGreen"
    };

    /// <summary>The crafting stations, by prefab name and name token.</summary>
    private static readonly (string Prefab, string Token)[] Stations =
    {
        ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("blackforge", "$piece_blackforge")
    };

    /// <summary>Raised once the game's prefabs are loaded and can be cloned.</summary>
    internal static event Action PrefabsLoaded;

    /// <summary>Raised once the item database holds the game's items, for mods to add theirs.</summary>
    internal static event Action<ObjectDB> ObjectDBLoaded;

    public static void Start()
    {
        ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Materials.Select(name => Item(name, ItemDrop.ItemData.ItemType.Material)));
        scene.m_prefabs.Add(BronzeHelmet());
        foreach ((string prefab, string token) in Stations)
        {
            GameObject station = new(prefab);
            station.AddComponent<CraftingStation>().m_name = token;
            scene.m_prefabs.Add(station);
        }
        PrefabsLoaded?.Invoke();

        ObjectDB objectDB = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        objectDB.m_items.AddRange(scene.m_prefabs.Where(prefab => prefab.GetComponent<ItemDrop>()));
        ObjectDBLoaded?.Invoke(objectDB);
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
    }

    /// <summary>A new character, with its looks, as the local player.</summary>
    public static Player SpawnPlayer()
    {
        GameObject character = new("Player");
        character.AddComponent<VisEquipment>();
        return Player.m_localPlayer = character.AddComponent<Player>();
    }

    /// <summary>A placeholder model: one triangle for each three vertices.</summary>
    internal static GameObject Model(string name, Transform parent, Material material, params Vector3[] vertices)
    {
        GameObject model = new(name);
        model.transform.parent = parent;
        model.AddComponent<MeshFilter>().sharedMesh = new()
        {
            name = name, vertices = vertices, triangles = Enumerable.Range(0, vertices.Length).ToArray()
        };
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        return model;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject item = new(name);
        ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        return item;
    }

    /// <summary>A helmet whose "attach" model is what the helmet joint wears.</summary>
    private static GameObject BronzeHelmet()
    {
        GameObject helmet = Item("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet);
        Material material = new(new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness"))
        {
            name = "helmet_bronze", color = new(0.8f, 0.5f, 0.2f), mainTexture = new Texture { name = "helmet_bronze_d", width = 4, height = 4 }
        };
        material.SetFloat("_Metallic", 1f);
        material.SetFloat("_Glossiness", 0.5f);
        Model("attach", helmet.transform, material, new(-0.12f, 0, -0.12f), new(0.12f, 0, -0.12f), new(0, 0.2f, 0.12f));
        return helmet;
    }
}
