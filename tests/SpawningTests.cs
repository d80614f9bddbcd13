/*
 * Checks the spawning changes of the ValreFen and ObdeRo plug-ins against the running world:
 * starred wild spawns and fish quality, dungeon room targets, Meadows patrols, raids and fire
 * fear, bear and troll caves, and boss reinforcement waves and retreat. Settings changes config
 * entries for the span of a using block, and Wild wraps it for the WildDifficulty section.
 * SpawnPass and Zone drive the player's zone SpawnSystem directly instead of waiting on its
 * timers. Tests that need a clean start run a separate game from a new root and read its log.
 * Global keys, positions and spawned objects are put back in finally blocks so later tests start
 * from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Zaldarex.Tests
{
    [Collection("host")]
    public class SpawningTests
    {
        /// <summary>
        /// Plug-in GUIDs used to find each plug-in's config entries.
        /// </summary>
        const string ValreFen = "com.quabebex.valrefen", ObdeRo = "com.quabebex.obdero";
        /// <summary>
        /// The standing point most tests use; Return also ends here.
        /// </summary>
        static readonly Vector3 Home = new Vector3(0f, 31f, 0f);

        // ---- helpers ----

        /// <summary>Sets plug-in config entries at runtime; disposing puts the old values back.</summary>
        sealed class Settings : IDisposable
        {
            readonly List<(ConfigEntryBase Entry, object Old)> old = new List<(ConfigEntryBase, object)>();
            public Settings(params (string Guid, string Section, string Key, object Value)[] values)
            {
                var host = Fixture.Start();
                foreach (var (guid, section, key, value) in values)
                {
                    ConfigEntryBase entry = host.Plugins.First(p => p.Info.Metadata.GUID == guid).Config[section, key];
                    old.Add((entry, entry.BoxedValue));
                    entry.BoxedValue = value;
                }
            }
            public void Dispose() { foreach (var (entry, value) in old) entry.BoxedValue = value; }
        }

        /// <summary>
        /// Sets every WildDifficulty star option at once: chances default to 0 and group
        /// multipliers to 1.5–2, so each test names only what it relies on. For example, Wild(max:
        /// 5, five: 100) makes every roll five stars.
        /// </summary>
        static Settings Wild(int max, int two = 0, int three = 0, int four = 0, int five = 0, float minGroup = 1.5f, float maxGroup = 2f) => new Settings(
            (ValreFen, "WildDifficulty", "MaximumStars", max), (ValreFen, "WildDifficulty", "TwoStarChance", two), (ValreFen, "WildDifficulty", "ThreeStarChance", three),
            (ValreFen, "WildDifficulty", "FourStarChance", four), (ValreFen, "WildDifficulty", "FiveStarChance", five),
            (ValreFen, "WildDifficulty", "MinGroupMultiplier", minGroup), (ValreFen, "WildDifficulty", "MaxGroupMultiplier", maxGroup));

        /// <summary>
        /// Fixture.Start runs first so the local player exists when it is read.
        /// </summary>
        static Player Me() { Fixture.Start(); return Player.m_localPlayer; }
        static GameObject Make(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        /// <summary>
        /// ToList copies the sequence first so destroying does not disturb a live enumeration.
        /// Destroyed components are skipped, and objects go through ZNetScene.Destroy.
        /// </summary>
        static void Remove(IEnumerable<Component> things) { foreach (Component c in things.ToList()) if (c) ZNetScene.instance.Destroy(c.gameObject); }
        static void Remove(params GameObject[] things) { foreach (GameObject go in things) if (go) ZNetScene.instance.Destroy(go); }
        /// <summary>
        /// Living characters whose prefab name matches, with destroyed ones filtered out.
        /// </summary>
        static List<Character> Creatures(string name) => Character.GetAllCharacters().Where(c => c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == name).ToList();
        /// <summary>
        /// The wild level the plug-in stores in the creature's ZDO, read under the stable hash of
        /// its key.
        /// </summary>
        static int Leveled(Component c) => c.GetComponent<ZNetView>().GetZDO().GetInt("ValreFen_WildLevel".GetStableHashCode());

        /// <summary>
        /// A Meadows rule that always fires (100% chance), with a fixed group size, the given cap
        /// and a 10 s interval.
        /// </summary>
        static SpawnSystem.SpawnData Rule(string prefab, int cap, int group) => new SpawnSystem.SpawnData
        {
            m_name = prefab, m_prefab = ZNetScene.instance.GetPrefab(prefab), m_biome = Heightmap.Biome.Meadows, m_maxSpawned = cap,
            m_groupSizeMin = group, m_groupSizeMax = group, m_spawnInterval = 10f, m_spawnChance = 100f,
        };

        /// <summary>The SpawnSystem that the world placed in the player's zone as the player came there.</summary>
        internal static SpawnSystem Zone() => Object.FindObjectsOfType<SpawnSystem>()
            .First(s => s.GetComponent<ZNetView>().IsOwner() && ZoneSystem.GetZone(s.transform.position) == ZoneSystem.GetZone(Player.m_localPlayer.transform.position));

        /// <summary>Runs one spawn pass of the rule as the zone's SpawnSystem does once its interval has passed; returns what came out.</summary>
        internal static List<Character> SpawnPass(SpawnSystem zone, SpawnSystem.SpawnData rule)
        {
            // The characters present before the pass, so the result holds only what the pass
            // added.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            var list = new List<SpawnSystem.SpawnData> { rule };
            DateTime now = ZNet.instance.GetTime();
            // The rule's timer, kept in the zone's ZDO under the game's key, starts now.
            zone.GetComponent<ZNetView>().GetZDO().Set(("b_" + rule.m_prefab.name + 1).GetStableHashCode(), 0L);
            // Two updates are made, the second stamped exactly one spawn interval after the first,
            // so by the rule's timer the interval has fully passed. For Greydwarf the timer key is
            // the stable hash of "b_Greydwarf1".
            zone.UpdateSpawnList(list, now, false);
            zone.UpdateSpawnList(list, now.AddSeconds(rule.m_spawnInterval), false);
            return Character.GetAllCharacters().Where(c => c && !before.Contains(c)).ToList();
        }

        /// <summary>Brings the player back from a cave: a drop into water ends its fall, then it stands at home.</summary>
        static void Return(Player me)
        {
            me.transform.position = new Vector3(0f, 27f, 0f);
            Fixture.Start().Run(0.05f);
            me.transform.position = Home;
        }

        static Vector3 ForestPoint(float radius, float height)
        {
            // Walks the circle in 720 half-degree steps (angle i·π/360, so 720 steps make the full
            // 2π turn) and returns the first point the world generator marks as forest.
            for (int i = 0; i < 720; i++)
            {
                float a = i * Mathf.PI / 360f;
                var p = new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius);
                if (WorldGenerator.InForest(p)) return p;
            }
            throw new InvalidOperationException("no forest at " + radius);
        }

        // ---- V4 WildDifficulty ----

        [Fact]
        public void WildSpawnsGetStarsAndLargerPacksAndTheHudShowsTheExtraStars()
        {
            Player me = Me();
            me.transform.position = Home;
            using var stars = Wild(max: 5, five: 100, minGroup: 2f, maxGroup: 2f);
            List<Character> pack = SpawnPass(Zone(), Rule("Greydwarf", 3, 2));
            try
            {
                // Group multipliers of 2 turn the rule's group of 2 into 4. A five-star chance of
                // 100 under a cap of 5 gives level 6, which is five stars on top of level 1, both
                // on the character and in its stored ZDO level.
                Assert.Equal(4, pack.Count);
                Assert.All(pack, c => Assert.Equal(6, c.GetLevel()));
                Assert.All(pack, c => Assert.Equal(6, Leveled(c)));
                // One creature is moved 5 m from Home and a tenth of a second runs so the enemy
                // HUD builds its entry. The active ValreFen_Stars row then shows five lit stars.
                pack[0].transform.position = Home + new Vector3(5f, 0f, 0f);
                Fixture.Start().Run(0.1f);
                Transform row = EnemyHud.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == "ValreFen_Stars" && t.gameObject.activeSelf);
                Assert.Equal(5, Enumerable.Range(0, row.childCount).Count(i => row.GetChild(i).gameObject.activeSelf));
            }
            finally { Remove(pack); }
        }

        [Fact]
        public void StarRulesFollowBossKeysTheCapTamingFishAndTheSwitches()
        {
            Player me = Me();
            me.transform.position = Home;
            SpawnSystem zone = Zone();
            var made = new List<GameObject>();
            Vector3 at = Home + new Vector3(50f, 0f, 0f);
            // Spawns one creature of the prefab through the zone 50 m from Home, keeps it for
            // cleanup and returns its level (stars + 1).
            int Spawned(string prefab)
            {
                var before = new HashSet<Character>(Character.GetAllCharacters());
                zone.Spawn(Rule(prefab, 1, 1), at, false);
                Character c = Character.GetAllCharacters().First(x => x && !before.Contains(x));
                made.Add(c.gameObject);
                return c.GetLevel();
            }
            try
            {
                using (Wild(max: 3))
                {
                    Assert.Equal(2, Spawned("Greydwarf"));                    // no boss key yet: one star
                    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                    Assert.Equal(3, Spawned("Greydwarf"));                    // Eikthyr down: Meadows creatures start at two stars
                    using (new Settings((ValreFen, "WildDifficulty", "BossStarProgression", false)))
                        Assert.Equal(2, Spawned("Greydwarf"));
                    ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                    // Even with the key cleared, a spawned Eikthyr stays at level 1.
                    Assert.Equal(1, Spawned("Eikthyr"));                      // bosses are never wild
                }
                // A cap of one wins over a five-star chance of 100, giving level 2. With
                // WildDifficulty off the creature stays at level 1.
                using (Wild(max: 1, five: 100)) Assert.Equal(2, Spawned("Greydwarf"));
                using (Wild(max: 3))
                using (new Settings((ValreFen, "WildDifficulty", "Enabled", false))) Assert.Equal(1, Spawned("Greydwarf"));

                // A creature loaded from the world at level 1: a wild one is rolled, a tamed one is left alone.
                using (Wild(max: 3))
                {
                    // Creates a Wolf ZDO carrying the tamed flag and builds its object from it,
                    // the way a creature saved in the world comes back at level 1.
                    GameObject Load(bool tamed)
                    {
                        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Wolf".GetStableHashCode());
                        zdo.Set("tamed", tamed);
                        GameObject go = ZNetScene.instance.CreateObject(zdo);
                        made.Add(go);
                        return go;
                    }
                    GameObject wild = Load(false), tame = Load(true);
                    // After 0.2 s the wild one has been rolled to level 2 (one star under cap 3),
                    // and the tamed one is still level 1.
                    Fixture.Start().Run(0.2f);
                    Assert.Equal(2, wild.GetComponent<Character>().GetLevel());
                    Assert.Equal(1, tame.GetComponent<Character>().GetLevel());
                }

                // Fish get a quality roll, capped at three stars, unless passive wildlife is left out.
                ItemDrop Fish()
                {
                    // Spawns Fish1 through the zone at a fixed level 1 and returns the new
                    // ItemDrop, found by set difference.
                    var before = new HashSet<ItemDrop>(Object.FindObjectsOfType<ItemDrop>());
                    var rule = new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Fish1"), m_minLevel = 1, m_maxLevel = 1 };
                    zone.Spawn(rule, at, false);
                    ItemDrop fish = Object.FindObjectsOfType<ItemDrop>().First(f => !before.Contains(f));
                    made.Add(fish.gameObject);
                    return fish;
                }
                // With cap 5 and three- and five-star chances of 100 the quality is 4, the
                // three-star ceiling for fish. With passive wildlife left out the quality stays 1.
                using (Wild(max: 5, three: 100, five: 100)) Assert.Equal(4, Fish().m_itemData.m_quality);
                using (Wild(max: 5, three: 100))
                using (new Settings((ValreFen, "WildDifficulty", "IncludePassiveWildlife", false))) Assert.Equal(1, Fish().m_itemData.m_quality);
            }
            finally
            {
                // Always cleared, so a failed assert cannot leave the boss key set for later
                // tests.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                Remove(made.ToArray());
            }
        }

        // ---- V17 Dungeons ----

        [Fact]
        public void NewDungeonsGetTheirSectionsRoomTargets()
        {
            string root = Fixture.NewRoot();
            // A fresh game whose room targets are pinned: 7 for every original dungeon type, and 9
            // from the SunkenCrypt section, which overrides the general one. Each location
            // argument is generated and logged with its room count.
            Fixture.WriteConfig(root, ValreFen, ("Dungeons", "Enabled", "true"), ("Dungeons", "OriginalDungeonTypesOnly", "true"),
                ("Dungeons", "MinimumRoomTarget", "7"), ("Dungeons", "MaximumRoomTarget", "7"),
                ("Dungeons.SunkenCrypt", "Enabled", "true"), ("Dungeons.SunkenCrypt", "MinimumRoomTarget", "9"), ("Dungeons.SunkenCrypt", "MaximumRoomTarget", "9"));
            string output = Fixture.Run(root, new[] { "location Crypt2", "location SunkenCrypt4", "location MountainCave02", "location Mistlands_DvergrTownEntrance1" });
            Assert.Contains("Dungeons ready.", output);
            Assert.Contains("Dungeon DG_ForestCrypt generated with 7 rooms", output);
            Assert.Contains("Dungeon DG_SunkenCrypt generated with 9 rooms", output);
            Assert.Contains("Dungeon DG_Cave generated with 7 rooms", output);
            // Not one of the original types: the generator keeps its own 20 to 30 rooms.
            int town = int.Parse(output.Split('\n').First(l => l.Contains("Dungeon DG_DvergrTown generated with")).Split(' ').Reverse().Skip(1).First());
            Assert.InRange(town, 20, 30);
        }

        [Fact]
        public void WithDungeonsOffAGeneratedCryptKeepsItsOwnRoomCount()
        {
            var host = Fixture.Start();
            // The game from Fixture.Start logs dungeons as disabled, so a spawned Crypt2 keeps the
            // generator's own 20 to 30 rooms; the location is destroyed afterwards.
            Assert.Contains(host.Output, l => l.EndsWith("Dungeons disabled in config."));
            GameObject crypt = ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation("Crypt2"), 11, new Vector3(1200f, 40f, 0f), Quaternion.identity, ZoneSystem.SpawnMode.Full);
            try { Assert.InRange(crypt.GetComponentInChildren<DungeonGenerator>().m_placedRooms.Count, 20, 30); }
            finally { Object.Destroy(crypt); }
        }

        // ---- O1 MeadowEncounters ----

        [Fact]
        public void AWakingMeadowsSpawnSystemAddsThePatrolWhichGrowsAfterEikthyr()
        {
            Me().transform.position = Home;
            GameObject zone = Zone().gameObject;
            try
            {
                List<SpawnSystem.SpawnData> rules = zone.GetComponent<SpawnSystem>().m_spawnLists.First(l => l.name == "_SpawnList_base").m_spawners;
                SpawnSystem.SpawnData patrol = rules.Single(r => r.m_name == "Gunnr Meadows: Greydwarf");
                Assert.Equal(2, patrol.m_groupSizeMax);
                Assert.Equal("", patrol.m_requiredGlobalKey);
                Assert.Contains(rules, r => r.m_name == "Gunnr Meadows: Bjorn" && r.m_requiredGlobalKey == "defeated_eikthyr");
                Assert.Equal(4, rules.Count(r => r.m_name.StartsWith("Gunnr Meadows: Border ")));
                // UpdateSpawnList after the key is set rescales the patrol in place on the same
                // SpawnData: groups of 2 to 3, cap 4, interval 165 s. Clearing the key and
                // updating again brings back 1 to 2 and cap 2.
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                zone.GetComponent<SpawnSystem>().UpdateSpawnList(rules, ZNet.instance.GetTime(), false);
                Assert.Equal((2, 3, 4, 165f), (patrol.m_groupSizeMin, patrol.m_groupSizeMax, patrol.m_maxSpawned, patrol.m_spawnInterval));
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                zone.GetComponent<SpawnSystem>().UpdateSpawnList(rules, ZNet.instance.GetTime(), false);
                Assert.Equal((1, 2, 2), (patrol.m_groupSizeMin, patrol.m_groupSizeMax, patrol.m_maxSpawned));

                // A patrol group keeps its own size while wild packs grow.
                SpawnSystem.SpawnData fixedRule = patrol.Clone();
                (fixedRule.m_minDistanceFromCenter, fixedRule.m_minAltitude, fixedRule.m_outsideForest, fixedRule.m_spawnAtDay) = (0f, -1000f, true, true);
                (fixedRule.m_groupSizeMin, fixedRule.m_groupSizeMax, fixedRule.m_maxSpawned, fixedRule.m_spawnChance) = (2, 2, 3, 100f);
                // The clone drops the distance, altitude, forest and daytime limits so it can
                // spawn at Home. Under group multipliers of 2 a wild group of 2 would become 4,
                // yet this patrol group stays 2.
                using (Wild(max: 3, minGroup: 2f, maxGroup: 2f))
                {
                    List<Character> group = SpawnPass(zone.GetComponent<SpawnSystem>(), fixedRule);
                    // The group is removed before its count is asserted, so the creatures go even
                    // if the assert fails.
                    Remove(group);
                    Assert.Equal(2, group.Count);
                }

                // Border lairs only take points with the Black Forest near.
                SpawnSystem.SpawnData lair = rules.First(r => r.m_name == "Gunnr Meadows: Border Greydwarf");
                // A forest point at radius 960 is accepted for the border lair and one at radius
                // 500 is not; IsSpawnPointGood takes the point by ref.
                Vector3 edge = ForestPoint(960f, 40f), inland = ForestPoint(500f, 40f);
                Assert.True(zone.GetComponent<SpawnSystem>().IsSpawnPointGood(lair, ref edge));
                Assert.False(zone.GetComponent<SpawnSystem>().IsSpawnPointGood(lair, ref inland));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        }

        [Fact]
        public void MeadowsRaidsAreScaledAndEarlyCreaturesFearFireUntilEikthyrFalls()
        {
            var host = Fixture.Start();
            Player me = Me();
            RandEventSystem events = RandEventSystem.instance;
            // Moves the player to the point, starts the named raid there, runs 0.05 s and returns
            // the raid's active spawn rules.
            List<SpawnSystem.SpawnData> During(string raid, Vector3 where)
            {
                me.transform.position = where;
                events.SetRandomEventByName(raid, where);
                host.Run(0.05f);
                return events.GetCurrentSpawners();
            }
            try
            {
                List<SpawnSystem.SpawnData> animals = During("army_eikthyr", Home);
                Assert.Equal((1, 3, 3), (animals[0].m_groupSizeMin, animals[0].m_groupSizeMax, animals[0].m_maxSpawned));    // 75% of 2-4, cap 4
                List<SpawnSystem.SpawnData> greydwarfs = During("army_theelder", Home);
                Assert.Equal((3, 5, 9), (greydwarfs[0].m_groupSizeMin, greydwarfs[0].m_groupSizeMax, greydwarfs[0].m_maxSpawned)); // 150% of 2-3, cap 6
                List<SpawnSystem.SpawnData> forest = During("army_theelder", new Vector3(1500f, 31f, 0f));
                Assert.Equal((2, 3, 6), (forest[0].m_groupSizeMin, forest[0].m_groupSizeMax, forest[0].m_maxSpawned));           // outside the Meadows
            }
            finally { events.ResetRandomEvent(); me.transform.position = Home; }

            // A Greydwarf beside a lit fire backs off before Eikthyr; after, it stays.
            Vector3 spot = new Vector3(60f, 31f, 0f);
            GameObject fire = Make("fire_pit", spot);
            // Infinite fuel keeps the pit lit through both runs.
            fire.GetComponent<Fireplace>().m_infiniteFuel = true;
            // Spawns a Greydwarf 2 m from the fire, runs one second, and returns its horizontal
            // distance from the fire after removing it.
            float Moved()
            {
                GameObject greydwarf = Make("Greydwarf", spot + new Vector3(2f, 0f, 0f));
                host.Run(1f);
                float distance = Utils.DistanceXZ(greydwarf.transform.position, spot);
                Remove(greydwarf);
                return distance;
            }
            try
            {
                // Before Eikthyr falls the creature backs off beyond 4 m; after, it stays at its 2
                // m start, to two decimals.
                Assert.True(Moved() > 4f);
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(2f, Moved(), 2);
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); Remove(fire); }
        }

        // ---- O10 CaveEncounters ----

        [Fact]
        public void BearCavesArePlacedInTheMeadowsOnceAndTheirBearIsLevelFour()
        {
            var host = Fixture.Start();
            Player me = Me();
            // The first start places 18 caves, logs the count and sets a world key.
            Assert.Contains(host.Output, l => l.Contains("Bear Caves placed in this world: 18 total, 18 added"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("zaldarex_bear_caves_placed"));
            ZoneSystem.ZoneLocation cave = ZoneSystem.instance.GetLocation("ZALDAREX_BearCave01");
            Assert.Equal((18, Heightmap.Biome.Meadows), (cave.m_quantity, cave.m_biome));
            ZoneSystem.LocationInstance placed = ZoneSystem.instance.m_locationInstances.Values.First(i => i.m_location == cave);
            Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(placed.m_position));

            // The cave is spawned at a recorded instance and has exactly one bear spawner. The
            // player stands 5 m from it for 6 s so it can act.
            GameObject site = ZoneSystem.instance.SpawnLocation(cave, 1, placed.m_position, Quaternion.identity, ZoneSystem.SpawnMode.Full);
            try
            {
                CreatureSpawner spawner = site.GetComponentsInChildren<CreatureSpawner>().Single();
                Assert.Equal("ZALDAREX_Spawner_BearCave", spawner.name);
                Assert.Equal("Bear Cave", site.GetComponent<Location>().m_discoverLabel);
                me.transform.position = spawner.transform.position + new Vector3(0f, 0f, -5f);
                host.Run(6f);
                // The bear is the Bjorn within 6 m of the spawner; its level and its stored wild
                // level are both 4.
                Character bear = Creatures("Bjorn").Single(c => Vector3.Distance(c.transform.position, spawner.transform.position) < 6f);
                Assert.Equal(4, bear.GetLevel());
                Assert.Equal(4, Leveled(bear));
                Remove(bear.gameObject);
            }
            finally { Return(me); Remove(site.GetComponentsInChildren<ZNetView>()); Object.Destroy(site); }
        }

        [Fact]
        public void AWorldThatHasItsBearCavesIsNotToppedUpAgain()
        {
            string root = Fixture.NewRoot();
            // Two runs on the same root: the first places all 18 caves, and the second logs
            // nothing about placing them.
            Assert.Contains("Bear Caves placed in this world: 18 total, 18 added", Fixture.Run(root, new string[0]));
            Assert.DoesNotContain("Bear Caves placed", Fixture.Run(root, new string[0]));
        }

        [Fact]
        public void TrollCaveResidentsComeOnePerGroupAtLevelFourButOutsideSpawnersAreLeftAlone()
        {
            var host = Fixture.Start();
            Player me = Me();
            Vector3 at = new Vector3(1400f, 40f, 300f);
            GameObject site = ZoneSystem.instance.SpawnLocation(ZoneSystem.instance.GetLocation("TrollCave02"), 3, at, Quaternion.identity, ZoneSystem.SpawnMode.Full);
            GameObject outside = Make("Spawner_Troll", at + new Vector3(200f, 0f, 0f));
            try
            {
                // Only the two Spawner_Troll objects inside the location are changed, to level 4
                // to 4 and one per group. The same prefab placed 200 m outside keeps levels 1 to 3
                // and group ID 0.
                CreatureSpawner[] trolls = site.GetComponentsInChildren<CreatureSpawner>().Where(s => s.name == "Spawner_Troll").ToArray();
                Assert.Equal(2, trolls.Length);
                Assert.All(trolls, s => Assert.Equal((4, 4, 1), (s.m_minLevel, s.m_maxLevel, s.m_maxGroupSpawned)));
                CreatureSpawner guard = outside.GetComponent<CreatureSpawner>();
                Assert.Equal((1, 3, 0), (guard.m_minLevel, guard.m_maxLevel, guard.m_spawnGroupID));
                // The player stands 4 m from the first spawner for 12 s, after which exactly one
                // interior troll near the site exists, at level 4.
                me.transform.position = trolls[0].transform.position + new Vector3(0f, 0f, -4f);
                host.Run(12f);
                List<Character> residents = Creatures("Troll").Where(c => c.InInterior() && Vector3.Distance(c.transform.position, at) < 5100f).ToList();
                Assert.Single(residents);
                Assert.Equal(4, residents[0].GetLevel());
                Remove(residents);
            }
            finally { Return(me); Remove(site.GetComponentsInChildren<ZNetView>()); Object.Destroy(site); Remove(outside); }
        }

        // ---- O11 BossWaves + BossRetreat ----

        static Character Fight(Vector3 arena)
        {
            // Puts the player at the arena and Eikthyr 20 m away, then deals 50 damage so the
            // fight has begun.
            Player me = Me();
            me.transform.position = arena;
            Character boss = Make("Eikthyr", arena + new Vector3(20f, 0f, 0f)).GetComponent<Character>();
            boss.Damage(new HitData { m_damage = { m_damage = 50f } });
            return boss;
        }

        /// <summary>
        /// Living characters whose ZDO names this boss's ZDOID under the reinforcement key, which
        /// is how a wave is tied to its boss.
        /// </summary>
        static List<Character> Reinforcements(Character boss) => Character.GetAllCharacters().Where(c => c && !c.IsDead() && c.GetComponent<ZNetView>()?.GetZDO() is ZDO z &&
            z.GetZDOID("gunnr.boss.reinforcement") == boss.GetZDOID()).ToList();

        [Fact]
        public void ABossFightBringsWarnedWavesThatDropNothingAndLeaveWhenTheFightEnds()
        {
            var host = Fixture.Start();
            // A 12 s wave interval with a 5 s warning. The 7 s run shows the warning while no wave
            // exists yet, and 4 s more bring a wave of one Boar, two Greylings and one Neck, all
            // at least 7 m from Home.
            using var timing = new Settings((ObdeRo, "Bosses", "WaveIntervalSeconds", 12), (ObdeRo, "Bosses", "WaveWarningSeconds", 5));
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoMap);                // the map setting leaves waves on
            Character boss = Fight(Home);
            try
            {
                Assert.NotNull(boss.gameObject.GetComponent("BossWaves"));
                host.Run(7f);
                Assert.Contains(MessageHud.instance.m_shown, m => m.Text == "$enemy_eikthyr: reinforcements approaching!" || m.Text.EndsWith(": reinforcements approaching!"));
                Assert.Empty(Reinforcements(boss));
                host.Run(4f);
                List<Character> wave = Reinforcements(boss);
                Assert.Equal(new[] { "Boar", "Greyling", "Greyling", "Neck" }, wave.Select(c => Utils.GetPrefabName(c.gameObject)).OrderBy(n => n));
                Assert.True(wave.All(c => (c.transform.position - Home).magnitude >= 7f));

                // Killing a wave member adds no ItemDrop, while killing the boss still drops its
                // trophy.
                int drops = Object.FindObjectsOfType<ItemDrop>().Length;
                wave[0].Damage(new HitData { m_damage = { m_damage = 1000f } });
                Assert.Equal(drops, Object.FindObjectsOfType<ItemDrop>().Length);
                boss.Damage(new HitData { m_damage = { m_damage = 10000f } });
                Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => Utils.GetPrefabName(d.gameObject) == "TrophyEikthyr");
                // 8 s after the boss dies the rest of the wave has been destroyed; wave[0] was
                // killed, so it is skipped.
                host.Run(8f);
                Assert.All(wave.Skip(1), c => Assert.False(c));
            }
            finally
            {
                // Removes the trophy and the other named drops the fight can leave, and the boss
                // if it still exists.
                Remove(Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject) is "TrophyEikthyr" or "Resin" or "NeckTail" or "RawMeat"));
                Remove(boss ? boss.gameObject : null);
                ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoMap);
            }
        }

        [Fact]
        public void ABossHealsAndResetsItsWavesOnlyOncePlayersHaveLeftAndWavesCanBeTurnedOff()
        {
            var host = Fixture.Start();
            Player me = Me();
            // Reset distance 100 and waves off. With the player at Home for 12 s no wave comes,
            // and the boss keeps 450 health, what is left after Fight's 50 damage.
            using var settings = new Settings((ObdeRo, "Bosses", "RetreatResetDistance", 100), (ObdeRo, "Bosses", "Reinforcements", false));
            Character boss = Fight(Home);
            try
            {
                host.Run(12f);
                Assert.Empty(Reinforcements(boss));                                  // waves are off
                Assert.Equal(450f, boss.GetHealth());                                 // a player is near: no reset
                ZDO state = boss.GetComponent<ZNetView>().GetZDO();
                // Moving 150 m away, beyond the 100 m reset distance, heals the boss to full
                // within 1.5 s, clears the next-wave time to 0 and raises the retreat generation
                // to 1.
                me.transform.position = Home + new Vector3(-150f, 0f, 0f);
                host.Run(1.5f);
                Assert.Equal(boss.GetMaxHealth(), boss.GetHealth());
                Assert.Equal((0L, 1), (state.GetLong("gunnr.boss.next_wave"), state.GetInt("gunnr.boss.retreat_generation")));
            }
            finally { me.transform.position = Home; Remove(boss.gameObject); }
        }
    }

}
