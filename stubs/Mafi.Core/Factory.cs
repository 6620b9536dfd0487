// Stand-in for the game's machines and recipes (Mafi.Core.Factory.*), for running the mod here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Factory.ComputingPower
{
    public interface IComputingConsumingEntity
    {
        Computing ComputingRequired { get; }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public class MachineProto : LayoutEntityProto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);
        public Electricity ElectricityConsumed { get; }
        public Computing ComputingConsumed { get; }
        public ImmutableArray<Proto.ID> Categories { get; }
        public ImmutableArray<RecipeProto> Recipes { get; private set; } = ImmutableArray<RecipeProto>.Empty;

        public MachineProto(ID id, Str strings, EntityLayout layout, EntityCostsTpl costs, string prefabPath, Electricity electricityConsumed,
            Computing computingConsumed, ImmutableArray<Proto.ID> categories) : base(id, strings, layout, costs, prefabPath)
        {
            ElectricityConsumed = electricityConsumed;
            ComputingConsumed = computingConsumed;
            Categories = categories;
        }

        internal void AddRecipe(RecipeProto recipe)
        {
            Recipes = Recipes.Add(recipe);
        }
    }

    public class MachineProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public MachineProtoBuilder(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public State Start(string name, MachineProto.ID id, string translationComment) => new State(m_protosDb, name, id, translationComment);

        public class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly string m_name;
            private readonly MachineProto.ID m_id;
            private readonly string m_translationComment;
            private string m_description;
            private EntityCostsTpl m_costs = new EntityCostsTpl.Builder().Build();
            private Electricity m_electricity;
            private Computing m_computing;
            private ImmutableArray<Proto.ID> m_categories = ImmutableArray<Proto.ID>.Empty;
            private string[] m_layout = new string[0];
            private string m_prefabPath;

            internal State(ProtosDb protosDb, string name, MachineProto.ID id, string translationComment)
            {
                m_protosDb = protosDb;
                m_name = name;
                m_id = id;
                m_translationComment = translationComment;
            }

            /// <summary>
            /// The translation comment is dropped here. The game's builder keeps it with the
            /// description's translatable string.
            /// </summary>
            public State Description(string description, string translationComment)
            {
                m_description = description;
                return this;
            }

            public State SetCost(EntityCostsTpl.Builder costs)
            {
                m_costs = costs.Build();
                return this;
            }

            public State SetElectricityConsumption(Electricity electricity)
            {
                m_electricity = electricity;
                return this;
            }

            public State SetComputingConsumption(Computing computing)
            {
                m_computing = computing;
                return this;
            }

            public State SetCategories(params Proto.ID[] categories)
            {
                m_categories = ImmutableArray.Create(categories);
                return this;
            }

            public State SetLayout(params string[] rows)
            {
                m_layout = rows;
                return this;
            }

            public State SetPrefabPath(string prefabPath)
            {
                m_prefabPath = prefabPath;
                return this;
            }

            /// <summary>
            /// The animation params are ignored in this stub. The game's builder stores them on the
            /// machine proto.
            /// </summary>
            public State SetAnimationParams(AnimationParams animationParams)
            {
                return this;
            }

            /// <summary>
            /// The sound path is ignored in this stub. The game's builder stores it on the machine
            /// proto.
            /// </summary>
            public State SetMachineSound(string soundPath)
            {
                return this;
            }

            /// <summary>
            /// The icon path is ignored in this stub, so the built machine proto has no custom
            /// icon. The game's builder stores it.
            /// </summary>
            public State SetCustomIconPath(string iconPath)
            {
                return this;
            }

            public MachineProto BuildAndAdd()
            {
                return m_protosDb.Add(new MachineProto(m_id, Proto.CreateStr(m_id, m_name, m_description, m_translationComment),
                    new EntityLayout(m_protosDb, m_layout), m_costs, m_prefabPath, m_electricity, m_computing, m_categories));
            }
        }
    }

    /// <summary>
    /// A machine in the world. Its ports fill its input buffers; each update it works on its recipe in
    /// progress or starts the first recipe whose inputs are all there.
    /// </summary>
    public class Machine : LayoutEntity, IEntityWithPorts, IEntityWithSimUpdate, IComputingConsumingEntity
    {
        private readonly Dictionary<ProductProto, Quantity> m_inputs = new Dictionary<ProductProto, Quantity>();
        private readonly Dictionary<ProductProto, Quantity> m_outputs = new Dictionary<ProductProto, Quantity>();
        private int m_progressTicks;

        public new MachineProto Prototype => (MachineProto)base.Prototype;
        public Option<RecipeProto> LastRecipeInProgress { get; private set; }
        public bool IsWorking { get; private set; }

        public Machine(EntityId id, MachineProto prototype) : base(id, prototype)
        {
        }

        public Computing ComputingRequired
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return IsWorking ? Prototype.ComputingConsumed : Computing.Zero; }
        }

        public Quantity GetInputQuantity(ProductProto product) => m_inputs.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        public Quantity GetOutputQuantity(ProductProto product) => m_outputs.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        /// <summary>Takes a recipe input arriving at one of the recipe's ports, up to twice what the recipe uses.</summary>
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortToken sourcePort)
        {
            int capacity = 0;
            foreach (RecipeProto recipe in Prototype.Recipes)
            {
                foreach (RecipeProduct input in recipe.AllInputs)
                {
                    if (input.Product == pq.Product && (input.Ports == "*" || input.Ports.IndexOf(sourcePort.Name) >= 0))
                    {
                        capacity = System.Math.Max(capacity, 2 * input.Quantity.Value);
                    }
                }
            }
            Quantity accepted = Quantity.Min(pq.Quantity, new Quantity(System.Math.Max(0, capacity - GetInputQuantity(pq.Product).Value)));
            m_inputs[pq.Product] = GetInputQuantity(pq.Product) + accepted;
            return pq.Quantity - accepted;
        }

        /// <summary>
        /// In this stub a machine works with no electricity or workers, and its outputs only pile
        /// up in m_outputs, never leaving through output ports. In the game, a machine stops
        /// without power and pushes its outputs out through its ports.
        /// </summary>
        public void SimUpdate()
        {
            if (IsWorking)
            {
                m_progressTicks++;
                if (m_progressTicks >= LastRecipeInProgress.Value.Duration.Ticks)
                {
                    foreach (RecipeProduct output in LastRecipeInProgress.Value.AllOutputs)
                    {
                        m_outputs[output.Product] = GetOutputQuantity(output.Product) + output.Quantity;
                    }
                    IsWorking = false;
                }
                return;
            }
            foreach (RecipeProto recipe in Prototype.Recipes)
            {
                bool hasInputs = true;
                foreach (RecipeProduct input in recipe.AllInputs)
                {
                    hasInputs &= GetInputQuantity(input.Product).Value >= input.Quantity.Value;
                }
                if (!hasInputs)
                {
                    continue;
                }
                foreach (RecipeProduct input in recipe.AllInputs)
                {
                    m_inputs[input.Product] = GetInputQuantity(input.Product) - input.Quantity;
                }
                LastRecipeInProgress = Option.Some(recipe);
                IsWorking = true;
                m_progressTicks = 0;
                return;
            }
        }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    using Mafi.Core.Factory.Machines;

    public readonly record struct RecipeProduct(ProductProto Product, Quantity Quantity, string Ports);

    public class RecipeProto : Proto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);
        public MachineProto Machine { get; }
        public ImmutableArray<RecipeProduct> AllInputs { get; }
        public ImmutableArray<RecipeProduct> AllOutputs { get; }
        public Duration Duration { get; }
        public Percent PowerMultiplier { get; }
        public bool HasSourceProductsConversionLoss { get; }

        public RecipeProto(ID id, Str strings, MachineProto machine, ImmutableArray<RecipeProduct> allInputs,
            ImmutableArray<RecipeProduct> allOutputs, Duration duration, Percent powerMultiplier, bool hasSourceProductsConversionLoss)
            : base(id, strings)
        {
            Machine = machine;
            AllInputs = allInputs;
            AllOutputs = allOutputs;
            Duration = duration;
            PowerMultiplier = powerMultiplier;
            HasSourceProductsConversionLoss = hasSourceProductsConversionLoss;
        }
    }

    public class RecipeProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public RecipeProtoBuilder(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public State Start(string name, RecipeProto.ID id, MachineProto machine) => new State(m_protosDb, name, id, machine);

        public class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly string m_name;
            private readonly RecipeProto.ID m_id;
            private readonly MachineProto m_machine;
            private readonly List<RecipeProduct> m_inputs = new List<RecipeProduct>();
            private readonly List<RecipeProduct> m_outputs = new List<RecipeProduct>();
            private Duration m_duration;
            private Percent m_powerMultiplier = Percent.Hundred;
            private bool m_conversionLoss = true;

            internal State(ProtosDb protosDb, string name, RecipeProto.ID id, MachineProto machine)
            {
                m_protosDb = protosDb;
                m_name = name;
                m_id = id;
                m_machine = machine;
            }

            public State AddInput(int quantity, ProductProto.ID product, string ports = "*")
            {
                m_inputs.Add(new RecipeProduct(m_protosDb.GetOrThrow<ProductProto>(product), new Quantity(quantity), ports));
                return this;
            }

            public State AddOutput(int quantity, ProductProto.ID product, string ports = "*")
            {
                m_outputs.Add(new RecipeProduct(m_protosDb.GetOrThrow<ProductProto>(product), new Quantity(quantity), ports));
                return this;
            }

            public State SetPowerMultiplier(Percent multiplier)
            {
                m_powerMultiplier = multiplier;
                return this;
            }

            public State DisableSourceProductsConversionLoss()
            {
                m_conversionLoss = false;
                return this;
            }

            public State SetDuration(Duration duration)
            {
                m_duration = duration;
                return this;
            }

            public RecipeProto BuildAndAdd()
            {
                RecipeProto recipe = m_protosDb.Add(new RecipeProto(m_id, Proto.CreateStr(m_id, m_name), m_machine,
                    m_inputs.ToImmutableArray(), m_outputs.ToImmutableArray(), m_duration, m_powerMultiplier, m_conversionLoss));
                m_machine.AddRecipe(recipe);
                return recipe;
            }
        }
    }
}
