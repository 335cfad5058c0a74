// Stand-in for Jotunn, the modding library, which no registry serves: its creature and prefab
// registries record what the plug-in hands them, and ZNetScene lists that when the world starts.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public string Name;
        public string Group;
        public Character.Faction Faction;
    }
}

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public CustomCreature(GameObject prefab, bool fixReference, CreatureConfig creatureConfig) { Prefab = prefab; }
    }
}

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        public readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        /// <summary>False for a creature without a prefab or with a prefab name already added.</summary>
        public bool AddCreature(CustomCreature creature)
        {
            if (creature.Prefab == null || Creatures.Any(c => c.Prefab.name == creature.Prefab.name)) return false;
            Creatures.Add(creature);
            return true;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public readonly List<GameObject> Prefabs = new List<GameObject>();
        public void AddPrefab(GameObject prefab) => Prefabs.Add(prefab);
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Plugin.cs uses this namespace but calls none of its extensions.</summary>
    public static class GameObjectExtensions { }
}
