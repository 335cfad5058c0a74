// The start: the host's part and no more, over the stand-ins in stubs/. BepInEx adds the plug-in to
// a GameObject, the game starts a small world, and every line typed on standard input runs as a
// console command until input ends.
using System;
using UnityEngine;
using ValheimMod1;

public static class Program
{
    public static void Main()
    {
        Terminal console = StartGame();
        string line;
        while ((line = Console.ReadLine()) != null)
            console.TryRunCommand(line);
    }

    /// <summary>Loads the plug-in and starts the world; returns the game console.</summary>
    public static Terminal StartGame()
    {
        // BepInEx: Unity runs the plug-in's Awake as the component is added.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // The vanilla prefabs the mod looks up by name.
        GameObject arrow = Prefab("bow_projectile");
        arrow.AddComponent<Projectile>();
        GameObject bow = Item("Bow");
        bow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack
        {
            m_attackProjectile = arrow,
            m_triggerEffect = Effects("sfx_bow_fire"),
            m_startEffect = Effects("sfx_bow_draw")
        };

        var greydwarf = Prefab("Greydwarf").AddComponent<Humanoid>();
        greydwarf.m_name = "Greydwarf";
        greydwarf.m_hitEffects = Effects("vfx_greydwarf_hit");
        greydwarf.m_critHitEffects = Effects("fx_crit");
        greydwarf.m_backstabHitEffects = Effects("fx_backstab");

        GameObject boar = Prefab("Boar");
        boar.AddComponent<Character>().m_name = "Boar";
        var breeding = boar.AddComponent<Procreation>();
        breeding.m_birthEffects = Effects("vfx_boar_birth");
        breeding.m_loveEffects = Effects("vfx_boar_love");

        GameObject ragdoll = Prefab("Greydwarf_ragdoll");
        ragdoll.AddComponent<Ragdoll>().m_removeEffect = Effects("vfx_corpse_destruction");

        // The world: the game's main object wakes once its data is set, ObjectDB ahead of ZNetScene.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ObjectDB>().m_items.AddRange(new[] { bow, Item("Carrot"), Item("Mushroom"), Item("MeadHealthMinor") });
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { arrow, greydwarf.gameObject, boar, ragdoll });
        main.SetActive(true);

        // A few zones, each with its own SpawnSystem holding a vanilla list.
        for (int i = 0; i < 3; i++)
        {
            var zone = new GameObject("Zone" + i);
            zone.SetActive(false);
            var vanilla = zone.AddComponent<SpawnSystemList>();
            vanilla.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greydwarf", m_prefab = greydwarf.gameObject, m_biome = Heightmap.Biome.BlackForest });
            zone.AddComponent<SpawnSystem>().m_spawnLists.Add(vanilla);
            zone.SetActive(true);
        }

        // The local player stands at the origin facing +Z.
        new GameObject("Player").AddComponent<Player>();
        return new GameObject("Console").AddComponent<Terminal>();
    }

    // Inactive, so Unity wakes none of its components, as with the game's own prefabs.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject Item(string name)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant() };
        return go;
    }

    private static EffectList Effects(string prefab) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(prefab) } } };
}
