// Stand-in for the characters and world of Valheim (Character, Player, spawns, map): type skeleton, filled in by the files beside it.

public partial class Character : UnityEngine.MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class HitData { }
public partial class Attack { }
public partial class StatusEffect : UnityEngine.ScriptableObject { }
public partial class SE_Demister : StatusEffect { }
public partial class Heightmap : UnityEngine.MonoBehaviour { }
public partial class EnvMan : UnityEngine.MonoBehaviour { }
public partial class Minimap : UnityEngine.MonoBehaviour { }
public partial class SpawnSystem : UnityEngine.MonoBehaviour { }
public partial class CreatureSpawner : UnityEngine.MonoBehaviour { }
public partial class SpawnArea : UnityEngine.MonoBehaviour { }
public partial class RandEventSystem : UnityEngine.MonoBehaviour { }
public partial class RandomEvent { }
public partial class TriggerSpawner : UnityEngine.MonoBehaviour { }
public partial class BaseAI : UnityEngine.MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class LevelEffects : UnityEngine.MonoBehaviour { }
public partial class CharacterDrop : UnityEngine.MonoBehaviour { }
public partial class DungeonGenerator : UnityEngine.MonoBehaviour { }
public partial class Projectile : UnityEngine.MonoBehaviour { }
public partial class Aoe : UnityEngine.MonoBehaviour { }
public partial class TerrainOp : UnityEngine.MonoBehaviour { }
public partial class EnemyHud : UnityEngine.MonoBehaviour { }
public partial class TeleportWorld : UnityEngine.MonoBehaviour { }
public partial interface IDoodadController { }
public partial class SEMan { }
public partial class Skills : UnityEngine.MonoBehaviour { }
public partial class Demister : UnityEngine.MonoBehaviour { }
public partial class AnimalAI : BaseAI { }
public partial class Tameable : UnityEngine.MonoBehaviour { }
public partial class Room : UnityEngine.MonoBehaviour { }
public partial class Location : UnityEngine.MonoBehaviour { }
public partial class Teleport : UnityEngine.MonoBehaviour { }
public partial class RandomSpawn : UnityEngine.MonoBehaviour { }
public partial class Ship : UnityEngine.MonoBehaviour { }
public partial class WorldGenerator { }
public partial class EnvSetup { }
public partial class SpawnSystemList : UnityEngine.MonoBehaviour { }
public partial class SpawnPrefab : UnityEngine.MonoBehaviour { }
public partial class SpawnOnDamaged : UnityEngine.MonoBehaviour { }
public partial class PersistentEventSystem : UnityEngine.MonoBehaviour { }
public partial class ZSyncAnimation : UnityEngine.MonoBehaviour { }
public partial class ZSyncTransform : UnityEngine.MonoBehaviour { public bool m_syncPosition = true, m_syncRotation = true, m_syncBodyVelocity; }
public partial class Fish : UnityEngine.MonoBehaviour { }
