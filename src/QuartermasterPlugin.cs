/*
 * Registers Dvergr NPC build pieces (a banker, three merchants and three crafting stations) on the
 * hammer, and runs a paged, tiered bank vault stored in a per-world save checkpoint. The
 * listen-server host edits the vault directly through a hidden Container view on the banker piece.
 * Connected clients edit it through SharedVaultLink, whose requests reach the static Reserve,
 * Commit and Rearrange methods here; each checks a digest of the shown page, changes the page,
 * saves atomically and undoes its in-memory changes if the write throws. When the host's own
 * character changes the vault, a transfer marker pairs the vault revision with a staged character
 * save, and Harmony patches on the profile and world save paths complete or replay that pair.
 * LateUpdate retries saves that failed, after a short delay.
 */
using BepInEx;
using BepInEx.Bootstrap;
using DvergrQuartermaster;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Every client must run this plugin, with versions matching at patch level, because host and
/// clients exchange vault bytes whose layout both sides must read the same way.
/// </summary>
[BepInPlugin(Id, "Dvergr Banker", "0.4.65")]
[BepInDependency("com.quabebex.obdero", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class QuartermasterPlugin : BaseUnityPlugin
{
    public const string Id = "solrenia.dvergrquartermaster";
    /// <summary>
    /// Quoted in the upgrade popup as the number of stack slots that each tier adds.
    /// </summary>
    internal const int SlotsPerTier = 24;
    /// <summary>
    /// Price of one bank tier upgrade and the build cost of the plain crafter piece; Upgrade
    /// returns without doing anything when the quoted cost differs from this value.
    /// </summary>
    internal const int UpgradeCost = 250;
    /// <summary>
    /// Resolved once, on first use, to the optional static int-returning row-count method of
    /// another plugin's API. It stays null when that plugin is not loaded or the method is missing,
    /// non-static or has the wrong return type, and TransferRows then uses the full inventory
    /// height.
    /// </summary>
    private static readonly System.Lazy<System.Func<int>> GetVisibleEquipmentRows = new(() =>
    {
        if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.equipmentandquickslots", out var plugin))
            return null;

        var method = plugin.Instance.GetType().Assembly
            .GetType("EquipmentAndQuickSlots.API")
            ?.GetMethod("GetVisibleRows", Type.EmptyTypes);

        // Checking the signature first keeps CreateDelegate from throwing on a method that does
        // not fit Func<int>.
        if (method == null || !method.IsStatic || method.ReturnType != typeof(int))
            return null;

        return (System.Func<int>)Delegate.CreateDelegate(typeof(System.Func<int>), method);
    });
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. The static patches and internal entry points test it
    /// before touching any instance state.
    /// </summary>
    private static QuartermasterPlugin instance;
    /// <summary>
    /// The banker piece whose vault the host is showing, or null when the host bank is closed.
    /// remoteContainer is the view showing a client's snapshot received from the host.
    /// </summary>
    private QuartermasterPiece active;
    private Container remoteContainer;
    /// <summary>
    /// Interactable states of the take-all and stack-all buttons, saved when the remote view opens
    /// and restored when it closes.
    /// </summary>
    private bool oldTakeAll, oldStackAll;
    /// <summary>
    /// The page currently shown to the host. bankPages owns every page, and vaultPage is the index
    /// of the shown one.
    /// </summary>
    private Inventory vault;
    private BankVaultPages bankPages;
    private int vaultPage;
    /// <summary>
    /// The checkpoint that LoadVault opened. Every vault write and revision comparison goes through
    /// it.
    /// </summary>
    private SaveFileCheckpoint vaultSave;
    private int tier;
    /// <summary>
    /// Set by the change handler of any page and cleared once a save or transfer completes. It
    /// tells LateUpdate and the save patches that work is pending.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// These three per-owner tables are saved with the pages by EncodeVault(true), so withdrawals
    /// that await acknowledgement, deposit receipts and character links survive a restart.
    /// </summary>
    private Dictionary<string, SharedVaultReceipt> pendingWithdrawals = new();
    /// <summary>
    /// Last deposit per owner. Resending the same sequence and id returns the stored outcome
    /// instead of applying the deposit again.
    /// </summary>
    private Dictionary<string, (long Sequence, Guid Id, VaultTransferOutcome Result)> depositReceipts = new();
    private Dictionary<string, VaultOwnerSave> ownerSaves = new();
    /// <summary>
    /// The local player who changed the shown page. A non-null value means a host edit must be
    /// paired with that character's save before the world can be saved.
    /// </summary>
    private Player vaultEditor;
    /// <summary>
    /// Marker that pairs a vault revision with a staged character revision. It is rebuilt from disk
    /// in LoadVault; recoveringHostTransfer records that case, and hostCharacterSaved records that
    /// the character was found to match.
    /// </summary>
    private HostVaultTransfer hostTransfer;
    private bool recoveringHostTransfer;
    private bool hostCharacterSaved;
    /// <summary>
    /// Set only while Flush calls profile.Save(), so the CheckMove prefix can tell this save apart
    /// from other character saves on the same thread.
    /// </summary>
    [ThreadStatic] private static PlayerProfile savingHostProfile;
    /// <summary>
    /// The world id and ZoneSystem instance the loaded vault belongs to. A new ZoneSystem forces a
    /// reload even when the world id is the same.
    /// </summary>
    private long? loadedWorldId;
    private ZoneSystem loadedWorldScene;
    /// <summary>
    /// unscaledTime before which saves are not retried; ReportPendingVault moves it three seconds
    /// ahead after each failure.
    /// </summary>
    private float nextSaveAttempt;

    /// <summary>
    /// Harmony patch on the save system's move check for character saves.
    /// </summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.CheckMove))]
    private static class SkipLocalCharacterMigrationCheck
    {
        // This Valheim-specific check is applied only to version 1.0.31. Any other
        // build keeps its native local profile/backup migration discipline.
        private static bool Prepare() => Version.CurrentVersion == new GameVersion(1, 0, 31);

        /// <summary>
        /// Skips the native check, and reports no move needed, only for the host profile that Flush
        /// is saving, as a character save from local storage with local storage allowed. Every
        /// other call runs the native check.
        /// </summary>
        private static bool Prefix(string saveName, SaveDataType dataType,
            FileHelpers.FileSource source, ref bool __result)
        {
            if (savingHostProfile == null || saveName != savingHostProfile.GetFilename() ||
                dataType != SaveDataType.Character ||
                source != FileHelpers.FileSource.Local || !FileHelpers.LocalStorageSupportedAndAllowed)
                return true;

            // The prefix variant checks the native paired local/cloud primary.
            // The vault bytes are the external recovery link; the caller below
            // also retains the pre-save primary when that paired check fails.
            __result = false;
            // Returning false skips the original method, so the result set above is what callers
            // see.
            return false;
        }
    }

    /// <summary>
    /// Harmony patch that runs when a profile copies live player data.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
    private static class RecordNativeVaultTransfer
    {
        /// <summary>
        /// Stages the host transfer before the profile copies live player data, so the marker and
        /// character checkpoint exist before that data is written. The exception is rethrown so the
        /// native save fails instead of saving a character with no vault pairing.
        /// </summary>
        private static void Prefix(PlayerProfile __instance, Player player)
        {
            if (instance && player && instance.vaultEditor == player && instance.dirty)
            {
                try { instance.PrepareHostTransfer(__instance, player); }
                catch (Exception exception) { instance.ReportPendingVault(exception); throw; }
            }
        }
    }

    /// <summary>
    /// Harmony patch that runs after a profile save.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    private static class CommitNativeVaultTransfer
    {
        /// <summary>
        /// After a successful save by the profile named in the transfer, by player id and filename,
        /// completes the pairing. During recovery of a marker loaded from disk it does nothing,
        /// because Flush replays that case. Errors are reported but not thrown, so the character
        /// save result stands and a later Flush retries.
        /// </summary>
        private static void Postfix(PlayerProfile __instance, bool __result)
        {
            var transfer = instance ? instance.hostTransfer : null;
            if (__result && transfer != null && !instance.recoveringHostTransfer &&
                __instance.GetPlayerID() == transfer.Actor && __instance.GetFilename() == transfer.Profile)
            {
                try { instance.FinishHostTransfer(__instance, false); }
                catch (Exception exception) { instance.ReportPendingVault(exception); }
            }
        }
    }

    /// <summary>
    /// Harmony patch that runs before a world save.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
    private static class KeepWorldSaveAfterHostTransfer
    {
        /// <summary>
        /// While a transfer or host edit is outstanding for the loaded world, the world is saved
        /// only if Flush succeeds. Returning false skips the native save, so the world file is
        /// never written ahead of the vault and character pair.
        /// </summary>
        private static bool Prefix(ZNet __instance)
        {
            if (instance && (instance.hostTransfer != null || instance.HasHostEdit) &&
                instance.IsLoadedWorld(__instance.GetWorldUID()))
                return instance.Flush();
            return true;
        }
    }

    /// <summary>
    /// True only for the exact view showing the remote snapshot; any other banker view is the
    /// host's own.
    /// </summary>
    internal static bool IsRemoteContainer(Container container)
        => instance && instance.remoteContainer && instance.remoteContainer == container;
    internal static bool RemoteVaultOpen => instance && instance.remoteContainer;
    internal static bool HostBankOpen => instance && instance.active &&
        InventoryGui.instance && InventoryGui.instance.IsContainerOpen();
    internal static bool IsOpenHostedVaultInventory(Inventory inventory)
        => inventory != null && instance && instance.active && inventory == instance.vault;
    /// <summary>
    /// Only the local player's inventory is limited, by the other plugin's visible rows. Example:
    /// height 5 and the API reports 4, so 4 rows; the API reports 0 or is absent, so 5; the API
    /// reports 7, so the Math.Min gives 5.
    /// </summary>
    internal static int TransferRows(Inventory inventory)
    {
        int inventoryRows = inventory.GetHeight();
        var player = Player.m_localPlayer;
        if (!player || player.GetInventory() != inventory)
            return inventoryRows;

        int equipment = GetVisibleEquipmentRows.Value?.Invoke() ?? inventoryRows;
        return equipment <= 0 ? inventoryRows : Math.Min(equipment, inventoryRows);
    }

    /// <summary>
    /// Returns true when nothing is pending or this host does not hold the loaded world. During the
    /// retry delay it refuses with a message instead of forcing a save; otherwise the result is
    /// whether Flush completed.
    /// </summary>
    internal static bool SettleHostedVaultBeforeExport()
    {
        if (!instance || (instance.hostTransfer == null && !instance.HasHostEdit) ||
            !CanUseAuthoritativeWorld() || !instance.IsLoadedWorld(ZNet.instance.GetWorld()?.m_uid))
            return true;
        if (Time.unscaledTime < instance.nextSaveAttempt)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Bank storage has not saved. The transfer is pending.");
            return false;
        }
        return instance.Flush();
    }

    /// <summary>
    /// Client side only: returns on the server. When the remote view is already open it only points
    /// the grid back at the current snapshot; otherwise it opens the view fresh.
    /// </summary>
    internal static void OpenSharedVault(QuartermasterPiece piece)
    {
        var gui = InventoryGui.instance;
        if (!instance || !gui || !piece || !ZNet.instance || ZNet.instance.IsServer()) return;
        var view = BankInventoryView(piece);
        if (IsRemoteContainer(view))
        {
            // The loading-message attempt went through the replaceable grid
            // view. Once this transaction confirms, the grid must observe and
            // expose the actual local snapshot again, not its detached shell.
            if (gui.ContainerGrid.GetInventory() != SharedVaultLink.Snapshot)
                RefreshBankGrid(gui, SharedVaultLink.Snapshot);
            return;
        }
        gui.Hide();
        instance.remoteContainer = view;
        // Saved here so CloseBankView can put the buttons back when this remote view closes.
        instance.oldTakeAll = gui.m_takeAllButton.interactable;
        instance.oldStackAll = gui.m_stackAllButton.interactable;
        gui.Show(view);
        QuartermasterSearch.Open(gui, view);
        piece.PlayVoice();
    }

    /// <summary>
    /// Uses the remote snapshot's page and tier when a remote view is open, otherwise the host's
    /// page and tier. With neither open it returns (0, 0), so TurnBankPage rejects every target.
    /// </summary>
    internal static (int Page, int PageCount) VisibleBankPages()
    {
        if (RemoteVaultOpen)
            return (SharedVaultLink.SnapshotPage,
                BankCapacity.PageCount(SharedVaultLink.SnapshotTier));
        if (!instance || !instance.active) return default;
        return (instance.vaultPage, BankCapacity.PageCount(instance.tier));
    }

    /// <summary>
    /// Moves by step pages. Example: page 2 of 4 with step -1 gives target 1; page 3 with step +1
    /// gives 4, which equals the page count and is rejected, as is any negative target.
    /// </summary>
    internal static void TurnBankPage(int step, Func<ItemDrop.ItemData, bool> matches = null)
    {
        var visible = VisibleBankPages();
        int page = visible.Page;
        int pageCount = visible.PageCount;
        int target = page + step;
        if (target < 0 || target >= pageCount ||
            !InventoryGui.instance || !InventoryGui.instance.IsContainerOpen()) return;
        if (RemoteVaultOpen)
        {
            // A matching browse needs one coherent snapshot of the scan range,
            // not one authorization per page. Remote rearrangements still
            // route through their binary digest authority below.
            if (matches == null)
                SharedVaultLink.TurnBankPage(target);
            else
                SharedVaultLink.FindBankPage(page, step, matches);
            return;
        }
        try
        {
            instance.EnsureVault();
            // FindMatchingPage scans from the current page in the step direction and returns the
            // current page when nothing matches, which is treated as a miss.
            if (matches != null)
            {
                // Results are cached by SharedData, so items that share one SharedData are tested
                // against the filter only once during the scan.
                var evaluated = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
                target = instance.bankPages.FindMatchingPage(page, step, item =>
                    evaluated.TryGetValue(item.m_shared, out bool found) ? found
                        : evaluated[item.m_shared] = matches(item));
                if (target == page)
                {
                    QuartermasterSearch.ShowPageSearchMiss(step);
                    return;
                }
            }
            // Replacing vault changes what the GetInventory patch returns for the host view, so
            // the refresh below shows the new page.
            instance.vault = instance.GetBankPage(target);
            instance.vaultPage = target;
            RefreshBankGrid(InventoryGui.instance, instance.vault);
        }
        catch (Exception exception) { instance.ReportPendingVault(exception); }
    }

    /// <summary>
    /// Cancels any native drag before the grid is bound to another inventory, so a held item does
    /// not carry over to the replaced page.
    /// </summary>
    private static void RefreshBankGrid(InventoryGui gui, Inventory page)
    {
        SharedVaultLink.CancelNativeDrag(gui);
        gui.ContainerGrid.UpdateInventory(page, null, null);
    }

    private bool HasHostEdit => vaultEditor is not null;

    /// <summary>
    /// Patches only types that carry HarmonyPatch and are nested in this class or
    /// QuartermasterSearch, or that share BankCapacity's namespace. CreateClassProcessor honours
    /// each class's Prepare, so the CheckMove patch applies only on the game version that Prepare
    /// accepts.
    /// </summary>
    private void Awake()
    {
        instance = this;
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
        var harmony = new Harmony(Id);
        foreach (var type in typeof(QuartermasterPlugin).Assembly.GetTypes())
            if (type.Namespace == typeof(BankCapacity).Namespace ||
                type.DeclaringType == typeof(QuartermasterPlugin) ||
                type.DeclaringType == typeof(QuartermasterSearch))
                if (type.IsDefined(typeof(HarmonyPatch), false))
                    harmony.CreateClassProcessor(type).Patch();
    }

    /// <summary>
    /// Removes every patch made under this plugin id and drops the static instance, so the static
    /// patches stop using this object.
    /// </summary>
    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        new Harmony(Id).UnpatchSelf();
        instance = null;
    }

    /// <summary>
    /// Unsubscribes first so the pieces are registered once, even if the prefab event fires again.
    /// </summary>
    private void RegisterPiece()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        RegisterDvergrPiece("Solrenia_DvergrQuartermaster", "Dvergr Banker",
            "Access the shared inventory bank.", prefab => prefab.AddComponent<QuartermasterPiece>());
        RegisterDvergrPiece("Solrenia_DvergrCropMerchant", "Crop Merchant",
            "Sell crops, raw livestock goods, hides and treasure. Buy seeds you have found.",
            prefab => DvergrMerchant.Attach(prefab, DvergrMerchant.Shop.Crops));
        RegisterDvergrPiece("Solrenia_DvergrTrophyMerchant", "Trophy Merchant",
            "Sell trophies and treasure.",
            prefab => DvergrMerchant.Attach(prefab, DvergrMerchant.Shop.Trophies));
        RegisterDvergrPiece("Solrenia_DvergrGoodsMerchant", "Goods Merchant",
            "Buy wood, stone and metal.",
            prefab => DvergrMerchant.Attach(prefab, DvergrMerchant.Shop.Goods));
        RegisterCraftingDvergr("Solrenia_DvergrCrafter", "Dvergr Crafter",
            "piece_workbench", "Workbench", UpgradeCost);
        RegisterCraftingDvergr("Solrenia_DvergrSmith", "Dvergr Smith",
            "forge", "Forge", 500);
        RegisterCraftingDvergr("Solrenia_DvergrMasterSmith", "Dvergr Master Smith",
            "blackforge", "Black Forge", 1000);
    }

    /// <summary>
    /// Builds a crafting NPC from a native station prefab. If the station is missing it logs and
    /// skips. The upgrade limit passed to Attach is one plus the count of legacy upgrades
    /// registered for that station.
    /// </summary>
    private void RegisterCraftingDvergr(string prefabName, string name, string nativePrefab,
        string stationName, int price)
    {
        var native = PrefabManager.Instance.GetPrefab(nativePrefab);
        var station = native ? native.GetComponent<CraftingStation>() : null;
        if (!station)
        {
            Logger.LogError($"Cannot register {name}. Missing Valheim crafting station {nativePrefab}.");
            return;
        }
        // Example: two legacy upgrades registered gives a maximum of 3.
        int maximum = 1 + DvergrCrafting.RegisterLegacyUpgrades(station, name);
        RegisterDvergrPiece(prefabName, name,
            $"Craft and repair at a {stationName}. Offer Coins to upgrade.",
            prefab => DvergrCrafting.Attach(prefab, maximum), price,
            "Crafting", nativePrefab);
    }

    /// <summary>
    /// Clones a source prefab, a sign by default, into a hammer piece that costs Coins. It clears
    /// placement limits, swaps the visuals for a copy of the Dverger model, and lets attach add the
    /// piece's own behaviour before Jotunn registers it.
    /// </summary>
    private void RegisterDvergrPiece(string prefabName, string name, string description,
        Action<GameObject> attach, int price = 250, string category = "Furniture",
        string sourcePrefab = "sign")
    {
        var config = new PieceConfig
        {
            Name = name, Description = description, PieceTable = "Hammer", Category = category
        };
        config.AddRequirement("Coins", price, false);
        var customPiece = new CustomPiece(prefabName, sourcePrefab, config);
        var prefab = customPiece.PiecePrefab;
        prefab.AddComponent<DvergrBuildInvestment>();
        // Clearing the station, biome and ground limits lets the NPC be built anywhere, including
        // dungeons, with no crafting station nearby.
        var piece = prefab.GetComponent<Piece>();
        piece.m_craftingStation = null;
        piece.m_onlyInBiome = Heightmap.Biome.None;
        piece.m_groundPiece = false;
        piece.m_groundOnly = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_notOnFloor = false;
        piece.m_allowedInDungeons = true;
        var sign = prefab.GetComponent<Sign>();
        // The cloned sign component is removed so the piece does not act as a sign.
        // DestroyImmediate is used because the prefab is not in a running scene.
        if (sign) UnityEngine.Object.DestroyImmediate(sign);
        var dverger = PrefabManager.Instance.GetPrefab("Dverger");
        // The shared voice is assigned on every registration with the same Dverger idle sound, or
        // null when the Dverger prefab is missing.
        QuartermasterPiece.Voice = dverger ? dverger.GetComponent<BaseAI>()?.m_idleSound : null;
        var animator = dverger ? dverger.GetComponentInChildren<Animator>(true) : null;
        // The animator must sit on a child, so that only the model subtree is copied and not the
        // whole creature object.
        if (animator && animator.gameObject != dverger)
        {
            // Keep only the native mesh. The gameplay object retains the
            // non-trigger wood collider so hammer deconstruction stays intact.
            var visual = UnityEngine.Object.Instantiate(animator.gameObject, prefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // The copy keeps its meshes but loses every script and collider, so it cannot run AI
            // or take up physics space.
            foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var characterCollider in visual.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(characterCollider);
            // The source prefab's own renderers are hidden, leaving only the copied model visible.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (!renderer.transform.IsChildOf(visual.transform))
                    renderer.enabled = false;
            // Wood has the native detailed piece shape; crates keep theirs.
            // Any remaining box is only an editor proxy for non-wood children.
            if (sourcePrefab != "sign")
                foreach (var pieceCollider in prefab.GetComponentsInChildren<Collider>(true))
                    if (!pieceCollider.isTrigger)
                        pieceCollider.enabled = false;
            // Always added: 0.65 by 1.5 by 0.65, centred at a height of 0.75, so it spans from the
            // base up to 1.5.
            var editorHandle = prefab.AddComponent<BoxCollider>();
            editorHandle.center = new Vector3(0f, 0.75f, 0f);
            editorHandle.size = new Vector3(0.65f, 1.5f, 0.65f);
            // Headless CI has no graphics device. Keep the normal native
            // billboard/crate icon rather than requesting an unavailable
            // offscreen render; the visible model remains unchanged.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                RenderHammerIcon(prefab.GetComponent<Piece>(), visual);
        }

        attach(prefab);
        PieceManager.Instance.AddPiece(customPiece);
    }

    /// <summary>
    /// Renders a throwaway copy of the model and destroys it in finally, even when rendering
    /// throws. On failure the piece keeps the icon it already had.
    /// </summary>
    private void RenderHammerIcon(Piece piece, GameObject visual)
    {
        var renderSubject = UnityEngine.Object.Instantiate(visual);
        try
        {
            var animator = renderSubject.GetComponentInChildren<Animator>(true);
            // AlwaysAnimate makes the off-screen copy evaluate its pose, and Rebind followed by
            // Update(0) resets it to its default pose before it is posed.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.Rebind();
            animator.Update(0f);
            DvergrPresentation.Stand(animator);
            DvergrPresentation.MaintainIdlePose(animator);
            // RenderManager's scripted fade layer is a tallied gesture. Hold
            // the native Idle layer while an isolated snapshot is captured.
            animator.Update(0.25f);
            var icon = RenderManager.Instance.Render(renderSubject, Quaternion.Euler(4f, -22f, 0f));
            if (icon) piece.m_icon = icon;
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"Unable to render the Quartermaster's Hammer icon: {exception.Message}");
        }
        finally { UnityEngine.Object.DestroyImmediate(renderSubject); }
    }

    /// <summary>
    /// True on a listen-server host: a server that is not dedicated. Only this setup edits the
    /// vault directly.
    /// </summary>
    internal static bool CanUseAuthoritativeWorld()
        => ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

    /// <summary>
    /// Stricter than the authoritative check: the server is not open and has no connected peers.
    /// </summary>
    internal static bool CanUseLocalWorld()
        => CanUseAuthoritativeWorld() && !ZNet.IsOpenServer() &&
            ZNet.instance.GetPeers().Count == 0;

    // Every mutation initiated by this client now has one authority. A
    // connected host edits its save. A connected non-host sends a tiny request
    // carrying the displayed bytes/receipt; the host validates it against its
    // current save and returns an atomically committed result/snapshot.
    internal static bool Open(QuartermasterPiece piece, Humanoid user, bool quoteUpgrade = false)
    {
        if (!instance || user != Player.m_localPlayer || !ZNet.instance || !InventoryGui.instance) return false;
        // A client sends a request through SharedVaultLink. The method returns true even when that
        // fails, so the interaction is consumed and only the message is shown.
        if (!CanUseAuthoritativeWorld())
        {
            if (!ZNet.instance.IsServer() &&
                SharedVaultLink.Request(piece, quoteUpgrade))
                return true;
            user.Message(MessageHud.MessageType.Center,
                "Shared vault data is unavailable.");
            return true;
        }

        // The host may not edit while a remote client holds the bank, so both do not change the
        // same pages at once.
        if (SharedVaultLink.HasRemoteBankUser())
        {
            user.Message(MessageHud.MessageType.Center, "The bank is in use.");
            return true;
        }

        try
        {
            instance.EnsureVault();
            var saveInventory = BankInventoryView(piece);
            // Hiding closes the other piece's view through CloseBankView, which saves and clears
            // active, so the check below reopens at page 0.
            if (instance.active && instance.active != piece)
                InventoryGui.instance.Hide();
            if (!instance.active)
            {
                instance.vault = instance.GetBankPage(0);
                instance.vaultPage = 0;
            }
            instance.active = piece;
            InventoryGui.instance.Show(saveInventory);
            QuartermasterSearch.Open(InventoryGui.instance, saveInventory);
            piece.PlayVoice();
            // The upgrade is offered when the player paid in Coins or when every page of the
            // current tier is full.
            bool full = instance.bankPages.IsFull(instance.tier);
            if (quoteUpgrade || full)
                instance.OfferLocalUpgrade(piece, (Player)user, full);
        }
        catch (Exception exception)
        {
            instance.Logger.LogError(exception);
            user.Message(MessageHud.MessageType.Center,
                "The Banker could not load storage.");
        }
        return true;
    }

    // The binary bank payload is the committed authority. The tooltip digest
    // applies to the shown page; the new page is always a coherent full read.
    internal static byte[] CreateSharedSnapshot()
    {
        // The full vault without the receipt tables; only the host may build it.
        if (!instance || !ZNet.instance || !ZNet.instance.IsServer())
            throw new InvalidOperationException("Only the world host can read authoritative vault data.");
        instance.EnsureVault();
        return instance.EncodeVault();
    }

    internal static byte[] CreateBankPageSnapshot(int page, out bool bankFull)
    {
        // Also reports whether every page of the current tier is full, so the client can offer an
        // upgrade.
        if (!instance || !ZNet.instance || !ZNet.instance.IsServer())
            throw new InvalidOperationException("Only the world host can read authoritative bank data.");
        instance.EnsureVault();
        bankFull = instance.bankPages.IsFull(instance.tier);
        return instance.EncodeBankPage(page);
    }

    /// <summary>
    /// A page height of 0 means the page is outside the current tier, so it is rejected before the
    /// scan.
    /// </summary>
    internal static int FindSharedBankPage(int page, BankPageSearch search)
    {
        instance.EnsureVault();
        if (BankCapacity.PageHeight(instance.tier, page) == 0) throw new ArgumentOutOfRangeException(nameof(page));
        return instance.bankPages.FindMatchingPage(page, search.Direction, search.Matches);
    }

    /// <summary>
    /// Each page handed out gets the change handler, so edits set dirty.
    /// </summary>
    private Inventory GetBankPage(int page)
        => bankPages!.GetPage(tier, page, ObserveVaultPage);

    /// <summary>
    /// The layout is tier, page, then items. Clients hash these bytes, so a tier change or any edit
    /// on the page changes the digest and fails the requests that depend on it.
    /// </summary>
    private byte[] EncodeBankPage(int page)
    {
        var inventory = GetBankPage(page);
        var package = new ZPackage();
        package.Write(tier);
        package.Write(page);
        BankVaultPages.WriteInventory(package, inventory);
        return package.GetArray();
    }

    /// <summary>
    /// Builds an empty page with the same tier and page geometry and then fills it. Any bytes left
    /// after the items make the payload invalid.
    /// </summary>
    internal static Inventory DecodeBankPage(byte[] data, out int tier, out int page)
    {
        var package = new ZPackage(data);
        tier = package.ReadInt();
        page = package.ReadInt();
        var inventory = new BankVaultPages().GetPage(tier, page, null);
        BankVaultPages.ReadInventory(package, inventory);
        if (package.GetPos() != package.Size())
            throw new InvalidDataException("Unexpected bank page bytes.");
        return inventory;
    }

    /// <summary>
    /// Returns the one withdrawal per owner still waiting for acknowledgement, or null.
    /// </summary>
    internal static SharedVaultReceipt GetPendingWithdrawal(string owner)
    {
        instance.EnsureVault();
        return instance.pendingWithdrawals.TryGetValue(owner, out var pending) ? pending : null;
    }

    /// <summary>
    /// Reserves one stack from a page that the client showed with the given digest. The item leaves
    /// the vault at once, and the owner's pending receipt is saved together with the page, so the
    /// item cannot be lost or duplicated between host and client.
    /// </summary>
    internal static SharedVaultReceipt ReserveWithdrawal(string owner, byte[] expectedDigest,
        Vector2i slot, int? amount, int page)
    {
        instance.EnsureVault();
        // The digest is the displayed page. The slot is current authority, not
        // command chrome, so a same-page rearrangement cannot make this withdrawal lie.
        var expected = SharedVaultReceipt.Digest(instance.EncodeBankPage(page));
        // One pending withdrawal per owner and a total cap, both checked before anything changes.
        if (instance.pendingWithdrawals.ContainsKey(owner) || instance.pendingWithdrawals.Count >= SharedVaultReceipt.MaxPending ||
            !expected.SequenceEqual(expectedDigest)) return null;
        var inventory = instance.GetBankPage(page);
        var items = inventory.GetAllItems();
        var item = inventory.GetItemAt(slot.x, slot.y);
        if (item == null || item.m_shared.m_questItem) return null;
        // Example: a stack of 50 with amount 20 sends a clone of 20 and leaves 30; a null amount
        // takes all 50 and moves the original item object.
        int available = item.m_stack;
        int requested = amount ?? available;
        if (requested <= 0 || requested > available) return null;
        bool whole = requested == available;
        var transferred = whole ? item : item.Clone();
        transferred.m_stack = requested;
        var package = new ZPackage();
        transferred.Save(package);
        byte[] bytes = package.GetArray();
        // The size cap is checked before anything changes, so no rollback is needed here.
        if (bytes.Length > SharedVaultReceipt.MaxItemBytes) return null;
        var receipt = new SharedVaultReceipt(Guid.NewGuid(), bytes);
        int index = items.IndexOf(item);
        if (whole) items.RemoveAt(index);
        else item.m_stack -= requested;
        instance.pendingWithdrawals.Add(owner, receipt);
        // If the save throws, the receipt is dropped and the item is put back at its old index
        // with its old count before rethrowing.
        try { instance.SaveVault(); }
        catch
        {
            instance.pendingWithdrawals.Remove(owner);
            if (whole) items.Insert(index, item);
            else item.m_stack = available;
            throw;
        }
        // Repaints the grid without marking the committed change as a new host edit.
        instance.NotifyCommittedPage(inventory);
        return receipt;
    }

    /// <summary>
    /// Every selection is checked and serialized before any stack changes, so one bad slot, a
    /// repeated slot or an oversized payload rejects the whole batch with nothing removed.
    /// </summary>
    internal static SharedVaultReceipt ReserveBulkWithdrawal(string owner, byte[] expectedDigest,
        (Vector2i Slot, int Amount)[] requested, int page)
    {
        instance.EnsureVault();
        var expected = SharedVaultReceipt.Digest(instance.EncodeBankPage(page));
        if (instance.pendingWithdrawals.ContainsKey(owner) || instance.pendingWithdrawals.Count >= SharedVaultReceipt.MaxPending ||
            !expected.SequenceEqual(expectedDigest)) return null;
        var inventory = instance.GetBankPage(page);
        var items = inventory.GetAllItems();
        var seenSlots = new HashSet<Vector2i>();
        var extraction = new List<(ItemDrop.ItemData Stack, int Available, int Requested)>(requested.Length);
        var payload = VaultBatch.BeginItems(requested.Length);
        foreach (var selected in requested)
        {
            var item = inventory.GetItemAt(selected.Slot.x, selected.Slot.y);
            if (!seenSlots.Add(selected.Slot) || !VaultBatch.IsTransferable(item) ||
                selected.Amount <= 0 || selected.Amount > item.m_stack) return null;
            byte[] bytes = VaultBatch.SerializeStack(item, selected.Amount);
            // Each entry costs its bytes plus a four-byte length prefix in the batch payload, so
            // the budget check adds 4.
            if (bytes.Length > SharedVaultReceipt.MaxItemBytes || payload.Size() + 4 + bytes.Length > VaultBatch.MaxPayloadBytes) return null;
            payload.Write(bytes);
            extraction.Add((item, item.m_stack, selected.Amount));
        }
        var receipt = new SharedVaultReceipt(Guid.NewGuid(), payload.GetArray(), true);
        // A copy of the item order, so a failed save restores the list exactly, including stacks
        // that were removed entirely.
        var itemOrder = items.ToArray();
        foreach (var edit in extraction)
        {
            if (edit.Requested == edit.Available) items.Remove(edit.Stack);
            else edit.Stack.m_stack -= edit.Requested;
        }
        instance.pendingWithdrawals.Add(owner, receipt);
        try { instance.SaveVault(); }
        catch
        {
            instance.pendingWithdrawals.Remove(owner);
            foreach (var edit in extraction) edit.Stack.m_stack = edit.Available;
            items.Clear();
            items.AddRange(itemOrder);
            throw;
        }
        instance.NotifyCommittedPage(inventory);
        return receipt;
    }

    /// <summary>
    /// Clears the owner's pending withdrawal once the client confirms receipt, and records its id
    /// as the owner's last withdrawal while keeping the deposit id. A stale or wrong id is ignored.
    /// </summary>
    internal static void AcknowledgeWithdrawal(string owner, Guid id)
    {
        var pending = GetPendingWithdrawal(owner);
        if (pending == null || pending.Id != id) return;
        // With no saved entry, previous is the default value, whose empty ids make
        // RestoreOwnerSave remove the entry on rollback.
        instance.ownerSaves.TryGetValue(owner, out var previous);
        instance.ownerSaves[owner] = new VaultOwnerSave(previous.Deposit, id);
        instance.pendingWithdrawals.Remove(owner);
        try { instance.SaveVault(); }
        catch
        {
            instance.pendingWithdrawals.Add(owner, pending);
            instance.RestoreOwnerSave(owner, previous);
            throw;
        }
    }

    /// <summary>
    /// Checks that a character's recorded deposit and withdrawal ids agree with this vault. An
    /// owner with no record always matches; an empty recorded id matches any character value.
    /// </summary>
    internal static bool MatchesCharacterSave(string owner, Guid deposit, Guid pendingDeposit,
        Guid withdrawal)
    {
        instance.EnsureVault();
        if (!instance.ownerSaves.TryGetValue(owner, out var saved)) return true;
        // The deposit may equal either the character's saved deposit or the one it has in flight.
        if (saved.Deposit != Guid.Empty && saved.Deposit != deposit && saved.Deposit != pendingDeposit)
            return false;
        return saved.Withdrawal == Guid.Empty || saved.Withdrawal == withdrawal ||
            instance.pendingWithdrawals.TryGetValue(owner, out var pending) && pending.Id == withdrawal;
    }

    /// <summary>
    /// Removes the entry when both ids are empty instead of storing an empty record.
    /// </summary>
    private void RestoreOwnerSave(string owner, VaultOwnerSave previous)
    {
        if (previous.Deposit == Guid.Empty && previous.Withdrawal == Guid.Empty)
            ownerSaves.Remove(owner);
        else
            ownerSaves[owner] = previous;
    }

    /// <summary>
    /// Moves or splits a stack within one page that the client showed with the given digest. The
    /// planner picks swap, merge, whole move or split and the amount moved, and a failed save
    /// undoes exactly the change that was made.
    /// </summary>
    internal static bool RearrangeVault(byte[] expectedDigest, Vector2i from, Vector2i to, int amount, int page)
    {
        instance.EnsureVault();
        var expected = SharedVaultReceipt.Digest(instance.EncodeBankPage(page));
        if (!expected.SequenceEqual(expectedDigest)) return false;
        var inventory = instance.GetBankPage(page);
        var source = inventory.GetItemAt(from.x, from.y);
        // Example: 30 in the source dropped on an empty slot with amount 10 is a split: a clone of
        // 10 goes to the target slot and the source keeps 20.
        var rearrangement = VaultStackTransfer.PlanRearrangement(
            inventory, source, to, amount, out int transferred);
        if (rearrangement == VaultStackTransfer.Rearrangement.Blocked) return false;

        var target = inventory.GetItemAt(to.x, to.y);
        int sourceBefore = source.m_stack;
        int targetBefore = target?.m_stack ?? 0;
        var items = inventory.GetAllItems();
        int sourceIndex = -1;
        ItemDrop.ItemData split = null;
        if (rearrangement == VaultStackTransfer.Rearrangement.Swap)
        {
            source.m_gridPos = to;
            target.m_gridPos = from;
        }
        else if (rearrangement == VaultStackTransfer.Rearrangement.Merge)
        {
            target.m_stack += transferred;
            source.m_stack -= transferred;
            // A merge that empties the source removes it, and its index is kept so a rollback puts
            // it back in place.
            if (source.m_stack == 0)
            {
                sourceIndex = items.IndexOf(source);
                items.RemoveAt(sourceIndex);
            }
        }
        else if (transferred == sourceBefore)
        {
            source.m_gridPos = to;
        }
        else
        {
            split = source.Clone();
            split.m_stack = transferred;
            split.m_gridPos = to;
            source.m_stack -= transferred;
            items.Add(split);
        }
        try { instance.SaveVault(); }
        catch
        {
            if (split != null) items.Remove(split);
            source.m_gridPos = from;
            source.m_stack = sourceBefore;
            if (sourceIndex >= 0) items.Insert(sourceIndex, source);
            if (target != null)
            {
                target.m_gridPos = to;
                target.m_stack = targetBefore;
            }
            throw;
        }
        instance.NotifyCommittedPage(inventory);
        return true;
    }

    /// <summary>
    /// Zero when the owner has never deposited, which makes their first valid sequence 1.
    /// </summary>
    internal static long LastDepositSequence(string owner)
    {
        instance.EnsureVault();
        return instance.depositReceipts.TryGetValue(owner, out var receipt) ? receipt.Sequence : 0;
    }

    /// <summary>
    /// Applies one deposit, batch or upgrade payment per owner in strict sequence. Example, with
    /// the last recorded sequence 4: resending 4 with the same id returns the stored outcome, 5 is
    /// applied, and 3 or 6 returns Retry. With no record the stored sequence is 0, so 0 gets Retry
    /// and 1 is the first accepted.
    /// </summary>
    internal static VaultTransferOutcome CommitSharedDeposit(string owner, long sequence,
        Guid id, byte[] payload, bool batch, int page, bool upgrade)
    {
        instance.EnsureVault();
        var receiptTable = instance.depositReceipts;
        bool seen = receiptTable.TryGetValue(owner, out var receipt);
        if (sequence == receipt.Sequence)
            return seen && id == receipt.Id ? receipt.Result : VaultTransferOutcome.Retry;
        // At most 100000 owners get receipts; a new owner beyond that gets Retry without a record.
        if (sequence <= 0 || sequence - 1 != receipt.Sequence || id == Guid.Empty ||
            (!seen && receiptTable.Count >= 100000))
            return VaultTransferOutcome.Retry;

        // Returned is the outcome for a valid request that could not be placed. It still uses up
        // the sequence, so the client takes the items back instead of retrying.
        var result = VaultTransferOutcome.Returned;
        int oldTier = instance.tier;
        ItemDrop.ItemData placed = null; int oldAmount = 0;
        VaultInventoryPlan placedStacks = null;
        // A page outside the current tier gives no target, so only the upgrade branch can act.
        var targetPage = BankCapacity.PageHeight(oldTier, page) > 0
            ? instance.GetBankPage(page) : null;
        var targetItems = targetPage?.GetAllItems();
        if (batch && targetPage != null)
        {
            var candidates = VaultBatch.ReadItems(payload);
            if (candidates == null) return VaultTransferOutcome.Retry;
            placedStacks = VaultBatch.PlanStackDeposit(targetPage, candidates);
        }
        else if (upgrade)
        {
            if (!BankUpgradePayment.TryRead(payload, out int quotedTier,
                out var selected)) return VaultTransferOutcome.Retry;
            // The payment counts only if it quoted the current tier, so a stale quote after
            // another upgrade is Returned instead of raising the tier twice.
            if (quotedTier == oldTier && oldTier < int.MaxValue)
            {
                instance.tier = oldTier + 1;
                result = VaultTransferOutcome.Accepted;
            }
        }
        else if (!batch && targetPage != null)
        {
            var item = ReadVaultDeposit(payload, out var requestedSlot);
            if (item == null) return VaultTransferOutcome.Retry;
            if (requestedSlot.HasValue)
            {
                // A deposit into an occupied slot is an ordinary manual stack
                // transfer. Exact destinations, equalizing drops and the
                // virtual capacity all remain distinct from a full-grid drop.
                if (VaultStackTransfer.TryPlace(targetPage, requestedSlot.Value,
                        item, out placed, out oldAmount))
                    result = VaultTransferOutcome.Accepted;
            }
            else
            {
                // Automatic placement is all or nothing: the plan is kept only when Stage placed
                // the whole stack.
                var plan = new VaultInventoryPlan(targetPage);
                if (plan.Stage(item, item.m_stack, null) == item.m_stack)
                    placedStacks = plan;
            }
        }
        if (placedStacks != null)
        {
            placedStacks.Apply();
            result = VaultTransferOutcome.Accepted;
        }

        // Records this deposit id for the owner, keeping their withdrawal id, in the same save as
        // the page change.
        instance.ownerSaves.TryGetValue(owner, out var oldSave);
        instance.ownerSaves[owner] = new VaultOwnerSave(id, oldSave.Withdrawal);
        receiptTable[owner] = (sequence, id, result);
        // On a failed save, the tier, placed stacks, exact-slot placement, receipt and owner
        // record are all restored before rethrowing.
        try { instance.SaveVault(); }
        catch
        {
            instance.tier = oldTier;
            placedStacks?.Revert();
            if (placed != null)
            {
                if (oldAmount > 0) placed.m_stack = oldAmount;
                else targetItems.Remove(placed);
            }
            if (seen) receiptTable[owner] = receipt;
            else receiptTable.Remove(owner);
            instance.RestoreOwnerSave(owner, oldSave);
            throw;
        }
        // After a tier change the host's shown page is fetched again at the new geometry.
        if (instance.tier != oldTier) instance.vault = instance.GetBankPage(instance.vaultPage);
        if (placed != null || placedStacks != null) instance.NotifyCommittedPage(targetPage);
        return result;
    }

    /// <summary>
    /// The item must use up the whole payload; any extra bytes give null.
    /// </summary>
    internal static ItemDrop.ItemData ReadTransferredItem(byte[] payload)
    {
        var package = new ZPackage(payload);
        var item = DecodeTransferredItem(package);
        return package.GetPos() == package.Size() ? item : null;
    }

    /// <summary>
    /// The payload may end with exactly two ints giving a target slot; any other trailing length
    /// makes the final check fail and returns null.
    /// </summary>
    internal static ItemDrop.ItemData ReadVaultDeposit(byte[] payload,
        out Vector2i? requestedSlot)
    {
        var package = new ZPackage(payload);
        var item = DecodeTransferredItem(package);
        requestedSlot = package.Size() - package.GetPos() == sizeof(int) * 2
            ? package.ReadVector2i() : null;
        return package.GetPos() == package.Size() ? item : null;
    }

    /// <summary>
    /// Rejects unknown prefabs, quest items, equipped items and stack counts outside 1 to the
    /// item's maximum stack size, then attaches the catalog's own prefab and shared data.
    /// </summary>
    private static ItemDrop.ItemData DecodeTransferredItem(ZPackage package)
    {
        var (itemId, item) = ItemDrop.ItemData.Load(package, Version.m_itemDataVersion);
        var prefab = ObjectDB.instance.GetItemPrefab(itemId);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || drop.m_itemData.m_shared.m_questItem || item.m_equipped ||
            item.m_stack < 1 || item.m_stack > drop.m_itemData.m_shared.m_maxStackSize)
            return null;
        // Persisted instances must reference the actual cataloged item. This
        // rejects forged names/icons and model prefabs without a drop item.
        item.m_dropPrefab = prefab;
        item.m_shared = drop.m_itemData.m_shared;
        return item;
    }

    /// <summary>
    /// Both the world id and the current ZoneSystem must match, so a reload of the same world
    /// reloads the vault.
    /// </summary>
    private bool IsLoadedWorld(long? worldId) => worldId.HasValue &&
        loadedWorldId == worldId && ReferenceEquals(loadedWorldScene, ZoneSystem.instance);

    /// <summary>
    /// Loads the vault when the world changed, then refuses to go on while a host transfer or edit
    /// cannot be saved; callers catch the IOException and report the pending state.
    /// </summary>
    private void EnsureVault()
    {
        long worldId = ZNet.instance.GetWorldUID();
        if (!IsLoadedWorld(worldId)) LoadVault(worldId);
        if ((hostTransfer != null || HasHostEdit) && !Flush())
            throw new IOException("The previous Quartermaster transfer is still waiting to save.");
    }

    /// <summary>
    /// Marker file kept next to the vault checkpoint. Its presence on load means a transfer was
    /// interrupted.
    /// </summary>
    private static string HostTransferPath(long world)
        => WorldSaveCheckpoint.PathFor(world, "vault") + ".host-transfer";

    /// <summary>
    /// Returns false only when a pending transfer or marker could not be settled; otherwise true.
    /// </summary>
    internal static bool RecoverHostVault()
    {
        if (!instance || !CanUseAuthoritativeWorld()) return true;
        long world = ZNet.instance.GetWorldUID();
        try
        {
            // A tiny marker always means the character must still be restored
            // to its before state. Commit it before accepting another save.
            if (File.Exists(HostTransferPath(world)) ||
                instance.IsLoadedWorld(world) &&
                (instance.hostTransfer != null || instance.HasHostEdit))
                instance.EnsureVault();
            return true;
        }
        catch (Exception exception) { instance.ReportPendingVault(exception); return false; }
    }

    /// <summary>
    /// Reads the whole checkpoint into memory, then parses pages, pending withdrawals, deposits and
    /// owner records in the order EncodeVault(true) writes them. AcceptRead is called only after
    /// every section and the marker file have been read.
    /// </summary>
    private void LoadVault(long worldId)
    {
        var checkpoint = WorldSaveCheckpoint.Open(
            WorldSaveCheckpoint.PathFor(worldId, "vault"), "vault");
        ZPackage package = null;
        using (var stream = checkpoint.OpenRead())
        {
            if (stream != null)
            {
                // checked throws for a file too long for an int rather than truncating the length.
                int length = checked((int)stream.Length);
                using (var reader = new BinaryReader(stream))
                {
                    byte[] bytes = reader.ReadBytes(length);
                    if (bytes.Length != length)
                        throw new EndOfStreamException("Incomplete vault file.");
                    package = new ZPackage(bytes);
                }
            }
        }
        // The package owns only already-read bytes. The accepted flag below
        // belongs solely to this atomic checkpoint generation.
        var loadedPages = BankVaultPages.Read(package, out int loadedTier);
        var loadedPending = SharedVaultReceipt.ReadPending(package);
        var loadedDeposits = SharedVaultReceipt.ReadDeposits(package);
        var loadedOwners = VaultOwnerSave.Read(package);
        var transfer = HostVaultTransfer.Read(HostTransferPath(worldId));
        checkpoint.AcceptRead();

        SetVault(loadedPages, loadedTier, loadedPending, loadedDeposits, loadedOwners);
        vaultSave = checkpoint;
        loadedWorldId = worldId;
        loadedWorldScene = ZoneSystem.instance;
        hostTransfer = transfer;
        // A marker loaded from disk is replayed by Flush rather than completed by a profile save.
        recoveringHostTransfer = transfer != null;
        hostCharacterSaved = false;
    }

    /// <summary>
    /// Swaps in a loaded vault, resets to page 0, and attaches the change handler to every page. It
    /// also clears dirty and the editor, because the loaded bytes are already saved.
    /// </summary>
    private void SetVault(BankVaultPages loaded, int loadedTier,
        Dictionary<string, SharedVaultReceipt> receipts,
        Dictionary<string, (long, Guid, VaultTransferOutcome)> deposits,
        Dictionary<string, VaultOwnerSave> characterSaves)
    {
        bankPages = loaded;
        vault = loaded.GetPage(loadedTier, vaultPage = 0);
        foreach (var page in loaded.Inventories) ObserveVaultPage(page);
        pendingWithdrawals = receipts;
        depositReceipts = deposits;
        ownerSaves = characterSaves;
        tier = loadedTier;
        dirty = false;
        vaultEditor = null;
    }

    /// <summary>
    /// Any change to any page sets dirty; only changes to the shown page while the host view is
    /// open record the local player as editor.
    /// </summary>
    private void ObserveVaultPage(Inventory inventory)
        => inventory.m_onChanged += () =>
        {
            dirty = true;
            if (active && vault == inventory) vaultEditor = Player.m_localPlayer;
        };

    // After storing, the actively nested virtual grid must repaint, but the
    // new authority is already committed. Keep the editor's save request
    // scoped to the mutation that produced it.
    private void NotifyCommittedPage(Inventory inventory)
    {
        // A committed change has already been saved, so the flags it raises while repainting are
        // put back to their earlier values.
        bool previousDirty = dirty;
        var previousEditor = vaultEditor;
        try { NotifyInventoryChanged(inventory); }
        finally
        {
            dirty = previousDirty;
            vaultEditor = previousEditor;
        }
    }

    /// <summary>
    /// Returns only page 0 of the decoded vault, together with its tier.
    /// </summary>
    internal static Inventory DecodeVault(byte[] data, out int loadedTier)
        => BankVaultPages.Read(data == null ? null : new ZPackage(data), out loadedTier)
            .GetPage(loadedTier, 0);

    // The ordinary synchronous save path persists transfer receipts that may
    // still await acknowledgement. Exported file snapshots never need them and
    // would grow without bound, so they are stored per-save in character data.
    private byte[] EncodeVault(bool includeReceipts = false)
    {
        // Receipt tables are written only when includeReceipts is true, after the pages, in the
        // order LoadVault reads them.
        var package = new ZPackage();
        bankPages.Write(package, tier);
        if (includeReceipts)
        {
            SharedVaultReceipt.WritePending(package, pendingWithdrawals);
            SharedVaultReceipt.WriteDeposits(package, depositReceipts);
            VaultOwnerSave.Write(package, ownerSaves);
        }
        return package.GetArray();
    }

    /// <summary>
    /// Every direct save includes the receipt tables.
    /// </summary>
    private void SaveVault()
        => WriteVaultPayload(EncodeVault(true));

    /// <summary>
    /// Writes through the checkpoint, passing the expected revision and a callback to run before
    /// commit.
    /// </summary>
    private void WriteVaultPayload(byte[] data, SaveRevision expected = default,
        Action beforeCommit = null)
        => vaultSave!.Write(stream => stream.Write(data, 0, data.Length),
            expected, beforeCommit);

    /// <summary>
    /// Retries a pending save on the host after the retry delay and closes the host bank if it
    /// still fails. It then ticks the remote bank link and workshop exchange, and closes the host
    /// view if this game is no longer a listen-server host.
    /// </summary>
    private void LateUpdate()
    {
        if (dirty || hostTransfer != null)
        {
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                var world = ZNet.instance.GetWorld();
                if (world != null && IsLoadedWorld(world.m_uid) &&
                    Time.unscaledTime >= nextSaveAttempt && !Flush() && active && InventoryGui.instance)
                    InventoryGui.instance.Hide();
            }
        }
        SharedVaultLink.UpdateRemoteBank();
        WorkshopExchange.Tick();

        if (!active || !InventoryGui.instance) return;
        if (!CanUseAuthoritativeWorld()) InventoryGui.instance.Hide();
    }

    /// <summary>
    /// Order matters: a marker loaded from disk is replayed first, then a transfer whose character
    /// already matched is finished, then a vault-only change is saved, and last a host edit is
    /// paired with a new character save.
    /// </summary>
    private bool Flush()
    {
        if (!dirty && hostTransfer == null) return true;
        try
        {
            if (recoveringHostTransfer)
            {
                FinishHostTransfer(null, true);
                return true;
            }
            if (hostCharacterSaved && hostTransfer != null)
            {
                var recoveredProfile = Game.instance ? Game.instance.GetPlayerProfile() : null;
                FinishHostTransfer(recoveredProfile, false);
                return true;
            }
            var actor = vaultEditor;
            // With no editor only remote or committed changes remain, which are saved directly. An
            // outstanding transfer or edit without its character cannot be paired, so it fails
            // instead.
            if (!actor)
            {
                if (hostTransfer != null || HasHostEdit)
                    throw new IOException("The saved character for this transfer is unavailable.");
                SaveVault();
                dirty = false;
                return true;
            }

            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            PrepareHostTransfer(profile, actor);
            // A null transfer means the vault bytes were already current, so nothing more needs
            // saving.
            if (hostTransfer == null) return true;
            // Valheim's Save() may merely queue a character save. A world
            // local character uses the same profile-owned primary that our
            // bank checkpoint just acknowledged, without touching backups in
            // the reentrant prefix above.
            profile.SavePlayerData(actor);
            // The previous value is restored in finally, even when Save throws.
            var previousProfile = savingHostProfile;
            savingHostProfile = profile;
            try
            {
                if (!profile.Save())
                    throw new IOException("Valheim could not save the character for this vault transfer.");
            }
            finally { savingHostProfile = previousProfile; }
            // True only if the profile save postfix completed the transfer; a queued or failed
            // completion leaves it pending for a retry.
            return hostTransfer == null;
        }
        catch (Exception exception)
        {
            ReportPendingVault(exception);
            return false;
        }
    }

    /// <summary>
    /// Delays the next retry by three seconds, logs the error and tells the local player the
    /// transfer is still pending.
    /// </summary>
    private void ReportPendingVault(Exception exception)
    {
        nextSaveAttempt = Time.unscaledTime + 3f;
        Logger.LogError(exception);
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Bank storage has not saved. The transfer is pending.");
    }

    /// <summary>
    /// Builds the pairing marker for a host edit. An existing transfer must belong to this same
    /// profile. Otherwise the profile must match the player and come from local, cloud or PlayFab
    /// storage outside placebo mode, and the world must still be the vault's world.
    /// </summary>
    private void PrepareHostTransfer(PlayerProfile profile, Player player)
    {
        if (hostTransfer != null)
        {
            if (recoveringHostTransfer || profile == null ||
                hostTransfer.Actor != profile.GetPlayerID() ||
                hostTransfer.Profile != profile.GetFilename())
                throw new IOException("A different character owns the pending Quartermaster vault transfer.");
            return;
        }
        if (profile == null || profile.GetPlayerID() != player.GetPlayerID() ||
            SaveSystem.HasSessionFlag(SaveSystemSessionFlags.PlaceboMode) ||
            (profile.m_fileSource != FileHelpers.FileSource.Local &&
             profile.m_fileSource != FileHelpers.FileSource.Cloud &&
             profile.m_fileSource != FileHelpers.FileSource.Playfab))
            throw new IOException("The Quartermaster cannot verify this character save.");

        long world = loadedWorldId.Value;
        if (!ZNet.instance || ZNet.instance.GetWorldUID() != world)
            throw new IOException("The character has left the Quartermaster vault's world.");

        byte[] after = EncodeVault(true);
        var nextRevision = vaultSave.DescribeNext(after);
        // When the new bytes hash to the current revision, nothing changed, so the edit is cleared
        // without staging a character save.
        if (nextRevision.Digest == vaultSave.Current.Digest)
        {
            // A concurrent or retried write already produced these bytes.
            // There is no second authority to stage.
            dirty = false;
            vaultEditor = null;
            return;
        }
        // A host transfer receipt stores only this short-lived atomic
        // character generation. The complete vaults never enter character data.
        if (CharacterSaveCheckpoint.Stage(player, out long characterRevision) == null)
            throw new IOException("The Quartermaster needs the matching character save for this vault transfer.");
        var transfer = new HostVaultTransfer
        {
            Actor = player.GetPlayerID(),
            Profile = profile.GetFilename(),
            Source = profile.m_fileSource,
            Id = Guid.NewGuid(),
            CharacterRevision = characterRevision,
            Before = vaultSave.Current,
            After = nextRevision,
            Vault = after
        };
        // The marker is written to disk before the transfer is recorded in memory, so a crash
        // after this point is found by LoadVault.
        transfer.Write(HostTransferPath(world));
        hostTransfer = transfer;
        hostCharacterSaved = false;
        // The character stores the transfer id under a per-world key, so its saved data names the
        // transfer it belongs to.
        player.m_customData[HostVaultTransfer.Key(world)] = transfer.Id.ToString("N");
        // The native bank checkpoint has now been written and acknowledged.
        // Keep it as the complete possible recovery target while Valheim's
        // profile code refreshes the live character data.
        CharacterSaveCheckpoint.Observe(player, world, "vault", nextRevision);
    }

    /// <summary>
    /// Completes or replays a transfer. The vault must be at either the Before or the After
    /// revision. The character is read from the profile's source, falling back to local storage,
    /// and the vault is moved to After only when that character matches.
    /// </summary>
    private void FinishHostTransfer(PlayerProfile currentProfile, bool replay)
    {
        var transfer = hostTransfer;
        long world = loadedWorldId.Value;
        bool hasBefore = vaultSave.Current.Matches(transfer.Before);
        bool hasAfter = vaultSave.Current.Matches(transfer.After);
        if (!hasBefore && !hasAfter)
            throw new InvalidDataException("The pending transfer does not match the Quartermaster vault.");

        // Uses the live profile's storage source when there is one, otherwise the source recorded
        // in the transfer.
        var token = currentProfile?.m_fileSource ?? transfer.Source;
        bool readMatched = transfer.TryReadCharacter(world, token,
            out bool characterMatches);
        if (!characterMatches &&
            token != FileHelpers.FileSource.Local &&
            transfer.TryReadCharacter(world, FileHelpers.FileSource.Local,
                out bool localMatches))
        {
            readMatched = true;
            characterMatches = localMatches;
        }

        string checkpoint = CharacterSaveCheckpoint.PathFor(transfer.Actor);
        long confirmedCharacter = CharacterSaveCheckpoint.ReadConfirmed(checkpoint);
        // Remembered so Flush can finish the transfer with the live profile without reading the
        // character again.
        hostCharacterSaved = characterMatches;
        if (!characterMatches)
        {
            // Before revision: native Valheim writes backups/profile and then
            // its session character. Year-value bytes are not durable enough
            // to prove that transaction, so leave the pending ID for a later
            // explicit save. After revision is only recovered after an actual
            // read hit the on-disk checkpoint generation.
            if (!readMatched || !replay || !hasBefore || confirmedCharacter >= transfer.CharacterRevision)
                throw new IOException("Restore the character save that matches the pending Quartermaster vault transfer.");
        }
        else if (hasBefore)
        {
            // On replay the stored payload must still produce the recorded After revision before
            // it is written.
            if (replay && !transfer.After.Matches(vaultSave.DescribeNext(transfer.Vault)))
                throw new InvalidDataException("The pending Quartermaster vault payload has changed.");
            var package = replay ? new ZPackage(transfer.Vault) : null;
            int loadedTier = 0;
            var loadedPages = replay ? BankVaultPages.Read(package, out loadedTier) : null;
            var loadedPending = replay ? SharedVaultReceipt.ReadPending(package) : null;
            var loadedDeposits = replay
                ? SharedVaultReceipt.ReadDeposits(package) : null;
            var loadedOwners = replay ? VaultOwnerSave.Read(package) : null;
            // The character checkpoint is confirmed inside the vault write, before commit, and
            // only when it is behind this transfer's revision.
            var markCharacter = confirmedCharacter < transfer.CharacterRevision
                ? () => CharacterSaveCheckpoint.Confirm(checkpoint, transfer.CharacterRevision)
                : (Action)null;
            // The vault write is the completion authority. Its checkpoint
            // primary is a committed copy of the target bytes, not an extra
            // data-loss source after a successful commit.
            WriteVaultPayload(transfer.Vault, transfer.After, markCharacter);
            // On replay the in-memory vault is replaced with the payload's contents; a live
            // completion already holds those contents.
            if (loadedPages != null)
                SetVault(loadedPages, loadedTier, loadedPending, loadedDeposits,
                    loadedOwners);
        }
        // If the character is After and this is debug retry, both files are
        // consistent and the marker can be removed without another write.
        File.Delete(HostTransferPath(world));
        // All pairing state is cleared together, after the marker file is deleted.
        hostTransfer = null;
        recoveringHostTransfer = false;
        hostCharacterSaved = false;
        dirty = false;
        vaultEditor = null;
    }

    /// <summary>
    /// Calls the inventory's non-public Changed method through reflection, so change handlers and
    /// grid repaint run as for a native edit.
    /// </summary>
    internal static void NotifyInventoryChanged(Inventory inventory)
        => AccessTools.Method(typeof(Inventory), "Changed")
            .Invoke(inventory, new object[] { false, false });

    /// <summary>
    /// Only Coins used on the piece by the local player open the bank with an upgrade quote.
    /// </summary>
    internal static bool OfferUpgrade(QuartermasterPiece piece, Humanoid user, ItemDrop.ItemData item)
    {
        if (!instance || !ZNet.instance || user != Player.m_localPlayer ||
            item.m_shared.m_name != "$item_coins") return false;
        return Open(piece, user, true);
    }

    /// <summary>
    /// At the top tier it only reports the state. Otherwise it remembers the quoted tier, so
    /// accepting after the tier changed, or on another piece, does nothing.
    /// </summary>
    private void OfferLocalUpgrade(QuartermasterPiece piece, Player player, bool vaultFull)
    {
        if (tier == int.MaxValue)
        {
            player.Message(MessageHud.MessageType.Center,
                vaultFull ? "The vault is full and fully upgraded." : "Storage is fully upgraded.");
            return;
        }
        int quotedTier = tier;
        ShowUpgradeQuote(piece, player, UpgradeCost, () =>
        {
            if (active == piece && quotedTier == tier)
                Upgrade(player, UpgradeCost);
        }, vaultFull);
    }

    /// <summary>
    /// Accepting closes the popup and pays only when the piece and player still exist, the player
    /// is still the local player, and they stand within five units of the piece.
    /// </summary>
    internal static void ShowUpgradeQuote(QuartermasterPiece piece, Player player,
        int cost, Action onAccept, bool vaultFull = false)
    {
        UnifiedPopup.Push(new YesNoPopup("Upgrade Dvergr Bank",
            (vaultFull ? "The vault is full. " : "") +
            $"Add {SlotsPerTier} stack slots for {cost} Coins?",
            () =>
            {
                UnifiedPopup.Pop();
                // Do not spend Coins while the player has walked away.
                if (piece && player && player == Player.m_localPlayer &&
                    Vector3.Distance(piece.transform.position, player.transform.position) < 5f)
                    onAccept();
            }, UnifiedPopup.Pop, true, false));
    }

    // Another client, or a file mutated since the quote, must cost the player
    // nothing. Every irreversible mutation begins at the world save.
    private void Upgrade(Humanoid user, int quotedCost)
    {
        // Saves any pending work before taking Coins; if that save fails, nothing is charged.
        var inventory = user.GetInventory();
        if (tier == int.MaxValue || quotedCost != UpgradeCost || !Flush()) return;
        if (inventory.CountItems("$item_coins") < quotedCost)
        {
            user.Message(MessageHud.MessageType.Center,
                $"You need {quotedCost} coins to upgrade.");
            return;
        }
        inventory.RemoveItem("$item_coins", quotedCost);
        tier += 1;
        // The shown page is fetched again at the new tier.
        vault = GetBankPage(vaultPage);
        // Merely reloading the bank should not save an importable downgrade.
        // A payment operation is already authoritative and safe to retry.
        dirty = true;
        // Marking a host edit by this player makes Flush pair the Coins removed from the character
        // with the raised tier in one transfer.
        vaultEditor = user as Player;
        if (Flush()) user.Message(MessageHud.MessageType.Center, "Storage upgraded.");
    }

    /// <summary>
    /// A Container counts as a banker view when its object has the banker component.
    /// </summary>
    private static bool IsQuartermaster(Container container)
        => container.GetComponent<QuartermasterPiece>();

    // Valheim's Container API and native gamepad grid both require a Unity
    // component. Use one for this virtual bank inside the piece rather than
    // replacing the object and stranding scripts/prefab data.
    private static Container BankInventoryView(QuartermasterPiece piece)
    {
        // Reuses one hidden Container per piece; DontSave keeps it out of saved scene data.
        var view = piece.GetComponent<Container>();
        if (view) return view;
        view = piece.gameObject.AddComponent<Container>();
        view.hideFlags = HideFlags.DontSave;
        return view;
    }

    /// <summary>
    /// Harmony patch on the inventory's top-first check.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "TopFirst")]
    private static class FillVaultFromTop
    {
        // The original's exact-size special case requires an integer overflow.
        private static bool Prefix(Inventory __instance, ref bool __result)
        {
            // The host's shown vault page always reports true without running the native check;
            // other inventories run it unchanged.
            if (!instance || __instance != instance.vault) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Harmony patch on Container.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    private static class SkipPhysicalContainer
    {
        /// <summary>
        /// A banker view skips Container.Awake, so the piece gets no native storage of its own.
        /// </summary>
        private static bool Prefix(Container __instance) => !IsQuartermaster(__instance);
    }

    /// <summary>
    /// Harmony patch on Container.GetInventory.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
    private static class SupplyVirtualInventory
    {
        /// <summary>
        /// A banker view returns the remote snapshot when it is the remote view, otherwise the
        /// host's shown page.
        /// </summary>
        private static bool Prefix(Container __instance, ref Inventory __result)
        {
            if (!IsQuartermaster(__instance)) return true;
            __result = IsRemoteContainer(__instance) ? SharedVaultLink.Snapshot : instance.vault;
            return false;
        }
    }

    /// <summary>
    /// Harmony patch on the container ownership check.
    /// </summary>
    [HarmonyPatch(typeof(Container), "IsOwner")]
    private static class AllowLocalInventory
    {
        /// <summary>
        /// A banker view counts as owned when it is the remote view or belongs to the host's active
        /// piece.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!IsQuartermaster(__instance)) return true;
            __result = IsRemoteContainer(__instance) ||
                (instance && instance.active && instance.active.gameObject == __instance.gameObject);
            return false;
        }
    }

    /// <summary>
    /// Harmony patch on Container.SetInUse.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class CloseBankView
    {
        /// <summary>
        /// Always skips the native method for banker views. Closing the remote view ends the remote
        /// session and restores the saved button states. Closing the host's piece saves unless a
        /// retry delay is running, and clears active.
        /// </summary>
        private static bool Prefix(Container __instance, bool inUse)
        {
            if (!IsQuartermaster(__instance)) return true;
            if (!inUse && IsRemoteContainer(__instance))
            {
                SharedVaultLink.CloseRemoteBank();
                QuartermasterSearch.Close(__instance);
                var gui = InventoryGui.instance;
                if (gui)
                {
                    gui.m_takeAllButton.interactable = instance.oldTakeAll;
                    gui.m_stackAllButton.interactable = instance.oldStackAll;
                }
                instance.remoteContainer = null;
            }
            if (!inUse && instance && instance.active &&
                instance.active.gameObject == __instance.gameObject)
            {
                QuartermasterSearch.Close(__instance);
                if (Time.unscaledTime >= instance.nextSaveAttempt) instance.Flush();
                instance.active = null;
            }
            return false;
        }
    }

    /// <summary>
    /// Harmony patch on InventoryGui.Show.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class ReleaseBankWhenSwitchingContainers
    {
        /// <summary>
        /// Before another container is shown, a banker view that is still shown is closed first, so
        /// its save and session cleanup run.
        /// </summary>
        private static void Prefix(Container container, Container ___m_currentContainer)
        {
            if (___m_currentContainer && ___m_currentContainer != container &&
                IsQuartermaster(___m_currentContainer))
                ___m_currentContainer.SetInUse(false);
        }
    }

    /// <summary>
    /// Harmony patch on Container.StackAll.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
    private static class StackIntoVirtualStorage
    {
        /// <summary>
        /// Remote views send the stacking as a bulk request; the host stacks the local player's
        /// inventory into the shown page only when no search filter is active. The native method
        /// never runs for banker views.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            if (!IsQuartermaster(__instance)) return true;
            if (IsRemoteContainer(__instance))
                // Stacking changes positions, so its operation id must differ
                // from the displayed digest. The host receipt still makes it
                // idempotent against duplicate request packets.
                SharedVaultLink.RunRemoteBulk(InventoryGui.instance, __instance, false);
            else if (instance && Player.m_localPlayer && !QuartermasterSearch.HasFilter(__instance))
                instance.vault.StackAll(Player.m_localPlayer.GetInventory(), true);
            return false;
        }
    }
}
