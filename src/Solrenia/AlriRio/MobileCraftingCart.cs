/*
 * Stores a cart's upgrade level in its ZDO and raises it one step at a time. Upgrade steps are
 * registered per prefab name and picked up in Awake, and each step may name a child under
 * "Workshop/" that is shown once that step is bought. The local player's materials are taken from
 * their inventory up front and held in reserved. A numbered request is then resent every second
 * until the owner replies. The owner records the last answer per sender in the ZDO, so a resent
 * request gets the same verdict, and a rejection gives the held items back. When the cart is
 * destroyed, the owner drops the recoverable materials of every step gained.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Solrenia.AlriRio
{
    // Lets a cart be upgraded level by level with materials. The owner confirms each
    // request once per sender, and spent upgrade materials drop when the cart is destroyed.
    internal sealed class MobileCraftingCart : MonoBehaviour
    {
        internal sealed class Upgrade
        {
            internal readonly Piece.Requirement[] Cost;
            internal readonly string Visual;
            public Upgrade(Piece.Requirement[] cost, string visual) { Cost = cost; Visual = visual; }
        }

        private const string RequestRpc = "GunnrCartUpgrade";
        private const string ReplyRpc = "GunnrCartUpgradeReply";
        private static readonly int LevelKey = "upgradeLevel".GetStableHashCode();

        /// <summary>
        /// Registering again for an id replaces its steps. A cart picks up its steps in Awake, so
        /// registration must happen before then.
        /// </summary>
        internal static void Register(string id, Upgrade[] steps) { AvailableUpgrades[id] = steps; }

        internal int Level
        {
            get
            {
                // Saved levels start at 1 and are clamped to 1..steps+1. With two steps, the level
                // runs from 1 to 3.
                int saved = view?.GetZDO()?.GetInt(LevelKey, 1) ?? 1;
                return Mathf.Clamp(saved, 1, upgrades.Length + 1);
            }
        }
        internal Piece.Requirement[] NextCost
        {
            get
            {
                // Level 1 uses upgrades[0]. Returns null when fully upgraded or when that step has
                // no cost.
                return Level > upgrades.Length ? null : upgrades[Level - 1]?.Cost;
            }
        }
        internal Container Cargo { get; private set; }
        internal BoxCollider BenchTarget { get; private set; }

        private Upgrade[] upgrades = Array.Empty<Upgrade>();

        private Transform[] visuals = Array.Empty<Transform>();
        private ZNetView view;
        private Piece piece;
        private readonly List<ItemDrop.ItemData> reserved = new List<ItemDrop.ItemData>();
        private int displayedLevel;
        private int expectedLevel;
        private long pendingRequest;
        private double retryAt;
        private Player requester;
        private static readonly Dictionary<string, Upgrade[]> AvailableUpgrades = new Dictionary<string, Upgrade[]>(StringComparer.Ordinal);
        /// <summary>
        /// Seeded with UTC ticks and incremented atomically, giving positive, rising ids. OnRequest
        /// relies on that growth when comparing against the last answered id.
        /// </summary>
        private static long nextRequest = DateTime.UtcNow.Ticks;

        private void Awake()
        {
            Cargo = GetComponent<Vagon>().m_container;
            BenchTarget = GetComponentInChildren<CartWorkstationControl>().GetComponent<BoxCollider>();
            if (AvailableUpgrades.TryGetValue(Utils.GetPrefabName(gameObject), out var steps))
            {
                upgrades = steps;
                // Visuals line up with upgrades by index. A step with no visual name, or a name
                // not found under the cart, gives null.
                visuals = Array.ConvertAll(upgrades, step => step.Visual == null ? null : transform.Find("Workshop/" + step.Visual));
            }
            view = GetComponent<ZNetView>();
            piece = GetComponent<Piece>();
            if (!view.IsValid()) return;
            view.Register<long, int, long>(RequestRpc, OnRequest);
            view.Register<long, bool>(ReplyRpc, OnReply);
            GetComponent<WearNTear>().m_onDestroyed += DropUpgrades;
        }

        private void Update()
        {
            int level = Level;
            if (level != displayedLevel)
            {
                displayedLevel = level;
                for (int i = 0; i < visuals.Length; ++i)
                    if (visuals[i] != null) visuals[i].gameObject.SetActive(i + 2 <= level);
            }

            // Resends every second until a matching reply clears pendingRequest.
            if (pendingRequest != 0 && view.IsValid() && Time.unscaledTimeAsDouble >= retryAt) Send();
        }

        internal void TryUpgrade(Player player)
        {
            if (player != Player.m_localPlayer || !view.IsValid()) return;
            if (pendingRequest != 0) { Hint(player, "Waiting for the cart to confirm the upgrade."); return; }
            Piece.Requirement[] cost = NextCost;
            // A null cost below the top level means that step has no cost table.
            if (cost == null) { Hint(player, Level > upgrades.Length ? "This cart is fully upgraded." : "This cart upgrade needs a newer Valheim build."); return; }
            if (!player.NoCostCheat() && !Reserve(player.GetInventory(), cost)) { Hint(player, "$msg_missingrequirement"); return; }

            // The level the request upgrades from. The owner rejects the request if the level has
            // changed in the meantime.
            expectedLevel = Level;
            requester = player;
            pendingRequest = Interlocked.Increment(ref nextRequest);
            Send();
        }

        private bool Reserve(Inventory inventory, Piece.Requirement[] requirements)
        {
            // Counts every requirement before removing anything, so a shortfall leaves the
            // inventory untouched.
            foreach (Piece.Requirement req in requirements)
                if (!req.m_resItem || inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1) < req.m_amount) return false;

            foreach (Piece.Requirement req in requirements)
            {
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int remaining = req.m_amount;
                while (remaining > 0)
                {
                    ItemDrop.ItemData source = inventory.GetItem(name);
                    if (source == null) { ReturnMaterials(Player.m_localPlayer); return false; }
                    // Takes a clone per source stack, so reserved holds exactly what was removed,
                    // split the same way.
                    ItemDrop.ItemData item = source.Clone();
                    item.m_stack = Mathf.Min(source.m_stack, remaining);
                    item.m_equipped = false;
                    if (!inventory.RemoveItem(source, item.m_stack)) { ReturnMaterials(Player.m_localPlayer); return false; }
                    reserved.Add(item);
                    remaining -= item.m_stack;
                }
            }
            return true;
        }

        private void Send()
        {
            retryAt = Time.unscaledTimeAsDouble + 1.0;
            view.InvokeRPC(RequestRpc, pendingRequest, expectedLevel, requester.GetPlayerID());
        }

        private void OnRequest(long sender, long request, int fromLevel, long playerId)
        {
            if (!view.IsOwner() || request <= 0) return;
            ZDO zdo = view.GetZDO();
            // Per-sender key holding the last answered request id: positive if accepted, negative
            // if rejected.
            int key = $"gunnr_cart_upgrade_{sender}".GetStableHashCode();
            long answered = zdo.GetLong(key);
            // A repeated or older id gets the stored verdict again, and it is true only if the
            // stored value equals this id. For example, with -7 stored, request 7 is rejected
            // again; with 7 stored, request 5 gets false.
            if (Math.Abs(answered) >= request) { view.InvokeRPC(sender, ReplyRpc, request, answered == request); return; }

            Player player = Player.GetPlayer(playerId);
            // Accepted only if the player belongs to the sender, is alive and within 8 m (64
            // squared), the level is unchanged, and a next step exists.
            bool accepted = player != null && player.GetOwner() == sender &&
                            !player.IsDead() && (player.transform.position - transform.position).sqrMagnitude < 64f &&
                            fromLevel == Level && NextCost != null;
            zdo.Set(key, accepted ? request : -request);
            if (accepted)
            {
                zdo.Set(LevelKey, fromLevel + 1, false);
                piece.m_placeEffect.Create(transform.position, transform.rotation, transform, 1f);
            }
            view.InvokeRPC(sender, ReplyRpc, request, accepted);
        }

        private void OnReply(long sender, long request, bool accepted)
        {
            if (request != pendingRequest || !view.IsValid() || sender != view.GetZDO().GetOwner()) return;
            Player player = requester;
            requester = null;
            pendingRequest = 0;
            // A rejection returns the held items. On acceptance they stay spent.
            if (!accepted) ReturnMaterials(player);
            reserved.Clear();
            if (player != null) Hint(player, accepted ? $"{piece.m_name} upgraded to level {expectedLevel + 1}." : "Cart upgrade changed. Materials returned.");
        }
        private void ReturnMaterials(Player player)
        {
            if (player != null)
                foreach (ItemDrop.ItemData item in reserved)
                    if (!player.GetInventory().AddItem(item))
                        ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            reserved.Clear();
        }

        private void DropUpgrades()
        {
            // Only the owner drops materials, so they appear once.
            if (!view.IsOwner()) return;
            // Drops the cost of each step gained, which is Level-1 steps. At level 3, that means
            // the costs of steps 0 and 1.
            for (int level = 0; level < Level - 1; ++level)
            {
                Piece.Requirement[] cost = upgrades[level].Cost;
                if (cost == null) continue;
                foreach (Piece.Requirement req in cost)
                {
                    if (!req.m_recover || !req.m_resItem) continue;
                    ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
                    item.m_dropPrefab = req.m_resItem.gameObject;
                    int remaining = req.m_amount;
                    while (remaining > 0)
                    {
                        // Splits each amount into stacks of at most the max stack size. For
                        // example, 120 with a max of 50 drops 50, 50 and 20.
                        int stack = Mathf.Min(remaining, item.m_shared.m_maxStackSize);
                        ItemDrop.DropItem(item, stack, transform.position + Vector3.up, Quaternion.identity);
                        remaining -= stack;
                    }
                }
            }
        }

        private static void Hint(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }
    }
}
