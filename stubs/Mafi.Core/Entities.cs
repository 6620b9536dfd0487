// Stand-in for the game's entities and their protos (Mafi.Core.Entities.*), for running the mod here.
using System;
using System.Collections.Generic;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities
{
    public readonly record struct EntityId(int Value);

    public interface IEntity
    {
        EntityProto Prototype { get; }
    }

    public interface IEntityWithSimUpdate
    {
        void SimUpdate();
    }

    public abstract class EntityProto : Proto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);
        public EntityCostsTpl Costs { get; }
        public string PrefabPath { get; }

        protected EntityProto(Proto.ID id, Str strings, EntityCostsTpl costs, string prefabPath) : base(id, strings)
        {
            Costs = costs;
            PrefabPath = prefabPath;
        }
    }

    public abstract class Entity : IEntity
    {
        public EntityId Id { get; }
        public EntityProto Prototype { get; }

        protected Entity(EntityId id, EntityProto prototype)
        {
            Id = id;
            Prototype = prototype;
        }

        protected virtual void OnDestroy()
        {
        }
    }

    /// <summary>Construction products, workers and maintenance of an entity.</summary>
    public class EntityCostsTpl
    {
        public readonly ImmutableArray<(ProductProto.ID Product, int Quantity)> Products;
        public readonly int Workers;
        public readonly (ProductProto.ID Product, int Quantity) Maintenance;

        public EntityCostsTpl(ImmutableArray<(ProductProto.ID, int)> products, int workers, (ProductProto.ID, int) maintenance)
        {
            Products = products;
            Workers = workers;
            Maintenance = maintenance;
        }

        public class Builder
        {
            private readonly List<(ProductProto.ID, int)> m_products = new List<(ProductProto.ID, int)>();
            private int m_workers;
            private (ProductProto.ID, int) m_maintenance;

            public Builder AddProduct(ProductProto.ID product, int quantity)
            {
                m_products.Add((product, quantity));
                return this;
            }

            public Builder Workers(int workers)
            {
                m_workers = workers;
                return this;
            }

            public Builder SetMaintenance(ProductProto.ID product, int quantityPerMonth)
            {
                m_maintenance = (product, quantityPerMonth);
                return this;
            }

            public EntityCostsTpl Build() => new EntityCostsTpl(m_products.ToImmutableArray(), m_workers, m_maintenance);
        }
    }
}

namespace Mafi.Core.Entities.Animations
{
    public class AnimationParams
    {
        /// <summary>
        /// The speed argument is ignored here and the returned params carry nothing. The game's
        /// AnimationParams keeps the loop speed for the machine's animation.
        /// </summary>
        public static AnimationParams Loop(Percent speed) => new AnimationParams();
    }
}

