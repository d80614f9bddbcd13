// Stand-in for Valheim's vanilla prefabs: the items, pieces, stations and carts that the game ships, built once as plain inactive GameObjects with the components and fields the plug-ins read.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static partial class VanillaPrefabs
{
    static Transform root;
    static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
    static readonly Dictionary<string, GameObject> others = new Dictionary<string, GameObject>();
    static readonly List<Recipe> recipes = new List<Recipe>();

    internal static IEnumerable<GameObject> Items { get { Build(); return items.Values; } }
    internal static IEnumerable<GameObject> All { get { Build(); return items.Values.Concat(others.Values); } }
    internal static IEnumerable<Recipe> Recipes { get { Build(); return recipes; } }

    // name, display name, type, max stack, value, weight
    static readonly (string Name, string Display, ItemDrop.ItemData.ItemType Type, int Stack, int Value, float Weight)[] ItemTable =
    {
        ("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 1, 0f),
        ("Amber", "$item_amber", ItemDrop.ItemData.ItemType.Material, 20, 5, 0.1f),
        ("Ruby", "$item_ruby", ItemDrop.ItemData.ItemType.Material, 20, 20, 0.1f),
        ("SilverNecklace", "$item_silvernecklace", ItemDrop.ItemData.ItemType.Material, 20, 30, 0.1f),
    };

    static readonly string[] Materials =
    {
        "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood", "Stone", "Flint", "Obsidian", "Crystal",
        "BlackMarble", "Grausten", "Tin", "Copper", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Coal", "Chain", "SurtlingCore",
        "GreydwarfEye", "DragonTear", "BlackCore", "Resin", "LeatherScraps", "DeerHide", "LoxPelt", "TrollHide", "BoneFragments",
        "CopperOre", "TinOre", "IronScrap", "IronOre", "SilverOre", "Softtissue", "Guck", "Feathers", "TurretBolt", "BronzeNails", "IronNails",
        "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "VineberrySeeds", "BeechSeeds", "BirchSeeds", "FirCone", "PineCone", "Acorn",
        "VineGreenSeeds", "KaleSeeds", "PoteitrSeeds", "FirConeFrost", "OatSeeds", "Barley", "Flax", "Entrails", "Honey", "Ectoplasm",
    };

    static readonly string[] Foods =
    {
        "RawMeat", "LoxMeat", "CookedMeat", "CookedLoxMeat", "BurntMeat", "Raspberry", "Mushroom", "Dandelion", "Blueberries", "MushroomYellow",
        "Thistle", "Cloudberry", "MushroomJotunPuffs", "MushroomMagecap", "Vineberry", "Fiddleheadfern", "MushroomSmokePuff", "Lingonberry",
        "Carrot", "Turnip", "Onion", "Kale", "Poteitr", "NeckTail", "NeckTailGrilled",
    };

    static readonly string[] Trophies =
    {
        "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyDeerWhite", "TrophyEikthyr", "TrophyGreydwarf", "TrophySkeleton", "TrophyGreydwarfShaman",
        "TrophyGreydwarfBrute", "TrophyGhost", "TrophySkeletonPoison", "TrophyForestTroll", "TrophyFrostTroll", "TrophyBjorn", "TrophySkeletonHildir",
        "TrophyTheElder", "TrophyLeech", "TrophyBlob", "TrophyDraugr", "TrophyDraugrFem", "TrophySurtling", "TrophyDraugrElite", "TrophyWraith",
        "TrophyKvastur", "TrophyWrithan", "TrophyAbomination", "TrophyBonemass", "TrophyBlob_Frost", "TrophyWolf", "TrophyHatchling", "TrophyUlv",
        "TrophyFenring", "TrophyCultist", "TrophySGolem", "TrophyCultist_Hildir", "TrophyDragonQueen", "TrophyGoblin", "TrophyDeathsquito",
        "TrophyGoblinShaman", "TrophyGrowth", "TrophyLox", "TrophyGoblinBrute", "TrophyBjornUndead", "TrophyGoblinBruteBrosShaman",
        "TrophyGoblinBruteBrosBrute", "TrophyGoblinKing", "TrophyHare", "TrophyTick", "TrophySeeker", "TrophyDvergr", "TrophyGjall",
        "TrophySeekerBrute", "TrophySeekerQueen", "TrophyBlob_Lava", "TrophyVolture", "TrophyAsksvin", "TrophyCharredArcher", "TrophyCharredMage",
        "TrophyCharredMelee", "TrophyFallenValkyrie", "TrophyMorgen", "TrophyFader", "TrophyBlob_Morkhalla", "TrophyElaking", "TrophySeal",
        "TrophyMoose", "TrophyJotunWitch", "TrophyJotunWarrior", "TrophyMole", "TrophyBarka", "TrophySerpent", "TrophyBonemawSerpent",
    };

    // Gear: name, type, with its crafting recipe (station, "Item:amount:perLevel" list).
    static readonly (string Name, ItemDrop.ItemData.ItemType Type, string Station, string Cost)[] Gear =
    {
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, "", "Wood:3:0,Stone:2:0"),
        ("Hoe", ItemDrop.ItemData.ItemType.Tool, "piece_workbench", "Wood:5:0,Stone:2:0"),
        ("Cultivator", ItemDrop.ItemData.ItemType.Tool, "forge", "FineWood:5:0,Bronze:5:0"),
        ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, "", "Wood:5:0,Stone:4:0"),
        ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, "forge", "Wood:2:0,Bronze:8:4,LeatherScraps:2:1"),
        ("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, "forge", "Wood:2:0,Iron:20:10,LeatherScraps:3:1"),
        ("Bow", ItemDrop.ItemData.ItemType.Bow, "piece_workbench", "Wood:10:5,LeatherScraps:8:2"),
        ("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, "blackforge", "BlackMetal:10:5,Iron:2:1,Wood:10:5"),
        ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, "piece_workbench", "Wood:10:5,Resin:4:2,LeatherScraps:2:1"),
        ("Torch", ItemDrop.ItemData.ItemType.Torch, "", "Wood:1:0,Resin:1:0"),
        ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, "piece_workbench", "Wood:8:0"),
        ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, "piece_workbench", "DeerHide:6:2"),
        ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, "piece_workbench", "DeerHide:6:2"),
        ("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, "piece_workbench", "DeerHide:6:2"),
        ("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, "piece_workbench", "DeerHide:4:2,BoneFragments:5:2"),
        ("BeltStrength", ItemDrop.ItemData.ItemType.Utility, "forge", "Iron:3:0,TrollHide:3:0"),
        ("TrinketBronzeStamina", ItemDrop.ItemData.ItemType.Trinket, "forge", "Bronze:4:2,Resin:5:2"),
        ("FishingRod", ItemDrop.ItemData.ItemType.Tool, "piece_workbench", "FineWood:10:0,Flax:10:0"),
    };

    // Station pieces on the hammer: prefab, station name.
    static readonly (string Prefab, string Station)[] Stations =
    {
        ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("piece_stonecutter", "$piece_stonecutter"),
        ("piece_cauldron", "$piece_cauldron"), ("piece_artisanstation", "$piece_artisanstation"), ("blackforge", "$piece_blackforge"),
    };

    // Extensions: prefab, station prefab it extends.
    static readonly (string Prefab, string Station)[] Extensions =
    {
        ("piece_workbench_ext1", "piece_workbench"), ("piece_workbench_ext2", "piece_workbench"), ("piece_workbench_ext3", "piece_workbench"),
        ("piece_workbench_ext4", "piece_workbench"), ("forge_ext1", "forge"), ("forge_ext2", "forge"), ("forge_ext3", "forge"), ("forge_ext4", "forge"),
        ("forge_ext5", "forge"), ("forge_ext6", "forge"), ("cauldron_ext1_spice", "piece_cauldron"), ("cauldron_ext3_butchertable", "piece_cauldron"),
        ("cauldron_ext4_pots", "piece_cauldron"), ("cauldron_ext5_mortarandpestle", "piece_cauldron"), ("cauldron_ext6_rollingpins", "piece_cauldron"),
        ("artisan_ext1", "piece_artisanstation"), ("blackforge_ext1", "blackforge"), ("blackforge_ext2_vise", "blackforge"),
        ("blackforge_ext3_metalcutter", "blackforge"), ("blackforge_ext4_gemcutter", "blackforge"),
    };

    // Plain building pieces: prefab, material, wood cost.
    static readonly (string Prefab, WearNTear.MaterialType Material, int Wood)[] Building =
    {
        ("wood_wall_log", WearNTear.MaterialType.HardWood, 2), ("wood_floor", WearNTear.MaterialType.Wood, 2), ("woodwall", WearNTear.MaterialType.Wood, 2),
        ("wood_roof_top", WearNTear.MaterialType.Wood, 2), ("wood_floor_1x1", WearNTear.MaterialType.Wood, 1), ("wood_fence", WearNTear.MaterialType.Wood, 1),
        ("wood_beam", WearNTear.MaterialType.Wood, 2), ("stake_wall", WearNTear.MaterialType.Wood, 4),
    };

    // Cultivator crops: sapling piece, seed item, grown pickable, harvested item.
    static readonly (string Sapling, string Seed, string Grown, string Crop)[] Crops =
    {
        ("sapling_carrot", "CarrotSeeds", "Pickable_Carrot", "Carrot"), ("sapling_turnip", "TurnipSeeds", "Pickable_Turnip", "Turnip"),
        ("sapling_onion", "OnionSeeds", "Pickable_Onion", "Onion"), ("sapling_barley", "Barley", "Pickable_Barley", "Barley"),
        ("sapling_flax", "Flax", "Pickable_Flax", "Flax"), ("sapling_jotunpuffs", "MushroomJotunPuffs", "Pickable_JotunPuffs", "MushroomJotunPuffs"),
        ("sapling_magecap", "MushroomMagecap", "Pickable_Magecap", "MushroomMagecap"), ("sapling_vineberry", "VineberrySeeds", "Pickable_Vineberry", "Vineberry"),
    };

    // Wild forage: pickable, item, respawn minutes.
    static readonly (string Prefab, string Item, float Respawn)[] Forage =
    {
        ("RaspberryBush", "Raspberry", 300f), ("BlueberryBush", "Blueberries", 300f), ("CloudberryBush", "Cloudberry", 300f),
        ("Pickable_Thistle", "Thistle", 240f), ("Pickable_Dandelion", "Dandelion", 240f), ("Pickable_Mushroom", "Mushroom", 240f),
        ("Pickable_Mushroom_yellow", "MushroomYellow", 240f),
    };

    static readonly string[] Creatures =
    {
        "Boar", "Neck", "Deer", "Greyling", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton", "Skeleton_DeepNorth", "Ghost",
        "Wolf", "Bjorn", "Dverger", "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader",
    };

    static void Build()
    {
        if (root) return;
        root = new GameObject("_VanillaPrefabs").transform;
        root.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(root.gameObject);
        items.Clear(); others.Clear(); recipes.Clear();

        foreach (var row in ItemTable) Item(row.Name, row.Display, row.Type, row.Stack, row.Value, row.Weight);
        // Every material gets the same stack size of 50, value 0 and weight 1, and each food or
        // trophy on the next lines gets one fixed set as well, unlike the game, where each item
        // has its own numbers.
        foreach (string name in Materials) Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 0, 1f);
        foreach (string name in Foods) Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable, 20, 0, 0.3f);
        foreach (string name in Trophies) Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 20, 0, 1f);
        Item("Fish1", "$animal_fish1", ItemDrop.ItemData.ItemType.Fish, 1, 10, 1f).m_itemData.m_shared.m_maxQuality = 4;
        foreach (var gear in Gear)
        {
            // Every gear item weighs 2 and is worth 0, unlike the game, where each tool, weapon
            // and armour piece has its own weight and value.
            ItemDrop item = Item(gear.Name, "$item_" + gear.Name.ToLowerInvariant(), gear.Type, gear.Type == ItemDrop.ItemData.ItemType.Ammo ? 100 : 1, 0, 2f);
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (gear.Type != ItemDrop.ItemData.ItemType.Ammo)
            {
                shared.m_useDurability = true;
                shared.m_maxQuality = 4;
            }
            // Every weapon here does a flat 20 slash damage, and every armour piece below gives 2
            // armour plus 2 per level, unlike the game's per-item stats.
            if (item.m_itemData.IsWeapon()) shared.m_damages.m_slash = 20f;
            if (gear.Type is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder)
            {
                shared.m_armor = 2f;
                shared.m_armorPerLevel = 2f;
            }
            item.m_itemData.m_durability = shared.m_maxDurability;
        }

        var hammer = Table("_HammerPieceTable", "Hammer");
        var hoe = Table("_HoePieceTable", "Hoe");
        var cultivator = Table("_CultivatorPieceTable", "Cultivator");

        var stations = new Dictionary<string, CraftingStation>();
        foreach (var row in Stations)
        {
            // Every station costs only 10 Wood, unlike the game, where the forge, stonecutter,
            // cauldron, artisan table and black forge need other materials.
            GameObject go = NewPiece(row.Prefab, row.Station, Piece.PieceCategory.Crafting, hammer, ("Wood", 10));
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = row.Station;
            station.m_craftRequireFire = row.Prefab == "forge" || row.Prefab == "piece_cauldron" || row.Prefab == "blackforge";
            station.m_craftRequireRoof = row.Prefab == "piece_workbench";
            station.m_showBasicRecipies = row.Prefab == "piece_workbench";
            station.m_hasCraftTab = true;
            station.m_rangeBuild = 20f;
            station.m_useDistance = 2f;
            station.m_areaMarker = Child(go, "AreaMarker");
            EffectArea area = Child(go, "PlayerBase").AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase;
            area.m_radius = 20f;
            stations[row.Prefab] = station;
        }
        foreach (var row in Extensions)
        {
            // Every extension costs the same 4 Wood and 2 Iron, unlike the game, where each
            // extension has its own recipe.
            GameObject go = NewPiece(row.Prefab, "$" + row.Prefab, Piece.PieceCategory.Crafting, hammer, ("Wood", 4), ("Iron", 2));
            go.GetComponent<Piece>().m_craftingStation = stations[row.Station];
            StationExtension extension = go.AddComponent<StationExtension>();
            extension.m_craftingStation = stations[row.Station];
        }
        foreach (var row in Building)
        {
            GameObject go = NewPiece(row.Prefab, "$piece_" + row.Prefab, Piece.PieceCategory.BuildingWorkbench, hammer, ("Wood", row.Wood));
            go.GetComponent<Piece>().m_craftingStation = stations["piece_workbench"];
            WearNTear wear = go.GetComponent<WearNTear>();
            wear.m_materialType = row.Material;
            // These mesh holders carry empty, named meshes and no geometry, so nothing that
            // measures or renders the pieces gets real shapes as it would in the game.
            wear.m_new = Mesh(Child(go, "new"), row.Prefab == "wood_fence" ? "VerticalLog" : row.Prefab);
            wear.m_worn = Mesh(Child(go, "worn"), row.Prefab + "_worn");
            wear.m_broken = Mesh(Child(go, "broken"), row.Prefab + "_broken");
        }
        GameObject gate = NewPiece("wood_gate", "$piece_woodgate", Piece.PieceCategory.BuildingWorkbench, hammer, ("Wood", 8));
        gate.AddComponent<Door>().m_name = "$piece_woodgate";
        Mesh(Child(gate, "new"), "wood_gate");

        GameObject repair = NewPiece("piece_repair", "$piece_repair", Piece.PieceCategory.Misc, hammer);
        repair.GetComponent<Piece>().m_repairPiece = true;
        Object.DestroyImmediate(repair.GetComponent<WearNTear>());

        GameObject chest = NewPiece("piece_chest_wood", "$piece_chestwood", Piece.PieceCategory.Furniture, hammer, ("Wood", 10));
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 2;

        GameObject ward = NewPiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, hammer, ("Wood", 5), ("Stone", 5), ("SurtlingCore", 1));
        PrivateArea guard = ward.AddComponent<PrivateArea>();
        guard.m_name = "$piece_guardstone";
        guard.m_areaMarker = Child(ward, "AreaMarker").AddComponent<CircleProjector>();
        guard.m_inRangeEffect = Child(ward, "InRange");
        guard.m_enabledEffect = Child(ward, "Enabled");
        EffectArea property = Child(ward, "PrivateProperty").AddComponent<EffectArea>();
        property.m_type = EffectArea.Type.PrivateProperty | EffectArea.Type.PlayerBase;
        property.m_radius = guard.m_radius;

        GameObject sign = NewPiece("sign", "$piece_sign", Piece.PieceCategory.Furniture, hammer, ("Wood", 1), ("Coal", 1));
        Sign text = sign.AddComponent<Sign>();
        // The sign's text widget is a bare TextMeshProUGUI on an empty child, with none of the
        // font or layout that the game's sign carries.
        text.m_textWidget = Child(sign, "Text").AddComponent<TMPro.TextMeshProUGUI>();

        GameObject firePit = NewPiece("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, hammer, ("Stone", 5), ("Wood", 2));
        Fireplace fire = firePit.AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit";
        fire.m_fuelItem = Drop("Wood");
        fire.m_enabledObject = Child(firePit, "_enabled");
        EffectArea warmth = Child(fire.m_enabledObject, "FireArea").AddComponent<EffectArea>();
        warmth.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.PlayerBase;
        warmth.m_radius = 3f;

        GameObject smelter = NewPiece("smelter", "$piece_smelter", Piece.PieceCategory.Crafting, hammer, ("Stone", 50), ("SurtlingCore", 5));
        Smelter smelt = smelter.AddComponent<Smelter>();
        smelt.m_name = "$piece_smelter";
        smelt.m_fuelItem = Drop("Coal");
        smelt.m_maxOre = 10;
        smelt.m_maxFuel = 20;
        smelt.m_fuelPerProduct = 2;
        smelt.m_secPerProduct = 30f;
        smelt.m_conversion = new List<ItemConversion> { Convert("CopperOre", "Copper"), Convert("TinOre", "Tin"), Convert("IronScrap", "Iron"), Convert("IronOre", "Iron"), Convert("SilverOre", "Silver") };
        smelt.m_addOreSwitch = Switch(smelter, "add_ore", "$piece_smelter_addore");
        smelt.m_addWoodSwitch = Switch(smelter, "add_coal", "$piece_smelter_addcoal");
        smelt.m_outputPoint = Child(smelter, "output").transform;
        smelt.m_enabledObject = Mesh(Child(smelter, "_enabled"), "smelter");

        GameObject kiln = NewPiece("charcoal_kiln", "$piece_charcoalkiln", Piece.PieceCategory.Crafting, hammer, ("Stone", 20), ("SurtlingCore", 5));
        Smelter burn = kiln.AddComponent<Smelter>();
        burn.m_name = "$piece_charcoalkiln";
        burn.m_maxOre = 25;
        burn.m_secPerProduct = 15f;
        burn.m_conversion = new List<ItemConversion> { Convert("Wood", "Coal"), Convert("RoundLog", "Coal") };
        burn.m_addOreSwitch = Switch(kiln, "add_wood", "$piece_smelter_addwood");
        burn.m_outputPoint = Child(kiln, "output").transform;
        burn.m_enabledObject = Mesh(Child(kiln, "_enabled"), "charcoal_kiln");

        GameObject cooking = NewPiece("piece_cookingstation", "$piece_cookingstation", Piece.PieceCategory.Food, hammer, ("Wood", 2));
        CookingStation cook = cooking.AddComponent<CookingStation>();
        cook.m_name = "$piece_cookingstation";
        cook.m_slots = new[] { Child(cooking, "slot0").transform, Child(cooking, "slot1").transform };
        cook.m_conversion = new List<ItemConversion> { Convert("RawMeat", "CookedMeat", 25f), Convert("LoxMeat", "CookedLoxMeat", 40f), Convert("NeckTail", "NeckTailGrilled", 20f) };
        cook.m_overCookedItem = Drop("BurntMeat");
        cook.m_addFoodSwitch = Switch(cooking, "add_food", "$piece_cook_add");

        GameObject turret = NewPiece("piece_turret", "$piece_turret", Piece.PieceCategory.Misc, hammer, ("BlackMetal", 10));
        Turret shooter = turret.AddComponent<Turret>();
        shooter.m_name = "$piece_turret";
        shooter.m_allowedAmmo = new List<Turret.AmmoType> { new Turret.AmmoType { m_ammo = Drop("TurretBolt") } };

        GameObject shieldGen = NewPiece("piece_shieldgenerator", "$piece_shieldgenerator", Piece.PieceCategory.Misc, hammer, ("Copper", 5));
        ShieldGenerator shield = shieldGen.AddComponent<ShieldGenerator>();
        shield.m_name = "$piece_shieldgenerator";
        shield.m_fuelItems = new List<ItemDrop> { Drop("Softtissue") };
        shield.m_startFuel = 0f;
        shield.m_addFuelSwitch = Switch(shieldGen, "add_fuel", "$piece_shieldgenerator_add");

        GameObject cart = NewPiece("Cart", "$tool_cart", Piece.PieceCategory.Misc, hammer, ("Wood", 20), ("BronzeNails", 10));
        cart.AddComponent<Rigidbody>();
        Vagon vagon = cart.AddComponent<Vagon>();
        vagon.m_name = "$tool_cart";
        vagon.m_attachPoint = Child(cart, "AttachPoint").transform;
        vagon.m_attachPoint.localPosition = new Vector3(0f, 0.8f, -1.9f);
        vagon.m_wheels = new[] { Child(cart, "Wheel1").AddComponent<Rigidbody>(), Child(cart, "Wheel2").AddComponent<Rigidbody>() };
        vagon.m_loadVis = new List<Vagon.LoadData> { new Vagon.LoadData { m_gameobject = Mesh(Child(cart, "load"), "cart_load"), m_minPercentage = 0.1f } };
        GameObject cargo = Child(cart, "Container");
        vagon.m_container = cargo.AddComponent<Container>();
        vagon.m_container.m_name = "$tool_cart_container";
        vagon.m_container.m_width = 6;
        vagon.m_container.m_height = 3;
        vagon.m_container.m_rootObjectOverride = cart.GetComponent<ZNetView>();

        GameObject crate = Net("CargoCrate");
        crate.GetComponent<ZNetView>().m_persistent = true;
        Container crateBox = crate.AddComponent<Container>();
        crateBox.m_name = "$piece_cargocrate";
        crateBox.m_width = 4;
        crateBox.m_height = 4;
        crateBox.m_autoDestroyEmpty = true;

        foreach (var row in Forage) Pickable(row.Prefab, row.Item, row.Respawn);
        foreach (var row in Crops)
        {
            Pickable(row.Grown, row.Crop, 0f);
            GameObject sapling = NewPiece(row.Sapling, "$item_" + row.Crop.ToLowerInvariant(), Piece.PieceCategory.Misc, cultivator, (row.Seed, 1));
            Object.DestroyImmediate(sapling.GetComponent<WearNTear>());
            sapling.GetComponent<Piece>().m_cultivatedGroundOnly = true;
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_name = "$item_" + row.Crop.ToLowerInvariant();
            plant.m_growTime = 3000f;
            plant.m_growTimeMax = 5000f;
            plant.m_needCultivatedGround = true;
            plant.m_grownPrefabs = new[] { others[row.Grown] };
        }
        GameObject beech = NewPiece("Beech_Sapling", "$prop_beech_sapling", Piece.PieceCategory.Misc, cultivator, ("BeechSeeds", 1));
        Object.DestroyImmediate(beech.GetComponent<WearNTear>());
        beech.AddComponent<Plant>().m_name = "$prop_beech_sapling";

        TerrainPiece("mud_road", hoe, level: true, smooth: true, raise: false);
        TerrainPiece("raise", hoe, level: false, smooth: false, raise: true);
        TerrainPiece("path", hoe, level: false, smooth: true, raise: false);
        TerrainPiece("cultivate", cultivator, level: false, smooth: false, raise: false);

        // The player prefab has only a ZNetView and a Player on the character layer, without the
        // model, colliders and other parts that the game's player carries.
        GameObject player = Net("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<Player>();

        foreach (string name in Creatures)
        {
            // Each creature is only a ZNetView, a Humanoid, a MonsterAI with an empty idle sound,
            // and an empty mesh with an Animator, so it has no health, attacks or drops as in the
            // game, and even animals such as Boar or Deer get a Humanoid.
            GameObject creature = Net(name);
            creature.GetComponent<ZNetView>().m_persistent = true;
            creature.layer = LayerMask.NameToLayer("character");
            creature.AddComponent<Humanoid>();
            creature.AddComponent<MonsterAI>().m_idleSound = new EffectList();
            Mesh(Child(creature, "Visual"), name).AddComponent<Animator>();
        }

        foreach (var gear in Gear)
            if (gear.Cost.Length > 0) Recipe(gear.Name, gear.Station == "" ? null : stations[gear.Station], gear.Cost);
        BuildSpawning();
        BuildMap();
        BuildSlots();
        BuildStations();
        BuildRunes();
        BuildBuilding();
        BuildCarts();
        BuildBanker();
        BuildMovement();
    }

    // Further vanilla content, one part per group of jobs (VanillaPrefabs.<Part>.cs).
    static partial void BuildSpawning();
    static partial void BuildMap();
    static partial void BuildSlots();
    static partial void BuildStations();
    static partial void BuildRunes();
    static partial void BuildBuilding();
    static partial void BuildCarts();
    static partial void BuildBanker();
    static partial void BuildMovement();

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject Mesh(GameObject go, string mesh)
    {
        // The mesh is empty apart from its name, unlike the game's models, so bounds and rendering
        // give nothing useful.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
        go.AddComponent<MeshRenderer>();
        return go;
    }

    static GameObject Net(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.AddComponent<ZNetView>();
        others[name] = go;
        return go;
    }

    static ItemDrop Item(string name, string display, ItemDrop.ItemData.ItemType type, int stack, int value, float weight)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>().m_persistent = true;
        Mesh(Child(go, "model"), name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = display;
        shared.m_description = display + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_value = value;
        shared.m_weight = weight;
        // Icons are blank 64 by 64 textures named after the item, not the game's artwork, and the
        // piece icons below are blank in the same way.
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        shared.m_icons[0].name = name;
        drop.m_itemData.m_dropPrefab = go;
        items[name] = go;
        return drop;
    }

    static ItemDrop Drop(string name) => items[name].GetComponent<ItemDrop>();
    static ItemConversion Convert(string from, string to, float cookTime = 10f) => new ItemConversion { m_from = Drop(from), m_to = Drop(to), m_cookTime = cookTime };

    static PieceTable Table(string name, string tool)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        PieceTable table = go.AddComponent<PieceTable>();
        Drop(tool).m_itemData.m_shared.m_buildPieces = table;
        return table;
    }

    static GameObject NewPiece(string name, string display, Piece.PieceCategory category, PieceTable table, params (string Item, int Amount)[] cost)
    {
        GameObject go = Net(name);
        go.GetComponent<ZNetView>().m_persistent = true;
        go.layer = LayerMask.NameToLayer("piece");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = display;
        piece.m_description = display + "_description";
        piece.m_category = category;
        piece.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = Drop(c.Item), m_amount = c.Amount, m_recover = true }).ToArray();
        go.AddComponent<WearNTear>();
        table.m_pieces.Add(go);
        return go;
    }

    static Switch Switch(GameObject station, string name, string hover)
    {
        Switch use = Child(station, name).AddComponent<Switch>();
        use.m_hoverText = hover;
        return use;
    }

    static void Pickable(string name, string item, float respawn)
    {
        Pickable pick = Net(name).AddComponent<Pickable>();
        pick.GetComponent<ZNetView>().m_persistent = true;
        pick.m_itemPrefab = items[item];
        pick.m_respawnTimeMinutes = respawn;
    }

    static void TerrainPiece(string name, PieceTable table, bool level, bool smooth, bool raise)
    {
        GameObject go = NewPiece(name, "$piece_" + name, Piece.PieceCategory.Misc, table);
        Object.DestroyImmediate(go.GetComponent<WearNTear>());
        Piece piece = go.GetComponent<Piece>();
        piece.m_groundPiece = true;
        piece.m_allowAltGroundPlacement = level;
        TerrainOp op = go.AddComponent<TerrainOp>();
        op.m_settings.m_level = level;
        op.m_settings.m_smooth = smooth;
        op.m_settings.m_raise = raise;
    }

    static void Recipe(string item, CraftingStation station, string cost)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Drop(item);
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_resources = cost.Split(',').Select(part => part.Split(':')).Select(p => new Piece.Requirement
        {
            m_resItem = Drop(p[0]),
            m_amount = int.Parse(p[1]),
            m_amountPerLevel = int.Parse(p[2]),
            m_recover = true,
        }).ToArray();
        recipes.Add(recipe);
    }
}
