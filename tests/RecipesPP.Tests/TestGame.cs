using System;
using System.IO;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecipesPP.Tests
{
    /// <summary>
    /// The game booted once for all tests, as the host does: the base game registers first, then the
    /// mod; Harmony patches are process-wide. Settings files go to a temporary folder.
    /// </summary>
    internal static class TestGame
    {
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "RecipesPP.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly ProtosDb Db = new ProtosDb();
        public static readonly RecipesPPMod Mod = new RecipesPPMod();
        public static readonly AssetsDb Assets = new AssetsDb();
        public static readonly Calendar Calendar = new Calendar();
        private static int s_lastId = 1000;

        static TestGame()
        {
            // The settings folder must exist: for a missing one the runtime gives no path at all.
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            var registrator = new ProtoRegistrator(Db);
            new BaseMod().RegisterPrototypes(registrator);
            Mod.RegisterPrototypes(registrator);
            Mod.Initialize(new GameSession("Test save"));
        }

        public static EntityId NextId() => new EntityId(++s_lastId);

        public static T Get<T>(Proto.ID id) where T : Proto => Db.GetOrThrow<T>(id);

        /// <summary>Registers a prefab with one renderer per material, each on its own child.</summary>
        public static void RegisterPrefab(string path, params (string Child, Material Material)[] parts)
        {
            var root = new GameObject(path);
            foreach ((string child, Material material) in parts)
            {
                var go = new GameObject(child);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            Assets.RegisterPrefab(path, root);
        }
    }
}
