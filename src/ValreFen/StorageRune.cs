/*
 * Adds a hammer-built rune that moves spare bag items into nearby chests already holding the same
 * item. Activate starts the Store coroutine, and the shared active field allows one deposit at a
 * time. Store selects storable items and gathers eligible chests nearest first. For each chest
 * another peer owns, it sends a claim RPC; that peer runs Claim, checks player, rune and wards,
 * hands over the chest and replies through the grant RPC with the chest's data revision. Once
 * every claim is ready or 2.5 seconds pass, items go into matching stacks, then empty slots, of
 * chests this client owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ValreFen;

public sealed class StorageRunePiece : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => StorageRune.Name;

    public float GetHoverOffset() => 0f;

    /// <summary>
    /// When the rune is disabled, the hover text is only the name, with no action hint.
    /// </summary>
    public string GetHoverText() =>
        StorageRune.Enabled.Value ? RunePiece.HoverText(StorageRune.Name, "Store matching items") : StorageRune.Name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key, a non-player user, anyone but the local player, or a disabled rune
        // declines the interaction.
        if (hold || user is not Player player || !Plugin.Local(player) || !StorageRune.Enabled.Value)
        {
            return false;
        }

        StorageRune.Activate(this, player);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

internal static class StorageRune
{
    /// <summary>
    /// A chest claimed from another peer. Owner is the peer asked; GrantedRevision is the data
    /// revision that peer reported when handing ownership over.
    /// </summary>
    private sealed class Chest
    {
        internal Container Container;
        internal long Owner;
        internal uint? GrantedRevision;
    }

    /// <summary>
    /// One rune activation. Pending holds claimed chests by ZDO id, and Id matches grant replies to
    /// this activation only.
    /// </summary>
    private sealed class Deposit
    {
        internal readonly Dictionary<ZDOID, Chest> Pending = new();
        internal int Id;
    }

    internal const string Name = "Storage Rune";
    internal const string PrefabId = "ValreFen_StorageRune";
    private const string ClaimRpc = "ValreFen_StorageClaim";
    private const string GrantRpc = "ValreFen_StorageGrant";
    private const float ClaimSeconds = 2.5f;

    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    /// <summary>
    /// Delegate to the private Load method, used to read a chest's inventory from its current
    /// network data before inspecting it.
    /// </summary>
    private static readonly System.Func<Container, bool> LoadChest =
        AccessTools.MethodDelegate<System.Func<Container, bool>>(
            AccessTools.DeclaredMethod(typeof(Container), "Load"));

    /// <summary>
    /// Static list of live wards, read by reflection in WardAccess.
    /// </summary>
    private static readonly FieldInfo WardList = AccessTools.DeclaredField(typeof(PrivateArea), "m_allAreas");
    internal static ConfigEntry<bool> Enabled;
    private static ConfigEntry<bool> keepShortcutSlots;
    private static ConfigEntry<float> radius;
    private static ManualLogSource log;
    private static MonoBehaviour runner;
    private static int nextRequest;
    /// <summary>
    /// Non-null while a deposit runs; Activate ignores new uses until Store clears it.
    /// </summary>
    private static Deposit active;

    /// <summary>
    /// Ward prefabs by prefab hash and their largest radius, cached per ZNetScene instance.
    /// </summary>
    private static Dictionary<int, PrivateArea> wardPrefabs;
    private static ZNetScene wardScene;
    private static float prefabWardRadius;

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class NetworkPatch
    {
        private static void Postfix()
        {
            // Registered when ZNet wakes, so every peer can both answer claims and receive grants.
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, ZDOID, int>(ClaimRpc, Claim);
            ZRoutedRpc.instance.Register<ZDOID, int, long>(GrantRpc, (sender, id, request, revision) =>
            {
                // A grant counts only if it is for the running deposit and a chest still pending,
                // comes from the peer asked, and carries a revision that fits in uint, since it
                // travels as a long.
                if (active != null && active.Id == request && active.Pending.TryGetValue(id, out Chest chest) &&
                    chest.Owner == sender && revision is >= 0 and <= uint.MaxValue)
                {
                    chest.GrantedRevision = (uint)revision;
                }
            });
        }
    }

    internal static void Bind(ConfigFile config, ManualLogSource logger, MonoBehaviour plugin)
    {
        runner = plugin;
        log = logger;
        Enabled = config.Bind("StorageRune", "Enabled", true, "Enable the hammer-built Storage Rune.");
        keepShortcutSlots = config.Bind("StorageRune", "KeepShortcutSlots", true,
            "Keep items assigned to Jalmefen QoL's own inventory shortcuts in your bag.");
        radius = config.Bind("StorageRune", "Radius", 20f,
            new ConfigDescription("Distance in meters from the rune to chests.", new AcceptableValueRange<float>(1, 50)));
        // Registration waits for vanilla prefabs; RegisterPiece unsubscribes itself so it runs
        // once.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
    }

    private static void RegisterPiece()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        try
        {
            PieceConfig config = new()
            {
                Name = Name,
                Description = "Put spare items into nearby chests that already store them.",
                PieceTable = PieceTables.Hammer,
                Usage = [PieceUsages.Misc, PieceUsages.Decor],
                CraftingStation = CraftingStations.Workbench
            };
            config.AddRequirement(new RequirementConfig("Stone", 10));
            config.AddRequirement(new RequirementConfig("GreydwarfEye", 2));
            PieceManager.Instance.AddPiece(RunePiece.Create<StorageRunePiece>(PrefabId, config,
                new Color(.26f, .78f, 1f), Enabled.Value));
        }
        catch (Exception exception)
        {
            log.LogError("Storage Rune registration failed. " + exception);
        }
    }

    internal static void Activate(StorageRunePiece rune, Player player)
    {
        if (!RunePiece.CanUse(player, rune, Enabled))
        {
            RunePiece.Tell(player, "You can't use this Storage Rune.");
            return;
        }

        // A deposit is already running, so this use is dropped without a message.
        if (active != null)
        {
            return;
        }

        // A fresh Id makes any late grant from an earlier activation fail the grant handler's
        // check.
        active = new Deposit { Id = ++nextRequest };
        runner.StartCoroutine(Store(rune, player, active));
    }

    private static System.Collections.IEnumerator Store(StorageRunePiece rune, Player player, Deposit deposit)
    {
        // The finally block clears active on every exit, including yield break and exceptions, so
        // the rune can be used again.
        try
        {
            Inventory inventory = player.GetInventory();
            // Candidates are fixed once here. Each is checked again before moving, since the bag
            // can change during the wait.
            ItemDrop.ItemData[] items = inventory.GetAllItems()
                .Where(item => CanStore(player, inventory, item)).ToArray();
            if (items.Length == 0)
            {
                RunePiece.Tell(player, "No bag items to store.");
                yield break;
            }

            List<Container> destinations = new();
            Vector3 origin = rune.transform.position;
            ZDOID runeId = rune.GetComponent<ZNetView>().GetZDO().m_uid;
            // Chests are visited nearest first, so closer chests fill before farther ones.
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).OrderBy(chest =>
                         (chest.transform.position - origin).sqrMagnitude))
            {
                if (!Eligible(chest, origin, player.GetPlayerID()))
                {
                    continue;
                }

                if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                {
                    continue;
                }

                LoadChest(chest);
                // Only chests already holding at least one stack matching a candidate are used.
                if (!chest.GetInventory().GetAllItems().Any(stored => items.Any(item => ItemStacks.SameItem(stored, item))))
                {
                    continue;
                }

                ZNetView view = ChestView(chest);
                destinations.Add(chest);
                // Chests owned here need no claim. Unowned chests get none either and are written
                // later only if this client owns them by then.
                if (view.IsOwner())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                long owner = zdo.GetOwner();
                if (owner == 0)
                {
                    continue;
                }

                deposit.Pending.Add(zdo.m_uid, new Chest { Container = chest, Owner = owner });
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, ClaimRpc, zdo.m_uid, player.GetZDOID(), runeId, deposit.Id);
            }

            // Unscaled time keeps the wait independent of time scale. The loop runs once per frame
            // until all claims are ready or time is up, and stops silently if the rune becomes
            // unusable.
            float deadline = Time.unscaledTime + ClaimSeconds;
            while (deposit.Pending.Values.Any(chest => !Ready(chest)) && Time.unscaledTime < deadline)
            {
                if (!RunePiece.CanUse(player, rune, Enabled))
                {
                    yield break;
                }

                yield return null;
            }

            if (!RunePiece.CanUse(player, rune, Enabled))
            {
                yield break;
            }

            int moved = 0;
            foreach (Container chest in destinations)
            {
                // Checks repeat because chests may have been opened, left range or been lost
                // during the wait; only chests owned here are written.
                if (!Eligible(chest, origin, player.GetPlayerID()) || !chest.IsOwner())
                {
                    continue;
                }

                if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                {
                    continue;
                }

                ZDOID id = ChestView(chest).GetZDO().m_uid;
                // A claimed chest whose granted data has not arrived is skipped, so items are not
                // written onto older contents.
                if (deposit.Pending.TryGetValue(id, out Chest ready) && !Ready(ready))
                {
                    continue;
                }

                // Reloaded after the ownership change so the moves start from the latest data.
                LoadChest(chest);

                foreach (ItemDrop.ItemData item in items)
                {
                    // An item already emptied into an earlier chest is no longer in the bag and is
                    // skipped.
                    if (inventory.ContainsItem(item) && CanStore(player, inventory, item))
                    {
                        moved += MoveMatching(inventory, chest.GetInventory(), item);
                    }
                }
            }

            bool blocked = deposit.Pending.Values.Any(chest => !Ready(chest));
            string message = moved > 0 ? $"Stored {moved} item{(moved == 1 ? "" : "s")}." : "No matching chest space found.";
            if (blocked)
            {
                message += " Some chests were unavailable.";
            }

            RunePiece.Tell(player, message);
        }
        finally
        {
            active = null;
        }
    }

    /// <summary>
    /// Only cells below the top row and inside the bag rows and width qualify. Quest items,
    /// equipped items and, with the setting on, shortcut slots stay.
    /// </summary>
    private static bool CanStore(Player player, Inventory inventory, ItemDrop.ItemData item) =>
        item.m_gridPos.y > 0 && item.m_gridPos.y < ItemStacks.BagRows(inventory) &&
        item.m_gridPos.x >= 0 && item.m_gridPos.x < inventory.GetWidth() && !item.m_shared.m_questItem &&
        (!keepShortcutSlots.Value || !Extras.IsShortcutSlot(item.m_gridPos)) && !ItemStacks.IsEquipped(player, item);

    private static int MoveMatching(Inventory source, Inventory target, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData[] stacks = target.GetAllItems().Where(stored => ItemStacks.SameItem(stored, item)).ToArray();
        if (stacks.Length == 0)
        {
            return 0;
        }

        int original = item.m_stack;
        foreach (ItemDrop.ItemData stored in stacks)
        {
            if (item.m_stack <= 0)
            {
                break;
            }

            // Moves at most the stack's free room: carrying 30 onto a stack of 45 out of 50 moves
            // 5.
            int count = Math.Min(item.m_stack, stored.m_shared.m_maxStackSize - stored.m_stack);
            if (count > 0 && ItemStacks.CanMerge(stored, item))
            {
                target.MoveItemToThis(source, item, count, stored.m_gridPos.x, stored.m_gridPos.y);
            }
        }

        // The remainder goes into empty cells row by row, at most one full stack per cell, until
        // none is left or no cell is free.
        for (int y = 0; y < target.GetHeight() && item.m_stack > 0; y++)
        for (int x = 0; x < target.GetWidth() && item.m_stack > 0; x++)
        {
            if (target.GetItemAt(x, y) == null)
            {
                target.MoveItemToThis(source, item, Math.Min(item.m_stack, item.m_shared.m_maxStackSize), x, y);
            }
        }

        // The count is read back from the item's remaining stack. In the example above, 5 merged
        // and 25 placed returns 30.
        return original - item.m_stack;
    }

    /// <summary>
    /// Checks the loaded chest: a valid network view and not open locally, then the ZDO-based
    /// rules.
    /// </summary>
    private static bool Eligible(Container chest, Vector3 rune, long playerId)
    {
        if (!chest)
        {
            return false;
        }

        ZNetView view = ChestView(chest);
        return view && view.IsValid() && !chest.IsInUse() &&
               Eligible(chest, view.GetZDO(), rune, playerId);
    }

    /// <summary>
    /// Also used on a chest's owner, where only the prefab may be loaded. It requires a built piece
    /// that is not a wagon or self-removing, within the radius (compared squared: 20 m gives 400),
    /// not flagged in use, and with a creator. The chest must be public or private to this player;
    /// any other privacy setting is rejected.
    /// </summary>
    private static bool Eligible(Container chest, ZDO zdo, Vector3 rune, long playerId)
    {
        if (!chest || chest.m_wagon || chest.m_autoDestroyEmpty || !chest.GetComponent<Piece>() ||
            (zdo.GetPosition() - rune).sqrMagnitude > radius.Value * radius.Value || zdo.GetInt(ZDOVars.s_inUse) != 0)
        {
            return false;
        }

        long creator = zdo.GetLong(ZDOVars.s_creator);
        return creator != 0 &&
               (chest.m_privacy == Container.PrivacySetting.Public ||
                chest.m_privacy == Container.PrivacySetting.Private && creator == playerId);
    }

    private static bool Ready(Chest chest)
    {
        if (!chest.GrantedRevision.HasValue || !chest.Container)
        {
            return false;
        }

        ZNetView view = ChestView(chest.Container);
        // Casting the unsigned difference to int survives wraparound: granted 4294967295 and
        // current 1 give 2, which counts as reached.
        return view && view.IsValid() && view.IsOwner() &&
               (int)(view.GetZDO().DataRevision - chest.GrantedRevision.Value) >= 0;
    }

    /// <summary>
    /// Runs on the chest's owner. The request must come from the peer owning a Player object within
    /// use distance of a built rune of this kind. On the server, that peer's character must also be
    /// the named player.
    /// </summary>
    private static void Claim(long sender, ZDOID chestId, ZDOID playerId, ZDOID runeId, int request)
    {
        if (!Enabled.Value || !ZNetScene.instance || !ZoneSystem.instance)
        {
            return;
        }

        ZDO chestZdo = ZDOMan.instance.GetZDO(chestId);
        ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
        ZDO runeZdo = ZDOMan.instance.GetZDO(runeId);
        if (chestZdo == null || !chestZdo.IsOwner() || playerZdo == null || playerZdo.GetOwner() != sender ||
            playerZdo.GetPrefab() != "Player".GetStableHashCode() || ZNet.instance.IsServer() &&
            (ZNet.instance.GetPeer(sender)?.m_characterID != playerId) ||
            runeZdo == null || runeZdo.GetPrefab() != PrefabId.GetStableHashCode() ||
            runeZdo.GetLong(ZDOVars.s_creator) == 0 ||
            (playerZdo.GetPosition() - runeZdo.GetPosition()).sqrMagnitude > RunePiece.UseDistance * RunePiece.UseDistance)
        {
            return;
        }

        long requesterId = playerZdo.GetLong(ZDOVars.s_playerID);
        ZNetView instance = ZNetScene.instance.FindInstance(chestZdo);
        // Without a loaded instance, the prefab's Container supplies the settings Eligible checks.
        Container chest = instance ? instance.GetComponent<Container>() :
            ZNetScene.instance.GetPrefab(chestZdo.GetPrefab())?.GetComponent<Container>();
        // The requester needs a player id and must pass the chest rules, with the chest not open
        // here. They also need ward access at the rune and, for guarded chests, at the chest.
        if (requesterId == 0 || !Eligible(chest, chestZdo, runeZdo.GetPosition(), requesterId) ||
            instance && chest.IsInUse() || !WardAccess(runeZdo.GetPosition(), requesterId) ||
            chest.m_checkGuardStone && !WardAccess(chestZdo.GetPosition(), requesterId))
        {
            return;
        }

        // Chest data is pushed to the requester before ownership moves. The revision read after
        // SetOwner is what Ready waits for.
        ZDOMan.instance.ForceSendZDO(sender, chestZdo.m_uid);
        chestZdo.SetOwner(sender);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, chestId, request, (long)chestZdo.DataRevision);
    }

    private static bool WardAccess(Vector3 position, long playerId)
    {
        // The cache is rebuilt whenever the scene instance changes.
        if (wardScene != ZNetScene.instance)
        {
            wardScene = ZNetScene.instance;
            wardPrefabs = new Dictionary<int, PrivateArea>();
            prefabWardRadius = 0f;
            foreach (string name in wardScene.GetPrefabNames())
            {
                if (wardScene.GetPrefab(name)?.GetComponent<PrivateArea>() is { } prefabWard)
                {
                    wardPrefabs[name.GetStableHashCode()] = prefabWard;
                    prefabWardRadius = Mathf.Max(prefabWardRadius, prefabWard.m_radius);
                }
            }
        }

        // The search radius covers the largest prefab radius and any larger radius on a live ward.
        float search = prefabWardRadius;
        foreach (PrivateArea ward in (List<PrivateArea>)WardList.GetValue(null))
        {
            if (ward)
            {
                search = Mathf.Max(search, ward.m_radius);
            }
        }

        List<ZDO> zdos = new();
        // Rings of zones to scan around the position's zone: a radius of 32 with 64-unit zones
        // gives 1.
        int sectors = Mathf.CeilToInt(search / ZoneSystem.instance.m_zoneSize);
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(sectors, 0, true), zdos, null);
        bool blocked = false;
        foreach (ZDO zdo in zdos)
        {
            if (!wardPrefabs.TryGetValue(zdo.GetPrefab(), out PrivateArea prefabWard) || !zdo.GetBool(ZDOVars.s_enabled))
            {
                continue;
            }

            PrivateArea ward = wardScene.FindInstance(zdo)?.GetComponent<PrivateArea>();
            // Horizontal distance is checked against the live ward's radius when loaded, otherwise
            // the prefab's.
            if (Utils.DistanceXZ(zdo.GetPosition(), position) >= (ward ? ward.m_radius : prefabWard.m_radius))
            {
                continue;
            }

            // Inside a ward, its creator or a player in its permitted entries gets access.
            // Otherwise another covering ward may still grant it.
            blocked = true;
            if (zdo.GetLong(ZDOVars.s_creator) == playerId)
            {
                return true;
            }

            int permitted = zdo.GetInt(ZDOVars.s_permitted);
            for (int i = 0; i < permitted; i++)
            {
                if (zdo.GetLong("pu_id" + i) == playerId)
                {
                    return true;
                }
            }
        }

        // With no covering ward, access is allowed; being covered without permission from any ward
        // denies it.
        return !blocked;
    }
}
