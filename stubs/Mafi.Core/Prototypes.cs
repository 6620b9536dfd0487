// Stand-in for the game's prototype database (Mafi.Core.Prototypes, Mafi.Core.Mods), for running the mod here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core.Prototypes
{
    /// <summary>
    /// Protos keep an id, display strings and an unlock flag that starts false and changes only
    /// through SetUnlockedState. ProtosDb indexes protos by id and also keeps insertion order,
    /// which All and Filter follow and return as fresh lists. Add here throws on any repeated id,
    /// whatever replaceExisting says. TryGetProto gives false both for an unknown id and for a
    /// proto of another type. ProtoRegistrator gives every builder the same ProtosDb, and passes
    /// the fuel tank builder to the truck builder. GameSession and Calendar raise their events only
    /// when Save or AdvanceDay is called.
    /// </summary>
    public class Proto
    {
        public readonly record struct ID(string Value)
        {
            public override string ToString() => Value;
        }

        public readonly struct Str
        {
            public readonly string Name;
            public readonly string DescShort;
            public readonly string TranslationComment;

            public Str(string name, string descShort, string translationComment)
            {
                Name = name;
                DescShort = descShort;
                TranslationComment = translationComment;
            }
        }

        public ID Id { get; }
        public Str Strings { get; }
        /// <summary>Protos start locked; research unlocks them.</summary>
        public bool IsUnlocked { get; private set; }

        public Proto(ID id, Str strings)
        {
            Id = id;
            Strings = strings;
        }

        public static Str CreateStr(ID id, string name, string descShort = null, string translationComment = null)
        {
            return new Str(name, descShort, translationComment);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUnlockedState(bool isUnlocked)
        {
            IsUnlocked = isUnlocked;
        }

        public override string ToString() => Id.Value;
    }

    public enum AllSubcategoryPolicy
    {
        EnabledAndDefault,
    }

    public class ToolbarCategoryProto : Proto
    {
        public readonly float Order;
        public readonly AllSubcategoryPolicy? AllSubcategoryPolicy;
        public readonly ToolbarCategoryProto ParentCategory;

        public ToolbarCategoryProto(ID id, Str strings, float order, string iconPath, bool isTransportCategory, string shortcutId,
            AllSubcategoryPolicy? allSubcategoryPolicy, string tooltip, ToolbarCategoryProto parentCategory) : base(id, strings)
        {
            Order = order;
            AllSubcategoryPolicy = allSubcategoryPolicy;
            ParentCategory = parentCategory;
        }
    }

    /// <summary>All protos by id, in the order they were added.</summary>
    public class ProtosDb
    {
        private readonly Dictionary<Proto.ID, Proto> m_byId = new Dictionary<Proto.ID, Proto>();
        private readonly List<Proto> m_ordered = new List<Proto>();

        public T Add<T>(T proto, bool replaceExisting = false) where T : Proto
        {
            if (m_byId.ContainsKey(proto.Id))
            {
                throw new InvalidOperationException($"Proto '{proto.Id}' is already registered.");
            }
            m_ordered.Add(proto);
            m_byId[proto.Id] = proto;
            return proto;
        }

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : Proto
        {
            proto = m_byId.TryGetValue(id, out Proto found) ? found as T : null;
            return proto != null;
        }

        public T GetOrThrow<T>(Proto.ID id) where T : Proto
        {
            return TryGetProto(id, out T proto) ? proto
                : throw new InvalidOperationException($"Proto '{id}' of type {typeof(T).Name} was not found.");
        }

        public IEnumerable<T> All<T>() where T : Proto => m_ordered.OfType<T>().ToList();

        public IEnumerable<T> Filter<T>(Func<T, bool> predicate) where T : Proto => All<T>().Where(predicate).ToList();
    }
}

namespace Mafi.Core.Mods
{
    /// <summary>What the game calls on a mod: its registration, then its initialisation for a game.</summary>
    public interface IMod
    {
        void RegisterPrototypes(ProtoRegistrator registrator);

        void Initialize(GameSession session);
    }

    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public class ProtoRegistrator
    {
        public ProtosDb PrototypesDb { get; }
        public MachineProtoBuilder MachineProtoBuilder { get; }
        public RecipeProtoBuilder RecipeProtoBuilder { get; }
        public ResearchNodeProtoBuilder ResearchNodeProtoBuilder { get; }
        public FuelTankProtoBuilder FuelTankProtoBuilder { get; }
        public TruckProtoBuilder TruckProtoBuilder { get; }
        public FuelStationProtoBuilder FuelStationProtoBuilder { get; }

        public ProtoRegistrator(ProtosDb protosDb)
        {
            PrototypesDb = protosDb;
            MachineProtoBuilder = new MachineProtoBuilder(protosDb);
            RecipeProtoBuilder = new RecipeProtoBuilder(protosDb);
            ResearchNodeProtoBuilder = new ResearchNodeProtoBuilder(protosDb);
            FuelTankProtoBuilder = new FuelTankProtoBuilder(protosDb);
            TruckProtoBuilder = new TruckProtoBuilder(protosDb, FuelTankProtoBuilder);
            FuelStationProtoBuilder = new FuelStationProtoBuilder(protosDb);
        }
    }
}

namespace Mafi.Core
{
    /// <summary>The loaded game: its name, and the event raised each time it is saved.</summary>
    public class GameSession
    {
        public string GameName { get; }
        public event Action GameSaved;

        public GameSession(string gameName)
        {
            GameName = gameName;
        }

        public void Save()
        {
            GameSaved?.Invoke();
        }
    }

    /// <summary>The game's calendar; entities that work by days listen to NewDay.</summary>
    public class Calendar
    {
        public event Action NewDay;

        public void AdvanceDay()
        {
            NewDay?.Invoke();
        }
    }
}
