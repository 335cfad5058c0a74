/*
 * Loads a creature prefab, a bow prefab and a ragdoll prefab from an asset bundle beside the
 * plugin assembly, copies BepInEx config values into them, and registers the creature through
 * Jotunn's CreatureManager during Awake. Settings that need the game's item and prefab databases
 * are applied later by the Ensure methods: the arrow projectile, hit effects, tame foods, mead
 * drops, ragdoll timing, and birth and love effects. The ZNetScene.Awake postfix calls those
 * Ensure methods and the spawnkindred command calls them again; each returns early once its target
 * is already set. A SpawnSystem.Awake postfix adds this creature's own spawn entry to each zone's
 * spawn system as it wakes. Two console commands spawn one creature in front of the player and
 * print per-creature AI, taming, breeding and inventory state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Extensions;

namespace ValheimMod1
{
    /// <summary>
    /// Demonstration plugin: custom creature import, structured Harmony hooks,
    /// Jotunn creature registration.
    /// </summary>
    [BepInPlugin("com.caldavia.valheimmod1", "Custom Kindred Mod", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake. The static Harmony postfix classes reach the plugin only
        /// through this property, and both of them do nothing while it is null.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Exposes the protected BaseUnityPlugin.Logger so the nested static patch classes can
        /// write to the same log source.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log => Logger;
        /// <summary>
        /// Stays null if the bundle file is missing or cannot be opened. In that case both Find
        /// helpers return null, and Awake stops before preparing prefabs or applying patches.
        /// </summary>
        private AssetBundle s_bundle;

        /// <summary>
        /// Assigned only at the end of PrepareAndRegisterKindred, after the prefab is fully
        /// configured. The world-init patch, the spawn injection, the spawn command and most Ensure
        /// methods do nothing while it is null.
        /// </summary>
        internal GameObject s_kindredPrefab;
        /// <summary>
        /// The bow's ItemDrop as tuned by PrepareBow. Its attack projectile stays unset until
        /// EnsureArrowProjectile finds one in the game's databases.
        /// </summary>
        internal ItemDrop s_bowItem;
        /// <summary>
        /// Name written into the injected SpawnData. InjectOwnSpawnEntry looks for it to recognise
        /// a spawn system that already holds this entry.
        /// </summary>
        private const string SpawnEntryName = "KindredSpawn";

        /// <summary>
        /// One-shot flags for the Ensure methods. Each flag is set once its method got far enough
        /// to apply its settings. A call made while ObjectDB or ZNetScene is not ready leaves the
        /// flag false, so the next call retries.
        /// </summary>
        private bool s_tameFoodsApplied;
        private bool s_dropsApplied;
        private bool s_ragdollCycleApplied;
        private bool s_procreationEffectsApplied;

        // Alt-Attack / Ranged Tuning
        internal float AltAttackChance      = 0.25f;
        /// <summary>
        /// These initial values match the Config.Bind defaults. Awake overwrites each tuning field
        /// below before the prefabs are prepared, so changing a default means changing the
        /// Config.Bind call, not this initializer.
        /// </summary>
        internal int   BurstCount           = 3;
        internal float BurstInterval        = 0.4f;
        internal float AltAttackAnimSpeed   = 0.4f;
        /// <summary>
        /// PrepareBow copies this into the bow attack's m_projectileVel and derives
        /// m_projectileVelMin from it.
        /// </summary>
        internal float ArrowVelocity        = 60f;
        /// <summary>
        /// Spread in degrees. PrepareBow uses it as the attack accuracy and doubles it for the
        /// minimum accuracy.
        /// </summary>
        internal float ArrowAccuracy        = 2f;
        /// <summary>
        /// ViewRange and HearRange are copied onto the prefab's MonsterAI in
        /// PrepareAndRegisterKindred.
        /// </summary>
        internal float ViewRange            = 20f;
        internal float HearRange            = 10f;

        // Drop / Corpse Cycle
        internal bool  DropEnabled          = true;
        /// <summary>
        /// EnsureDrops builds one drop entry at this chance. When MeadBonusChance is above zero it
        /// adds a second entry with the same item and amount at that chance.
        /// </summary>
        internal float MeadChance           = 1.0f;
        internal float MeadBonusChance      = 0.2f;
        internal int   MeadAmount           = 1;
        /// <summary>
        /// Written into the ragdoll prefab's Ragdoll.m_ttl by EnsureRagdollCycle.
        /// </summary>
        internal float CorpseTTL            = 3f;

        // Taming / Feeding
        internal float TamingTime           = 120f;
        /// <summary>
        /// Parsed by EnsureTameFoods: split on commas, each name trimmed, blanks skipped, and names
        /// missing from ObjectDB logged and dropped.
        /// </summary>
        internal string TameFoodNames       = "Carrot,Mushroom";
        internal float FedDuration          = 60f;
        internal float ConsumeSearchRange   = 8f;
        internal float ConsumeRange         = 2.5f;
        /// <summary>
        /// Replaced by the resolved list only when at least one food resolves; otherwise it stays
        /// as the empty list created here.
        /// </summary>
        internal List<ItemDrop> TameFoodDrops = new List<ItemDrop>();

        // Breeding / Procreation
        internal bool  EnableBreeding            = true;
        /// <summary>
        /// Values below 1 are raised to 1 before dividing, so this can only speed breeding up,
        /// never slow it down.
        /// </summary>
        internal float BreedSpeedMultiplier      = 1f;
        internal float BreedUpdateIntervalBase   = 10f;
        internal int   BreedLovePointsBase       = 4;
        internal float BreedPregnancyBase        = 60f;
        /// <summary>
        /// A real head count. PrepareAndRegisterKindred stores it doubled while the creature is its
        /// own offspring.
        /// </summary>
        internal int   BreedMaxCreatures         = 8;
        internal float BreedPartnerRange         = 6f;
        internal float BreedTotalRange           = 10f;
        /// <summary>
        /// Resolved later in EnsureProcreationEffects, because the lookup needs ZNetScene. An empty
        /// or whitespace-only value keeps the creature as its own offspring.
        /// </summary>
        internal string OffspringPrefabName      = "";

        // Own forest spawn (SpawnSystem injection)
        internal bool  EnableSpawn          = true;
        /// <summary>
        /// Filled from the biomes config text after Enum.Parse, which combines comma-separated
        /// names into one value.
        /// </summary>
        internal Heightmap.Biome SpawnBiomes = Heightmap.Biome.BlackForest;
        internal float SpawnInterval        = 120f;
        internal int   SpawnMaxPerZone      = 2;
        /// <summary>
        /// A percentage. It is clamped to 0..100 when the spawn entry is built.
        /// </summary>
        internal float SpawnChance          = 100f;
        /// <summary>
        /// InjectOwnSpawnEntry raises the minimum to at least 1 and the maximum to at least the raw
        /// minimum.
        /// </summary>
        internal int   SpawnGroupMin        = 1;
        internal int   SpawnGroupMax        = 1;
        internal float SpawnMinDistance     = 10f;
        internal float SpawnRadiusMin       = 0f;
        internal float SpawnRadiusMax       = 0f;
        internal bool  SpawnAtDay           = true;
        internal bool  SpawnAtNight         = true;

        /// <summary>
        /// Counts the spawn systems that received the entry. The first increment triggers the
        /// one-time "World spawn enabled" log line, and kindredstatus prints the current value.
        /// </summary>
        internal int   s_spawnInjectedLists  = 0;

        /// <summary>
        /// The order of steps matters. Config is read first because PrepareBow and
        /// PrepareAndRegisterKindred copy the values into the prefabs. The bow is prepared before
        /// the creature so it can become a default item. Harmony patching comes last and is skipped
        /// along with everything else when the bundle fails to load.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("[Kindred] Starting Custom Kindred Mod...");

            // ----------------- Config Bindings -----------------
            AltAttackChance      = Config.Bind("Kindred.Combat", "altAttackChance", 0.25f, "Chance (0..1) of the alt burst attack (3 arrows, slow-mo).").Value;
            // Each Bind reads its value once, here. A later change to a config entry does not
            // reach these fields or the already configured prefabs.
            BurstCount           = Config.Bind("Kindred.Combat", "burstArrowCount", 3, "Arrows in the alt burst attack.").Value;
            BurstInterval        = Config.Bind("Kindred.Combat", "burstInterval", 0.4f, "Seconds between arrows in the burst.").Value;
            AltAttackAnimSpeed   = Config.Bind("Kindred.Combat", "altAttackAnimSpeed", 0.4f, "Animation speed multiplier during alt attack.").Value;
            ArrowVelocity        = Config.Bind("Kindred.Combat", "arrowVelocity", 60f, "Projectile velocity.").Value;
            ArrowAccuracy        = Config.Bind("Kindred.Combat", "arrowAccuracyDeg", 2f, "Projectile spread in degrees.").Value;

            ViewRange            = Config.Bind("Kindred.AI", "viewRange", 20f, "Sight range.").Value;
            HearRange            = Config.Bind("Kindred.AI", "hearRange", 10f, "Hear range.").Value;

            DropEnabled     = Config.Bind("Kindred.Drop", "enabled", true, "Master switch for the CharacterDrop setup.").Value;
            MeadChance      = Config.Bind("Kindred.Drop", "meadChance", 1.0f, "Chance of the base MeadHealthMinor portion.").Value;
            MeadBonusChance = Config.Bind("Kindred.Drop", "meadBonusChance", 0.2f, "Chance of one extra MeadHealthMinor portion.").Value;
            MeadAmount      = Config.Bind("Kindred.Drop", "meadAmount", 1, "Portion size (stack).").Value;
            CorpseTTL       = Config.Bind("Kindred.Drop", "corpseTTL", 3f, "Seconds the ragdoll lies before vanishing and dropping loot.").Value;

            TamingTime         = Config.Bind("Kindred.Taming", "tamingTime", 120f, "Seconds to tame (while fed and calm).").Value;
            TameFoodNames      = Config.Bind("Kindred.Taming", "tameFoods", "Carrot,Mushroom", "Comma-separated ObjectDB item names the Kindred eats (MonsterAI.m_consumeItems).").Value;
            FedDuration        = Config.Bind("Kindred.Taming", "fedDuration", 60f, "Seconds the mob counts as 'fed' after eating once.").Value;
            ConsumeSearchRange = Config.Bind("Kindred.Taming", "consumeSearchRange", 8f, "Radius in which the mob looks for food on the ground.").Value;
            ConsumeRange       = Config.Bind("Kindred.Taming", "consumeRange", 2.5f, "Distance at which the mob actually eats the food.").Value;

            EnableBreeding          = Config.Bind("Kindred.Breeding", "enableBreeding", true, "Enable the vanilla Procreation component on Kindred.").Value;
            BreedSpeedMultiplier    = Config.Bind("Kindred.Breeding", "speedMultiplier", 1f, "Test acceleration: interval/love points/pregnancy are divided by this (1 = release pace).").Value;
            BreedUpdateIntervalBase = Config.Bind("Kindred.Breeding", "updateIntervalBase", 10f, "Base seconds between procreation checks.").Value;
            BreedLovePointsBase     = Config.Bind("Kindred.Breeding", "lovePointsBase", 4, "Base love points required for pregnancy.").Value;
            BreedPregnancyBase      = Config.Bind("Kindred.Breeding", "pregnancyDurationBase", 60f, "Base pregnancy duration in seconds.").Value;
            BreedMaxCreatures       = Config.Bind("Kindred.Breeding", "maxCreatures", 8, "Population cap (real head count; code doubles the internal counter when offspring == self).").Value;
            BreedPartnerRange       = Config.Bind("Kindred.Breeding", "partnerCheckRange", 6f, "Radius in which a ready partner must stand.").Value;
            BreedTotalRange         = Config.Bind("Kindred.Breeding", "totalCheckRange", 10f, "Radius for the population cap count.").Value;
            OffspringPrefabName     = Config.Bind("Kindred.Breeding", "offspringPrefab", "", "ZNetScene prefab name for babies (empty = same Kindred prefab).").Value;

            EnableSpawn        = Config.Bind("Kindred.Spawn", "enableSpawn", true, "Inject our own SpawnData entry into every zone's spawn lists.").Value;
            // Kept as text and parsed after all bindings, inside the try block below.
            string biomesStr   = Config.Bind("Kindred.Spawn", "biomes", "BlackForest", "Comma-separated Heightmap.Biome flags, e.g. BlackForest or BlackForest,Meadows.").Value;
            SpawnInterval      = Config.Bind("Kindred.Spawn", "spawnIntervalSec", 120f, "Seconds between spawn attempts per zone.").Value;
            SpawnMaxPerZone    = Config.Bind("Kindred.Spawn", "maxSpawnedPerZone", 2, "Concurrent Kindred cap per zone.").Value;
            SpawnChance        = Config.Bind("Kindred.Spawn", "spawnChancePct", 100f, "Chance per interval, 0..100.").Value;
            SpawnGroupMin      = Config.Bind("Kindred.Spawn", "groupSizeMin", 1, "Min group size per spawn.").Value;
            SpawnGroupMax      = Config.Bind("Kindred.Spawn", "groupSizeMax", 1, "Max group size per spawn.").Value;
            SpawnMinDistance   = Config.Bind("Kindred.Spawn", "minDistanceToAnother", 10f, "Min distance to another Kindred instance.").Value;
            SpawnRadiusMin     = Config.Bind("Kindred.Spawn", "spawnRadiusMin", 0f, "0 = vanilla global 40m from player.").Value;
            SpawnRadiusMax     = Config.Bind("Kindred.Spawn", "spawnRadiusMax", 0f, "0 = vanilla global 80m from player.").Value;
            SpawnAtDay         = Config.Bind("Kindred.Spawn", "spawnAtDay", true, "Allow daytime spawning.").Value;
            SpawnAtNight       = Config.Bind("Kindred.Spawn", "spawnAtNight", true, "Allow nighttime spawning.").Value;

            // Enum.Parse throws on an unknown or empty name, and both cases fall back to
            // BlackForest with a warning. For example, "BlackForest,Meadows" yields both flags
            // combined.
            try
            {
                SpawnBiomes = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biomesStr);
            }
            catch
            {
                Logger.LogWarning($"[Kindred] Cannot parse biomes '{biomesStr}' — fallback to BlackForest.");
                SpawnBiomes = Heightmap.Biome.BlackForest;
            }

            // LoadAssetBundle logs its own errors and leaves s_bundle null on any failure,
            // including an exception.
            LoadAssetBundle();

            // Returning here means no prefab is registered and no patch is applied, so neither the
            // console commands nor the spawn entries appear.
            if (s_bundle == null)
            {
                Logger.LogError("[Kindred] Failed to load asset bundle!");
                return;
            }

            // PrepareBow must run first so that s_bowItem is set when PrepareAndRegisterKindred
            // assigns the creature's default items.
            PrepareBow();
            PrepareAndRegisterKindred();

            // PatchAll applies every class marked with HarmonyPatch in this assembly, including
            // the two nested postfix classes at the end of this class.
            var harmony = new Harmony("com.caldavia.kindred.patch");
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            Logger.LogInfo("[Kindred] Custom Kindred Mod loaded successfully.");
        }

        /// <summary>
        /// Expects a file named kindred next to the plugin assembly. It logs every asset path
        /// inside it, which are the names the Find helpers match against.
        /// </summary>
        private void LoadAssetBundle()
        {
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string bundlePath = Path.Combine(directory, "kindred");
                if (!File.Exists(bundlePath))
                {
                    Logger.LogError($"[Kindred] Bundle file not found at: {bundlePath}");
                    return;
                }

                s_bundle = AssetBundle.LoadFromFile(bundlePath);
                if (s_bundle == null)
                {
                    Logger.LogError("[Kindred] Failed to open AssetBundle!");
                    return;
                }

                string[] allAssets = s_bundle.GetAllAssetNames();
                Logger.LogInfo($"[Kindred] Found {allAssets.Length} assets in bundle:");
                foreach (var assetName in allAssets)
                    Logger.LogInfo($"  - {assetName}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Kindred] Critical error during bundle loading: {ex}");
            }
        }

        /// <summary>
        /// Returns the first asset whose path contains the fragment, ignoring case, in the order
        /// GetAllAssetNames lists them. Only that first match is loaded, so if it is not a T the
        /// result is null even when a later path would fit. A short fragment can also hit an
        /// unrelated path, for example "bow" inside "rainbow".
        /// </summary>
        private T FindBundleAsset<T>(string nameContains) where T : UnityEngine.Object
        {
            if (s_bundle == null) return null;
            foreach (var an in s_bundle.GetAllAssetNames())
                if (an.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return s_bundle.LoadAsset<T>(an);
            return null;
        }

        /// <summary>Exact (or path-suffix) prefab name, e.g. "bow" must not match "arrowwood".</summary>
        private GameObject FindBundlePrefab(string exactName)
        {
            // The whole file name must match: either the path ends in "/name.prefab" or the whole
            // path is "name.prefab". For example, "bow" matches "assets/x/bow.prefab" but not
            // "assets/x/kindredbow.prefab".
            if (s_bundle == null) return null;
            foreach (var an in s_bundle.GetAllAssetNames())
                if (an.EndsWith("/" + exactName + ".prefab", StringComparison.OrdinalIgnoreCase)
                    || an.Equals(exactName + ".prefab", StringComparison.OrdinalIgnoreCase))
                    return s_bundle.LoadAsset<GameObject>(an);
            return null;
        }

        /// <summary>
        /// Tries the exact-name lookup first and the substring lookup second. Several methods call
        /// this, and each call scans the bundle's asset list again.
        /// </summary>
        private GameObject FindRagdollPrefab()
        {
            GameObject go = FindBundlePrefab("kindred_ragdoll");
            if (go == null) go = FindBundleAsset<GameObject>("kindred_ragdoll");
            return go;
        }

        /// <summary>
        /// Finds the bow prefab and makes sure it carries exactly one ItemDrop with shared data. It
        /// then overwrites the item and attack settings so the creature's AI can use it as a ranged
        /// weapon. The projectile itself is filled in later by EnsureArrowProjectile.
        /// </summary>
        private void PrepareBow()
        {
            GameObject bow = FindBundlePrefab("bow");
            if (bow == null)
            {
                // Falls back to a substring match when no asset has the exact name bow.prefab.
                bow = FindBundleAsset<GameObject>("bow");
            }

            if (bow == null)
            {
                Logger.LogError("[Kindred] Bow prefab not found in bundle!");
                return;
            }

            ItemDrop id = bow.GetComponent<ItemDrop>();
            // When the bundle prefab has no ItemDrop, one is added here, and its SharedData is
            // created explicitly before the settings below use it.
            if (id == null)
            {
                Logger.LogWarning("[Kindred] Bow prefab has no ItemDrop — adding via code. (Recommended: add 'Item Drop' component to bow.prefab in Unity.)");
                id = bow.AddComponent<ItemDrop>();
                id.m_itemData.m_shared = new ItemDrop.ItemData.SharedData();
            }

            // DestroyImmediate removes any ItemDrop other than the one kept above right away.
            // Later GetComponent calls then find only the configured component.
            foreach (var dup in bow.GetComponents<ItemDrop>())
            {
                if (dup != id)
                {
                    Logger.LogWarning("[Kindred] Removing duplicate ItemDrop on Bow prefab.");
                    UnityEngine.Object.DestroyImmediate(dup);
                }
            }

            var sh = id.m_itemData.m_shared;
            // Also covers an ItemDrop added in the inspector whose shared data is null.
            if (sh == null) { sh = new ItemDrop.ItemData.SharedData(); id.m_itemData.m_shared = sh; }
            sh.m_name = "Kindred Bow";
            sh.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            sh.m_skillType = Skills.SkillType.Bows;
            sh.m_ammoType = "";
            sh.m_useDurability = false;
            sh.m_attackForce = 10f;
            sh.m_blockable = true;
            sh.m_dodgeable = true;
            sh.m_damages.m_pierce = 45f;
            sh.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            sh.m_aiWhenWalking = true;
            sh.m_aiAttackRange = 20f;
            sh.m_aiAttackRangeMin = 0f;
            sh.m_aiAttackInterval = 4f;
            sh.m_aiAttackMaxAngle = 30f;
            sh.m_aiPrioritized = true;

            // Reuses the existing Attack or creates one, then turns it into a projectile attack.
            // Velocity and accuracy come from config, and the other values here are fixed.
            var attack = sh.m_attack ?? (sh.m_attack = new Attack());
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackAnimation = "attack";
            attack.m_chargeAnimationBool = "draw";
            attack.m_bowDraw = false;
            attack.m_randomVelocity = false;
            attack.m_skillAccuracy = false;
            attack.m_projectileVel = ArrowVelocity;
            // Minimum velocity is 5 below the configured value and never below 1. For example, 60
            // gives 55 to 60, and 3 gives a minimum of 1.
            attack.m_projectileVelMin = Mathf.Max(1f, ArrowVelocity - 5f);
            attack.m_projectileAccuracy = ArrowAccuracy;
            // Minimum accuracy is twice the configured spread, so 2 degrees gives 2 and 4.
            attack.m_projectileAccuracyMin = ArrowAccuracy * 2f;
            attack.m_attackRange = 0.4f;
            attack.m_attackHeight = 1.3f;
            attack.m_attackOffset = 0f;
            attack.m_attackStamina = 0f;
            attack.m_attackStartNoise = 10f;
            attack.m_attackHitNoise = 20f;

            // Stored only after every setting is applied. When the bow is missing, s_bowItem stays
            // null, the creature gets no default items, and EnsureArrowProjectile returns at once.
            s_bowItem = id;
        }

        /// <summary>
        /// Fills the bow attack's projectile from the game's own data, which needs ObjectDB or
        /// ZNetScene to exist. It returns at once when a projectile is already set. It tries, in
        /// order: the projectile of the game's Bow item, then the projectile of an arrow item by
        /// name, then a scan of the network prefabs.
        /// </summary>
        internal void EnsureArrowProjectile()
        {
            if (s_bowItem == null) return;
            var atk = s_bowItem.m_itemData.m_shared.m_attack;
            if (atk == null || atk.m_attackProjectile != null) return;

            GameObject arrowPrefab = null;
            try
            {
                if (ObjectDB.instance != null)
                {
                    var realBow = ObjectDB.instance.GetItemPrefab("Bow");
                    // The game's Bow item supplies the projectile. If our attack has no trigger
                    // effects, it also supplies both its trigger and start effects, even when its
                    // own projectile is null.
                    var realAtk = realBow != null ? realBow.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
                    if (realAtk != null)
                    {
                        if (realAtk.m_attackProjectile != null)
                        {
                            arrowPrefab = realAtk.m_attackProjectile;
                        }
                        bool hasFx = atk.m_triggerEffect != null && atk.m_triggerEffect.m_effectPrefabs != null
                                  && atk.m_triggerEffect.m_effectPrefabs.Length > 0;
                        if (!hasFx)
                        {
                            atk.m_triggerEffect = realAtk.m_triggerEffect;
                            atk.m_startEffect = realAtk.m_startEffect;
                        }
                    }

                    // Fallback: the first of these names that resolves to an item whose attack
                    // carries a projectile.
                    if (arrowPrefab == null)
                    {
                        string[] arrowNames = { "Arrows", "ArrowWood", "WoodArrow" };
                        foreach (var nm in arrowNames)
                        {
                            var itemPrefab = ObjectDB.instance.GetItemPrefab(nm);
                            var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                            var shared = itemDrop != null ? itemDrop.m_itemData.m_shared : null;
                            if (shared != null && shared.m_attack != null && shared.m_attack.m_attackProjectile != null)
                            {
                                arrowPrefab = shared.m_attack.m_attackProjectile;
                                break;
                            }
                        }
                    }
                }

                // Last resort: scan every network prefab that has an IProjectile component and a
                // name starting with "arrow". An exact name from the list wins at once; otherwise
                // the first arrow-like prefab in scan order is used. For example, with ArrowFire
                // before ArrowWood, ArrowWood is chosen, and with only ArrowFire present,
                // ArrowFire is chosen.
                if (arrowPrefab == null && ZNetScene.instance != null)
                {
                    GameObject bestFallback = null;
                    foreach (var p in ZNetScene.instance.m_prefabs)
                    {
                        if (p == null || p.GetComponent<IProjectile>() == null) continue;
                        var lower = p.name.ToLower();
                        if (!lower.StartsWith("arrow")) continue;
                        if (lower == "arrowwood" || lower == "arrow" || lower == "bow_projectile")
                        {
                            arrowPrefab = p;
                            break;
                        }
                        if (bestFallback == null) bestFallback = p;
                    }
                    if (arrowPrefab == null && bestFallback != null) arrowPrefab = bestFallback;
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged as a warning. A prefab found before the throw is
                // still applied below.
                Logger.LogWarning($"[Kindred] EnsureArrowProjectile: {ex.Message}");
            }

            if (arrowPrefab != null)
            {
                atk.m_attackProjectile = arrowPrefab;
            }
            else
            {
                // The projectile stays null, so the next call from the ZNetScene postfix or from
                // spawnkindred searches again.
                Logger.LogWarning("[Kindred] Arrow projectile NOT resolved (will retry on world init).");
            }
        }

        /// <summary>
        /// Crit/hit/backstab effects may be unassigned on the prefab. Copy them
        /// from a vanilla Character that has them.
        /// </summary>
        internal void EnsureCombatEffects()
        {
            // Works on the prefab rather than on instances. It needs ZNetScene, because the donor
            // is found among the network prefabs.
            if (s_kindredPrefab == null || ZNetScene.instance == null) return;
            var hum = s_kindredPrefab.GetComponent<Humanoid>();
            if (hum == null) return;

            // Each of the three lists counts as missing when it is null or has no effects.
            bool needCrit = hum.m_critHitEffects == null || !hum.m_critHitEffects.HasEffects();
            bool needHit  = hum.m_hitEffects == null || !hum.m_hitEffects.HasEffects();
            bool needBack = hum.m_backstabHitEffects == null || !hum.m_backstabHitEffects.HasEffects();
            if (!needCrit && !needHit && !needBack) return;

            Character donor = null;
            // These names are tried first, in this order. A donor must have crit effects even when
            // only hit or backstab effects are missing.
            string[] preferred = { "Skeleton", "Greydwarf", "Boar", "Deer", "Troll" };
            foreach (var nm in preferred)
            {
                var pre = ZNetScene.instance.GetPrefab(nm);
                var ch = pre != null ? pre.GetComponent<Character>() : null;
                if (ch != null && ch.m_critHitEffects != null && ch.m_critHitEffects.HasEffects())
                {
                    donor = ch;
                    break;
                }
            }

            // Otherwise the first network prefab whose Character has crit effects becomes the
            // donor.
            if (donor == null)
            {
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    var ch = p != null ? p.GetComponent<Character>() : null;
                    if (ch != null && ch.m_critHitEffects != null && ch.m_critHitEffects.HasEffects())
                    {
                        donor = ch;
                        break;
                    }
                }
            }

            if (donor == null)
            {
                Logger.LogWarning("[Kindred] No donor with crit effects found in ZNetScene.");
                return;
            }

            // The hit and backstab lists are taken only when the donor has them. There is no flag
            // here, so a list still missing is looked up again, with the same donor order, on the
            // next call.
            if (needCrit) hum.m_critHitEffects = donor.m_critHitEffects;
            if (needHit && donor.m_hitEffects != null && donor.m_hitEffects.HasEffects())
                hum.m_hitEffects = donor.m_hitEffects;
            if (needBack && donor.m_backstabHitEffects != null && donor.m_backstabHitEffects.HasEffects())
                hum.m_backstabHitEffects = donor.m_backstabHitEffects;
        }

        /// <summary>
        /// Resolves TameFoodNames against ObjectDB and gives the ItemDrops to the prefab's
        /// MonsterAI as its consume items. For example, "Carrot, ,Mushroom" yields two foods,
        /// because the blank entry is skipped. When no name resolves, the flag stays false and the
        /// warnings repeat on every call.
        /// </summary>
        internal void EnsureTameFoods()
        {
            if (s_tameFoodsApplied || s_kindredPrefab == null || ObjectDB.instance == null) return;
            var ai = s_kindredPrefab.GetComponent<MonsterAI>();
            if (ai == null) return;

            var foods = new List<ItemDrop>();
            foreach (var raw in TameFoodNames.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null)
                {
                    Logger.LogWarning($"[Kindred] Tame food '{name}' not found in ObjectDB.");
                    continue;
                }
                var id = prefab.GetComponent<ItemDrop>();
                // A prefab that has no ItemDrop is skipped without a warning.
                if (id != null) foods.Add(id);
            }

            if (foods.Count == 0) return;
            TameFoodDrops = foods;
            ai.m_consumeItems = foods;
            // The search interval is fixed at 3 seconds; both ranges come from config.
            ai.m_consumeSearchInterval = 3f;
            ai.m_consumeSearchRange = ConsumeSearchRange;
            ai.m_consumeRange = ConsumeRange;
            s_tameFoodsApplied = true;
        }

        /// <summary>
        /// Needs ObjectDB to find the mead item. It adds a CharacterDrop to the prefab if there is
        /// none. While DropEnabled is false it returns on every call and never sets its flag.
        /// </summary>
        internal void EnsureDrops()
        {
            if (s_dropsApplied || s_kindredPrefab == null || ObjectDB.instance == null) return;
            if (!DropEnabled) return;

            var prefab = ObjectDB.instance.GetItemPrefab("MeadHealthMinor");
            if (prefab == null)
            {
                Logger.LogWarning("[Kindred] MeadHealthMinor not found in ObjectDB — drops skipped.");
                return;
            }

            var drop = s_kindredPrefab.GetComponent<CharacterDrop>();
            if (drop == null) drop = s_kindredPrefab.AddComponent<CharacterDrop>();

            // Clear discards any drops set in the inspector, so only the entries added below
            // remain.
            drop.m_drops.Clear();
            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = MeadAmount,
                m_amountMax = MeadAmount,
                m_chance = MeadChance,
                m_levelMultiplier = false,
                m_dontScale = true
            });
            // With the defaults this gives two separate entries of one MeadHealthMinor each: the
            // first at chance 1.0 and the second at chance 0.2. A bonus chance of 0 leaves a
            // single entry.
            if (MeadBonusChance > 0f)
            {
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = MeadAmount,
                    m_amountMax = MeadAmount,
                    m_chance = MeadBonusChance,
                    m_levelMultiplier = false,
                    m_dontScale = true
                });
            }

            s_dropsApplied = true;
        }

        /// <summary>
        /// Configures the bundle's ragdoll prefab itself: it sets its lifetime to CorpseTTL and
        /// turns on its item dropping. This needs only the bundle, not s_kindredPrefab or ObjectDB.
        /// </summary>
        internal void EnsureRagdollCycle()
        {
            if (s_ragdollCycleApplied) return;
            GameObject ragPrefab = FindRagdollPrefab();
            if (ragPrefab == null) return;

            Ragdoll rag = ragPrefab.GetComponent<Ragdoll>();
            if (rag == null) return;

            rag.m_ttl = CorpseTTL;
            rag.m_dropItems = true;

            // An empty remove effect is borrowed from the first other Ragdoll prefab in ZNetScene
            // that has one. The flag below is set whether or not a donor was found, so this search
            // runs at most once.
            if (rag.m_removeEffect == null || !rag.m_removeEffect.HasEffects())
            {
                if (ZNetScene.instance != null)
                {
                    foreach (var p in ZNetScene.instance.m_prefabs)
                    {
                        if (p == null || p == ragPrefab) continue;
                        var other = p.GetComponent<Ragdoll>();
                        if (other != null && other.m_removeEffect != null && other.m_removeEffect.HasEffects())
                        {
                            rag.m_removeEffect = other.m_removeEffect;
                            break;
                        }
                    }
                }
            }

            s_ragdollCycleApplied = true;
        }

        /// <summary>
        /// Applies the configured offspring prefab and copies missing birth/love
        /// effects from other Procreation prefabs once ZNetScene is populated.
        /// </summary>
        internal void EnsureProcreationEffects()
        {
            // Needs ZNetScene both to look up the offspring prefab by name and to find donor
            // Procreation components.
            if (s_procreationEffectsApplied || s_kindredPrefab == null || ZNetScene.instance == null) return;
            var mine = s_kindredPrefab.GetComponent<Procreation>();
            if (mine == null) return;

            // For example, offspringPrefab set to a different prefab name makes that prefab the
            // offspring and restores the cap from double to BreedMaxCreatures. A name that is not
            // found keeps the creature as its own offspring and the doubled cap.
            if (!string.IsNullOrWhiteSpace(OffspringPrefabName))
            {
                var pre = ZNetScene.instance.GetPrefab(OffspringPrefabName);
                if (pre != null)
                {
                    mine.m_offspring = pre;
                    // Setup doubled the cap because the game counts a self-offspring twice;
                    // another offspring prefab is counted once, so the cap is the head count.
                    if (pre != s_kindredPrefab) mine.m_maxCreatures = BreedMaxCreatures;
                }
                else
                {
                    Logger.LogWarning($"[Kindred] Offspring prefab '{OffspringPrefabName}' not found in ZNetScene — keeping self.");
                }
            }

            // Birth and love effects are filled independently and may come from two different
            // donors. The loop below stops once both are found.
            bool needBirth = mine.m_birthEffects == null || !mine.m_birthEffects.HasEffects();
            bool needLove  = mine.m_loveEffects == null || !mine.m_loveEffects.HasEffects();
            if (!needBirth && !needLove)
            {
                s_procreationEffectsApplied = true;
                return;
            }

            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null || p == s_kindredPrefab) continue;
                var donor = p.GetComponent<Procreation>();
                if (donor == null) continue;
                if (needBirth && donor.m_birthEffects != null && donor.m_birthEffects.HasEffects())
                {
                    mine.m_birthEffects = donor.m_birthEffects;
                    needBirth = false;
                }
                if (needLove && donor.m_loveEffects != null && donor.m_loveEffects.HasEffects())
                {
                    mine.m_loveEffects = donor.m_loveEffects;
                    needLove = false;
                }
                if (!needBirth && !needLove) break;
            }

            // Set even when no donor had the needed effects, so the donor scan runs only once.
            s_procreationEffectsApplied = true;
        }

        /// <summary>
        /// Adds a new SpawnSystemList holding our own SpawnData, unless an entry
        /// with our name or prefab already exists.
        /// </summary>
        internal void InjectOwnSpawnEntry(SpawnSystem ss)
        {
            // Skips when spawning is disabled, the prefab is not yet published, or no spawn system
            // was passed. A null list collection is created so the new list can be appended.
            if (!EnableSpawn || s_kindredPrefab == null || ss == null) return;
            if (ss.m_spawnLists == null) ss.m_spawnLists = new List<SpawnSystemList>();

            // Any spawner named like ours, or using our prefab, counts as already present. For
            // example, another list that already spawns this prefab blocks the injection for that
            // zone.
            foreach (var list in ss.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (var existing in list.m_spawners)
                {
                    if (existing == null) continue;
                    if (existing.m_name == SpawnEntryName || existing.m_prefab == s_kindredPrefab)
                        return;
                }
            }

            // Clamps applied here: the interval is at least 0.25 seconds and the chance stays
            // within 0..100. For groups, a minimum of 2 and maximum of 1 gives 2 and 2. Level is
            // fixed at 1, altitude spans -1000 to 1000, tilt is capped at 35 degrees, and both
            // in-forest and out-of-forest ground are allowed.
            var spawn = new SpawnSystem.SpawnData
            {
                m_name = SpawnEntryName,
                m_enabled = true,
                m_prefab = s_kindredPrefab,
                m_biome = SpawnBiomes,
                m_biomeArea = Heightmap.BiomeArea.Everything,
                m_maxSpawned = SpawnMaxPerZone,
                m_spawnInterval = Mathf.Max(0.25f, SpawnInterval),
                m_spawnChance = Mathf.Clamp(SpawnChance, 0f, 100f),
                m_spawnDistance = SpawnMinDistance,
                m_spawnRadiusMin = SpawnRadiusMin,
                m_spawnRadiusMax = SpawnRadiusMax,
                m_groupSizeMin = Mathf.Max(1, SpawnGroupMin),
                m_groupSizeMax = Mathf.Max(SpawnGroupMin, SpawnGroupMax),
                m_groupRadius = 3f,
                m_spawnAtDay = SpawnAtDay,
                m_spawnAtNight = SpawnAtNight,
                m_minAltitude = -1000f,
                m_maxAltitude = 1000f,
                m_minTilt = 0f,
                m_maxTilt = 35f,
                m_inForest = true,
                m_outsideForest = true,
                m_inLava = false,
                m_outsideLava = true,
                m_canSpawnCloseToPlayer = false,
                m_insidePlayerBase = false,
                m_groundOffset = 0.5f,
                m_minLevel = 1,
                m_maxLevel = 1
            };

            // The entry goes into a new SpawnSystemList component on the spawn system's own
            // GameObject. That list is appended to m_spawnLists next to the zone's existing lists,
            // which are left unchanged.
            var ownList = ss.gameObject.AddComponent<SpawnSystemList>();
            ownList.m_spawners.Add(spawn);
            ss.m_spawnLists.Add(ownList);
            // The count grows by one per zone injected, and only the first injection writes the
            // summary log line.
            s_spawnInjectedLists++;
            if (s_spawnInjectedLists == 1)
                Logger.LogInfo($"[Kindred] World spawn enabled: biomes={SpawnBiomes}, interval={spawn.m_spawnInterval:F0}s, cap={spawn.m_maxSpawned}/zone.");
        }

        /// <summary>
        /// Finds the creature prefab, strips stray components, then configures Humanoid, Tameable,
        /// MonsterAI and Procreation from config. It publishes the prefab in s_kindredPrefab,
        /// registers it with Jotunn, and registers the ragdoll prefab. Settings that need ObjectDB
        /// or ZNetScene are left to the Ensure methods.
        /// </summary>
        private void PrepareAndRegisterKindred()
        {
            // The substring "/kindred.prefab" matches "assets/x/kindred.prefab" but not
            // "kindred_ragdoll.prefab". The fallback takes the first ".prefab" path of any kind in
            // the bundle.
            GameObject kindredPrefab = FindBundleAsset<GameObject>("/kindred.prefab");
            if (kindredPrefab == null) kindredPrefab = FindBundleAsset<GameObject>(".prefab");

            if (kindredPrefab == null)
            {
                Logger.LogError("[Kindred] No .prefab found in bundle!");
                return;
            }

            Humanoid hum = kindredPrefab.GetComponent<Humanoid>();
            MonsterAI ai = kindredPrefab.GetComponent<MonsterAI>();

            // Every ItemDrop on the creature root is destroyed at once, before the prefab is
            // registered.
            foreach (var strayId in kindredPrefab.GetComponents<ItemDrop>())
            {
                Logger.LogWarning("[Kindred] Removing stray ItemDrop on Kindred root.");
                UnityEngine.Object.DestroyImmediate(strayId);
            }

            // A missing Animator is only logged and setup continues. When an Animator exists,
            // CharacterAnimEvent is added to the Animator's own object if it is not already there.
            Animator animator = kindredPrefab.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                Logger.LogError("[Kindred] No Animator found on Kindred prefab!");
            }
            else if (animator.GetComponent<CharacterAnimEvent>() == null)
            {
                animator.gameObject.AddComponent<CharacterAnimEvent>();
            }

            if (hum != null)
            {
                hum.m_name = "Kindred";
                hum.m_faction = Character.Faction.ForestMonsters;
                hum.m_health = 80f;

                // A zero or negative stagger factor left in the inspector becomes 0.3; a positive
                // value is kept.
                if (hum.m_staggerDamageFactor <= 0f) hum.m_staggerDamageFactor = 0.3f;

                // Reuses a direct child named EyePos when one exists. Otherwise it creates one in
                // local space, 1.5 up and 0.3 forward, for example at (0, 1.5, 0.3) relative to
                // the root.
                if (hum.m_eye == null)
                {
                    Transform eye = kindredPrefab.transform.Find("EyePos");
                    if (eye == null)
                    {
                        GameObject go = new GameObject("EyePos");
                        go.transform.SetParent(kindredPrefab.transform, false);
                        go.transform.localPosition = new Vector3(0f, 1.5f, 0.3f);
                        eye = go.transform;
                        Logger.LogWarning("[Kindred] m_eye was null — created EyePos child at (0, 1.5, 0.3).");
                    }
                    hum.m_eye = eye;
                }

                // When the bow is missing, the inspector's default items are left as they are.
                if (s_bowItem != null)
                    hum.m_defaultItems = new GameObject[] { s_bowItem.gameObject };

                AssignRagdollToDeathEffects(hum);
            }

            // Tameable: taming while fed.
            var tameable = kindredPrefab.GetComponent<Tameable>();
            // Added if missing. The configured taming and fed durations are always written,
            // whatever the inspector held.
            if (tameable == null)
            {
                tameable = kindredPrefab.AddComponent<Tameable>();
            }
            tameable.m_tamingTime = TamingTime;
            tameable.m_fedDuration = FedDuration;

            // View angle and minimum attack interval are fixed values; every flee setting is
            // turned off or zeroed.
            if (ai != null)
            {
                ai.m_viewRange = ViewRange;
                ai.m_viewAngle = 160f;
                ai.m_hearRange = HearRange;
                ai.m_minAttackInterval = 1.5f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeTimeSinceHurt = 0f;
            }

            // Vanilla Procreation: love points + pregnancy.
            var procreation = kindredPrefab.GetComponent<Procreation>();
            // With breeding off, a Procreation component set in the inspector is destroyed. With
            // breeding on, one is added if needed and tuned from the Breed values.
            if (!EnableBreeding)
            {
                if (procreation != null)
                {
                    UnityEngine.Object.DestroyImmediate(procreation);
                }
            }
            else
            {
            if (procreation == null) procreation = kindredPrefab.AddComponent<Procreation>();

            // For example, a speed of 5 turns the base 10-second interval, 4 love points and
            // 60-second pregnancy into 2 seconds, 1 point (0.8 rounds to 1) and 12 seconds. The
            // floors of 0.25 seconds, 1 point and 1 second hold at any higher speed.
            float speed = Mathf.Max(1f, BreedSpeedMultiplier);
            procreation.m_updateInterval = Mathf.Max(0.25f, BreedUpdateIntervalBase / speed);
            procreation.m_requiredLovePoints = Mathf.Max(1, Mathf.RoundToInt(BreedLovePointsBase / speed));
            procreation.m_pregnancyDuration = Mathf.Max(1f, BreedPregnancyBase / speed);
            procreation.m_pregnancyChance = 0f;
            procreation.m_partnerCheckRange = BreedPartnerRange;
            procreation.m_totalCheckRange = BreedTotalRange;
            // The offspring starts as the creature itself; EnsureProcreationEffects may replace it
            // later from config.
            procreation.m_offspring = kindredPrefab;
            procreation.m_minOffspringLevel = 1;
            procreation.m_spawnOffset = 1.5f;
            procreation.m_spawnOffsetMax = 2.5f;
            procreation.m_spawnRandomDirection = true;

            // The config value is a head count; the internal counter is doubled while the
            // offspring is self.
            procreation.m_maxCreatures = BreedMaxCreatures * 2;
            }

            // Published only after configuration, because the patches and Ensure methods treat a
            // non-null value as a ready prefab.
            s_kindredPrefab = kindredPrefab;

            var config = new CreatureConfig
            {
                Name = "$kindred",
                Group = "forest_monsters",
                Faction = Character.Faction.ForestMonsters
            };

            // A failed registration is only logged, and setup still goes on to register the
            // ragdoll.
            var customCreature = new CustomCreature(kindredPrefab, true, config);
            if (CreatureManager.Instance.AddCreature(customCreature))
                Logger.LogInfo("[Kindred] Creature registered.");
            else
                Logger.LogError("[Kindred] Failed to register Kindred creature!");

            // The ragdoll is added through PrefabManager as a separate prefab. An exception is
            // only logged and does not undo the creature registration.
            GameObject ragdollPrefab = FindRagdollPrefab();
            if (ragdollPrefab != null)
            {
                try { PrefabManager.Instance.AddPrefab(ragdollPrefab); }
                catch (Exception ex) { Logger.LogWarning($"[Kindred] Ragdoll ZNetScene registration skipped: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Makes the bundle ragdoll the only death effect, and only when the inspector left
        /// m_deathEffects empty. Existing entries are kept untouched. A missing ZNetView or Ragdoll
        /// component is warned about but does not stop the assignment.
        /// </summary>
        private void AssignRagdollToDeathEffects(Humanoid hum)
        {
            GameObject ragdollPrefab = FindRagdollPrefab();
            if (ragdollPrefab == null)
            {
                Logger.LogWarning("[Kindred] Kindred_ragdoll.prefab not found in bundle — m_deathEffects left as in inspector.");
                return;
            }

            if (ragdollPrefab.GetComponent<ZNetView>() == null)
                Logger.LogWarning("[Kindred] Ragdoll has no ZNetView!");
            if (ragdollPrefab.GetComponent<Ragdoll>() == null)
                Logger.LogWarning("[Kindred] Ragdoll has no Ragdoll component!");

            if (hum.m_deathEffects != null && hum.m_deathEffects.m_effectPrefabs != null
                && hum.m_deathEffects.m_effectPrefabs.Length > 0)
            {
                return;
            }

            hum.m_deathEffects = new EffectList
            {
                m_effectPrefabs = new[] {
                    new EffectList.EffectData { m_prefab = ragdollPrefab, m_enabled = true }
                }
            };
        }

        /// <summary>
        /// Runs every Ensure method first, so a spawn made right after loading still gets its
        /// projectile, effects, foods, drops and breeding setup. It then instantiates the prefab 5
        /// m ahead of the player and 1 m up. For example, a player at the origin facing +z gets the
        /// creature at (0, 1, 5).
        /// </summary>
        internal void SpawnKindred(Terminal.ConsoleEventArgs args)
        {
            if (Player.m_localPlayer == null || s_kindredPrefab == null)
            {
                args.Context.AddString("Error: Player or Prefab missing!");
                return;
            }

            EnsureArrowProjectile();
            EnsureCombatEffects();
            EnsureTameFoods();
            EnsureDrops();
            EnsureRagdollCycle();
            EnsureProcreationEffects();

            Vector3 pos = Player.m_localPlayer.transform.position
                + Player.m_localPlayer.transform.forward * 5f;
            pos.y += 1f;

            GameObject clone = UnityEngine.Object.Instantiate(s_kindredPrefab, pos, Quaternion.identity);
            args.Context.AddString($"Kindred spawned! ({clone.name})");
            Logger.LogInfo($"[Kindred] Spawned at {pos}");
        }

        /// <summary>
        /// Matches loaded non-player characters whose m_name contains "kindred", ignoring case,
        /// which covers the "Kindred" name set on the prefab. It prints several lines per match: AI
        /// and target state, eye and sensing, consume list, breeding counters and inventory.
        /// </summary>
        internal void PrintKindredStatus(Terminal.ConsoleEventArgs args)
        {
            if (Player.m_localPlayer == null)
            {
                args.Context.AddString("Error: no local player.");
                return;
            }

            // Printed before the per-creature lines, even when no creature is loaded.
            args.Context.AddString($"Spawn: own entry in {s_spawnInjectedLists} zones (biomes {SpawnBiomes}, interval {SpawnInterval}s, cap {SpawnMaxPerZone}, chance {SpawnChance}%, enableSpawn={EnableSpawn}).");

            int count = 0;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer()) continue;
                if (ch.m_name == null || ch.m_name.ToLower().IndexOf("kindred") < 0) continue;
                count++;

                // Each component may be missing, and the lines below print false, none or -1 in
                // that case instead of failing.
                var ai = ch.GetComponent<MonsterAI>();
                var hum = ch.GetComponent<Humanoid>();
                var tame = ch.GetComponent<Tameable>();
                var proc = ch.GetComponent<Procreation>();
                float dist = Vector3.Distance(ch.transform.position, Player.m_localPlayer.transform.position);
                string tgt = ai != null && ai.GetTargetCreature() != null ? ai.GetTargetCreature().m_name : "none";
                bool alerted = ai != null && ai.IsAlerted();
                bool haveT = ai != null && ai.HaveTarget();
                bool senseT = ai != null && ai.CanSenseTarget(Player.m_localPlayer);
                bool hungry = tame != null && tame.IsHungry();

                args.Context.AddString(
                    $"Kindred #{count}: dist={dist:F1} alerted={alerted} haveTarget={haveT} " +
                    $"target={tgt} staggering={ch.IsStaggering()} tamed={ch.IsTamed()} hungry={hungry}");
                args.Context.AddString(
                    $"  eye={ch.m_eye != null} senseNow={senseT} viewRange={(ai != null ? ai.m_viewRange : -1f)} " +
                    $"tameable={(tame != null)}");

                if (ai != null)
                {
                    string consume = "";
                    if (ai.m_consumeItems != null)
                    {
                        foreach (var ci in ai.m_consumeItems)
                            consume += (ci != null ? ci.name : "null") + ",";
                    }
                    args.Context.AddString(
                        $"  consume: list={(ai.m_consumeItems != null ? ai.m_consumeItems.Count : 0)} " +
                        $"[{consume}] searchRange={ai.m_consumeSearchRange} eatRange={ai.m_consumeRange}");
                }
                if (proc != null && s_kindredPrefab != null)
                {
                    // Pregnancy is read directly from the creature's ZDO; a non-zero long under
                    // s_pregnant counts as pregnant.
                    ZNetView pregNowZnv = ch.GetComponent<ZNetView>();
                    bool pregNow = pregNowZnv != null && pregNowZnv.IsValid()
                        && pregNowZnv.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
                    // Both counts are taken around this creature's position, using the prefab and
                    // this creature's own total and partner ranges. They differ in radius and in
                    // the last argument.
                    int population = SpawnSystem.GetNrOfInstances(
                        s_kindredPrefab, ch.transform.position, proc.m_totalCheckRange, false, false);
                    int partners = SpawnSystem.GetNrOfInstances(
                        s_kindredPrefab, ch.transform.position, proc.m_partnerCheckRange, false, true);
                    // With self as offspring, maxCreatures / 2 is integer division, undoing the
                    // doubling done at setup.
                    args.Context.AddString(
                        $"  breeding: love={proc.GetLovePoints()}/{proc.m_requiredLovePoints} " +
                        $"pregnant={pregNow} ready={proc.ReadyForProcreation()} " +
                        $"pop={population}/{proc.m_maxCreatures}(internal, head cap ~{(proc.m_offspring == s_kindredPrefab ? proc.m_maxCreatures / 2 : proc.m_maxCreatures)}) " +
                        $"partners={partners}(need >=2)");
                }

                // An empty inventory is flagged as missing the bow, since the bow is the only
                // default item this setup assigns.
                if (hum != null)
                {
                    string inv = "";
                    foreach (var it in hum.GetInventory().GetAllItems())
                        inv += it.m_shared.m_name + (it.m_equipped ? "(E)" : "") + "; ";
                    args.Context.AddString("  inventory: " + (inv.Length == 0 ? "EMPTY (no bow!)" : inv));
                }
            }
            // Also printed when Kindred exist but lie outside the set of currently loaded
            // characters.
            if (count == 0) args.Context.AddString("No Kindred found among loaded characters.");
        }

        /// <summary>
        /// Runs after ZNetScene.Awake, when network prefabs can be looked up. It finishes the
        /// database-dependent setup through the Ensure methods and then creates the two console
        /// commands.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static class KindredWorldInitPatch
        {
            /// <summary>
            /// Harmony runs higher-priority postfixes first, so 700 puts this ahead of postfixes
            /// with the normal priority of 400 on the same method.
            /// </summary>
            [HarmonyPriority(700)]
            private static void Postfix(ZNetScene __instance)
            {
                // Returns when the bundle or prefab failed in Awake; then no commands are created
                // either.
                if (Plugin.Instance == null || Plugin.Instance.s_kindredPrefab == null) return;
                Plugin.Instance.EnsureArrowProjectile();
                Plugin.Instance.EnsureCombatEffects();
                Plugin.Instance.EnsureTameFoods();
                Plugin.Instance.EnsureDrops();
                Plugin.Instance.EnsureRagdollCycle();
                Plugin.Instance.EnsureProcreationEffects();
                // An exception while creating the commands is logged and leaves the Ensure work
                // above in place. The lambdas read Plugin.Instance when a command runs, not when
                // it is created.
                try
                {
                    new Terminal.ConsoleCommand("spawnkindred", "Spawns a Kindred mob near the player.",
                        (Terminal.ConsoleEventArgs args) =>
                        {
                            Plugin.Instance.SpawnKindred(args);
                        }, true, false, false, false, false, false, null, false, false, false);
                    new Terminal.ConsoleCommand("kindredstatus", "Prints Kindred AI diagnostics.",
                        (Terminal.ConsoleEventArgs args) =>
                        {
                            Plugin.Instance.PrintKindredStatus(args);
                        }, true, false, false, false, false, false, null, false, false, false);
                    Plugin.Instance.Log.LogInfo("[Kindred] Debug commands registered.");
                }
                catch (Exception e)
                {
                    Plugin.Instance?.Log.LogError($"[Kindred] Failed to register command: {e.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        public static class KindredSpawnSystemPatch
        {
            /// <summary>
            /// Each zone's SpawnSystem wakes as its zone loads. InjectOwnSpawnEntry does nothing
            /// while the prefab is not loaded and skips a system that already holds our entry.
            /// </summary>
            private static void Postfix(SpawnSystem __instance)
            {
                // The null-conditional call skips any spawn system that wakes before Awake has set
                // Instance.
                Plugin.Instance?.InjectOwnSpawnEntry(__instance);
            }
        }
    }
}
