// Stand-in for the game's research tree (Mafi.Core.Research), for running the mod here.
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Research
{
    /// <summary>
    /// Research nodes are built through a State that collects parents, grid position and the ids to
    /// unlock, and BuildAndAdd registers the finished node. Each unlock call resolves its id
    /// through GetOrThrow at once, so the unlocked proto must be registered before the node that
    /// names it. AddProductIcon records nothing here. ResearchManager.FinishResearch unlocks the
    /// node and each unit, then scans every VehicleGroupProto and unlocks any group that contains
    /// that unit.
    /// </summary>
    public class ResearchNodeProto : Proto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);
        public int Difficulty { get; }
        public Vector2i GridPosition { get; set; }
        public ImmutableArray<ResearchNodeProto> Parents { get; }
        /// <summary>The protos that finishing this research unlocks.</summary>
        public ImmutableArray<Proto.ID> Units { get; }

        public ResearchNodeProto(ID id, Str strings, int difficulty, Vector2i gridPosition, ImmutableArray<ResearchNodeProto> parents,
            ImmutableArray<Proto.ID> units) : base(id, strings)
        {
            Difficulty = difficulty;
            GridPosition = gridPosition;
            Parents = parents;
            Units = units;
        }
    }

    public class ResearchNodeProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public ResearchNodeProtoBuilder(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public State Start(string name, ResearchNodeProto.ID id, int difficulty, string translationComment) =>
            new State(m_protosDb, name, id, difficulty, translationComment);

        public class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly string m_name;
            private readonly ResearchNodeProto.ID m_id;
            private readonly int m_difficulty;
            private readonly string m_translationComment;
            private string m_description;
            private Vector2i m_gridPosition;
            private readonly List<ResearchNodeProto> m_parents = new List<ResearchNodeProto>();
            private readonly List<Proto.ID> m_units = new List<Proto.ID>();

            internal State(ProtosDb protosDb, string name, ResearchNodeProto.ID id, int difficulty, string translationComment)
            {
                m_protosDb = protosDb;
                m_name = name;
                m_id = id;
                m_difficulty = difficulty;
                m_translationComment = translationComment;
            }

            public State Description(string description, string translationComment)
            {
                m_description = description;
                return this;
            }

            public State SetGridPosition(Vector2i position)
            {
                m_gridPosition = position;
                return this;
            }

            public State AddParents(params ResearchNodeProto[] parents)
            {
                m_parents.AddRange(parents);
                return this;
            }

            public State AddMachineToUnlock(MachineProto.ID id) => addUnit(id);

            public State AddRecipeToUnlock(RecipeProto.ID id) => addUnit(id);

            public State AddLayoutEntityToUnlock(StaticEntityProto.ID id) => addUnit(id);

            public State AddVehicleToUnlock(DynamicEntityProto.ID id) => addUnit(id);

            public State AddProductIcon(ProductProto.ID id)
            {
                return this;
            }

            private State addUnit(Proto.ID id)
            {
                m_protosDb.GetOrThrow<Proto>(id);
                m_units.Add(id);
                return this;
            }

            public ResearchNodeProto BuildAndAdd()
            {
                return m_protosDb.Add(new ResearchNodeProto(m_id, Proto.CreateStr(m_id, m_name, m_description, m_translationComment),
                    m_difficulty, m_gridPosition, m_parents.ToImmutableArray(), m_units.ToImmutableArray()));
            }
        }
    }

    /// <summary>Finishes research: the node and what it unlocks become unlocked, and so does each vehicle group of an unlocked vehicle.</summary>
    public class ResearchManager
    {
        private readonly ProtosDb m_protosDb;

        public ResearchManager(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public void FinishResearch(ResearchNodeProto node)
        {
            node.SetUnlockedState(true);
            foreach (Proto.ID unitId in node.Units)
            {
                Proto unit = m_protosDb.GetOrThrow<Proto>(unitId);
                unit.SetUnlockedState(true);
                foreach (VehicleGroupProto group in m_protosDb.All<VehicleGroupProto>())
                {
                    if (group.Vehicles.Contains(unit))
                    {
                        group.SetUnlockedState(true);
                    }
                }
            }
        }
    }
}
