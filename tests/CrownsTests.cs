/*
 * Tests the mod by loading it through the BepInEx host into a reset engine and a throwaway root
 * folder, advancing the engine's clock, then checking what it wrote to the console, the item
 * database, the inventory and the export folder. The constructor and Dispose share static state
 * with every test: Engine, Paths.BepInExRootPath and Console.Out are set before each test and
 * restored or removed after it. Start writes the config before plugins load, so the mod reads
 * those switches. Most reports appear only after the character has settled, so each test runs the
 * engine for some seconds before asserting.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CrownsAndTiaras.Example;
using UnityEngine;
using Xunit;

namespace CrownsAndTiaras.Tests;

/// <summary>
/// Each test starts the mod as the example does, in a fresh engine and BepInEx folder, and reads what
/// the mod writes to the console, where BepInEx's log and the on-screen messages go.
/// </summary>
public sealed class CrownsTests : IDisposable
{
    /// <summary>
    /// Reports keeps only console lines that begin with this text and strips it off. The level
    /// field is padded to the width of "Warning", which is why "Info" is followed by three spaces.
    /// </summary>
    private const string ReportPrefix = "[Info   :CrownsAndTiaras] [test] ";

    /// <summary>
    /// Everything written to the console during a test collects here; the assertions read it with
    /// ToString.
    /// </summary>
    private readonly StringWriter _console = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the real console before
    /// SetOut replaces it.
    /// </summary>
    private readonly TextWriter _standardOutput = Console.Out;

    public CrownsTests()
    {
        // A fresh engine, so objects, the player and timers from an earlier test don't carry over.
        Engine.Reset();
        // Each test gets its own random root under the temp folder, so config files and exports
        // never collide between tests.
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Redirected before any plugin loads, so none of its log lines are missed.
        Console.SetOut(_console);
    }

    public void Dispose()
    {
        // The console is restored before the folder is deleted, so any later output doesn't reach
        // a disposed writer.
        Console.SetOut(_standardOutput);
        Directory.Delete(Paths.BepInExRootPath, true);
    }

    /// <summary>
    /// The config file is named after the plugin GUID, in the config folder under the test's root.
    /// </summary>
    private static string ConfigFile => Path.Combine(Paths.ConfigPath, CrownsPlugin.PluginGuid + ".cfg");

    /// <summary>Writes the two switches into the config file, then starts the mod and the game as the example does.</summary>
    private static Player Start(bool diagnostics, bool giveItems)
    {
        // The config folder may not exist yet in a fresh root, and WriteAllText needs it.
        Directory.CreateDirectory(Paths.ConfigPath);
        // C# formats a bool as True or False. Writing the file before the plugins load means the
        // mod reads these values rather than its defaults.
        File.WriteAllText(ConfigFile, $"[Debug]\nDiagnostics = {diagnostics}\nGiveItemsOnSpawn = {giveItems}\n");
        return StartAsExample();
    }

    private static Player StartAsExample()
    {
        // Plugins load before the game starts, and the player spawns last. This is the order the
        // example uses.
        Host.LoadPlugins();
        Game.Start();
        return Game.SpawnPlayer();
    }

    /// <summary>The one-line reports, without their prefix.</summary>
    private string[] Reports(string start) => _console.ToString().Split('\n')
        .Where(line => line.StartsWith(ReportPrefix + start)).Select(line => line.Substring(ReportPrefix.Length)).ToArray();

    /// <summary>
    /// Single throws unless exactly one recipe makes the item, so it can't be used for a crown
    /// whose recipe a test has removed.
    /// </summary>
    private static Recipe FindRecipe(string id) => ObjectDB.instance.m_recipes.Single(recipe => recipe.m_item.name == id);

    private static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

    private static ItemDrop.ItemData Add(Player player, string name)
    {
        // One item is added per call.
        player.GetInventory().AddItem(Prefab(name), 1);
        // The new item is taken as the last one in the list, which is the one the assertions then
        // equip or inspect.
        return player.GetInventory().GetAllItems().Last();
    }

    [Fact]
    public void EveryCrownIsAHelmetWithItsTextsArmourAndRecipe()
    {
        // Both switches are off, so the check sees the registered items alone, with no given
        // crowns.
        Start(false, false);

        foreach (CrownDef crown in CrownDefs.All)
        {
            // Type, texts and armour live on the prefab's shared item data, and each is compared
            // with the crown's definition.
            ItemDrop.ItemData.SharedData shared = Prefab(crown.Id).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Helmet, shared.m_itemType);
            Assert.Equal(crown.Name, Localization.instance.Localize(shared.m_name));
            Assert.Equal(crown.Description, Localization.instance.Localize(shared.m_description));
            Assert.Equal((crown.Armor, crown.ArmorPerLevel, crown.MaxQuality), (shared.m_armor, shared.m_armorPerLevel, shared.m_maxQuality));
            Recipe recipe = FindRecipe(crown.Id);
            // The station is compared by its object name; RecipeText below uses its localised
            // display name instead.
            Assert.Equal(crown.CraftingStation, recipe.m_craftingStation.name);
            Assert.Equal(crown.Recipe.Select(entry => (entry.Prefab, entry.Amount)),
                recipe.m_resources.Select(resource => (resource.m_resItem.name, resource.m_amount)));
        }
        // Fixed values check the definitions themselves, not only that the registration copies
        // them.
        Assert.Equal(8, Prefab("SkaRoseCrown").GetComponent<ItemDrop>().m_itemData.m_shared.m_armor);
        Assert.Equal("Forge: 5 Bronze, 100 Coins, 1 Ruby, 5 Thistle", RecipeText("SkaRoseCrown"));
        Assert.Equal("Black forge: 10 FlametalNew, 500 Coins, 1 GemstoneBlue", RecipeText("SkaHaloCrown"));

        // Amounts come before item names, in recipe order, matching the wording of the diagnostics
        // reports.
        static string RecipeText(string id) =>
            Localization.instance.Localize(FindRecipe(id).m_craftingStation.m_name) + ": " +
            string.Join(", ", FindRecipe(id).m_resources.Select(resource => $"{resource.m_amount} {resource.m_resItem.name}"));
    }

    [Fact]
    public void WithTheDefaultSettingsTheExampleSessionReportsAndGivesNothing()
    {
        // No config file is written here, so the plugin creates one with its defaults.
        Player player = StartAsExample();
        Host.PlaySession(player);

        // Both defaults are saved as false, so the session gives no reports and no crowns.
        Assert.Contains("Diagnostics = false", File.ReadAllText(ConfigFile));
        Assert.Contains("GiveItemsOnSpawn = false", File.ReadAllText(ConfigFile));
        Assert.DoesNotContain("[test]", _console.ToString());
        Assert.DoesNotContain(player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name.StartsWith("Ska"));
    }

    [Fact]
    public void RegistrationIsReportedForEachCrownOnceTheCharacterHasSettled()
    {
        Player player = Start(true, false);
        // Three cases are set up: Rose is registered but not learned, Halo is learned, and
        // Imperial is removed from both the item list and the recipes.
        player.AddKnownRecipe(FindRecipe("SkaHaloCrown"));
        ObjectDB.instance.m_items.Remove(Prefab("SkaImperialCrown"));
        ObjectDB.instance.m_recipes.Remove(FindRecipe("SkaImperialCrown"));

        // At 2.5 seconds nothing has been reported yet. After 4 seconds in all, the delayed
        // registration report has run.
        Engine.Run(2.5f);
        Assert.Empty(Reports(""));
        Engine.Run(1.5f);

        // 15 reports starting with "Ska", one per crown. The 32 free slots are the whole empty
        // inventory.
        Assert.Equal(15, Reports("Ska").Length);
        Assert.Contains("SkaRoseCrown: in the item database, recipe at Forge for 5 Bronze, 100 Coins, 1 Ruby, 5 Thistle, " +
                        "not known to this character. Free inventory slots: 32", Reports("SkaRoseCrown"));
        Assert.Contains("SkaHaloCrown: in the item database, recipe at Black forge for 10 FlametalNew, 500 Coins, 1 GemstoneBlue, " +
                        "known to this character. Free inventory slots: 32", Reports("SkaHaloCrown"));
        Assert.Contains("SkaImperialCrown: NOT in the item database, no recipe, not known to this character. " +
                        "Free inventory slots: 32", Reports("SkaImperialCrown"));
    }

    [Fact]
    public void GiveItemsAddsEachMissingCrownOnceAndNamesAFullInventory()
    {
        Player player = Start(false, true);
        // The crown already held must not be given twice. With it, the 20 Thistle bring the items
        // held to 21.
        Add(player, "SkaRoseCrown");
        for (int i = 0; i < 20; i++)
        {
            Add(player, "Thistle");
        }

        Engine.Run(8);

        Assert.Single(player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name == "SkaRoseCrown");
        // The assertions expect 21 of the 32 slots to be used, so of the 14 missing crowns 11 fit
        // and the last 3 in list order have no room.
        Assert.Equal(11, Reports("GiveItemsOnSpawn: added").Length);
        Assert.Equal(new[] { "Halo", "Sovereign", "Imperial" }.Select(crown => $"GiveItemsOnSpawn: no room in the inventory for Ska{crown}Crown"),
            Reports("GiveItemsOnSpawn: no room"));
        Assert.Contains("[On screen, Center] Test items added to your inventory: Thorned Crown, Lotus Crown, Crystal Crown, " +
                        "Crescent Crown, Starfall Crown, Radiant Diadem, Royal Filigree Tiara, Draped Crown, Obsidian Spire Crown, " +
                        "Arcane Crown, High Spire Crown\nNo room in the inventory for: Halo Crown, Sovereign Crown, Imperial Crown",
                        _console.ToString());

        // A new character is given its own crowns.
        Player next = Game.SpawnPlayer();
        // The new character starts empty, so all 15 crowns fit.
        Engine.Run(4);
        Assert.Equal(15, next.GetInventory().GetAllItems().Count);
    }

    [Fact]
    public void InventoryIsReportedOnEachChangeOnly()
    {
        Player player = Start(true, false);
        // The first report comes once the character has settled; the runs after each change show
        // that unchanged ticks repeat nothing.
        Engine.Run(4);
        ItemDrop.ItemData crown = Add(player, "SkaLotusCrown");
        Engine.Run(1);
        player.EquipItem(crown);
        Engine.Run(1);

        Assert.Equal(new[]
        {
            "Inventory: none of this mod's items",
            "Inventory: SkaLotusCrown in slot (0, 0)",
            "Inventory: SkaLotusCrown in slot (0, 0), equipped"
        }, Reports("Inventory:"));
    }

    [Fact]
    public void CraftingMenuGivesTheFirstCheckThatFailsOnEachOpening()
    {
        // Rose is learned and its ingredients are held, Thorned is learned without ingredients,
        // Halo is learned but made elsewhere, and Lotus is never learned.
        Player player = Start(true, false);
        Recipe rose = FindRecipe("SkaRoseCrown");
        foreach (string id in new[] { "SkaRoseCrown", "SkaThornedCrown", "SkaHaloCrown" })
        {
            player.AddKnownRecipe(FindRecipe(id));
        }
        foreach (Piece.Requirement resource in rose.m_resources)
        {
            player.GetInventory().AddItem(resource.m_resItem.gameObject, resource.m_amount);
        }
        Engine.Run(4);
        // A forge instance is set as the current station, so the menu opens "at Forge".
        player.SetCraftingStation(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("forge")).GetComponent<CraftingStation>());

        // First opening: Rose can be crafted.
        InventoryGui.instance.Show();
        Engine.Run(1);
        InventoryGui.instance.Hide();
        // Filling every slot turns Rose's result into "inventory is full" at the second opening.
        while (player.GetInventory().GetEmptySlots() > 0)
        {
            Add(player, "Thistle");
        }
        Engine.Run(1);
        InventoryGui.instance.Show();
        Engine.Run(1);

        // 30 reports come from 15 crowns at 2 openings, one line each naming the first check that
        // fails.
        Assert.Equal(30, Reports("Crafting menu opened at Forge: ").Length);
        Assert.Equal(new[]
        {
            "Crafting menu opened at Forge: SkaRoseCrown is listed and can be crafted",
            "Crafting menu opened at Forge: SkaRoseCrown is listed, but the inventory is full"
        }, Reports("Crafting menu opened at Forge: SkaRoseCrown"));
        Assert.Contains("Crafting menu opened at Forge: SkaThornedCrown is listed, but the ingredients are missing", Reports("Crafting"));
        Assert.Contains("Crafting menu opened at Forge: SkaHaloCrown is not listed: it is crafted at Black forge", Reports("Crafting"));
        Assert.Contains("Crafting menu opened at Forge: SkaLotusCrown is not listed: this character has not learned the recipe", Reports("Crafting"));
    }

    [Fact]
    public void WornHelmetIsReportedAfterItsDelayAndTakingItOffEmptiesTheSlot()
    {
        Player player = Start(true, false);
        ItemDrop.ItemData crown = Add(player, "SkaRoseCrown");
        Engine.Run(4);

        player.EquipItem(crown);
        // Half a second after equipping, the helmet is not yet reported; by 2 seconds it is.
        Engine.Run(0.5f);
        Assert.Empty(Reports("Helmet slot"));
        Engine.Run(1.5f);
        // The report gives the attached object, its renderer and material state, and the bounds
        // relative to the helmet joint.
        Assert.Contains(ReportPrefix + "Helmet slot: SkaRoseCrown. Attached 'attach(Clone)' to 'Helmet_attach', active True, " +
                        "world scale (1.000, 1.000, 1.000).\n" +
                        "  renderer 'attach(Clone)': enabled True, on screen True, layer Default, 3 vertices, material 'helmet_bronze', " +
                        "shader 'Standard' (supported True), queue 2000, colour RGBA(0.800, 0.500, 0.200, 1.000), metallic 1.000, " +
                        "smoothness 0.500, texture 'helmet_bronze_d' 4x4\n" +
                        "    from the helmet joint, in metres: left to right -0.120 to 0.120, down to up 0.000 to 0.200, " +
                        "back to front -0.120 to 0.120\n", _console.ToString());

        // Unequipping leads to a last report of an empty slot.
        player.UnequipItem(crown);
        Engine.Run(1);
        Assert.Equal("Helmet slot: empty", Reports("Helmet slot").Last());
    }

    [Fact]
    public void HeadReferenceHoldsTheCutHeadMirroredAndEachHairAndBeardPart()
    {
        Start(true, false);
        // After 4 seconds the head reference is exported once, and one line gives each part's
        // vertex count and the file's path.
        Engine.Run(4);

        string path = Path.Combine(Paths.BepInExRootPath, "CrownsAndTiaras", "head_reference_body.obj");
        Assert.Equal(new[] { $"Head reference: head 3 vertices, hair 3 vertices, hair2 3 vertices, beard 3 vertices; saved to {path}" },
            Reports("Head reference"));
        // Of the body, the vertex below the cut and the one held out are dropped, with both of their
        // triangles; x is mirrored, each face wound the other way, and each part counts on from the last.
        Assert.Equal(new[]
        {
            "o head", "v -0.1 -0.05 0.1", "v 0.1 -0.05 0.1", "v -0 0.15 0.05", "f 1 3 2",
            "o hair", "v 0.1 0.1 0", "v -0.1 0.1 0", "v -0 0.15 -0.05", "f 4 6 5",
            "o hair2", "v 0.1 0 -0.1", "v -0.1 0 -0.1", "v -0 -0.2 -0.12", "f 7 9 8",
            "o beard", "v 0.05 -0.1 0.1", "v -0.05 -0.1 0.1", "v -0 -0.2 0.12", "f 10 12 11"
        }, File.ReadAllLines(path).Where(line => !line.StartsWith("#")));
    }

    [Fact]
    public void AFailedExportLeavesTheReportsRunningAndAnyOtherErrorStopsThem()
    {
        Player player = Start(true, false);
        // A file where the export's folder should go.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "CrownsAndTiaras"), "");
        Engine.Run(4);
        Assert.Contains("[Warning:CrownsAndTiaras] The head reference could not be saved: ", _console.ToString());
        // The failed save only logs a warning: the inventory report still runs once.
        Assert.Single(Reports("Inventory:"));

        // With null item data, the crafting-menu check throws, which stops all diagnostics.
        FindRecipe("SkaRoseCrown").m_item.m_itemData = null;
        InventoryGui.instance.Show();
        Engine.Run(1);
        // This change would otherwise give a second inventory report, but diagnostics have
        // stopped, so none appears.
        Add(player, "SkaLotusCrown");
        Engine.Run(1);

        Assert.Contains("[Warning:CrownsAndTiaras] Diagnostics stopped after an error: System.NullReferenceException", _console.ToString());
        Assert.Single(Reports("Inventory:"));
    }
}