namespace Mafi.Core.Entities.Static
{
    public abstract class StaticEntityProto : Mafi.Core.Entities.EntityProto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);

        protected StaticEntityProto(Proto.ID id, Str strings, Mafi.Core.Entities.EntityCostsTpl costs, string prefabPath)
            : base(id, strings, costs, prefabPath)
        {
        }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    /// <summary>
    /// The tiles and ports of a layout entity, parsed from rows of three-character tiles: "[n]" is a
    /// building tile, "A#>" an input port A (letter, shape, arrow towards the building) and ">#X"
    /// an output port X (arrow away from the building, shape, letter).
    /// </summary>
    public class EntityLayout
    {
        public readonly ImmutableArray<IoPortTemplate> Ports;

        public EntityLayout(ProtosDb protosDb, params string[] rows)
        {
            var shapes = new Dictionary<char, IoPortShapeProto>();
            foreach (IoPortShapeProto shape in protosDb.All<IoPortShapeProto>())
            {
                shapes[shape.LayoutChar] = shape;
            }
            var ports = new List<IoPortTemplate>();
            for (int y = 0; y < rows.Length; y++)
            {
                for (int x = 0; x + 3 <= rows[y].Length; x += 3)
                {
                    string tile = rows[y].Substring(x, 3);
                    bool isInput = char.IsLetter(tile[0]) && IsArrow(tile[2]);
                    bool isOutput = IsArrow(tile[0]) && char.IsLetter(tile[2]);
                    // Tiles that are not ports, such as "[3]", are skipped, so this layout holds
                    // only ports. The game's layout also records every building tile and its
                    // height.
                    if (!(isInput || isOutput) || !shapes.TryGetValue(tile[1], out IoPortShapeProto portShape))
                    {
                        continue;
                    }
                    var spec = new PortSpec(isInput ? tile[0] : tile[2], isInput ? IoPortType.Input : IoPortType.Output, portShape, false);
                    ports.Add(new IoPortTemplate(spec, new RelTile3i(x / 3, -y, 0), ArrowDirection(isInput ? tile[2] : tile[0])));
                }
            }
            Ports = ports.ToImmutableArray();
        }

        private static bool IsArrow(char c) => c == '>' || c == '<' || c == '^' || c == 'v';

        private static Direction90 ArrowDirection(char arrow) =>
            new Direction90(arrow == '>' ? 0 : arrow == '^' ? 1 : arrow == '<' ? 2 : 3);
    }

    public abstract class LayoutEntityProto : StaticEntityProto
    {
        public readonly EntityLayout Layout;
        public readonly ImmutableArray<IoPortTemplate> InputPorts;

        protected LayoutEntityProto(Proto.ID id, Str strings, EntityLayout layout, Mafi.Core.Entities.EntityCostsTpl costs, string prefabPath)
            : base(id, strings, costs, prefabPath)
        {
            Layout = layout;
            var inputs = new List<IoPortTemplate>();
            foreach (IoPortTemplate port in layout.Ports)
            {
                if (port.Spec.Type == IoPortType.Input)
                {
                    inputs.Add(port);
                }
            }
            InputPorts = inputs.ToImmutableArray();
        }
    }

    /// <summary>An entity placed from a layout; its ports come from the proto's layout when it is built.</summary>
    public abstract class LayoutEntity : Mafi.Core.Entities.Entity
    {
        public new LayoutEntityProto Prototype => (LayoutEntityProto)base.Prototype;
        public ImmutableArray<IoPort> Ports { get; }

        protected LayoutEntity(Mafi.Core.Entities.EntityId id, LayoutEntityProto prototype) : base(id, prototype)
        {
            var ports = new List<IoPort>();
            foreach (IoPortTemplate template in prototype.Layout.Ports)
            {
                ports.Add(new IoPort((IEntityWithPorts)this, template.Spec));
            }
            Ports = ports.ToImmutableArray();
        }

        public IoPort GetPort(char name)
        {
            foreach (IoPort port in Ports)
            {
                if (port.Spec.Name == name)
                {
                    return port;
                }
            }
            throw new InvalidOperationException($"{Prototype.Id} has no port {name}.");
        }
    }
}

namespace Mafi.Core.Ports
{
    public interface IEntityWithPorts
    {
        /// <summary>Takes what it can of the products arriving at one of its ports and returns what it did not take.</summary>
        Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortToken sourcePort);
    }
}

namespace Mafi.Core.Ports.Io
{
    public enum IoPortType
    {
        Input,
        Output,
    }

    public class IoPortShapeProto : Proto
    {
        public readonly char LayoutChar;

        public IoPortShapeProto(ID id, Str strings, char layoutChar) : base(id, strings)
        {
            LayoutChar = layoutChar;
        }
    }

    public readonly record struct PortSpec(char Name, IoPortType Type, IoPortShapeProto Shape, bool CanOnlyConnectToTransports);

    public readonly record struct IoPortTemplate(PortSpec Spec, RelTile3i RelativePosition, Direction90 RelativeDirection);

    /// <summary>Names the port of the receiving entity that the products arrive at.</summary>
    public readonly record struct IoPortToken(char Name);

    public class IoPort
    {
        public IEntityWithPorts Owner { get; }
        public PortSpec Spec { get; }
        public IoPort ConnectedPort { get; private set; }
        public IoPortToken Token => new IoPortToken(Spec.Name);
        public bool IsConnectedAsOutput => ConnectedPort != null && Spec.Type == IoPortType.Output;

        public IoPort(IEntityWithPorts owner, PortSpec spec)
        {
            Owner = owner;
            Spec = spec;
        }

        public void Connect(IoPort other)
        {
            ConnectedPort = other;
            other.ConnectedPort = this;
        }
    }

    public readonly struct IoPortData
    {
        private readonly IoPort m_port;

        public IoPortData(IoPort port)
        {
            m_port = port;
        }

        /// <summary>Offers the products to the connected port and returns what it took.</summary>
        public Quantity SendAsMuchAs(ProductQuantity pq)
        {
            IoPort target = m_port.ConnectedPort;
            if (target == null)
            {
                return Quantity.Zero;
            }
            return pq.Quantity - target.Owner.ReceiveAsMuchAsFromPort(pq, target.Token);
        }
    }
}
