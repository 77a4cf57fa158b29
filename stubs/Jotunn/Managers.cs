// Stand-in for Jotunn's managers (Jotunn.dll): they hook the game stand-in where Jotunn patches the
// game, to tell mods when the game's prefabs can be cloned and to put the mods' items into the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers;

public static class PrefabManager
{
    static PrefabManager()
    {
        Game.PrefabsLoaded += () => OnVanillaPrefabsAvailable?.Invoke();
    }

    public static event Action OnVanillaPrefabsAvailable;
}

public sealed class ItemManager
{
    private readonly List<CustomItem> m_items = new();

    private ItemManager()
    {
        Game.ObjectDBLoaded += Register;
    }

    public static ItemManager Instance { get; } = new();

    /// <summary>False when an item of that name is already held; an item whose prefab is destroyed is no longer held.</summary>
    public bool AddItem(CustomItem customItem)
    {
        m_items.RemoveAll(item => !item.ItemPrefab);
        if (m_items.Any(item => item.ItemPrefab.name == customItem.ItemPrefab.name))
        {
            return false;
        }
        m_items.Add(customItem);
        return true;
    }

    /// <summary>Every item goes into the database before any recipe, so that a recipe may name another mod item.</summary>
    private void Register(ObjectDB objectDB)
    {
        objectDB.m_items.AddRange(m_items.Select(item => item.ItemPrefab));
        objectDB.m_recipes.AddRange(m_items.Select(item => item.BuildRecipe(objectDB)).Where(recipe => recipe != null));
    }
}

public sealed class LocalizationManager
{
    private readonly CustomLocalization m_localization = new();

    public static LocalizationManager Instance { get; } = new();

    public CustomLocalization GetLocalization() => m_localization;
}
