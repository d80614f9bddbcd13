/*
 * Tracks the Coins a player pays to place a Dvergr workshop piece and to buy its upgrades, and
 * stores each payment as a byte record on the piece's ZDO. During a local hammer placement,
 * Harmony patches pass data through shared static fields in order: UpdatePlacement resets them,
 * TryPlacePiece stores the requirement array, and SetCreator stamps the new ZDO with an identity
 * and an empty record, then captures it. ConsumeResources then measures the coins actually taken
 * and hands them to WorkshopExchange with the ZDO marked pending. Removal with drops is also
 * diverted to WorkshopExchange, and Refund combines the placement and upgrade records into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal sealed class DvergrBuildInvestment : MonoBehaviour
    {
        /// <summary>
        /// A record holding only the format byte 1 and no entries. Read turns it into an empty
        /// dictionary, and a missing ZDO entry is compared as this value.
        /// </summary>
        internal static readonly byte[] NoPayment = { 1 };
        private const string Placement = "solrenia.dvergr.placementCoins";
        private const string PlacementPending = "solrenia.dvergr.placementPending";
        private const string Upgrades = "solrenia.dvergr.upgradeCoins";
        private const string Refunded = "solrenia.dvergr.coinsRefunded";
        private const string Identity = "solrenia.dvergr.workshopIdentity";
        /// <summary>
        /// Set only while the local player's UpdatePlacement runs. recipe and placed are filled
        /// later in that same call and are cleared by its finalizer.
        /// </summary>
        private static Player builder;
        private static Piece.Requirement[] recipe;
        private static ZDO placed;
        internal static bool IsRefunded(ZDO zdo) { return zdo.GetBool(Refunded); }
        internal static bool IsPlacementPending(ZDO zdo) { return zdo.GetBool(PlacementPending); }
        /// <summary>
        /// Returns the stored identity when it parses as a non-empty 32-digit Guid. Otherwise it
        /// derives one from the first 16 bytes of a SHA-256 over prefab, position, creator and
        /// creator index, so the same unstamped ZDO gives the same Guid on every call.
        /// </summary>
        internal static Guid SiteId(ZDO zdo)
        {
            if (Guid.TryParseExact(zdo.GetString(Identity), "N", out var existing) && existing != Guid.Empty)
                return existing;
            var package = new ZPackage(); package.Write(zdo.GetPrefab()); package.Write(zdo.GetPosition()); package.Write(zdo.GetLong(ZDOVars.s_creator)); package.Write(zdo.GetInt(ZDOVars.s_creatorIndex, -1));
            using var hash = System.Security.Cryptography.SHA256.Create();
            return new Guid(hash.ComputeHash(package.GetArray()).AsSpan(0, 16));
        }
        internal static void SetSiteId(ZDO zdo, Guid id) { zdo.Set(Identity, id.ToString("N")); }
        internal static bool AllowInteraction(GameObject actor, Player player)
        {
            // Anything without a valid view or a pending flag is let through. Only a pending
            // placement blocks use and messages the player.
            if (!actor.TryGetComponent(out ZNetView view) || !view.IsValid() || !IsPlacementPending(view.GetZDO())) return true;
            player.Message(MessageHud.MessageType.Center, "This Dvergr is waiting for its placement payment.");
            return false;
        }

        internal static bool SamePlacement(ZDO zdo, byte[] bytes)
        {
            // A pending placement never matches, and a ZDO with no record compares equal to
            // NoPayment.
            return !IsPlacementPending(zdo) && (zdo.GetByteArray(Placement, null) ?? NoPayment).SequenceEqual(bytes);
        }

        internal static void SetPlacement(ZDO zdo, byte[] bytes)
        {
            zdo.Set(Placement, bytes);
            zdo.Set(PlacementPending, false);
        }

        internal static byte[] GetUpgrades(ZDO zdo)
        {
            return zdo.GetByteArray(Upgrades, null) ?? NoPayment;
        }

        internal static bool SameUpgrades(ZDO zdo, byte[] bytes)
        {
            return GetUpgrades(zdo).SequenceEqual(bytes);
        }

        internal static void SetUpgrades(ZDO zdo, byte[] bytes) { zdo.Set(Upgrades, bytes); }

        internal static int UpgradeCount(ZDO zdo)
        {
            var coins = Read(GetUpgrades(zdo));
            // Every 250 coins across all world levels count as one upgrade, with the remainder
            // dropped: 600 coins give 2.
            return coins.Values.Sum() / 250;
        }

        // No coins are represented as one byte, not a ZDO absence.
        internal static byte[] Write(Dictionary<byte, int> coins)
        {
            // The record layout is the byte 1, then for each world level one byte and a four-byte
            // amount. That is why Read requires the length after the first byte to be a multiple
            // of five.
            if (coins.Count == 0) return NoPayment;
            var package = new ZPackage();
            package.Write((byte)1);
            foreach (var (world, amount) in coins) { package.Write(world); package.Write(amount); }
            return package.GetArray();
        }

        internal static Dictionary<byte, int> Read(byte[] record)
        {
            var result = new Dictionary<byte, int>();
            // Null, empty, wrongly tagged or misaligned records give an empty dictionary rather
            // than an exception.
            if (record == null || record.Length < 1 || record[0] != 1 || (record.Length - 1) % 5 != 0) return result;
            var package = new ZPackage(record);
            package.ReadByte();
            long total = 0;
            while (package.GetPos() < package.Size())
            {
                var world = package.ReadByte();
                var amount = package.ReadInt();
                // A non-positive amount, a repeated world level, or a running total above 100000
                // rejects the whole record. For example, entries of 60000 and 50000 give an empty
                // result.
                if (amount <= 0 || amount > 100000 - total || !result.TryAdd(world, amount)) return new();
                total += amount;
            }
            return result;
        }

        internal static void Merge(Dictionary<byte, int> destination, Dictionary<byte, int> coins)
        {
            foreach (var (world, amount) in coins)
                destination[world] = destination.GetValueOrDefault(world) + amount;
        }

        internal static byte[] Refund(ZDO zdo, Piece recipe, byte[] upgrades, byte[] recordedPlacement)
        {
            // A non-empty recordedPlacement wins over the ZDO's own record. The result can be null
            // when neither exists, which Read treats as no coins.
            var record = recordedPlacement.Length > 0 ? recordedPlacement : zdo.GetByteArray(Placement, null);
            var refund = Read(record);
            // A pre-accounting Workshop has no receipt, so its visible base price is released instead of guessing a level.
            if (record == null && zdo.GetLong(ZDOVars.s_creator) != 0 && zdo.GetInt(ZDOVars.s_cheated, 0) != (int)ZDOVars.CheetItemStates.Farmed &&
                recipe.m_resources.Length == 1 && recipe.m_resources[0].m_amount > 0)
                refund[(byte)Game.m_worldLevel] = recipe.m_resources[0].m_amount;
            // Upgrade coins are added per world level onto the placement coins, so 250 at level 2
            // plus 500 at level 2 becomes 750.
            Merge(refund, Read(upgrades));
            return Write(refund);
        }
        private static Dictionary<byte, int> CountCoins(Player player)
        {
            // Counts only non-cheated items whose drop prefab is named Coins, grouped by world
            // level with stack sizes summed. Levels outside 0..255 are ignored so the byte cast
            // cannot wrap.
            return player.GetInventory().GetAllItems().Where(item => item.m_dropPrefab && item.m_dropPrefab.name == "Coins" && !item.m_cheated && item.m_worldLevel >= 0 && item.m_worldLevel <= byte.MaxValue)
                .GroupBy(item => (byte)item.m_worldLevel).ToDictionary(level => level.Key, level => level.Sum(item => item.m_stack));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static class TrackHammerPlacement
        {
            /// <summary>
            /// builder is non-null only for the local player. The finalizer clears all three fields
            /// even if the original method throws.
            /// </summary>
            private static void Prefix(Player __instance) { builder = __instance == Player.m_localPlayer ? __instance : null; recipe = null; placed = null; }
            private static void Finalizer() { builder = null; recipe = null; placed = null; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class WatchDvergrBuild
        {
            private static bool Prefix(Player __instance, Piece piece)
            {
                // Other players, missing pieces and pieces without this component pass through
                // unchanged.
                if (__instance != builder || !piece || !piece.TryGetComponent<DvergrBuildInvestment>(out _)) return true;
                // Without the piece's free-build global key, WorkshopExchange.CanPlace must agree,
                // or the placement is cancelled.
                if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) && !WorkshopExchange.CanPlace(__instance)) return false;
                // The requirement array is kept by reference so ConsumeResources can recognise
                // this exact recipe.
                recipe = piece.m_resources;
                return true;
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class RememberBuiltPiece
        {
            private static void Postfix(Piece __instance)
            {
                // Only the owning instance of a player-placed investment piece is stamped.
                if (!__instance.TryGetComponent(out DvergrBuildInvestment _) || !__instance.TryGetComponent(out ZNetView view) || !view.IsOwner() || !__instance.IsPlacedByPlayer()) return;
                var zdo = view.GetZDO();
                // An existing record means this ZDO was already stamped, so its identity is kept.
                if (zdo.GetByteArray(Placement, null) != null) return;
                SetSiteId(zdo, Guid.NewGuid()); zdo.Set(Placement, NoPayment);
                // Only a piece placed through the tracked hammer path is captured for payment
                // recording.
                if (recipe != null) placed = zdo;
            }
        }

        // If the placement payment cannot begin, the pre-build inventory snapshot is restored and the piece removed.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class RecordBuildCoins
        {
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, out (Dictionary<byte, int> coins, (ItemDrop.ItemData item, int stack)[] snapshot) __state)
            {
                // Snapshots coin counts, and every item with its stack, only for the tracked
                // builder's placement using the same requirement array, and skips farmed pieces.
                // In every other case the state stays default and Postfix returns at once.
                __state = __instance == builder && placed != null && placed.GetInt(ZDOVars.s_cheated) != (int)ZDOVars.CheetItemStates.Farmed && requirements == recipe
                    ? (CountCoins(__instance), __instance.GetInventory().GetAllItems().Select(item => (item, item.m_stack)).ToArray())
                    : default((Dictionary<byte, int>, (ItemDrop.ItemData, int)[]));
            }

            private static void Postfix(Player __instance, (Dictionary<byte, int> coins, (ItemDrop.ItemData item, int stack)[] snapshot) __state)
            {
                if (__state.coins == null || placed == null || !placed.IsOwner()) return;
                // Turns the before counts into amounts taken. A level whose coins shrank keeps the
                // difference (300 before and 50 after gives 250), and a level that did not shrink
                // is dropped. A level emptied completely keeps its full previous amount, because
                // it no longer appears here.
                foreach (var (coinLevel, before) in CountCoins(__instance))
                    if (__state.coins.TryGetValue(coinLevel, out var previous)) { if (before < previous) __state.coins[coinLevel] = previous - before; else __state.coins.Remove(coinLevel); }
                // A placement that consumed no coins leaves the ZDO with only its NoPayment
                // record.
                if (__state.coins.Count == 0) return;
                var zdo = placed;
                // The pending flag is set before the exchange starts, so AllowInteraction blocks
                // use until it is cleared.
                zdo.Set(PlacementPending, true);
                if (WorkshopExchange.BeginPlace(__instance, zdo, Write(__state.coins))) return;
                // When the exchange cannot start, the inventory list is rebuilt from the snapshot
                // with the old stack sizes and the new piece is destroyed, which undoes the
                // placement.
                var inventory = __instance.GetInventory(); var data = inventory.GetAllItems(); data.Clear();
                foreach (var (item, stack) in __state.snapshot) { item.m_stack = stack; data.Add(item); }
                var worksite = ZNetScene.instance.FindInstance(zdo.m_uid); if (worksite) ZNetScene.instance.Destroy(worksite);
                QuartermasterPlugin.NotifyInventoryChanged(inventory);
            }
        }
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        private static class DismantleDvergr
        {
            private static bool Prefix(WearNTear __instance, bool blockDrop)
            {
                // A removal with blockDrop, or of any other piece, runs normally.
                if (blockDrop || !__instance.TryGetComponent(out DvergrBuildInvestment _)) return true;
                if (Player.m_localPlayer && __instance.TryGetComponent(out ZNetView view) && view.IsValid())
                    WorkshopExchange.BeginRemove(Player.m_localPlayer, view);
                // The original removal is skipped for every Dvergr piece, even when there is no
                // local player or valid view.
                return false;
            }
        }
    }
}
