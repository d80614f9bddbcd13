/*
 * BepInEx entry point that binds each module's config and then installs each module's Harmony
 * patch classes under a separate Harmony id. A module is skipped when config disables it or when
 * one of its listed conflicting plugins is loaded. Install's result is written back into module
 * flags such as Active, CarryActive and NativeReady, and some later calls depend on those flags,
 * so the order of steps in Awake matters. The Harmony instance of each installed module is kept
 * for OnDestroy to unpatch. GameplayAllowed and Local are shared gates for module code.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValreFen {
    // The soft dependencies only make this plugin load after those ids when they are present.
    // Install checks the same ids to stand a module down.
    [BepInPlugin(Id, "ZALDAREX Tweaks (Jalmefen QoL)", "0.9.4")]
    [BepInDependency("com.quabebex.obdero", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.3")]
    [BepInDependency("nex.SpeedyPaths", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.beardymike.trolltoll", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dev.crystal.pathfinder", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.korcaptain.potalmap", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blacks7ar.VikingsDoSwim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.betterwisps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sighsorry.Groundwork", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.mods.maxdungeonrooms", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.CraftyCarts", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("greypoint.loxwagon", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("eu.mydayyy.plugins.serversidemap", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.custom.raidmaster", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Id = "com.quabebex.valrefen";
        // Holds one Harmony instance per module that installed without error.
        readonly List<Harmony> patches = new List<Harmony>();
        // This field is static so the static GameplayAllowed can read it; it stays null until
        // Awake binds it.
        static ConfigEntry<bool> multiplayer;

        // The bool cast is Unity's existence check on ZNet. Gameplay is allowed in single player,
        // or in multiplayer only when the setting is on.
        internal static bool GameplayAllowed =>
            (bool)ZNet.instance && (ZNet.IsSinglePlayer || multiplayer.Value);
        // The Unity bool cast also rejects destroyed player objects.
        internal static bool Local(Player player) =>
            (bool)player && player == Player.m_localPlayer;

        void Awake() {
            multiplayer = Config.Bind("General", "EnableGameplayInMultiplayer", true,
                "Apply gameplay modules in multiplayer using the local configuration. Use the same settings on the host/server and clients.");
            // Every Bind call precedes the installs because Install reads the modules' Enabled
            // entries, which are null until bound.
            Roads.Bind(Config);
            Exploration.Bind(Config, this);
            DungeonRooms.Bind(Config);
            Stamina.Bind(Config);
            FallDamage.Bind(Config);
            WildDifficulty.Bind(Config);
            Extras.Bind(Config);
            PortalPins.Bind(Config);
            SharedMap.Bind(Config, Logger);
            RaidRune.Bind(Config, Logger, gameObject);
            MagnetTrinket.Bind(Config, Logger);
            ItemStacks.Bind();
            StorageRune.Bind(Config, Logger, this);
            RecyclerRune.Bind(Config, Logger, gameObject);
            Roads.Active = Install("Roads", Roads.Enabled.Value, new[] { "nex.SpeedyPaths" },
                typeof(Roads.SpeedPatch), typeof(Roads.HudPatch));
            // The carry patch has an empty conflict list, so it installs whenever Roads is
            // enabled, even when the road speed patches stand down.
            Roads.CarryActive = Install("RoadCarry", Roads.Enabled.Value, new string[0],
                typeof(Roads.CarryPatch));
            Stamina.Active = Install("SafeStamina", Stamina.Enabled.Value, new[] { "com.beardymike.trolltoll" },
                typeof(Stamina.BuildPatch), typeof(Stamina.JumpPatch), typeof(Stamina.ToolPatch), typeof(Stamina.DodgePatch), typeof(Stamina.SneakPatch), typeof(Stamina.BiomeNoticePatch));
            // Commands are registered whether or not the stamina patches installed.
            Stamina.RegisterCommands();
            // The sprint patches depend on the two results above. If Roads is disabled and Stamina
            // is blocked by its conflict, both flags are false and these patches are skipped.
            Install("SprintStamina", Roads.Active || Stamina.Active, new string[0],
                typeof(Stamina.RunPatch), typeof(Stamina.DrainPatch), typeof(Stamina.CheckPatch));
            Install("FallDamage", FallDamage.Enabled.Value, new string[0], typeof(FallDamage.GroundContactPatch));
            // Passing true means this module is only skipped if one of its patch classes throws.
            Install("WildDifficulty", true, new string[0],
                typeof(WildDifficulty.WorldGroupsPatch), typeof(WildDifficulty.WorldLevelPatch), typeof(WildDifficulty.AreaPatch), typeof(WildDifficulty.TriggerPatch), typeof(WildDifficulty.DirectSpawnPatch), typeof(WildDifficulty.LocationPatch), typeof(WildDifficulty.ExistingLevelPatch));
            Install("WildDifficultyState", true, new string[0],
                typeof(WildDifficulty.LocationRespawnPatch), typeof(WildDifficulty.LocationGroupPatch), typeof(WildDifficulty.ExtraStarHudPatch), typeof(WildDifficulty.ExtraStarAppearancePatch));
            Exploration.Active = Install("Exploration", Exploration.Enabled.Value, new[] { "dev.crystal.pathfinder" },
                typeof(Exploration.ExplorePatch));
            Install("ReplacementSync", true, new string[0], typeof(ReplacementSync.ConnectPatch), typeof(ReplacementSync.PollPatch), typeof(ReplacementSync.ClosePatch));
            // Commands are only registered when the SharedMap patches installed.
            if (Install("SharedMap", SharedMap.Enabled.Value, new[] { "eu.mydayyy.plugins.serversidemap" },
                typeof(SharedMap.ConnectPatch), typeof(SharedMap.DisconnectPatch), typeof(SharedMap.TickPatch), typeof(SharedMap.SavePatch), typeof(SharedMap.ClosePatch), typeof(SharedMap.NamePinPatch), typeof(SharedMap.FindPinPatch), typeof(SharedMap.RemovePinPatch))) SharedMap.RegisterCommands();
            Install("PortalPins", PortalPins.Enabled.Value, new[] { "com.korcaptain.potalmap" },
                typeof(PortalPins.DiscoveryPatch));
            Install("Swimming", Extras.Swim.Value, new[] { "blacks7ar.VikingsDoSwim" }, typeof(Extras.SwimPatch));
            Extras.QuickSlotsActive = Install("QuickSlots", Extras.QuickSlots.Value,
                new[] { "randyknapp.mods.equipmentandquickslots" },
                typeof(Extras.QuickSlotsPatch), typeof(Extras.QuickSlotPickupPatch), typeof(QuickSlotHud.HotbarPatch));
            // This entry is bound inline and not kept, so its value is read once at startup.
            bool specialSlotsEnabled = Config.Bind("EquipmentPanel", "Enabled", true,
                "Use dedicated equipment slots beside the backpack.").Value;
            SpecialSlots.EquipmentActive = Install("EquipmentSlots", specialSlotsEnabled,
                new[] { "randyknapp.mods.equipmentandquickslots" }, typeof(SpecialSlots.EquipPatch));
            // The panel needs at least one kind of dedicated slot. If only quick slots installed,
            // the panel still installs.
            bool dedicatedSlotsAvailable = SpecialSlots.EquipmentActive || Extras.QuickSlotsActive;
            Install("EquipmentPanel", dedicatedSlotsAvailable,
                new[] { "randyknapp.mods.equipmentandquickslots" }, typeof(EquipmentPanel.InventoryPatch));
            // The inventory patches install regardless of the slot settings.
            Install("DedicatedInventory", true, new string[0], typeof(SpecialSlots.MigrationPatch),
                typeof(SpecialSlots.EmptySlotsPatch), typeof(SpecialSlots.HasSpacePatch),
                typeof(SpecialSlots.FillPercentagePatch), typeof(SpecialSlots.CanAddPatch),
                typeof(SpecialSlots.ValidatePositionsPatch), typeof(SpecialSlots.KeepValidatedSlotsPatch),
                typeof(SpecialSlots.GravePatch), typeof(SpecialSlots.SafeSwapPatch));
            Install("StationFill", Config.Bind("StationFill", "Enabled", true,
                "Hold Shift while using a station to fill its inputs.").Value, new string[0],
                typeof(StationFill.UsePatch), typeof(StationFill.StationPatch),
                typeof(StationFill.RetryPatch));
            Install("StorageGridLayout", true, new string[0], typeof(StorageGridLayout));
            Install("Wisp", Extras.Wisp.Value, new[] { "digitalroot.betterwisps" }, typeof(Extras.WispPatch));
            Install("Farming", Extras.Farm.Value, new[] { "sighsorry.Groundwork" },
                typeof(Extras.PlantTimePatch), typeof(Extras.PlantHoverPatch), typeof(Extras.HarvestPatch));
            Install("Dungeons", DungeonRooms.Enabled.Value, new[] { "digitalroot.mods.maxdungeonrooms" },
                typeof(DungeonRooms.GeneratePatch));
            // Either listed id being loaded is enough to block hauling.
            Install("Hauling", Extras.Hauling.Value, new[] { "Azumatt.CraftyCarts", "greypoint.loxwagon" },
                typeof(Extras.CartPatch));
            Install("MagnetTrinket", MagnetTrinket.Enabled.Value, new string[0],
                typeof(MagnetTrinket.PickupRangePatch));
            Install("StorageRune", StorageRune.Enabled.Value, new string[0], typeof(StorageRune.NetworkPatch));
            // NativeReady is only true when every raid patch class applied.
            RaidRune.NativeReady =
                Install("RaidRune", RaidRune.Enabled.Value, new[] { "com.custom.raidmaster" },
                    typeof(RaidRuneWorld.ConnectPatch), typeof(RaidRuneWorld.PeerReadyPatch),
                    typeof(RaidRuneWorld.ClosePatch), typeof(RaidRuneWorld.AutomaticPatch),
                    typeof(RaidRuneWorld.EventPatch));
        }

        // Returns true only when the module is enabled, no conflicting id is loaded and all patch
        // classes applied; it returns false in every other case.
        bool Install(string module, bool enabled, string[] conflicts, params Type[] patchTypes) {
            if (!enabled) { Logger.LogInfo(module + " disabled in config."); return false; }
            // Chainloader.PluginInfos is keyed by the GUIDs of loaded plugins.
            foreach (string guid in conflicts)
                if (Chainloader.PluginInfos.ContainsKey(guid)) {
                    Logger.LogInfo(module + " inactive because " + guid + " is installed.");
                    return false;
                }
            // A per-module Harmony id lets UnpatchSelf remove just this module's patches.
            Harmony harmony = new Harmony(Id + "." + module);
            try {
                foreach (Type patchType in patchTypes)
                    harmony.CreateClassProcessor(patchType).Patch();
                patches.Add(harmony);
                Logger.LogInfo(module + " ready.");
                return true;
            } catch (Exception ex) {
                // This rolls back partial work: if the third patch class throws, the first two are
                // removed again.
                harmony.UnpatchSelf();
                Logger.LogError(module + " could not be enabled. " + ex);
                return false;
            }
        }

        void OnDestroy() {
            // The list holds only modules that installed, so modules that failed or were skipped
            // are not touched here.
            foreach (Harmony patch in patches) patch.UnpatchSelf();
        }
    }
}
