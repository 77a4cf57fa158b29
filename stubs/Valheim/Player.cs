// Stand-in for Valheim's character, its looks and the game's menus and words (assembly_valheim.dll,
// global namespace). The looks are blank placeholder art: a few vertices each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new(8, 4);
    private readonly HashSet<string> m_knownRecipes = new();
    private CraftingStation m_currentStation;
    private ItemDrop.ItemData m_helmetItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Recipes are known by the name of the item they make.</summary>
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>The station the character stands at; null to walk away.</summary>
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>True when the recipe needs no station or the character stands at one of its kind; stations have no levels here.</summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel) =>
        !recipe.m_craftingStation || (m_currentStation && m_currentStation.m_name == recipe.m_craftingStation.m_name);

    /// <summary>At the right station, with every resource in the inventory in the amount the recipe asks.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        RequiredCraftingStation(recipe, qualityLevel, true) && recipe.m_resources.All(resource =>
            m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) >= resource.m_amount * amount);

    /// <summary>The on-screen message, shown on the console here.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[On screen, {type}] {msg}");

    /// <summary>Only the helmet slot is modelled: a helmet takes the place of the one worn before.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet)
        {
            return false;
        }
        if (m_helmetItem != null)
        {
            m_helmetItem.m_equipped = false;
        }
        m_helmetItem = item;
        item.m_equipped = true;
        GetComponent<VisEquipment>().SetHelmetItem(item.m_dropPrefab.name);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != m_helmetItem)
        {
            return;
        }
        item.m_equipped = false;
        m_helmetItem = null;
        GetComponent<VisEquipment>().SetHelmetItem("");
    }
}

/// <summary>The character's looks: a body, the joint that helmets hang on, and hair and a beard.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;

    /// <summary>
    /// The body reaches from the neck to a hand held out, beyond the head, so that a cut around the
    /// head has something to cut; the hair has two parts.
    /// </summary>
    private void Awake()
    {
        GameObject body = new("body");
        body.transform.parent = transform;
        m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        m_bodyModel.sharedMesh = new()
        {
            name = "body",
            vertices = new Vector3[] { new(0.1f, 1.7f, 0.1f), new(-0.1f, 1.7f, 0.1f), new(0, 1.9f, 0.05f), new(0, 1.4f, 0), new(0.6f, 1.7f, 0) },
            triangles = new[] { 0, 1, 2, 0, 3, 1, 0, 2, 4 }
        };
        m_helmet = new GameObject("Helmet_attach").transform;
        m_helmet.parent = transform;
        m_helmet.localPosition = new(0, 1.75f, 0);
        m_hairItemInstance = new("Hair1");
        m_hairItemInstance.transform.parent = m_helmet;
        Game.Model("hair_top", m_hairItemInstance.transform, null, new(-0.1f, 0.1f, 0), new(0.1f, 0.1f, 0), new(0, 0.15f, -0.05f));
        Game.Model("hair_back", m_hairItemInstance.transform, null, new(-0.1f, 0, -0.1f), new(0.1f, 0, -0.1f), new(0, -0.2f, -0.12f));
        m_beardItemInstance = new("Beard1");
        m_beardItemInstance.transform.parent = m_helmet;
        Game.Model("beard", m_beardItemInstance.transform, null, new(-0.05f, -0.1f, 0.1f), new(0.05f, -0.1f, 0.1f), new(0, -0.2f, 0.12f));
    }

    /// <summary>Puts the "attach" model of the named item on the helmet joint, in place of the last one; "" takes it off.</summary>
    public void SetHelmetItem(string name)
    {
        Destroy(m_helmetItemInstance);
        m_helmetItemInstance = null;
        GameObject prefab = name == "" ? null : ObjectDB.instance.GetItemPrefab(name);
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (attach)
        {
            m_helmetItemInstance = Instantiate(attach.gameObject, m_helmet);
        }
    }
}

/// <summary>The inventory and crafting menu.</summary>
public class InventoryGui : MonoBehaviour
{
    private bool m_visible;

    public static InventoryGui instance { get; private set; }

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

/// <summary>The game's words in English, the one language of this stand-in.</summary>
public class Localization
{
    private readonly Dictionary<string, string> m_translations = new()
    {
        ["piece_workbench"] = "Workbench",
        ["piece_forge"] = "Forge",
        ["piece_blackforge"] = "Black forge"
    };

    public static Localization instance { get; } = new();

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Each "$token" becomes its word; a token without one stays as it is.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", token =>
        m_translations.TryGetValue(token.Groups[1].Value, out string word) ? word : token.Value);
}
