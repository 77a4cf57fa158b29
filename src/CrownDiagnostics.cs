/*
 * Runs diagnostics that only do anything while LogState or GiveItems is on, and at most once every
 * half second. Each time a new local player appears, it waits a few seconds for the game to settle
 * and for the item database to exist. It then does a one-time pass for that character: it logs how
 * each crown is registered, gives the test items and saves a head mesh file. After that it
 * repeatedly reports the inventory, the crafting menu and the helmet slot, but only when they
 * change. Every message goes to the plugin log with a "[test]" prefix. Any error switches both
 * flags off for good.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CrownsAndTiaras;

/// <summary>Checks that each crown is registered, buildable, known, in the inventory, and worn.</summary>
internal sealed class CrownDiagnostics : MonoBehaviour
{
    /// <summary>
    /// A newly seen player is left alone for SettleSeconds. Checks are spaced CheckSeconds apart,
    /// and a helmet change waits WornReportDelay before its full report.
    /// </summary>
    private const float SettleSeconds = 3f;
    private const float CheckSeconds = 0.5f;
    private const float WornReportDelay = 1f;

    /// <summary>
    /// These are read by reflection from non-public VisEquipment fields. If a name is not found,
    /// GetField gives null, which is why every read uses "?.".
    /// </summary>
    private static readonly FieldInfo HelmetInstanceField = PrivateField("m_helmetItemInstance");
    private static readonly FieldInfo HairInstanceField = PrivateField("m_hairItemInstance");
    private static readonly FieldInfo BeardInstanceField = PrivateField("m_beardItemInstance");

    private Player  _player;
    private float   _readyAt;
    private float   _nextCheck;
    private bool    _introDone;

    /// <summary>
    /// Caches of the last text reported. Each report is compared against its cache and only logged
    /// when the text differs; an empty string means nothing has been seen yet.
    /// </summary>
    private string  _inventoryState = "";
    private string  _craftingState = "";
    private string  _wornKey = "";
    /// <summary>
    /// float.MaxValue means no detailed helmet report is waiting to be written.
    /// </summary>
    private float   _wornReportAt = float.MaxValue;

    /// <summary>Whether this should report, ignoring where the switch came from.</summary>
    public bool LogState { get; set; }

    /// <summary>Whether this should put the test items in the inventory, ignoring where the switch came from.</summary>
    public bool GiveItems { get; set; }

    private static FieldInfo PrivateField(string name)
    {
        return typeof(VisEquipment).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Steps in order: return early when both switches are off, throttle, find the player, reset on
    /// a new player, wait for the settle time and ObjectDB, then run the one-time pass followed by
    /// the recurring reports.
    /// </summary>
    private void Update()
    {
        if (!LogState && !GiveItems)
        {
            return;
        }

        // Unscaled time keeps the checks running even when the game's time scale is slowed or
        // stopped.
        float now = Time.unscaledTime;
        if (now < _nextCheck)
        {
            return;
        }
        // For example, a check at 10.0 schedules the next one for 10.5, so calls at 10.1 to 10.4
        // return straight away.
        _nextCheck = now + CheckSeconds;

        Player player = Player.m_localPlayer;
        // Clearing _player here means the same player coming back later is treated as new and gets
        // the one-time pass again.
        if (!player)
        {
            _player = null;
            return;
        }

        // Unity compares objects by reference, so a respawned or different character is a new
        // object and triggers the reset.
        if (player != _player)
        {
            _player      = player;
            _readyAt     = now + SettleSeconds;
            _introDone   = false;
            // Everything reported below is change-detected, so a new character has to start from
            // "nothing seen yet" rather than from whatever was reported about the last one.
            _inventoryState = _craftingState = _wornKey = "";
            _wornReportAt = float.MaxValue;
        }

        // FindRecipe and GetItemPrefab both read ObjectDB.instance, so nothing runs until it
        // exists.
        if (now < _readyAt || !ObjectDB.instance)
        {
            return;
        }

        try
        {
            if (!_introDone)
            {
                // The flag is set before the steps run, so the one-time pass happens only once per
                // character even if one of its steps throws.
                _introDone = true;
                if (LogState) ReportRegistration(player);
                if (GiveItems) Give(player);
                if (LogState)
                {
                    // This has its own try so that a failed file export only logs a warning and
                    // does not switch the diagnostics off.
                    try { ExportHead(player); }
                    catch (Exception error) { CrownsPlugin.Log.LogWarning($"The head reference could not be saved: {error.Message}"); }
                }
            }

            if (LogState)
            {
                ReportInventory(player);
                ReportCraftingMenu(player);
                ReportHelmet(player, now);
            }
        }
        catch (Exception error)
        {
            // Measuring the mod must never be able to break it.
            CrownsPlugin.Log.LogWarning($"Diagnostics stopped after an error: {error}");
            // With both switches off, Update returns at its very first check from then on.
            LogState = false;
            GiveItems = false;
        }
    }

    /// <summary>
    /// Logs one line per crown: whether its prefab is in the item database, its recipe's station
    /// and cost (a "?" stands for a missing resource), and whether this character knows the recipe.
    /// </summary>
    private static void ReportRegistration(Player player)
    {
        foreach (CrownDef crown in CrownDefs.All)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(crown.Id);
            Recipe recipe = FindRecipe(crown.Id);

            string recipeText = "no recipe";
            if (recipe != null)
            {
                string cost = string.Join(", ", recipe.m_resources.Select(r =>
                    $"{r.m_amount} {(r.m_resItem ? r.m_resItem.name : "?")}"));
                recipeText = $"recipe at {StationName(recipe)} for {cost}";
            }

            // Recipes are known per character, not per game, so the knowledge has to be checked
            // for the player who is actually there.
            bool known = prefab && player.IsRecipeKnown(SharedName(prefab));

            // The free slot count is repeated on every line, so each line can be read on its own
            // to see whether there is room for the test items.
            Say($"{crown.Id}: " +
                $"{(prefab ? "in the item database" : "NOT in the item database")}, " +
                $"{recipeText}, {(known ? "known" : "not known")} to this character. " +
                $"Free inventory slots: {player.GetInventory().GetEmptySlots()}");
        }
    }

    /// <summary>
    /// Adds one copy of each registered crown that the inventory does not already hold. Crowns that
    /// do not fit are collected so they can be named in the summary.
    /// </summary>
    private static void Give(Player player)
    {
        Inventory inventory = player.GetInventory();
        List<string> added = new();
        List<string> full = new();
        foreach (CrownDef crown in CrownDefs.All)
        {
            if (Owned(inventory, crown.Id).Any())
            {
                continue; // already there, so running again must not stack a second copy
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(crown.Id);
            if (!prefab)
            {
                continue; // not registered
            }
            if (!inventory.CanAddItem(prefab, 1))
            {
                // Named rather than skipped silently, so the point of the test is not lost.
                Say($"GiveItemsOnSpawn: no room in the inventory for {crown.Id}");
                full.Add(crown.Name);
                continue;
            }
            inventory.AddItem(prefab, 1);
            Say($"GiveItemsOnSpawn: added {crown.Id} to the inventory");
            added.Add(crown.Name);
        }

        // Said both in the log and on screen, so a test can be made without opening the file.
        List<string> notices = new();
        // The on-screen message is only shown when something was added or something did not fit;
        // when every crown was already owned, nothing appears.
        if (added.Count > 0)
        {
            notices.Add("Test items added to your inventory: " + string.Join(", ", added));
        }
        if (full.Count > 0)
        {
            notices.Add("No room in the inventory for: " + string.Join(", ", full));
        }
        if (notices.Count > 0)
        {
            player.Message(MessageHud.MessageType.Center, string.Join("\n", notices));
        }
    }

    /// <summary>
    /// Builds one summary of every copy of every crown, with its grid position and whether it is
    /// equipped. For example, moving a crown from slot (0, 0) to (1, 0) changes the text, so it is
    /// logged once.
    /// </summary>
    private void ReportInventory(Player player)
    {
        Inventory inventory = player.GetInventory();
        List<string> held = new();
        foreach (CrownDef crown in CrownDefs.All)
        {
            foreach (ItemDrop.ItemData item in Owned(inventory, crown.Id))
            {
                held.Add($"{crown.Id} in slot ({item.m_gridPos.x}, {item.m_gridPos.y})" +
                    (item.m_equipped ? ", equipped" : ""));
            }
        }

        string summary = held.Count == 0 ? "none of this mod's items" : string.Join("; ", held);
        if (summary != _inventoryState)
        {
            _inventoryState = summary;
            Say($"Inventory: {summary}");
        }
    }

    private void ReportCraftingMenu(Player player)
    {
        CraftingStation currentStation = player.GetCurrentCraftingStation();
        // The state is "" while the inventory screen is hidden, the station's unlocalised name
        // while it is open at a station, and "none" while it is open without one. So opening the
        // menu, or moving to a different station, gives a new state.
        string stationState = !InventoryGui.IsVisible() ? ""
            : currentStation ? currentStation.m_name
            : "none";
        if (stationState == _craftingState)
        {
            return;
        }
        _craftingState = stationState;
        if (stationState == "")
        {
            return; // closing the menu is not what this test is looking for
        }

        string stationText = currentStation
            ? Localization.instance.Localize(currentStation.m_name)
            : "no crafting station";
        // The checks follow the crafting menu's own conditions in turn, and the first one that
        // fails decides the verdict. Crowns with no recipe, or a recipe with no item, are left
        // out.
        foreach (CrownDef crown in CrownDefs.All)
        {
            Recipe recipe = FindRecipe(crown.Id);
            if (recipe == null || !recipe.m_item)
            {
                continue;
            }

            string verdict;
            if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                verdict = "not listed: this character has not learned the recipe";
            }
            else if (!player.RequiredCraftingStation(recipe, 1, false))
            {
                verdict = $"not listed: it is crafted at {StationName(recipe)}";
            }
            else if (!player.HaveRequirements(recipe, false, 1, 1))
            {
                verdict = "listed, but the ingredients are missing";
            }
            else if (!player.GetInventory().CanAddItem(recipe.m_item.gameObject, 1))
            {
                verdict = "listed, but the inventory is full";
            }
            else
            {
                verdict = "listed and can be crafted";
            }

            Say($"Crafting menu opened at {stationText}: {crown.Id} is {verdict}");
        }
    }

    /// <summary>
    /// The change key combines the helmet's prefab name with the instance ID of its attached model,
    /// so either a different helmet or a rebuilt model counts as a change. For example, equipping
    /// at time 20 sets the report for 21, and the first check at 21 or later writes it.
    /// </summary>
    private void ReportHelmet(Player player, float now)
    {
        ItemDrop.ItemData helmet = player.GetInventory().GetEquippedItems().FirstOrDefault(item =>
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet);

        VisEquipment visEquipment = player.GetComponent<VisEquipment>();
        if (!visEquipment)
        {
            return;
        }
        GameObject instance = HelmetInstanceField?.GetValue(visEquipment) as GameObject;

        // With no model the ID is written as 0, so the key changes again once the game attaches
        // the model.
        string state = helmet == null ? "" : $"{PrefabName(helmet)}/{(instance ? instance.GetInstanceID() : 0)}";
        if (state != _wornKey)
        {
            _wornKey = state;
            // A change is only reported once the game has had a moment to finish building the model.
            _wornReportAt = helmet == null ? float.MaxValue : now + WornReportDelay;
            if (helmet == null)
            {
                Say("Helmet slot: empty");
            }
        }

        if (helmet == null || now < _wornReportAt)
        {
            return;
        }
        // Resetting the time means the detailed report is written only once for each change.
        _wornReportAt = float.MaxValue;

        StringBuilder report = new($"Helmet slot: {PrefabName(helmet)}. ");
        if (!instance)
        {
            report.Append("The game has put nothing on the helmet joint.");
            Say(report.ToString());
            return;
        }

        Transform joint = instance.transform;
        report.Append($"Attached '{instance.name}' to '{(joint.parent ? joint.parent.name : "nothing")}', " +
                      $"active {instance.activeInHierarchy}, world scale {Vec(joint.lossyScale)}.");

        // Passing true also includes renderers on inactive child objects, so hidden parts still
        // appear in the report.
        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
        {
            report.Append(" It has no renderers.");
        }

        foreach (Renderer renderer in renderers)
        {
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = meshFilter ? meshFilter.sharedMesh : null;
            Material material = renderer.sharedMaterial;

            report.AppendLine();
            report.Append($"  renderer '{renderer.name}': enabled {renderer.enabled}, on screen {renderer.isVisible}, " +
                          $"layer {LayerMask.LayerToName(renderer.gameObject.layer)}, " +
                          $"{(mesh ? mesh.vertexCount + " vertices" : "no mesh")}, ");

            if (material)
            {
                // mainTexture is only read when the shader has a _MainTex property.
                Texture mainTexture = material.HasProperty("_MainTex") ? material.mainTexture : null;
                report.Append($"material '{material.name}', shader '{material.shader.name}' " +
                              $"(supported {material.shader.isSupported}), queue {material.renderQueue}");
                if (material.HasProperty("_Color")) report.Append($", colour {material.color}");
                if (material.HasProperty("_Metallic")) report.Append($", metallic {Num(material.GetFloat("_Metallic"))}");
                if (material.HasProperty("_Glossiness")) report.Append($", smoothness {Num(material.GetFloat("_Glossiness"))}");
                report.Append($", texture {(mainTexture ? $"'{mainTexture.name}' {mainTexture.width}x{mainTexture.height}" : "none")}");
            }
            else
            {
                report.Append("no material");
            }

            // The helmet joint is the frame of reference, so the mesh span is given along the
            // joint's own right, up and forward axes.
            Transform reference = visEquipment.m_helmet;
            if (mesh && reference)
            {
                report.AppendLine();
                report.Append("    from the helmet joint, in metres: " + Box(mesh.bounds,
                    renderer.transform, reference.position, reference.right, reference.up, reference.forward,
                    "left to right", "down to up", "back to front"));
            }
        }

        Say(report.ToString());
    }

    /// <summary>
    /// Writes the player's head to a file, with the hair and the beard as their own objects.
    /// </summary>
    private static void ExportHead(Player player)
    {
        // Needs the body's skinned mesh and the helmet joint; without either of them, nothing is
        // written.
        VisEquipment visEquipment = player.GetComponent<VisEquipment>();
        if (!visEquipment || !visEquipment.m_bodyModel || !visEquipment.m_bodyModel.sharedMesh
            || !visEquipment.m_helmet)
        {
            return;
        }

        SkinnedMeshRenderer body = visEquipment.m_bodyModel;
        Transform joint = visEquipment.m_helmet;

        // The face runs towards +Z in this space; the X axis is mirrored when the vertices are
        // written, and the faces are wound the other way to match.
        List<string> lines = new()
        {
            "# The player's head in the space of the helmet joint, written by " +
            "CrownsAndTiaras ([Debug] Diagnostics).",
            "# Body mesh '" + body.sharedMesh.name + "'. Units are metres; the origin is the helmet " +
            "joint; +Z is towards the face.",
            "# A fitting guide for modelling headwear around. Taken from the game: do not publish or ship it."
        };
        List<string> written = new();
        // OBJ vertex indices start at 1 and count across the whole file, so each part's face
        // indices are shifted by the number of vertices the earlier parts wrote.
        int offset = 0;
        void AddPart(string name, Renderer renderer, bool headOnly)
        {
            // A skinned mesh is read in its current pose by baking it; the baked Mesh is only a
            // measurement copy, so it is destroyed again once read.
            Mesh mesh = null;
            bool bakedCopy = false;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
            {
                mesh = new Mesh();
                bakedCopy = true;
                skinned.BakeMesh(mesh, true);
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh)
                {
                    if (!filter.sharedMesh.isReadable)
                    {
                        written.Add($"{name} skipped (the game does not allow reading its mesh)");
                        return;
                    }
                    mesh = filter.sharedMesh;
                }
            }
            if (!mesh)
            {
                return;
            }

            // The vertex and triangle arrays are copied out before the baked copy is destroyed.
            Vector3[] source = mesh.vertices;
            int[] triangles = mesh.triangles;
            if (bakedCopy)
            {
                UnityEngine.Object.Destroy(mesh);
            }

            // remap holds 0 for a vertex that was dropped, and otherwise its 1-based place among
            // the kept vertices. For example, if vertex 1 of vertices 0 to 2 is dropped, remap
            // becomes [1, 0, 2].
            int[] remap = new int[source.Length];
            List<Vector3> kept = new();
            for (int i = 0; i < source.Length; i++)
            {
                // Each vertex goes through its own renderer's transform into the joint's space.
                Vector3 local = joint.InverseTransformPoint(renderer.transform.TransformPoint(source[i]));
                // For the head, only vertices no more than 0.2 m below the joint and less than
                // 0.35 m from it are kept, which trims away the rest of the body mesh.
                bool inside = !headOnly || (local.y > -0.2f && local.sqrMagnitude < 0.35f * 0.35f);
                remap[i] = inside ? kept.Count + 1 : 0;
                if (inside)
                {
                    kept.Add(local);
                }
            }

            // Only triangles whose three vertices were all kept are written.
            List<string> faces = new();
            // The i + 2 bound stops a trailing incomplete triple from being read.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = remap[triangles[i]], b = remap[triangles[i + 1]], c = remap[triangles[i + 2]];
                if (a > 0 && b > 0 && c > 0)
                {
                    // For example, kept indices (1, 2, 3) with an offset of 100 give "f 101 103
                    // 102".
                    faces.Add($"f {offset + a} {offset + c} {offset + b}"); // mirrored, so wound the other way
                }
            }
            if (faces.Count == 0)
            {
                return;
            }

            lines.Add("o " + name);
            // X is negated here, which matches the reversed winding of the faces.
            lines.AddRange(kept.Select(v => "v " + Num5(-v.x) + " " + Num5(v.y) + " " + Num5(v.z)));
            lines.AddRange(faces);
            // Parts that produced no faces return before this line, so they add nothing to the
            // offset and write no vertices.
            offset += kept.Count;
            written.Add($"{name} {kept.Count} vertices");
        }

        AddPart("head", body, true);
        foreach ((string name, FieldInfo field) in new[]
        {
            ("hair", HairInstanceField),
            ("beard", BeardInstanceField)
        })
        {
            if (field?.GetValue(visEquipment) is not GameObject instance || !instance)
            {
                continue;
            }

            int index = 0;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>())
            {
                // The first renderer gets the plain name and later ones get a number: the second
                // hair renderer is written as "hair2", because index has already been incremented
                // to 2.
                AddPart(index++ == 0 ? name : $"{name}{index}", renderer, false);
            }
        }

        // The file is written to a CrownsAndTiaras folder under the BepInEx root, created if
        // needed. Its name includes the body mesh name, so each body type gets its own file.
        string directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "CrownsAndTiaras");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "head_reference_" + body.sharedMesh.name + ".obj");
        File.WriteAllLines(path, lines);
        Say($"Head reference: {string.Join(", ", written)}; saved to {path}");
    }

    /// <summary>The span of a renderer's bounds along each axis of a frame, in that frame's metres.</summary>
    /// <remarks>
    /// Bounds are axis-aligned in the renderer's own space and the frame is rarely the same axes,
    /// so every corner is measured and the span taken afterwards.
    /// </remarks>
    private static string Box(Bounds bounds, Transform owner, Vector3 origin,
        Vector3 right, Vector3 up, Vector3 forward,
        string rightName, string upName, string forwardName)
    {
        // The bounds start inverted, so the first corner that is measured sets both min and max.
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = new(float.MinValue, float.MinValue, float.MinValue);
        // The three low bits of the corner number pick the sign for each axis, so 0 to 7 covers
        // every corner. For example, corner 5 (binary 101) is +x, -y, +z.
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 offset = new(
                ((corner & 1) == 0 ? -bounds.extents.x : bounds.extents.x),
                ((corner & 2) == 0 ? -bounds.extents.y : bounds.extents.y),
                ((corner & 4) == 0 ? -bounds.extents.z : bounds.extents.z));
            // The corner is moved from the owner's local space into world space, and then made
            // relative to the frame's origin.
            Vector3 world = owner.TransformPoint(bounds.center + offset) - origin;
            // Dotting with each axis direction gives the corner's distance along that axis of the
            // frame.
            Vector3 measured = new(
                Vector3.Dot(world, right),
                Vector3.Dot(world, up),
                Vector3.Dot(world, forward));
            min = Vector3.Min(min, measured);
            max = Vector3.Max(max, measured);
        }
        return $"{rightName} {Num(min.x)} to {Num(max.x)}, " +
               $"{upName} {Num(min.y)} to {Num(max.y)}, " +
               $"{forwardName} {Num(min.z)} to {Num(max.z)}";
    }

    /// <summary>
    /// Matches by drop prefab name, so every stacked or separate copy of a crown is returned.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> Owned(Inventory inventory, string id)
    {
        return inventory.GetAllItems().Where(item => PrefabName(item) == id);
    }

    /// <summary>
    /// Returns the first recipe whose item's object name equals id, or null if there is none.
    /// </summary>
    private static Recipe FindRecipe(string id)
    {
        return ObjectDB.instance.m_recipes.FirstOrDefault(recipe =>
            recipe && recipe.m_item && recipe.m_item.gameObject.name == id);
    }

    private static string StationName(Recipe recipe)
    {
        return recipe.m_craftingStation
            ? Localization.instance.Localize(recipe.m_craftingStation.m_name)
            : "no crafting station";
    }

    /// <summary>The name an item carries in the inventory, which is what recipe knowledge is stored under.</summary>
    private static string SharedName(GameObject prefab)
    {
        return prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        // Falls back to the shared name when the item has no drop prefab.
        return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    private static string Num(float value)
    {
        // The invariant culture always uses a point as the decimal mark; for example, 0.5 becomes
        // "0.500".
        return value.ToString("0.000", CultureInfo.InvariantCulture);
    }

    private static string Num5(float value)
    {
        // Gives up to five decimals with trailing zeros dropped; for example, 1.25 becomes "1.25".
        // The invariant point keeps the OBJ file readable in any locale.
        return value.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    private static string Vec(Vector3 v)
    {
        return $"({Num(v.x)}, {Num(v.y)}, {Num(v.z)})";
    }

    private static void Say(string message)
    {
        // The "[test]" prefix makes these lines easy to find among the plugin's other log output.
        CrownsPlugin.Log.LogInfo("[test] " + message);
    }
}
