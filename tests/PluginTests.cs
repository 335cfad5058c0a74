// The mod's jobs, each started through the example's own start code. The tests in this one class
// run one at a time, since the plug-in, the stand-ins and Harmony hold static state.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMod1;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so every test gets its own
/// output buffer and console.
/// </summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// The real output is saved here so Dispose can put it back after Start has redirected the
    /// console.
    /// </summary>
    private readonly TextWriter m_stdout = Console.Out;
    /// <summary>
    /// Output from Start and from every Run piles up in this one buffer; Run cuts out only what its
    /// own command added.
    /// </summary>
    private readonly StringWriter m_out = new StringWriter();
    private Terminal m_console;

    /// <summary>
    /// Both shortcuts read the plug-in's statics, so they only hold meaningful values after Start
    /// has run.
    /// </summary>
    private static Plugin Mod => Plugin.Instance;
    private static GameObject Kindred => Plugin.Instance.s_kindredPrefab;

    /// <summary>Starts the game with this .cfg text and returns what it printed.</summary>
    private string Start(string cfg = "")
    {
        // The game starts in a new process; here the last start's statics are cleared first.
        new Harmony("tests").UnpatchAll("com.caldavia.kindred.patch");
        // Each static list would otherwise keep entries from the last start: for example, the
        // three-zone count and the single non-player character checked below would both grow.
        Character.GetAllCharacters().Clear();
        Terminal.commands.Clear();
        SpawnSystem.s_instances.Clear();
        CreatureManager.Instance.Creatures.Clear();
        PrefabManager.Instance.Prefabs.Clear();
        // The config file is written before the game starts so that the plug-in reads this text;
        // an empty string leaves every setting at its default.
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "com.caldavia.valheimmod1.cfg"), cfg);
        // The console is redirected before starting, so that the load log, warnings and errors
        // land in m_out.
        Console.SetOut(m_out);
        m_console = Program.StartGame();
        return m_out.ToString();
    }

    private string Run(string line)
    {
        // The buffer length before the command marks where its output starts; for example, if 120
        // characters were already there, only the text from index 120 on is returned.
        int from = m_out.GetStringBuilder().Length;
        m_console.TryRunCommand(line);
        return m_out.ToString().Substring(from);
    }

    public void Dispose() => Console.SetOut(m_stdout);

    [Fact]
    public void LoadingTheModPreparesBowAndKindredAndAppliesPatches()
    {
        // This sets two combat values and one AI value; everything else keeps its default.
        string log = Start("[Kindred.Combat]\narrowVelocity = 3\narrowAccuracyDeg = 1.5\n[Kindred.AI]\nviewRange = 30\n");

        Assert.Contains("[Info:Custom Kindred Mod]   - assets/kindred/kindred_ragdoll.prefab", log);
        Assert.Contains("[Kindred] Creature registered.", log);
        Assert.Contains("[Kindred] Custom Kindred Mod loaded successfully.", log);
        var bow = Mod.s_bowItem.m_itemData.m_shared;
        Assert.Equal(("Kindred Bow", 45f), (bow.m_name, bow.m_damages.m_pierce));
        // Velocity 3 and accuracy 1.5 come from the config; the minimum velocity is expected at 1
        // and the minimum accuracy at 3.
        Assert.Equal((3f, 1f, 1.5f, 3f), (bow.m_attack.m_projectileVel, bow.m_attack.m_projectileVelMin,
            bow.m_attack.m_projectileAccuracy, bow.m_attack.m_projectileAccuracyMin));

        var hum = Kindred.GetComponent<Humanoid>();
        Assert.Equal(("Kindred", Character.Faction.ForestMonsters, 80f), (hum.m_name, hum.m_faction, hum.m_health));
        Assert.Equal("EyePos", hum.m_eye.name);
        Assert.Same(Mod.s_bowItem.gameObject, Assert.Single(hum.m_defaultItems));
        GameObject ragdoll = Assert.Single(hum.m_deathEffects.m_effectPrefabs).m_prefab;
        Assert.Equal("Kindred_ragdoll", ragdoll.name);
        Assert.Equal(120f, Kindred.GetComponent<Tameable>().m_tamingTime);
        var ai = Kindred.GetComponent<MonsterAI>();
        // viewRange 30 comes from the config, while hearRange 10, no fleeing when not alerted and
        // a flee threshold of 0 are the defaults.
        Assert.Equal((30f, 10f, false, 0f), (ai.m_viewRange, ai.m_hearRange, ai.m_fleeIfNotAlerted, ai.m_fleeIfLowHealth));
        var proc = Kindred.GetComponent<Procreation>();
        // With no offspringPrefab set, the Kindred breeds copies of itself with a cap of 16.
        Assert.Equal((4, 16, Kindred), (proc.m_requiredLovePoints, proc.m_maxCreatures, proc.m_offspring));

        Assert.Same(Kindred, Assert.Single(CreatureManager.Instance.Creatures).Prefab);
        // The ragdoll is the only prefab handed to PrefabManager, and the mod patches exactly two
        // methods.
        Assert.Same(ragdoll, Assert.Single(PrefabManager.Instance.Prefabs));
        Assert.Equal(2, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.caldavia.kindred.patch")));
    }

    [Fact]
    public void WorldInitBorrowsFromVanillaAndRegistersCommands()
    {
        // Choosing Boar as offspring also changes the cap to 8 and takes Boar's love and birth
        // effects.
        Start("[Kindred.Breeding]\noffspringPrefab = Boar\n");

        var vanillaBow = ObjectDB.instance.GetItemPrefab("Bow").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        var attack = Mod.s_bowItem.m_itemData.m_shared.m_attack;
        Assert.Same(vanillaBow.m_attackProjectile, attack.m_attackProjectile);
        Assert.Same(vanillaBow.m_triggerEffect, attack.m_triggerEffect);

        var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<Character>();
        var hum = Kindred.GetComponent<Humanoid>();
        Assert.Same(greydwarf.m_critHitEffects, hum.m_critHitEffects);
        Assert.Same(greydwarf.m_hitEffects, hum.m_hitEffects);
        Assert.Same(greydwarf.m_backstabHitEffects, hum.m_backstabHitEffects);

        var ai = Kindred.GetComponent<MonsterAI>();
        Assert.Equal(new[] { "Carrot", "Mushroom" }, ai.m_consumeItems.Select(i => i.name));
        Assert.Equal((8f, 2.5f), (ai.m_consumeSearchRange, ai.m_consumeRange));

        var drops = Kindred.GetComponent<CharacterDrop>().m_drops;
        // The two drops are a sure drop (chance 1) and a bonus drop (chance 0.2), and both drop
        // the same mead.
        Assert.Equal(new[] { 1f, 0.2f }, drops.Select(d => d.m_chance));
        Assert.All(drops, d => Assert.Equal("MeadHealthMinor", d.m_prefab.name));

        var rag = PrefabManager.Instance.Prefabs[0].GetComponent<Ragdoll>();
        Assert.Equal((3f, true), (rag.m_ttl, rag.m_dropItems));
        Assert.Same(ZNetScene.instance.GetPrefab("Greydwarf_ragdoll").GetComponent<Ragdoll>().m_removeEffect, rag.m_removeEffect);

        var boar = ZNetScene.instance.GetPrefab("Boar");
        var proc = Kindred.GetComponent<Procreation>();
        Assert.Equal((boar, 8), (proc.m_offspring, proc.m_maxCreatures));
        Assert.Same(boar.GetComponent<Procreation>().m_loveEffects, proc.m_loveEffects);
        Assert.Same(boar.GetComponent<Procreation>().m_birthEffects, proc.m_birthEffects);

        Assert.Equal(new[] { "kindredstatus", "spawnkindred" }, Terminal.commands.Keys.OrderBy(k => k));
    }

    [Fact]
    public void EveryZoneGetsTheKindredSpawnEntryOnce()
    {
        Start("[Kindred.Spawn]\nbiomes = BlackForest,Meadows\nspawnIntervalSec = 0.1\ngroupSizeMin = 3\ngroupSizeMax = 1\n");

        // StartGame leaves three spawn systems, and each must hold exactly one Kindred entry.
        Assert.Equal(3, SpawnSystem.s_instances.Count);
        foreach (var zone in SpawnSystem.s_instances)
        {
            var entry = Assert.Single(zone.m_spawnLists.SelectMany(l => l.m_spawners), s => s.m_prefab == Kindred);
            Assert.Equal(("KindredSpawn", Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows, 2),
                (entry.m_name, entry.m_biome, entry.m_maxSpawned));
            // The configured interval of 0.1 is stored as 0.25, although the status line below
            // still prints 0.1s. A minimum of 3 above a maximum of 1 leaves both ends at 3.
            Assert.Equal((0.25f, 3, 3), (entry.m_spawnInterval, entry.m_groupSizeMin, entry.m_groupSizeMax));
        }
        // The biomes are printed as Meadows, BlackForest, even though the config lists them in the
        // other order.
        Assert.StartsWith("Spawn: own entry in 3 zones (biomes Meadows, BlackForest, interval 0.1s", Run("kindredstatus"));

        // A system that wakes again keeps its one entry.
        SpawnSystem first = SpawnSystem.s_instances[0];
        // Awake is private, so it is invoked through reflection. Afterwards the zone must still
        // have two lists, its own and the injected one, and the injection count must stay at 3.
        typeof(SpawnSystem).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(first, null);
        Assert.Equal(2, first.m_spawnLists.Count);
        Assert.Equal(3, Mod.s_spawnInjectedLists);

        // After a restart with spawning off, each zone keeps only its own Greydwarf entry.
        Start("[Kindred.Spawn]\nenableSpawn = false\n");
        Assert.All(SpawnSystem.s_instances, zone => Assert.Equal("Greydwarf", Assert.Single(zone.m_spawnLists.SelectMany(l => l.m_spawners)).m_name));
    }

    [Fact]
    public void SpawnKindredClonesTheKindredAheadOfThePlayer()
    {
        Start();
        // The player stands at x=2 and faces +x. The clone is expected at (7, 1, 0): 5 units ahead
        // and 1 unit up.
        Player.m_localPlayer.transform.position = new Vector3(2f, 0f, 0f);
        Player.m_localPlayer.transform.forward = new Vector3(1f, 0f, 0f);

        Assert.StartsWith("Kindred spawned! (Kindred(Clone))", Run("spawnkindred"));
        var clone = Assert.Single(Character.GetAllCharacters(), c => !c.IsPlayer());
        Assert.Equal("(7.00, 1.00, 0.00)", clone.transform.position.ToString());
    }

    [Fact]
    public void KindredStatusReportsEachLoadedKindred()
    {
        Start();
        Assert.Contains("No Kindred found among loaded characters.", Run("kindredstatus"));

        Run("spawnkindred");
        string status = Run("kindredstatus");
        // The same offset of 5 ahead and 1 up puts the clone √26 ≈ 5.10 away from the player,
        // which prints as 5.1.
        Assert.Contains("Kindred #1: dist=5.1 alerted=False", status);
        Assert.Contains("consume: list=2 [Carrot,Mushroom,]", status);
        // ready=False because the clone's ZDO has no tamed value and the stub's
        // ReadyForProcreation requires a tamed character. pop=1/16 counts just this one clone.
        Assert.Contains("breeding: love=0/4 pregnant=False ready=False pop=1/16(internal, head cap ~8) partners=0(need >=2)", status);
        Assert.Contains("inventory: Kindred Bow(E); ", status);
    }

    [Fact]
    public void MissingBundleStopsAwakeWithoutPatchesOrCommands()
    {
        // The bundle is a file named kindred next to the plug-in assembly. The finally block moves
        // it back so that later tests still find it.
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "kindred");
        File.Move(bundle, bundle + ".away");
        string log;
        try { log = Start(); }
        finally { File.Move(bundle + ".away", bundle); }

        Assert.Contains("[Error:Custom Kindred Mod] [Kindred] Bundle file not found at: " + bundle, log);
        Assert.Contains("[Error:Custom Kindred Mod] [Kindred] Failed to load asset bundle!", log);
        Assert.DoesNotContain("loaded successfully", log);
        // No method may have any patch owner and no command may be registered, since Awake stops
        // before either step.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Count > 0);
        Assert.Empty(Terminal.commands);
    }

    [Fact]
    public void UnparsableBiomeFallsBackToBlackForest()
    {
        // Enum names are case-sensitive here.
        string log = Start("[Kindred.Spawn]\nbiomes = blackforest\n");
        Assert.Contains("[Warning:Custom Kindred Mod] [Kindred] Cannot parse biomes 'blackforest' — fallback to BlackForest.", log);
        Assert.Equal(Heightmap.Biome.BlackForest, Mod.SpawnBiomes);
    }

    [Fact]
    public void BreedingOffRemovesProcreation()
    {
        // With breeding off, the Procreation component is removed outright, so the status output
        // has no breeding line.
        Start("[Kindred.Breeding]\nenableBreeding = false\n");
        Assert.Null(Kindred.GetComponent<Procreation>());
        Assert.DoesNotContain("breeding:", Run("spawnkindred") + Run("kindredstatus"));
    }

    [Theory]
    [InlineData("0.5", 10f, 4, 60f)]   // below 1 acts as 1
    [InlineData("4", 2.5f, 1, 15f)]
    [InlineData("100", 0.25f, 1, 1f)]  // every value at its floor
    public void SpeedMultiplierDividesBreedingPaceDownToItsFloors(string speed, float interval, int love, float pregnancy)
    {
        Start("[Kindred.Breeding]\nspeedMultiplier = " + speed + "\n");
        var proc = Kindred.GetComponent<Procreation>();
        Assert.Equal((interval, love, pregnancy), (proc.m_updateInterval, proc.m_requiredLovePoints, proc.m_pregnancyDuration));
    }

    [Fact]
    public void NoBonusChanceLeavesASingleMeadDrop()
    {
        // A bonus chance of 0 removes the second drop, and an amount of 2 sets both ends of the
        // one drop that is left.
        Start("[Kindred.Drop]\nmeadBonusChance = 0\nmeadAmount = 2\n");
        var drop = Assert.Single(Kindred.GetComponent<CharacterDrop>().m_drops);
        Assert.Equal((1f, 2, 2), (drop.m_chance, drop.m_amountMin, drop.m_amountMax));
    }

    [Fact]
    public void UnknownTameFoodOnlyWarns()
    {
        // The blank entry between the commas is skipped without a warning, Stone is warned about,
        // and only Carrot ends up on the food list.
        string log = Start("[Kindred.Taming]\ntameFoods = Carrot, ,Stone\n");
        Assert.Contains("[Warning:Custom Kindred Mod] [Kindred] Tame food 'Stone' not found in ObjectDB.", log);
        Assert.Equal("Carrot", Assert.Single(Kindred.GetComponent<MonsterAI>().m_consumeItems).name);
    }

    [Fact]
    public void CommandsWithoutAPlayerAnswerWithTheirErrorLine()
    {
        Start();
        // Player.Awake set this static field; clearing it sends both commands down their error
        // path, which prints one line ending in a newline.
        Player.m_localPlayer = null;
        Assert.Equal("Error: Player or Prefab missing!" + Environment.NewLine, Run("spawnkindred"));
        Assert.Equal("Error: no local player." + Environment.NewLine, Run("kindredstatus"));
    }
}
