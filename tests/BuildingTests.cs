/*
 * Checks, in the shared game host, what the plugin adds or changes for building and combat: a 1.5
 * times damage scale for player gear, areas and projectiles, a hoe terrain op registered once per
 * ObjectDB, recipe changes, new hammer, hoe and cultivator pieces with their costs and health,
 * storage labels and cultivated forage. The helpers at the top read prefabs from ZNetScene and a
 * tool's build table from its item data. They also render a piece's cost as a comma-joined
 * item:amount string, which the asserts compare. Place instantiates a prefab directly, so it
 * involves no tool, cost or placement rules.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Zaldarex.Tests
{
    /// <summary>
    /// Shares the host collection with the banker tests, so these never run alongside them.
    /// </summary>
    [Collection("host")]
    public class BuildingTests
    {
        static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        /// <summary>
        /// The pieces list of the tool item's build table; tests search it by piece name.
        /// </summary>
        static List<GameObject> Table(string tool) => ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        /// <summary>
        /// Joins every requirement as resource name, colon and amount, in recipe order; a piece
        /// costing 10 wood and 2 copper gives "Wood:10,Copper:2".
        /// </summary>
        static string Cost(GameObject piece) => string.Join(",", piece.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        /// <summary>
        /// Spawns the prefab straight into the scene, bypassing the tool, its cost and placement
        /// checks, and returns the requested component.
        /// </summary>
        static T Place<T>(string prefab, Vector3 at) where T : Component =>
            Object.Instantiate(Prefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Builds an item with 40 slash. The scaling tests vary its icon, drop prefab and attack
        /// type to see which items count as player gear.
        /// </summary>
        static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, bool icon, GameObject drop = null, Attack.AttackType attack = Attack.AttackType.Horizontal)
        {
            var shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_damages = new HitData.DamageTypes { m_slash = 40f } };
            shared.m_attack.m_attackType = attack;
            // An 8 by 8 sprite is enough to give the item an icon.
            if (icon) shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero) };
            return new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = drop };
        }

        [Fact]
        public void WeaponDamage_APlayersSwordAndBowHitHalfAgainHarder()
        {
            var host = Fixture.Start();
            Player player = Player.m_localPlayer;
            // The boar stands 1.2 m in front of the player, so a swing or a shot reaches it. Its
            // health is raised to 1000 after it has run for a moment, so the hits never kill it.
            Humanoid boar = Place<Humanoid>("Boar", player.transform.position + player.transform.forward * 1.2f);
            host.Run(0.1f);
            boar.SetMaxHealth(1000f);
            boar.SetHealth(1000f);
            foreach (string weapon in new[] { "SwordBronze", "Bow" })
            {
                // A clone, so equipping and attacking never touch the item data of the ObjectDB
                // prefab.
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(weapon).GetComponent<ItemDrop>().m_itemData.Clone();
                player.GetInventory().AddItem(item);
                Assert.True(player.EquipItem(item));
                float before = boar.GetHealth();
                Assert.True(player.StartAttack(null, false));
                // Half a second lets the swing or the arrow land before the health is read; the
                // loss is compared to 3 decimals.
                host.Run(0.5f);
                // 20 slash from the stock weapon; the bow's shot carries it in its hit data, scaled once.
                Assert.Equal(30f, before - boar.GetHealth(), 3);
                player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);
            }
            ZNetScene.instance.Destroy(boar.gameObject);
        }

        [Fact]
        public void WeaponDamage_ScalesOnlyPlayerGearAreasAndBareProjectiles()
        {
            Fixture.Start();
            GameObject sword = ObjectDB.instance.GetItemPrefab("SwordBronze");
            // Weapons, ammo, thrown consumables and an icon-less item that is ObjectDB's own prefab scale.
            Assert.Equal(60f, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, true).GetDamage().m_slash);
            Assert.Equal(60f, Item(ItemDrop.ItemData.ItemType.Ammo, true).GetDamage().m_slash);
            Assert.Equal(60f, Item(ItemDrop.ItemData.ItemType.Consumable, true, attack: Attack.AttackType.Projectile).GetDamage().m_slash);
            Assert.Equal(60f, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, false, sword).GetDamage().m_slash);
            // A creature's weapon (no icon, not a registered item), a copy of a prefab, and other items keep theirs.
            Assert.Equal(40f, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, false).GetDamage().m_slash);
            Assert.Equal(40f, Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, false, Prefab("Boar")).GetDamage().m_slash);
            // A consumable scales only when its attack is a projectile, like the thrown one above.
            Assert.Equal(40f, Item(ItemDrop.ItemData.ItemType.Consumable, true).GetDamage().m_slash);
            Assert.Equal(40f, Item(ItemDrop.ItemData.ItemType.Material, true).GetDamage().m_slash);

            Player player = Player.m_localPlayer;
            Humanoid boar = Place<Humanoid>("Boar", new Vector3(50f, 31f, 50f));
            // One scratch object carries every Aoe and Projectile that the local functions add,
            // and it is destroyed at the end.
            var go = new GameObject("areas");
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 25f } };
            // Adds a fresh area with 10 slash, sets it up for the owner and the optional hit data,
            // and reads back the slash from GetDamage(1).
            float Area(Character owner, HitData data, bool attackSettings = true)
            {
                Aoe area = go.AddComponent<Aoe>();
                area.m_damage.m_slash = 10f;
                area.m_useAttackSettings = attackSettings;
                area.Setup(owner, Vector3.zero, 0f, data, null, null);
                return area.GetDamage(1).m_slash;
            }
            // The same for a projectile, reading its damage field after Setup.
            float Shot(Character owner, HitData data)
            {
                Projectile shot = go.AddComponent<Projectile>();
                shot.m_damage.m_slash = 10f;
                shot.Setup(owner, Vector3.zero, 0f, data, null, null);
                return shot.m_damage.m_slash;
            }
            // With a player owner, the area's own 10 slash scales to 15, and it still does with
            // hit data when attack settings are off. With them on, the hit data's 25 replaces it
            // unscaled, and a boar owner keeps 10.
            Assert.Equal(15f, Area(player, null));
            Assert.Equal(15f, Area(player, hit, attackSettings: false));
            Assert.Equal(25f, Area(player, hit));
            Assert.Equal(10f, Area(boar, null));
            // Projectiles follow the same rule: 15 for a bare player shot, the hit data's 25 for a
            // shot fired with hit data, and 10 for the boar's.
            Assert.Equal(15f, Shot(player, null));
            Assert.Equal(25f, Shot(player, hit));
            Assert.Equal(10f, Shot(boar, null));
            Object.Destroy(go);
            ZNetScene.instance.Destroy(boar.gameObject);
        }

        [Fact]
        public void HoeFlatLevel_IsOnTheHoeAndItsOpInEveryObjectDBOnce()
        {
            Fixture.Start();
            // Single fails if the hoe table lacks the flat-level piece or holds it twice.
            GameObject flat = Table("Hoe").Single(p => p.name == "zaldarex_hoe_flat_level");
            TerrainOp op = flat.GetComponent<TerrainOp>();
            // The op levels a square area, without smoothing and without painting the ground as
            // cleared.
            Assert.True(op.m_settings.m_level && op.m_settings.m_square && !op.m_settings.m_smooth && !op.m_settings.m_paintCleared);
            Assert.Equal(2f, op.m_settings.m_levelRadius);
            Assert.Null(op.m_spawnOnPlaced);
            Assert.True(flat.GetComponent<Piece>().m_groundPiece);
            // The op is registered under the stable hash of its piece name.
            Assert.Same(op, ObjectDB.instance.m_terrainOpsByHash["zaldarex_hoe_flat_level".GetStableHashCode()]);

            // A world's database wakes, then takes over the menu's: the op is there once.
            ObjectDB main = ObjectDB.instance;
            var go = new GameObject("world db");
            try
            {
                // Adding an ObjectDB runs its Awake, after which the op is already there once;
                // CopyOtherDB from the menu's database must not add a second copy.
                ObjectDB world = go.AddComponent<ObjectDB>();
                Assert.Single(world.m_terrainOps, o => o == op);
                world.CopyOtherDB(main);
                Assert.Single(world.m_terrainOps, o => o == op);
                Assert.Same(op, world.m_terrainOpsByHash["zaldarex_hoe_flat_level".GetStableHashCode()]);
            }
            finally
            {
                // DestroyImmediate removes the test database at once, and the static instance is
                // set back because the new database took it over.
                Object.DestroyImmediate(go);
                ObjectDB.instance = main;
            }
            Assert.Single(main.m_terrainOps, o => o == op);
            // The raising piece is never the template: only one flat level exists.
            Assert.DoesNotContain(Table("Hoe"), p => p.name == "zaldarex_hoe_flat_level(Clone)");
        }

        [Fact]
        public void CopperStonecutter_CostsCopperWhereItCostIronAndASecondRunChangesNothing()
        {
            var host = Fixture.Start();
            // Copper replaces iron in the stonecutter's cost.
            Assert.Equal("Wood:10,Copper:2", Cost(Prefab("piece_stonecutter")));
            // Remembers how many log lines exist, then raises the vanilla-prefabs event a second
            // time; the cost must stay the same, and no new line may start with "[Error".
            int lines = host.Output.Count;
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Equal("Wood:10,Copper:2", Cost(Prefab("piece_stonecutter")));
            Assert.DoesNotContain(host.Output.Skip(lines), l => l.StartsWith("[Error"));
        }

        [Fact]
        public void MeadowFencing_RoundpolePiecesAreOnTheHammerForWood()
        {
            Fixture.Start();
            // Expected wood costs per fence piece, checked on the hammer table by exact name.
            var expected = new Dictionary<string, string>
            {
                ["zaldarex_roundpole_fence"] = "Wood:3", ["zaldarex_roundpole_fence_1m"] = "Wood:2", ["zaldarex_roundpole_fence_low"] = "Wood:2",
                ["zaldarex_roundpole_fence_slope"] = "Wood:3", ["zaldarex_roundpole_gate"] = "Wood:5",
            };
            foreach (var (name, cost) in expected) Assert.Equal(cost, Cost(Table("Hammer").Single(p => p.name == name)));
            // The slope's snaps climb one metre across the panel; its collider is a sheared mesh.
            GameObject slope = Prefab("zaldarex_roundpole_fence_slope");
            var snaps = new List<Transform>();
            slope.GetComponent<Piece>().GetSnapPoints(snaps);
            // The snaps at x = 1 and x = −1 differ by 1 m in height across the 2 m panel; Vector3
            // == compares within Unity's small tolerance.
            Assert.Contains(snaps, s => s.localPosition == new Vector3(1f, 1.5f, 0f));
            Assert.Contains(snaps, s => s.localPosition == new Vector3(-1f, 0.5f, 0f));
            // The slope collides through a convex mesh collider, and any box collider must be
            // missing or disabled.
            Assert.True(slope.GetComponent<MeshCollider>().convex);
            BoxCollider box = slope.GetComponent<BoxCollider>();
            Assert.True(!box || !box.enabled);

            // A placed gate opens on use; its door is 1.575 m wide from the hinge.
            Door gate = Place<Door>("zaldarex_roundpole_gate", Player.m_localPlayer.transform.position + Vector3.forward * 2f);
            // The width of the door child's collider, compared to 3 decimals.
            Assert.Equal(1.575f, gate.transform.Find("door").GetComponent<BoxCollider>().size.x, 3);
            // Interacting opens the gate, and its hover text is the piece's display name.
            Assert.True(gate.Interact(Player.m_localPlayer, false, false));
            Assert.True(gate.IsOpen());
            Assert.Equal("Straight Roundpole Gate", gate.GetHoverName());
            ZNetScene.instance.Destroy(gate.gameObject);
        }

        [Fact]
        public void PalisadeBuilding_PiecesCostRoundLogWithTheirHealthAndTheCornerIsOnlyAPrefab()
        {
            Fixture.Start();
            // Each piece's round log cost and health; all of them are hard wood.
            var expected = new (string Name, int Cost, float Health)[]
            {
                ("zaldarex_palisade_straight", 6, 1400f), ("zaldarex_palisade_short", 4, 1000f), ("zaldarex_palisade_slope", 6, 1400f),
                ("zaldarex_palisade_post", 3, 1100f), ("zaldarex_palisade_gate", 10, 1200f), ("zaldarex_palisade_gate_wide", 20, 1800f),
                ("zaldarex_palisade_walkway", 6, 900f), ("zaldarex_palisade_walkway_1m", 3, 650f), ("zaldarex_palisade_picket_fence", 5, 700f),
                ("zaldarex_palisade_tower_corner", 16, 1600f), ("zaldarex_palisade_tower_corner_thatch", 22, 1600f),
                ("zaldarex_corebridge_span_2m", 16, 1400f), ("zaldarex_corebridge_span_6m", 32, 1800f),
                ("zaldarex_corebridge_ramp_2m", 10, 1100f), ("zaldarex_corebridge_ramp_6m", 22, 1500f),
            };
            foreach (var (name, cost, health) in expected)
            {
                GameObject piece = Table("Hammer").Single(p => p.name == name);
                Assert.Equal("RoundLog:" + cost, Cost(piece));
                Assert.Equal(health, piece.GetComponent<WearNTear>().m_health);
                Assert.Equal(WearNTear.MaterialType.HardWood, piece.GetComponent<WearNTear>().m_materialType);
            }
            // The prefix count is 17 while the list above names 15, so two more hammer pieces
            // carry these prefixes without their costs being checked here.
            Assert.Equal(17, Table("Hammer").Count(p => p.name.StartsWith("zaldarex_palisade_") || p.name.StartsWith("zaldarex_corebridge_")));
            // The plain corner exists only as a prefab: it is not on the hammer, yet it costs
            // RoundLog:6.
            Assert.DoesNotContain(Table("Hammer"), p => p.name == "zaldarex_palisade_corner");
            Assert.Equal("RoundLog:6", Cost(Prefab("zaldarex_palisade_corner")));
            // The stakes are sharpened copies of the stock log, the thatched tower carries the roof's slopes.
            GameObject straight = Prefab("zaldarex_palisade_straight");
            // Seven pointed stakes sit under the Fortified stakes child, and the first mesh in the
            // hierarchy is the stake point.
            Assert.Equal(7, straight.transform.Find("Fortified stakes").Cast<Transform>().Count(c => c.name == "Pointed core wood stake"));
            Assert.Equal("Fortified stake point", straight.GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
            // Only the thatched tower has roof-tagged box colliders, two of them.
            Assert.Equal(2, Prefab("zaldarex_palisade_tower_corner_thatch").GetComponentsInChildren<BoxCollider>(true).Count(c => c.CompareTag("roof")));
            Assert.Equal(0, Prefab("zaldarex_palisade_tower_corner").GetComponentsInChildren<BoxCollider>(true).Count(c => c.CompareTag("roof")));
        }

        [Fact]
        public void CoreWoodBuilding_LegacyPrefabsExistInHardWoodOutsideTheHammer()
        {
            Fixture.Start();
            // Stock wood pieces, plus the two roundpole pieces from the fencing test above, each
            // of which must have a core wood copy.
            string[] stock = { "woodwall", "wood_floor", "wood_floor_1x1", "wood_roof_top", "wood_beam", "wood_fence", "stake_wall", "wood_gate",
                "zaldarex_roundpole_fence", "zaldarex_roundpole_gate" };
            foreach (string name in stock)
            {
                GameObject core = Prefab("zaldarex_corewood_" + name);
                Assert.NotNull(core);
                WearNTear wear = core.GetComponent<WearNTear>(), source = Prefab(name).GetComponent<WearNTear>();
                Assert.Equal(WearNTear.MaterialType.HardWood, wear.m_materialType);
                // A copy has 1.5 times the health of its stock piece.
                Assert.Equal(source.m_health * 1.5f, wear.m_health);
                // All stock requirement amounts are summed into one round log cost, whatever the
                // items are: a piece costing 4 of one item and 2 of another would cost RoundLog:6.
                int wood = Prefab(name).GetComponent<Piece>().m_resources.Sum(r => r.m_amount);
                Assert.Equal("RoundLog:" + wood, Cost(core));
            }
            // The copies are prefabs only and are never on the hammer.
            Assert.DoesNotContain(Table("Hammer"), p => p.name.StartsWith("zaldarex_corewood_"));
            // Hard wood and non-wood pieces are left out.
            Assert.Null(Prefab("zaldarex_corewood_wood_wall_log"));
            Assert.Null(Prefab("zaldarex_corewood_piece_chest_wood"));
            Assert.Null(Prefab("zaldarex_corewood_zaldarex_palisade_straight"));
            // Names drop the stock "Wood" prefix; wood materials take the log wall's textures.
            GameObject wall = Prefab("zaldarex_corewood_woodwall");
            Assert.Equal("Core Wood wall", wall.GetComponent<Piece>().m_name);
            Assert.Equal("Core Wood Stakewall", Prefab("zaldarex_corewood_stake_wall").GetComponent<Piece>().m_name);
            Assert.Equal("Core Wood gate", Prefab("zaldarex_corewood_wood_gate").GetComponent<Door>().m_name);
            // The log wall's materials, inactive children included, against which the wall's worn,
            // broken and new textures are matched.
            Material[] logwall = Prefab("wood_wall_log").GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).ToArray();
            WearNTear walls = wall.GetComponent<WearNTear>();
            // The worn material is a renamed copy: it keeps the log wall's texture but carries the
            // Core Wood name.
            Material worn = walls.m_worn.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("Core Wood woodwall_worn", worn.name);
            Assert.Same(logwall.Single(m => m.name == "logwall_worn").mainTexture, worn.mainTexture);
            Assert.Same(logwall.Single(m => m.name == "logwall_broken").mainTexture, walls.m_broken.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            Assert.Same(logwall.Single(m => m.name == "logwall").mainTexture, walls.m_new.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            // The thatch is no wood: it keeps its own material.
            Assert.Equal("RoofThatch", Prefab("zaldarex_corewood_wood_roof_top").GetComponent<WearNTear>().m_new.GetComponent<MeshRenderer>().sharedMaterial.name);
        }

        [Fact]
        public void ModularStorage_PiecesHaveTheirGridsAndTheDoorShowsTheLargestStack()
        {
            var host = Fixture.Start();
            // Each storage piece's grid size and wood cost, read from the hammer table.
            foreach (var (id, w, h, cost) in new[] { ("crate", 4, 3, 8), ("chest", 6, 4, 16), ("cabinet", 8, 6, 32) })
            {
                GameObject piece = Table("Hammer").Single(p => p.name == "zaldarex_storage_" + id);
                Container box = piece.GetComponent<Container>();
                Assert.Equal((w, h), (box.m_width, box.m_height));
                Assert.Equal("Wood:" + cost, Cost(piece));
            }
            // The item's stock icon, so the label sprites can be compared by identity.
            Sprite Icon(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.GetIcon();
            // A clone of the stock item data with the requested stack size, so the prefab's data
            // stays untouched.
            ItemDrop.ItemData Stack(string item, int amount)
            {
                ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = amount;
                return data;
            }

            // Without a graphics device the label stays blank.
            Container plain = Place<Container>("zaldarex_storage_chest", new Vector3(-30f, 31f, 0f));
            SpriteRenderer plainArt = plain.GetComponentsInChildren<SpriteRenderer>(true).First();
            host.Run(0.1f);
            // With the default Null graphics device type, the label stays disabled even after
            // stone goes in.
            plain.GetInventory().AddItem(Stack("Stone", 5), 5, 0, 0);
            Assert.False(plainArt.enabled);
            ZNetScene.instance.Destroy(plain.gameObject);

            // Sets the device type to Direct3D 11 so the labels draw; the finally block sets it
            // back to Null for the other tests.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
            try
            {
                Container chest = Place<Container>("zaldarex_storage_chest", new Vector3(-30f, 31f, 3f));
                SpriteRenderer[] art = chest.GetComponentsInChildren<SpriteRenderer>(true);
                // The chest has two label sprites, and the asserts check both of them.
                Assert.Equal(2, art.Length);
                host.Run(0.1f);
                // While the chest is empty, the labels stay off.
                Assert.All(art, a => Assert.False(a.enabled));
                Inventory inventory = chest.GetInventory();
                // AddItem puts each stack at the given grid cell: stone at (0, 0), the wood at (1,
                // 0) and (2, 0), and the extra stone at (3, 0).
                inventory.AddItem(Stack("Stone", 5), 5, 0, 0);
                Assert.All(art, a => Assert.Same(Icon("Stone"), a.sprite));
                // Two stacks of 3 wood outnumber 5 stone.
                inventory.AddItem(Stack("Wood", 3), 3, 1, 0);
                inventory.AddItem(Stack("Wood", 3), 3, 2, 0);
                Assert.All(art, a => Assert.True(a.enabled && a.sprite == Icon("Wood")));
                // A tie goes to the ordinally smaller name: "Stone" before "Wood".
                inventory.AddItem(Stack("Stone", 1), 1, 3, 0);
                // The extra stone makes 6 against 6 wood, so the tie rule decides.
                Assert.Same(Icon("Stone"), art[0].sprite);
                // Emptying the chest turns both labels off again.
                inventory.RemoveAll();
                Assert.All(art, a => Assert.False(a.enabled));
                ZNetScene.instance.Destroy(chest.gameObject);
            }
            finally { SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        [Fact]
        public void CultivatedForage_SeedlingsCostTheirHarvestAndGrowIntoMarkedPatches()
        {
            var host = Fixture.Start();
            string[] ids = { "raspberry", "blueberries", "cloudberry", "thistle", "dandelion", "mushroom", "yellow_mushroom" };
            foreach (string id in ids)
            {
                // Each seedling is on the cultivator and grows into exactly its own harvest
                // prefab.
                GameObject seedling = Table("Cultivator").Single(p => p.name == "zaldarex_forage_seedling_" + id);
                Piece.Requirement cost = seedling.GetComponent<Piece>().m_resources.Single();
                Assert.Same(Prefab("zaldarex_forage_harvest_" + id), seedling.GetComponent<Plant>().m_grownPrefabs.Single());
                // Its one requirement is five of the item that the harvest patch gives when
                // picked, and it is not refunded on removal.
                Assert.Same(Prefab("zaldarex_forage_harvest_" + id).GetComponent<Pickable>().m_itemPrefab, cost.m_resItem.gameObject);
                Assert.Equal(5, cost.m_amount);
                Assert.False(cost.m_recover);
            }

            // A raspberry seedling planted 1200 s ago grows into a cultivated patch, ready to pick
            // (the crop calendar, which would rule its growth, is off here).
            var seasons = (BepInEx.Configuration.ConfigEntry<bool>)host.Plugins.Single(p => p.Info.Metadata.GUID == "com.quabebex.obdero")
                .Config[new BepInEx.Configuration.ConfigDefinition("Crop Seasons", "Enabled")];
            Vector3 at = new Vector3(20f, 31f, -20f);
            Plant plant = Place<Plant>("zaldarex_forage_seedling_raspberry", at);
            ZDO zdo = plant.GetComponent<ZNetView>().GetZDO();
            // Plant time is stored in ticks, ten million per second; setting it 1201 s before now
            // puts the plant just past 1200 s of growth.
            zdo.Set(ZDOVars.s_plantTime, (long)((ZNet.instance.GetTimeSeconds() - 1201.0) * System.TimeSpan.TicksPerSecond));
            // The seasons switch is read from the plugin's config by section and key, turned off
            // for this run, and turned back on in finally so other tests see the crop calendar
            // again.
            seasons.Value = false;
            try { host.Run(0.1f); }
            finally { seasons.Value = true; }
            // Unity's boolean test on the component is false once the seedling has been destroyed.
            Assert.False(plant);
            // The grown patch appears exactly where the seedling stood; Single fails if none or
            // several match.
            Pickable patch = Object.FindObjectsOfType<Pickable>().Single(p => p.transform.position == at);
            Assert.StartsWith("zaldarex_forage_harvest_raspberry", patch.name);
            ZDO grown = patch.GetComponent<ZNetView>().GetZDO();
            // The patch's ZDO carries the cultivated-patch marker, keyed by the stable hash of its
            // name, and the patch can be picked at once.
            Assert.True(grown.GetBool("gunnr_wild_crop_patch".GetStableHashCode()));
            Assert.True(patch.Interact(Player.m_localPlayer, false, false));

            // A wild bush is not marked.
            Pickable wild = Place<Pickable>("RaspberryBush", at + Vector3.right * 3f);
            // A bush spawned from the stock prefab lacks the marker.
            Assert.False(wild.GetComponent<ZNetView>().GetZDO().GetBool("gunnr_wild_crop_patch".GetStableHashCode()));
            ZNetScene.instance.Destroy(patch.gameObject);
            ZNetScene.instance.Destroy(wild.gameObject);
        }
    }
}
