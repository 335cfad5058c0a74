// Stand-in for the game's own types, which no registry serves: the fields that the plug-in sets
// and reads, and plain answers from each object's own state. Nothing of the game's simulation
// (combat, AI, taming, breeding, spawning) runs here.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome { Meadows = 1, BlackForest = 2 }
    public enum BiomeArea { Everything }
}

public class Skills
{
    public enum SkillType { Bows }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public interface IProjectile { }
public class Projectile : MonoBehaviour, IProjectile { }
public class CharacterAnimEvent : MonoBehaviour { }

public class Attack
{
    public enum AttackType { Projectile }
    public AttackType m_attackType;
    public string m_attackAnimation, m_chargeAnimationBool;
    public bool m_bowDraw, m_randomVelocity, m_skillAccuracy;
    public float m_projectileVel, m_projectileVelMin, m_projectileAccuracy, m_projectileAccuracyMin;
    public float m_attackRange, m_attackHeight, m_attackOffset, m_attackStamina, m_attackStartNoise, m_attackHitNoise;
    public GameObject m_attackProjectile;
    public EffectList m_triggerEffect, m_startEffect;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Bow }
        public enum AiTarget { Enemy }
        public SharedData m_shared;
        public bool m_equipped;

        public class SharedData
        {
            public struct DamageTypes { public float m_pierce; }
            public string m_name, m_ammoType;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public bool m_useDurability, m_blockable, m_dodgeable, m_aiWhenWalking, m_aiPrioritized;
            public float m_attackForce, m_aiAttackRange, m_aiAttackRangeMin, m_aiAttackInterval, m_aiAttackMaxAngle;
            public DamageTypes m_damages;
            public AiTarget m_aiTargetType;
            public Attack m_attack;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ZDO
{
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    public long GetLong(string name, long defaultValue) => m_longs.TryGetValue(name, out long v) ? v : defaultValue;
}

public static class ZDOVars
{
    public static readonly string s_pregnant = "pregnant";
    public static readonly string s_lovePoints = "lovePoints";
    public static readonly string s_tamed = "tamed";
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    // A prefab has no ZDO; each copy in the scene gets its own.
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class Character : MonoBehaviour
{
    public enum Faction { ForestMonsters }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public float m_health, m_staggerDamageFactor;
    public Transform m_eye;
    public EffectList m_hitEffects, m_critHitEffects, m_backstabHitEffects, m_deathEffects;

    /// <summary>
    /// Characters are added here and never removed, because this stub has no OnDestroy; in the game
    /// a destroyed character leaves the list, so here a destroyed clone would still be counted by
    /// GetAllCharacters and GetNrOfInstances.
    /// </summary>
    protected virtual void Awake() => s_characters.Add(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    // Only a hit staggers, and nothing hits here.
    public bool IsStaggering() => false;
    public bool IsTamed() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_tamed, 0L) > 0L;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    private Inventory m_inventory;

    /// <summary>Gives each default item into a new inventory, equipped.</summary>
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        foreach (var item in m_defaultItems)
            m_inventory.GetAllItems().Add(new ItemDrop.ItemData { m_shared = item.GetComponent<ItemDrop>().m_itemData.m_shared, m_equipped = true });
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    public override bool IsPlayer() => true;
}

public class MonsterAI : MonoBehaviour
{
    public float m_viewRange, m_viewAngle, m_hearRange, m_minAttackInterval, m_fleeIfLowHealth, m_fleeTimeSinceHurt;
    public bool m_fleeIfHurtWhenTargetCantBeReached, m_fleeIfNotAlerted;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchInterval, m_consumeSearchRange, m_consumeRange;
    private Character m_targetCreature;
    private bool m_alerted;

    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature != null;
    public bool CanSenseTarget(Character target) =>
        Vector3.Distance(transform.position, target.transform.position) <= Mathf.Max(m_viewRange, m_hearRange);
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime, m_fedDuration;
    private DateTime m_lastFed = DateTime.MinValue;
    public bool IsHungry() => (DateTime.Now - m_lastFed).TotalSeconds > m_fedDuration;
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval, m_pregnancyDuration, m_pregnancyChance, m_partnerCheckRange, m_totalCheckRange;
    public float m_spawnOffset, m_spawnOffsetMax;
    public int m_requiredLovePoints, m_minOffspringLevel, m_maxCreatures;
    public bool m_spawnRandomDirection;
    public GameObject m_offspring;
    public EffectList m_birthEffects, m_loveEffects;

    private long Zdo(string name) => GetComponent<ZNetView>()?.GetZDO()?.GetLong(name, 0L) ?? 0L;
    public int GetLovePoints() => (int)Zdo(ZDOVars.s_lovePoints);
    public bool ReadyForProcreation() => GetComponent<Character>().IsTamed() && Zdo(ZDOVars.s_pregnant) == 0L;
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl;
    public bool m_dropItems;
    public EffectList m_removeEffect;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin, m_amountMax;
        public float m_chance;
        public bool m_levelMultiplier, m_dontScale;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        // Jotunn hands the game what its managers recorded as the world starts.
        m_prefabs.AddRange(CreatureManager.Instance.Creatures.Select(c => c.Prefab));
        m_prefabs.AddRange(PrefabManager.Instance.Prefabs);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public static readonly List<SpawnSystem> s_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    private void Awake() => s_instances.Add(this);

    /// <summary>
    /// Live characters copied from the prefab within range; with procreationOnly, those ready to
    /// procreate. There are no events here, so eventCreaturesOnly changes nothing.
    /// </summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly) =>
        Character.GetAllCharacters().Count(c => c.name == prefab.name + "(Clone)"
            && Vector3.Distance(c.transform.position, center) <= maxRange
            && (!procreationOnly || c.GetComponent<Procreation>()?.ReadyForProcreation() == true));

    public class SpawnData
    {
        public string m_name;
        public bool m_enabled, m_spawnAtDay, m_spawnAtNight, m_inForest, m_outsideForest, m_inLava, m_outsideLava;
        public bool m_canSpawnCloseToPlayer, m_insidePlayerBase;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea;
        public int m_maxSpawned, m_groupSizeMin, m_groupSizeMax, m_minLevel, m_maxLevel;
        public float m_spawnInterval, m_spawnChance, m_spawnDistance, m_spawnRadiusMin, m_spawnRadiusMax, m_groupRadius;
        public float m_minAltitude, m_maxAltitude, m_minTilt, m_maxTilt, m_groundOffset;
    }
}

/// <summary>The game console: commands register themselves by name and a typed line runs by its first word.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public void AddString(string text) => Console.WriteLine(text);

    public void TryRunCommand(string text)
    {
        // Only the first word picks the command, and the rest of the line is dropped: the args
        // built below carry only Context, unlike the game's ConsoleEventArgs, which also hands the
        // command the line's words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
            command.m_action(new ConsoleEventArgs { Context = this });
    }

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork,
            bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand, ConsoleOptionsFetcher optionsFetcher,
            bool alwaysRefreshTabOptions, bool onlyAdmin, bool hidden)
        {
            // Every argument but the name and the action is ignored here, so a command flagged as
            // a cheat or server-only still runs whenever its name is typed, with no check on
            // cheats or on who is running it.
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }
}
