// Stand-in for the game's Unity layer (assets and entity views), for running the mod here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using UnityEngine;

namespace Mafi.Unity
{
    /// <summary>The prefabs that the host loaded, by asset path.</summary>
    public class AssetsDb
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public void RegisterPrefab(string prefabPath, GameObject prefab)
        {
            m_prefabs[prefabPath] = prefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetSharedPrefab(string prefabPath, out GameObject prefab, bool logWhenMissing = true)
        {
            prefab = null;
            if (prefabPath != null && m_prefabs.TryGetValue(prefabPath, out prefab))
            {
                return true;
            }
            if (logWhenMissing)
            {
                System.Console.Error.WriteLine($"Prefab '{prefabPath}' was not found.");
            }
            return false;
        }

        /// <summary>A copy of the prefab at the path, or an empty object named after it when there is none.</summary>
        internal GameObject InstantiatePrefab(string prefabPath)
        {
            return TryGetSharedPrefab(prefabPath, out GameObject prefab) ? Object.Instantiate(prefab) : new GameObject(prefabPath);
        }
    }
}

namespace Mafi.Unity.Entities
{
    /// <summary>The view of an entity in the scene.</summary>
    public class EntityMb : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Initialize(IEntity entity)
        {
        }
    }

    /// <summary>Builds the view of an entity that has no factory of its own, from its proto's prefab.</summary>
    public class EntityMbFactory
    {
        private readonly AssetsDb m_assetsDb;

        public EntityMbFactory(AssetsDb assetsDb)
        {
            m_assetsDb = assetsDb;
        }

        public EntityMb Create(IEntity entity)
        {
            EntityMb mb = m_assetsDb.InstantiatePrefab(entity.Prototype.PrefabPath).AddComponent<EntityMb>();
            mb.Initialize(entity);
            return mb;
        }
    }
}

namespace Mafi.Unity.Entities.Static
{
    using Mafi.Unity.Entities;

    public class LayoutEntityModelFactory
    {
        private readonly AssetsDb m_assetsDb;

        public LayoutEntityModelFactory(AssetsDb assetsDb)
        {
            m_assetsDb = assetsDb;
        }

        /// <summary>The model of a layout entity, made from its proto's prefab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Create(LayoutEntityProto proto)
        {
            return m_assetsDb.InstantiatePrefab(proto.PrefabPath);
        }
    }

    public class MachineMb : EntityMb
    {
    }

    public class MachineMbFactory
    {
        private readonly LayoutEntityModelFactory m_modelFactory;

        public MachineMbFactory(LayoutEntityModelFactory modelFactory)
        {
            m_modelFactory = modelFactory;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Component Create(Machine entity)
        {
            MachineMb mb = m_modelFactory.Create(entity.Prototype).AddComponent<MachineMb>();
            mb.Initialize(entity);
            return mb;
        }
    }
}
