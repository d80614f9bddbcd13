/*
 * Makes wild spawns harder by rolling star levels for them and adding companions to their groups,
 * through Harmony patches on the game's spawners. The patched spawn methods send their creature
 * instantiation through SpawnAt or a pack helper. The owner rolls a level there, writes it as a
 * marker into the object's ZDO, and then places extra copies with SpawnCompanion or the spawn
 * area's own point search. Native SetLevel and SetQuality calls in those methods are redirected so
 * they leave marked objects alone. Location packs share an id so a surviving companion keeps the
 * spawner occupied. Bind must run before any patch reads the config entries.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;
using System.Reflection.Emit;

namespace ValreFen
{
	internal static class WildDifficulty
	{

		/// <summary>
		/// Enabled and the star settings are read through ReplacementSync.Value in the level rules,
		/// while Active and ScaleGroups read Enabled.Value and largerGroups directly from the local
		/// config.
		/// </summary>
		internal static ConfigEntry<bool> Enabled = null!;
		static ConfigEntry<bool> largerGroups = null!;
		static ConfigEntry<bool> applyStarLevels = null!;
		static ConfigEntry<bool> includeWildlife = null!;
		static ConfigEntry<bool> bossStarProgression = null!;
		static ConfigEntry<int> maximumStars = null!, twoStarChance = null!, threeStarChance = null!, fourStarChance = null!, fiveStarChance = null!;
		static ConfigEntry<float> minGroupMultiplier = null!, maxGroupMultiplier = null!;
		/// <summary>
		/// Levels count one more than stars, so 2 is one star and 6 is five stars; MaximumStars + 1
		/// gives the level cap.
		/// </summary>
		const int MinLevel = 2, MaxLevel = 6;
		/// <summary>
		/// ZDO int key written whenever this code sets a level or quality; a positive value means
		/// the native level roll must be skipped, and the HUD and appearance patches compare it
		/// with the current level.
		/// </summary>
		static readonly int Leveled = "ValreFen_WildLevel".GetStableHashCode();
		/// <summary>
		/// Reads the pack id string that PackKey writes; location spawners and their companions
		/// share one id per pack.
		/// </summary>
		static readonly int PackHash = "ValreFen_WildPack".GetStableHashCode();
		const string PackKey = "ValreFen_WildPack";
		/// <summary>
		/// Used only to recognise native SetLevel and SetQuality calls inside patched methods so
		/// they can be redirected.
		/// </summary>
		static readonly MethodInfo CharacterSetLevel = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetLevel));
		static readonly MethodInfo ItemSetQuality = AccessTools.DeclaredMethod(typeof(ItemDrop), nameof(ItemDrop.SetQuality));
		/// <summary>
		/// Delegates bound to private SpawnArea methods; they match the delegate types declared at
		/// the bottom of the class.
		/// </summary>
		static readonly FindAreaPoint AreaPoint = AccessTools.MethodDelegate<FindAreaPoint>(AccessTools.DeclaredMethod(typeof(SpawnArea), "FindSpawnPoint"));
		static readonly CountAreaCreatures AreaCount = AccessTools.MethodDelegate<CountAreaCreatures>(AccessTools.DeclaredMethod(typeof(SpawnArea), "GetInstances"));

		static bool Active => Enabled.Value && Plugin.GameplayAllowed;
		static bool ScaleGroups => Active && largerGroups.Value;
		/// <summary>
		/// Also requires Plugin.GameplayAllowed, but unlike ScaleGroups it reads Enabled through
		/// ReplacementSync.
		/// </summary>
		static bool ScaleLevels => Plugin.GameplayAllowed && ReplacementSync.Value<bool>(Enabled) && ReplacementSync.Value<bool>(applyStarLevels);
		static bool IncludeWildlife => ReplacementSync.Value<bool>(includeWildlife);

		internal static void Bind(ConfigFile config)
		{
			Enabled = ReplacementSync.Track<bool>(config.Bind("WildDifficulty", "Enabled", true, "Give new wild creatures at least one star and spawn larger groups."));
			largerGroups = config.Bind("WildDifficulty", "LargerGroups", true, "Use the group multipliers. Set to false for native spawn counts.");
			applyStarLevels = ReplacementSync.Track<bool>(config.Bind("WildDifficulty", "ApplyStarLevels", true, "Roll star levels for wild creatures. Set to false for native star levels."));
			includeWildlife = ReplacementSync.Track<bool>(config.Bind("WildDifficulty", "IncludePassiveWildlife", true, "Apply the wild difficulty rules to passive animals and fish as well as enemies."));
			bossStarProgression = ReplacementSync.Track<bool>(config.Bind("WildDifficulty", "BossStarProgression", true, "Raise the minimum stars in the defeated boss's biome and earlier biomes for future wild creature spawns."));
			maximumStars = ReplacementSync.Track<int>(BindInt(config, "MaximumStars", 3, 1, 5, "Highest star count for new wild creature spawns. Passive wildlife also retains its three-star cap."));
			minGroupMultiplier = BindMultiplier(config, "MinGroupMultiplier", 1.5f, "Lowest group multiplier.");
			maxGroupMultiplier = BindMultiplier(config, "MaxGroupMultiplier", 2f, "Highest group multiplier.");
			// A saved pair of exactly 2 and 3 is rewritten to 1.5 and 2; any other saved pair is
			// kept as is.
			if (minGroupMultiplier.Value == 2f && maxGroupMultiplier.Value == 3f)
			{
				minGroupMultiplier.Value = 1.5f;
				maxGroupMultiplier.Value = 2f;
			}
			twoStarChance = ReplacementSync.Track<int>(BindInt(config, "TwoStarChance", 25, 0, 100, "Percentage of initial rolls that have two stars."));
			threeStarChance = ReplacementSync.Track<int>(BindInt(config, "ThreeStarChance", 5, 0, 100, "Percentage of initial rolls that have three stars."));
			fourStarChance = ReplacementSync.Track<int>(BindInt(config, "FourStarChance", 2, 0, 100, "Percentage of initial rolls that have four stars when MaximumStars allows it."));
			fiveStarChance = ReplacementSync.Track<int>(BindInt(config, "FiveStarChance", 1, 0, 100, "Percentage of initial rolls that have five stars when MaximumStars allows it."));
		}

		static ConfigEntry<int> BindInt(ConfigFile config, string key, int value, int min, int max, string description) =>
			config.Bind("WildDifficulty", key, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
		static ConfigEntry<float> BindMultiplier(ConfigFile config, string key, float value, string description) =>
			config.Bind("WildDifficulty", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(1f, 5f)));
		/// <summary>
		/// Min and max are swapped here when the user enters them reversed, so Random.Range always
		/// gets an ordered pair.
		/// </summary>
		static float MaxGroup => Math.Max(minGroupMultiplier.Value, maxGroupMultiplier.Value);
		static float MinGroup => Math.Min(minGroupMultiplier.Value, maxGroupMultiplier.Value);
		/// <summary>
		/// Smallest group a multiplier can give, truncated; for example 3 with MinGroup 1.5 gives
		/// 4.
		/// </summary>
		static int MinimumCount(int original) => WholeCount(original * (double)MinGroup);
		/// <summary>
		/// Truncates toward zero and clamps at int.MaxValue so large multiplied counts cannot
		/// overflow the cast.
		/// </summary>
		static int WholeCount(double count) => (int)Math.Min(count, int.MaxValue);

		/// <summary>
		/// The fraction of the scaled count becomes the chance of one extra member. Example:
		/// original 3 and multiplier 1.7 give 5.1, so 5 members, or 6 with a 10% chance.
		/// </summary>
		static int RollGroup(int original = 1)
		{
			double count = original * (double)UnityEngine.Random.Range(MinGroup, MaxGroup);
			int whole = WholeCount(count);
			return whole < int.MaxValue && UnityEngine.Random.value < count - whole ? whole + 1 : whole;
		}

		/// <summary>
		/// Checks the chances from the highest star down, each subtracted from a 0 to 99 roll, so
		/// earlier bands take precedence when they add up past 100. Example with maximumLevel 4 and
		/// chances 1/2/5/25: rolls 0 to 4 give level 4, rolls 5 to 29 give level 3, and the rest
		/// give level 2. Note that threeStarChance maps to level 4.
		/// </summary>
		static int RollLevel(int maximumLevel)
		{
			int roll = UnityEngine.Random.Range(0, 100);
			if (maximumLevel >= 6 && (roll -= ReplacementSync.Value<int>(fiveStarChance)) < 0) return 6;
			if (maximumLevel >= 5 && (roll -= ReplacementSync.Value<int>(fourStarChance)) < 0) return 5;
			if (maximumLevel >= 4 && (roll -= ReplacementSync.Value<int>(threeStarChance)) < 0) return 4;
			return maximumLevel >= 3 && roll < ReplacementSync.Value<int>(twoStarChance) ? 3 : MinLevel;
		}

		/// <summary>
		/// Scans the boss milestones from last to first and remembers the highest index whose
		/// global key is set. At the biome's own index, each defeated milestone at or after it adds
		/// one level. Example: the biome at index 1 with index 3 as the latest defeated gives 2 + 3
		/// - 1 + 1 = 5, capped at maximumLevel. A biome that is not in the list, or one with no
		/// defeated milestone from its index on, stays at MinLevel.
		/// </summary>
		static int GetMinimumLevel(Heightmap.Biome biome, int maximumLevel)
		{
			if (maximumLevel == MinLevel || !ReplacementSync.Value<bool>(bossStarProgression) || !ZoneSystem.instance) return MinLevel;
			var milestones = Stamina.BossMilestones;
			int unlocked = -1;
			for (int i = milestones.Count - 1; i >= 0; i--)
			{
				var milestone = milestones[i];
				if (unlocked < 0 && ZoneSystem.instance.GetGlobalKey(milestone.Item2)) unlocked = i;
				if (milestone.Item1 != biome) continue;
				return unlocked < 0 ? MinLevel : Math.Min(maximumLevel, MinLevel + unlocked - i + 1);
			}
			return MinLevel;
		}

		/// <summary>
		/// Passive creatures are capped at level 4, three stars. The biome minimum can raise the
		/// roll but never above maximumLevel.
		/// </summary>
		static int RollCreatureLevel(Character creature)
		{
			int maximumLevel = ReplacementSync.Value<int>(maximumStars) + 1;
			if (IsPassive(creature)) maximumLevel = Math.Min(MaxLevel - 2, maximumLevel);
			var biome = WorldGenerator.instance?.GetBiome(creature.transform.position) ?? Heightmap.Biome.None;
			return Math.Max(RollLevel(maximumLevel), GetMinimumLevel(biome, maximumLevel));
		}

		static ZNetView? View(Character creature) => !creature ? null : creature.m_nViewOverride ?? creature.GetComponent<ZNetView>();
		/// <summary>
		/// Animal-vegetation faction or an AnimalAI component both count as passive.
		/// </summary>
		static bool IsPassive(Character creature) => creature.GetFaction() == Character.Faction.AnimalsVeg || creature.GetComponent<AnimalAI>();

		static bool IsWildCreature(Character creature)
		{
			var faction = creature.GetFaction();
			bool excludedFaction = faction is Character.Faction.Players or Character.Faction.Boss or
				Character.Faction.Dverger or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy;
			// The tamed check is made only when the view is valid; without a valid view the
			// creature is treated as untamed.
			return !creature.IsPlayer() && !creature.IsBoss() && !excludedFaction &&
				(IncludeWildlife || !IsPassive(creature)) && (View(creature) is not { } view || !view.IsValid() || !creature.IsTamed());
		}

		static bool IsWildPrefab(GameObject prefab)
		{
			if (!prefab) return false;
			// Prefabs without a Character qualify only as fish, and only when wildlife is included
			// and another plugin's FishSchools setting is not on.
			return prefab.TryGetComponent(out Character creature) ? IsWildCreature(creature) :
				IncludeWildlife && prefab.GetComponent<Fish>() && !FarmerSchoolsEnabled();
		}

		static bool FarmerSchoolsEnabled() =>
			Chainloader.PluginInfos.TryGetValue("com.quabebex.farmer", out var farmer) &&
			farmer.Instance.Config.TryGetEntry("Fishing", "FishSchools", out ConfigEntry<bool> schools) && schools.Value;
		/// <summary>
		/// Evaluates false when there is no view or ZDO, because the nullable comparison with 0
		/// fails.
		/// </summary>
		internal static bool WasLeveled(GameObject creature) => creature && creature.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Leveled) > 0;
		internal static void ApplySpawnLevel(GameObject spawned)
		{
			// Only the ZDO owner rolls, so a level is chosen once and the marker stops later
			// rolls. Fish items get a quality of 2 to 4, are saved back into the ZDO item data,
			// and store the quality as their marker.
			if (!(ScaleLevels && IsWildPrefab(spawned)) || WasLeveled(spawned)) return;
			if (spawned.TryGetComponent(out Character creature))
			{
				if (View(creature) is { } view && view.IsValid() && view.IsOwner())
					SetCreatureLevel(creature, view, RollCreatureLevel(creature));
			}
			else if (spawned.TryGetComponent(out ItemDrop item) && spawned.TryGetComponent(out ZNetView itemView) && itemView.IsValid() && itemView.IsOwner())
			{
				int quality = RollLevel(MaxLevel - 2);
				item.SetQuality(quality);
				ItemDrop.SaveToZDO(item.m_itemData, itemView.GetZDO());
				itemView.GetZDO().Set(Leveled, quality);
			}
		}

		/// <summary>
		/// Keeps the health fraction across the level change; a creature at 50% stays at 50% of its
		/// new maximum. The marker is written before SetLevel.
		/// </summary>
		internal static void SetCreatureLevel(Character creature, ZNetView view, int level)
		{
			float ratio = Mathf.Clamp01(creature.GetHealthPercentage());
			view.GetZDO().Set(Leveled, level);
			creature.SetLevel(level);
			creature.SetHealth(ratio * creature.GetMaxHealth());
		}

		/// <summary>
		/// Replaces the native Instantiate call, so the level is set before the spawner's own
		/// SetLevel call. That call is redirected to SetNativeLevel and then skips the marked
		/// object.
		/// </summary>
		static GameObject SpawnAt(GameObject prefab, Vector3 point, Quaternion rotation)
		{
			var spawned = UnityEngine.Object.Instantiate(prefab, point, rotation);
			ApplySpawnLevel(spawned);
			return spawned;
		}
		static void SetNativeLevel(Character creature, int level) { if (!WasLeveled(creature.gameObject)) creature.SetLevel(level); }
		static void SetNativeFishQuality(ItemDrop item, int quality) { if (!WasLeveled(item.gameObject)) item.SetQuality(quality); }

		/// <summary>
		/// Matches only an Instantiate call that returns GameObject and takes a GameObject, a
		/// Vector3 and a Quaternion, which is the generic overload closed over GameObject.
		/// </summary>
		static bool IsSpawnInstantiate(CodeInstruction instruction) => instruction.opcode == OpCodes.Call
			&& instruction.operand is MethodInfo { Name: nameof(UnityEngine.Object.Instantiate), DeclaringType: var type, ReturnType: var result } method
			&& type == typeof(UnityEngine.Object) && result == typeof(GameObject)
			&& method.GetParameters() is [var prefab, var point, var rotation] && prefab.ParameterType == typeof(GameObject)
			&& point.ParameterType == typeof(Vector3) && rotation.ParameterType == typeof(Quaternion);

		/// <summary>
		/// Redirects the first matching Instantiate to a replacement helper. With an argument
		/// opcode, the call itself becomes that load, for example this, and a new call follows it.
		/// The replacement then gets a fourth parameter, and labels on the original instruction
		/// stay in place. Throws when no instantiation is found, so the Harmony patch fails instead
		/// of applying partly.
		/// </summary>
		static IEnumerable<CodeInstruction> PatchInstantiation(IEnumerable<CodeInstruction> instructions, string replacement, OpCode? argument = null)
		{
			var code = instructions.ToList();
			int call = code.FindIndex(IsSpawnInstantiate);
			if (call < 0) throw new InvalidOperationException("Valheim's creature instantiation could not be found.");
			if (argument is { } loadArgument)
			{
				code[call].opcode = loadArgument;
				code[call].operand = null;
				code.Insert(++call, new CodeInstruction(OpCodes.Call));
			}
			ReplaceCall(code[call], replacement);
			foreach (var instruction in code)
				if (instruction.Calls(CharacterSetLevel)) ReplaceCall(instruction, nameof(SetNativeLevel));
				else if (instruction.Calls(ItemSetQuality)) ReplaceCall(instruction, nameof(SetNativeFishQuality));
			return code;
		}

		/// <summary>
		/// Also used on field loads: the object under the field is left on the stack and becomes
		/// the static method's single argument.
		/// </summary>
		static void ReplaceCall(CodeInstruction instruction, string method)
		{
			instruction.opcode = OpCodes.Call;
			instruction.operand = AccessTools.DeclaredMethod(typeof(WildDifficulty), method);
		}

		/// <summary>
		/// Caps of zero or less pass through unchanged; a cap of 4 with MaxGroup 2 becomes 8.
		/// </summary>
		static int ScaleCap(int original) => original <= 0 ? original : WholeCount(original * (double)MaxGroup);

		/// <summary>
		/// Receives the two values the native Mathf.Min compared, plus the rule and the count
		/// spawned this pass. Fixed-size meadow encounters keep native sizes but subtract this
		/// pass's spawns when a cap exists. Scaled rules refuse a group that would fall below the
		/// minimum multiplier. Example: original 2 and MinGroup 1.5 need 3, so with 2 available
		/// nothing spawns.
		/// </summary>
		static int WorldGroupCount(int original, int available, SpawnSystem.SpawnData rule, int spawnedThisPass)
		{
			if (Solrenia.AlriRio.MeadowEncounters.UsesFixedGroupSizes(rule))
			{
				int remaining = rule.m_maxSpawned > 0 ? available - spawnedThisPass : available;
				return Math.Max(0, Math.Min(original, remaining));
			}
			if (!ScaleGroups || !IsWildPrefab(rule.m_prefab)) return Math.Min(original, available);
			if (rule.m_maxSpawned > 0)
			{
				original = Math.Min(original, rule.m_maxSpawned);
				available = Math.Max(0, available - spawnedThisPass);
			}
			if (available < MinimumCount(original)) return 0;
			return Math.Min(RollGroup(original), available);
		}
		static int WorldCap(SpawnSystem.SpawnData rule) =>
			!ScaleGroups || Solrenia.AlriRio.MeadowEncounters.UsesFixedGroupSizes(rule) || !IsWildPrefab(rule.m_prefab)
				? rule.m_maxSpawned
				: ScaleCap(rule.m_maxSpawned);

		/// <summary>
		/// An area with an empty prefab list also passes, since All is true on empty input.
		/// </summary>
		static bool WildArea(SpawnArea area) => ScaleGroups && area.m_prefabs.All(rule => IsWildPrefab(rule.m_prefab));
		static int AreaNearCap(SpawnArea area) => WildArea(area) ? ScaleCap(area.m_maxNear) : area.m_maxNear;
		static int AreaTotalCap(SpawnArea area) => WildArea(area) ? ScaleCap(area.m_maxTotal) : area.m_maxTotal;
		/// <summary>
		/// The native spawn happens first; companions then fill the space left under both the
		/// scaled near and total caps. The loop stops at the first failed spawn point search.
		/// </summary>
		static GameObject SpawnAreaPack(GameObject prefab, Vector3 point, Quaternion rotation, SpawnArea area)
		{
			var spawned = SpawnAt(prefab, point, rotation);
			if (!ScaleGroups || !IsWildPrefab(spawned)) return spawned;
			AreaCount(area, out int nearby, out int total);
			int companions = Math.Min(RollGroup() - 1, Math.Min(AreaNearCap(area) - nearby, AreaTotalCap(area) - total));
			for (int i = 0; i < companions && AreaPoint(area, prefab, out var extraPoint); i++)
			{
				var companion = SpawnAt(prefab, extraPoint, RandomRotation());
				if (area.m_setPatrolSpawnPoint) companion.GetComponent<BaseAI>()?.SetPatrolPoint();
				area.m_spawnEffects.Create(companion.GetComponent<Character>().GetCenterPoint(), Quaternion.identity);
			}
			return spawned;
		}

		static bool WildTrigger(TriggerSpawner spawner) => ScaleGroups && spawner.m_creaturePrefabs.All(IsWildPrefab);
		/// <summary>
		/// Subtracts one less than the minimum group so the native check leaves room for a full
		/// pack. Example: cap 3, MaxGroup 2 and MinGroup 2 give 6 - 1 = 5.
		/// </summary>
		static int TriggerCap(TriggerSpawner spawner) => !WildTrigger(spawner) || spawner.m_maxSpawned <= 0 ? spawner.m_maxSpawned : ScaleCap(spawner.m_maxSpawned) - (MinimumCount(1) - 1);
		static GameObject SpawnTriggeredPack(GameObject prefab, Vector3 point, Quaternion rotation, TriggerSpawner spawner)
		{
			var spawned = SpawnAt(prefab, point, rotation);
			if (!ScaleGroups || !IsWildPrefab(spawned)) return spawned;
			// Uses the same per-player extra as the native cap; when the total is not positive,
			// companions are limited only by the roll.
			int cap = (WildTrigger(spawner) ? ScaleCap(spawner.m_maxSpawned) : spawner.m_maxSpawned) +
				(int)(spawner.m_maxExtraPerPlayer * Game.instance.GetPlayerDifficulty(spawner.transform.position));
			int companions = RollGroup() - 1;
			if (cap > 0) companions = Math.Min(companions, cap - SpawnSystem.GetNrOfInstances(prefab, spawner.transform.position, spawner.m_maxSpawnedRange, false, false));
			for (int i = 0; i < companions; i++)
				if (SpawnCompanion(prefab, point, spawner.m_useSpawnerRotation ? rotation : RandomRotation()) is { } companion && companion.TryGetComponent(out BaseAI ai))
				{
					if (spawner.m_setPatrolSpawnPoint) ai.SetPatrolPoint();
					if (spawner.m_setHuntPlayer) ai.SetHuntPlayer(true);
				}
			return spawned;
		}
		/// <summary>
		/// Single throws unless the method loads the field exactly once, which stops the patch when
		/// the expected code shape changes.
		/// </summary>
		static void ReplaceCap(List<CodeInstruction> code, Type type, string field, string replacement)
		{
			var target = AccessTools.DeclaredField(type, field);
			ReplaceCall(code.Single(instruction => instruction.LoadsField(target)), replacement);
		}
		static Quaternion RandomRotation() => Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
		/// <summary>
		/// Tries up to 8 random points on a ring around the origin, from 0.7 + r to 1.9 + 2r. With
		/// r 0.5 that is 1.2 to 2.9. A point is kept only if the floor there is within 2 units of
		/// the origin's height and a capsule of the prefab's size hits no solid layer; otherwise
		/// null is returned.
		/// </summary>
		static GameObject? SpawnCompanion(GameObject prefab, Vector3 origin, Quaternion rotation)
		{
			var collider = prefab.GetComponent<CapsuleCollider>();
			// Without a CapsuleCollider, a radius of 0.35 and a height of 1.3 are used.
			float radius = collider ? Mathf.Clamp(collider.radius, 0.25f, 1.5f) : 0.35f;
			float height = collider ? Mathf.Clamp(collider.height, radius * 2f, 4f) : 1.3f;
			int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_noenv");
			for (int attempt = 0; attempt < 8; attempt++)
			{
				var offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.7f + radius, 1.9f + radius * 2f);
				var point = origin + new Vector3(offset.x, 0f, offset.y);
				if (!ZoneSystem.instance.FindFloor(point, out float groundY) || Mathf.Abs(groundY - origin.y) > 2f) continue;
				point.y = groundY + 0.1f;
				if (Physics.CheckCapsule(point + Vector3.up * radius, point + Vector3.up * (height - radius), radius, solid, QueryTriggerInteraction.Ignore)) continue;
				return SpawnAt(prefab, point, rotation);
			}
			return null;
		}
		static GameObject SpawnDirectPack(GameObject prefab, Vector3 point, Quaternion rotation)
		{
			var spawned = SpawnAt(prefab, point, rotation);
			if (ScaleGroups && IsWildPrefab(spawned))
				for (int i = RollGroup() - 1; i-- > 0;) SpawnCompanion(prefab, point, RandomRotation());
			return spawned;
		}

		/// <summary>
		/// Goes through every ZDO carrying a pack id and keeps at most one member of this spawner's
		/// pack with the same prefab. If the spawner's leader is gone, the first match becomes the
		/// new leader and is connected; every further match is removed. The pack id is cleared
		/// afterwards, and the leader, possibly unchanged, is returned.
		/// </summary>
		internal static ZDOID ReduceOldCavePack(ZDO source, int prefab)
		{
			var leader = source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
			string hash = source.GetString(PackHash);
			if (string.IsNullOrEmpty(hash)) return leader;
			bool hasLeader = ZDOMan.instance.GetZDO(leader) != null;
			// Walks a copy, so the removals inside the loop do not touch the collection being
			// enumerated.
			foreach (var uid in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, PackHash).ToArray())
			{
				if (uid == leader || uid == source.m_uid) continue;
				var extra = ZDOMan.instance.GetZDO(uid);
				if (extra == null || extra.GetPrefab() != prefab || extra.GetString(PackHash) != hash) continue;
				if (!hasLeader)
				{
					leader = uid;
					hasLeader = true;
					source.SetConnection(ZDOExtraData.ConnectionType.Spawned, leader);
				}
				else RemoveCaveCompanion(extra);
			}
			source.Set(PackKey, "");
			return leader;
		}

		internal static void RemoveCaveCompanion(ZDO extra)
		{
			// Ownership is taken first; a loaded instance is destroyed through the scene,
			// otherwise only its ZDO is destroyed.
			extra.SetOwner(ZDOMan.GetSessionID());
			if (ZNetScene.instance.FindInstance(extra.m_uid) is { } instance) ZNetScene.instance.Destroy(instance);
			else ZDOMan.instance.DestroyZDO(extra);
		}

		/// <summary>
		/// True while another ZDO still carries this spawner's pack id; when none does, the owner
		/// clears the id so later checks return early.
		/// </summary>
		static bool HasCompanion(ZDO? source)
		{
			if (source == null) return false;
			string hash = source.GetString(PackHash);
			if (string.IsNullOrEmpty(hash)) return false;
			foreach (var uid in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, PackHash))
				if (uid != source.m_uid && ZDOMan.instance.GetZDO(uid)?.GetString(PackHash) == hash) return true;
			if (source.IsOwner()) source.Set(PackKey, "");
			return false;
		}

		[HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
		internal static class WorldGroupsPatch
		{
			/// <summary>
			/// Expects six loads of m_maxSpawned and redirects all but the first two to WorldCap.
			/// The fourth load is preceded by an Add two instructions before it and by the
			/// this-pass count three instructions before it. That count is copied into the new
			/// call. The Mathf.Min after m_groupSizeMin becomes a reload of the spawn data followed
			/// by that count and a call to WorldGroupCount. Any other shape throws.
			/// </summary>
			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var code = instructions.ToList();
				var cap = AccessTools.DeclaredField(typeof(SpawnSystem.SpawnData), nameof(SpawnSystem.SpawnData.m_maxSpawned));
				var groupMin = AccessTools.DeclaredField(typeof(SpawnSystem.SpawnData), nameof(SpawnSystem.SpawnData.m_groupSizeMin));
				var min = AccessTools.DeclaredMethod(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(int), typeof(int) });
				var caps = code.Where(instruction => instruction.LoadsField(cap)).ToArray();
				int minLoad = code.FindIndex(instruction => instruction.LoadsField(groupMin));
				int minCall = minLoad < 1 ? -1 : code.FindIndex(minLoad + 1, instruction => instruction.Calls(min));
				if (caps.Length != 6 || minCall < 0 || minCall - minLoad > 30) throw new InvalidOperationException("Valheim's spawn group calculation could not be found.");
				int existing = code.IndexOf(caps[3]);
				if (existing < 3 || code[existing - 2].opcode != OpCodes.Add) throw new InvalidOperationException("Valheim's count of creatures spawned this pass could not be found.");
				foreach (var instruction in caps.Skip(2)) ReplaceCall(instruction, nameof(WorldCap));
				var load = code[minLoad - 1];
				code[minCall].opcode = load.opcode;
				code[minCall].operand = load.operand;
				var spawned = code[existing - 3];
				code.Insert(minCall + 1, new CodeInstruction(spawned.opcode, spawned.operand));
				code.Insert(minCall + 2, new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(WildDifficulty), nameof(WorldGroupCount))));
				return code;
			}
		}

		[HarmonyPatch(typeof(SpawnSystem), "Spawn")]
		internal static class WorldLevelPatch
		{
			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
				PatchInstantiation(instructions, nameof(SpawnAt), null);
		}

		[HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
		internal static class AreaPatch
		{
			/// <summary>
			/// Returning false skips the native SpawnOne when either remaining cap is below the
			/// minimum group. Example: MinGroup 2 needs room for 2 in both; non-wild areas always
			/// run natively.
			/// </summary>
			static bool Prefix(SpawnArea __instance)
			{
				if (!WildArea(__instance)) return true;
				AreaCount(__instance, out int nearby, out int total);
				int remaining = AreaNearCap(__instance) - nearby, overall = AreaTotalCap(__instance) - total;
				return remaining >= MinimumCount(1) && overall >= MinimumCount(1);
			}

			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var code = PatchInstantiation(instructions, nameof(SpawnAreaPack), OpCodes.Ldarg_0).ToList();
				ReplaceCap(code, typeof(SpawnArea), nameof(SpawnArea.m_maxNear), nameof(AreaNearCap));
				ReplaceCap(code, typeof(SpawnArea), nameof(SpawnArea.m_maxTotal), nameof(AreaTotalCap));
				return code;
			}
		}

		[HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
		internal static class TriggerPatch
		{
			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				var code = PatchInstantiation(instructions, nameof(SpawnTriggeredPack), OpCodes.Ldarg_0).ToList();
				ReplaceCap(code, typeof(TriggerSpawner), nameof(TriggerSpawner.m_maxSpawned), nameof(TriggerCap));
				return code;
			}
		}

		[HarmonyPatch]
		internal static class DirectSpawnPatch
		{
			/// <summary>
			/// Each of these methods gets its instantiation replaced by SpawnDirectPack and its
			/// level calls guarded.
			/// </summary>
			static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.DeclaredMethod(typeof(SpawnPrefab), "TrySpawn");
				yield return AccessTools.DeclaredMethod(typeof(SpawnOnDamaged), "OnDamaged");
				yield return AccessTools.DeclaredMethod(typeof(PersistentEventSystem.ObjectSpawnSettings), "Create");
			}
			static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
				PatchInstantiation(instructions, nameof(SpawnDirectPack), null);
		}

		[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
		internal static class LocationPatch
		{
			static readonly Action<CreatureSpawner, GameObject> Effects = AccessTools.MethodDelegate<Action<CreatureSpawner, GameObject>>(
				AccessTools.DeclaredMethod(typeof(CreatureSpawner), "SpawnEffect"));

			/// <summary>
			/// The level is applied again here, which does nothing if SpawnAt already marked the
			/// creature. A new id is written to the spawner ZDO and to each companion, but not to
			/// the leader. This lets HasCompanion find the pack after the leader dies. Resident
			/// cave spawners are left alone.
			/// </summary>
			static void Postfix(CreatureSpawner __instance, ZNetView ___m_nview, ZNetView __result)
			{
				if (!__result || Solrenia.AlriRio.CaveEncounters.IsResidentSpawner(__instance) ||
					(!ScaleLevels && !ScaleGroups) || !IsWildPrefab(__result.gameObject)) return;
				ApplySpawnLevel(__result.gameObject);
				if (!ScaleGroups) return;
				int companions = RollGroup() - 1;
				if (companions <= 0) return;
				string uid = Guid.NewGuid().ToString("N");
				var zdo = ___m_nview.GetZDO();
				zdo.Set(PackKey, uid);
				for (int i = 0; i < companions; i++)
					if (SpawnCompanion(__instance.m_creaturePrefab, __result.transform.position, RandomRotation()) is { } companion)
					{
						if (__instance.m_wakeUpAnimation) companion.GetComponent<ZSyncAnimation>()?.SetBool("wakeup", true);
						if (__instance.m_setPatrolSpawnPoint) companion.GetComponent<BaseAI>()?.SetPatrolPoint();
						companion.GetComponent<ZNetView>()?.GetZDO()?.Set(PackKey, uid);
						Effects(__instance, companion);
					}
			}
		}

		[HarmonyPatch(typeof(CreatureSpawner), "SpawnedCreatureStillExists")]
		internal static class LocationRespawnPatch
		{
			/// <summary>
			/// When the native check finds the spawned creature gone but a companion still lives,
			/// the spawn counts as existing. The owner also stamps the current time into the
			/// alive-time value.
			/// </summary>
			static void Postfix(ZNetView ___m_nview, ref bool __result)
			{
				var zdo = ___m_nview?.GetZDO();
				if (__result || !HasCompanion(zdo)) return;
				if (zdo.IsOwner()) zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
				__result = true;
			}
		}

		[HarmonyPatch(typeof(CreatureSpawner.Group), "CountSpawns")]
		internal static class LocationGroupPatch
		{
			static readonly AccessTools.FieldRef<CreatureSpawner, ZNetView> LocationView = AccessTools.FieldRefAccess<CreatureSpawner, ZNetView>("m_nview");
			/// <summary>
			/// Spawners whose connected creature is gone but whose pack still has a member add one
			/// to the group's live spawn count.
			/// </summary>
			static void Postfix(CreatureSpawner.Group __instance, ref int spawnedNow)
			{
				foreach (var spawner in __instance)
				{
					if (!spawner || LocationView(spawner)?.GetZDO() is not { } source || ZDOMan.instance.GetZDO(source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null) continue;
					if (HasCompanion(source)) spawnedNow++;
				}
			}
		}

		[HarmonyPatch(typeof(Character), "Awake")]
		internal static class ExistingLevelPatch
		{
			/// <summary>
			/// Creatures loaded at level 1 or above 6 that are wild and not passive get a
			/// PendingLevel. It resolves the level later instead of inside Awake.
			/// </summary>
			static void Postfix(Character __instance)
			{
				if (!ScaleLevels) return;
				int level = __instance.GetLevel();
				if (level >= MinLevel && level <= MaxLevel) return;
				if (View(__instance) is { } view && view.IsValid() && IsWildCreature(__instance) && !IsPassive(__instance))
					__instance.gameObject.AddComponent<PendingLevel>();
			}
		}

		sealed class PendingLevel : MonoBehaviour
		{
			static readonly AccessTools.FieldRef<Character, int> LocalLevel = AccessTools.FieldRefAccess<Character, int>("m_level");
			Character creature = null!;
			ZNetView view = null!;

			/// <summary>
			/// The first check comes after 0.05 seconds, then once a second until Resolve removes
			/// the component.
			/// </summary>
			void Start()
			{
				creature = GetComponent<Character>();
				view = View(creature)!;
				InvokeRepeating(nameof(Resolve), 0.05f, 1f);
			}

			/// <summary>
			/// A valid level in the ZDO is copied into the local field and announced through
			/// m_onLevelSet. Only the owner picks a new level: above 6 is clamped to 6, otherwise
			/// RollLevel is used without the biome minimum. Non-owners keep waiting.
			/// </summary>
			void Resolve()
			{
				if (!ScaleLevels || !view || !view.IsValid() || creature.IsDead() || !IsWildCreature(creature))
				{
					Destroy(this);
					return;
				}
				int level = view.GetZDO().GetInt(ZDOVars.s_level, 1);
				if (level >= MinLevel && level <= MaxLevel)
				{
					if (creature.GetLevel() != level) { LocalLevel(creature) = level; creature.m_onLevelSet?.Invoke(level); }
					Destroy(this);
					return;
				}
				if (!view.IsOwner()) return;
				SetCreatureLevel(creature, view, level > MaxLevel ? MaxLevel : RollLevel(ReplacementSync.Value<int>(maximumStars) + 1));
				Destroy(this);
			}
		}

		[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
		internal static class ExtraStarHudPatch
		{
			static readonly FieldInfo Badge = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_level2");
			const string RowName = "ValreFen_Stars";

			/// <summary>
			/// Adds a row of star copies for levels 4 to 6, but only when this code's marker
			/// matches the creature's current level; otherwise the row is hidden.
			/// </summary>
			static void Postfix(IDictionary ___m_huds)
			{
				foreach (DictionaryEntry entry in ___m_huds)
				{
					if (entry.Key is not Character creature || !creature || creature.IsPlayer() || creature.IsBoss() ||
						Badge.GetValue(entry.Value) is not RectTransform baseline || !baseline || !baseline.parent.gameObject.activeInHierarchy) continue;
					int level = creature.GetLevel();
					var row = baseline.parent.Find(RowName) as RectTransform;
					bool active = level > 3 && level <= MaxLevel && View(creature)?.GetZDO()?.GetInt(Leveled) == level;
					if (active)
					{
						if (!row) row = CreateRow(baseline);
						// Stars are centred on the native badge. At level 5, four stars sit at
						// -1.5, -0.5, 0.5 and 1.5 times a spacing of 85% of the badge width,
						// clamped to 12 to 22.
						int visible = level - 1;
						for (int i = 0; i < row.childCount; i++)
						{
							var child = (RectTransform)row.GetChild(i);
							child.gameObject.SetActive(i < visible);
							if (i < visible)
								child.anchoredPosition = baseline.anchoredPosition + Vector2.right * ((i - (visible - 1) * 0.5f) * Mathf.Clamp(baseline.rect.width * 0.85f, 12f, 22f));
						}
					}
					if (row) row.gameObject.SetActive(active);
				}
			}

			/// <summary>
			/// Five copies of the native second-star badge, enough for level 6, stretched over the
			/// same parent.
			/// </summary>
			static RectTransform CreateRow(RectTransform template)
			{
				var row = new GameObject(RowName, typeof(RectTransform)).GetComponent<RectTransform>();
				row.SetParent(template.parent, false);
				row.anchorMin = Vector2.zero;
				row.anchorMax = Vector2.one;
				row.offsetMin = Vector2.zero;
				row.offsetMax = Vector2.zero;
				row.pivot = ((RectTransform)template.parent).pivot;
				for (int i = 0; i < 5; i++)
					UnityEngine.Object.Instantiate(template, row, false);
				return row;
			}
		}

		[HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
		internal static class ExtraStarAppearancePatch
		{
			/// <summary>
			/// When a marked creature's level is past the last visual setup, it is lowered to use
			/// that setup. Example: two setups and level 5 become level 3.
			/// </summary>
			static void Prefix(LevelEffects __instance, Character ___m_character, ref int level)
			{
				if (level <= __instance.m_levelSetups.Count + 1 || __instance.m_levelSetups.Count <= 0) return;
				if (level > 3 && level <= MaxLevel && View(___m_character)?.GetZDO()?.GetInt(Leveled) == level)
					level = __instance.m_levelSetups.Count + 1;
			}
		}

		/// <summary>
		/// Signatures of the private SpawnArea methods bound above; out parameters return the spawn
		/// point and the near and total counts.
		/// </summary>
		delegate bool FindAreaPoint(SpawnArea area, GameObject prefab, out Vector3 position);
		delegate void CountAreaCreatures(SpawnArea area, out int near, out int total);
	}
}
