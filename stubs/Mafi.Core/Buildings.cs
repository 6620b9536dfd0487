// Stand-in for the game's buildings (fuel stations, farms, settlements) and world protos, for running the mod here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Population;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core.Buildings.FuelStations
{
    public class FuelStationProto : LayoutEntityProto
    {
        public ProductProto FuelProduct { get; }
        public Quantity FuelCapacity { get; }
        public string IconPath { get; }

        public FuelStationProto(ID id, Str strings, EntityLayout layout, EntityCostsTpl costs, string prefabPath, ProductProto fuelProduct,
            Quantity fuelCapacity, string iconPath) : base(id, strings, layout, costs, prefabPath)
        {
            FuelProduct = fuelProduct;
            FuelCapacity = fuelCapacity;
            IconPath = iconPath;
        }
    }

    /// <summary>Builds a fuel station proto from a base station, replacing what the calls set.</summary>
    public class FuelStationProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public FuelStationProtoBuilder(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public State Start(string name, StaticEntityProto.ID id, FuelStationProto baseStation) => new State(m_protosDb, name, id, baseStation);

        public class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly string m_name;
            private readonly StaticEntityProto.ID m_id;
            private readonly FuelStationProto m_base;
            private string m_description;
            private ProductProto m_fuel;
            private EntityLayout m_layout;
            private string m_iconPath;

            internal State(ProtosDb protosDb, string name, StaticEntityProto.ID id, FuelStationProto baseStation)
            {
                m_protosDb = protosDb;
                m_name = name;
                m_id = id;
                m_base = baseStation;
                m_fuel = baseStation.FuelProduct;
                m_layout = baseStation.Layout;
                m_iconPath = baseStation.IconPath;
            }

            public State Description(string description)
            {
                m_description = description;
                return this;
            }

            public State SetFuel(ProductProto.ID fuel)
            {
                m_fuel = m_protosDb.GetOrThrow<ProductProto>(fuel);
                return this;
            }

            public State SetLayout(params string[] rows)
            {
                m_layout = new EntityLayout(m_protosDb, rows);
                return this;
            }

            public State SetCustomIconPath(string iconPath)
            {
                m_iconPath = iconPath;
                return this;
            }

            public FuelStationProto BuildAndAdd()
            {
                return m_protosDb.Add(new FuelStationProto(m_id, Proto.CreateStr(m_id, m_name, m_description), m_layout, m_base.Costs,
                    m_base.PrefabPath, m_fuel, m_base.FuelCapacity, m_iconPath));
            }
        }
    }

    /// <summary>Stores fuel that arrives at its input ports and refuels the trucks that come to it.</summary>
    public class FuelStation : LayoutEntity, IEntityWithPorts, IEntityWithSimUpdate
    {
        private readonly List<Truck> m_waitingTrucks = new List<Truck>();

        public new FuelStationProto Prototype => (FuelStationProto)base.Prototype;
        public Quantity StoredFuel { get; private set; }

        public FuelStation(EntityId id, FuelStationProto prototype) : base(id, prototype)
        {
        }

        public void RequestRefuel(Truck truck)
        {
            m_waitingTrucks.Add(truck);
        }

        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortToken sourcePort)
        {
            if (pq.Product != Prototype.FuelProduct)
            {
                return pq.Quantity;
            }
            Quantity accepted = Quantity.Min(pq.Quantity, Prototype.FuelCapacity - StoredFuel);
            StoredFuel += accepted;
            return pq.Quantity - accepted;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SimUpdate()
        {
            foreach (Truck truck in m_waitingTrucks)
            {
                Quantity drawn = Quantity.Min(StoredFuel, truck.FuelMissing);
                truck.AddFuel(drawn);
                StoredFuel -= drawn;
            }
            m_waitingTrucks.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy()
        {
            m_waitingTrucks.Clear();
        }
    }
}

namespace Mafi.Core.Buildings.Farms
{
    public class CropProto : Proto
    {
        public ProductQuantity ProductProduced { get; }
        public int DaysToGrow { get; }

        public CropProto(ID id, Str strings, ProductQuantity productProduced, int daysToGrow) : base(id, strings)
        {
            ProductProduced = productProduced;
            DaysToGrow = daysToGrow;
        }
    }

    public class FarmProto : LayoutEntityProto
    {
        public bool IsGreenhouse { get; }

        public FarmProto(ID id, Str strings, EntityLayout layout, EntityCostsTpl costs, string prefabPath, bool isGreenhouse)
            : base(id, strings, layout, costs, prefabPath)
        {
            IsGreenhouse = isGreenhouse;
        }
    }

    /// <summary>A growing crop; its yield follows the average fertility of its growth days.</summary>
    public class Crop
    {
        private int m_daysGrown;
        private int m_fertilitySum;

        public CropProto Prototype { get; }
        public int DaysRemaining => Prototype.DaysToGrow - m_daysGrown;
        public bool IsStarted => m_daysGrown > 0;

        public Crop(CropProto prototype)
        {
            Prototype = prototype;
        }

        public void RecordGrowthDay(Percent fertility)
        {
            m_daysGrown++;
            m_fertilitySum += fertility.Points;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProductQuantity Harvest()
        {
            int avgFertility = m_daysGrown == 0 ? 0 : m_fertilitySum / m_daysGrown;
            ProductQuantity produced = Prototype.ProductProduced;
            return produced.Product.WithQuantity(produced.Quantity.ScaledBy(new Percent(avgFertility)));
        }
    }

    /// <summary>A farm: its crop grows one day at each new day and is harvested and replanted when grown.</summary>
    public class Farm : LayoutEntity, IEntityWithPorts
    {
        private const int INPUT_CAPACITY = 100;
        private const int DAYS_PER_YEAR = 360;
        private readonly Dictionary<ProductProto, Quantity> m_inputs = new Dictionary<ProductProto, Quantity>();
        private ProductQuantity[] m_avgYieldPerYear = new ProductQuantity[0];

        public new FarmProto Prototype => (FarmProto)base.Prototype;
        public Option<Crop> CurrentCrop { get; private set; }
        /// <summary>
        /// Fertility is fixed at a hundred percent in this stub, so harvests and yield estimates
        /// use the crop's full output. In the game, a farm's fertility changes as crops are grown
        /// and fertilizer is supplied.
        /// </summary>
        public Percent Fertility { get; } = Percent.Hundred;
        public Quantity HarvestedTotal { get; private set; }

        public Farm(EntityId id, FarmProto prototype, Calendar calendar) : base(id, prototype)
        {
            calendar.NewDay += onNewDay;
        }

        public void PlantCrop(CropProto crop)
        {
            CurrentCrop = Option.Some(new Crop(crop));
            recomputeYieldEstimates();
        }

        /// <summary>Takes up to a hundred of each product arriving at its ports.</summary>
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPortToken sourcePort)
        {
            m_inputs.TryGetValue(pq.Product, out Quantity stored);
            Quantity accepted = Quantity.Min(pq.Quantity, new Quantity(INPUT_CAPACITY) - stored);
            m_inputs[pq.Product] = stored + accepted;
            return pq.Quantity - accepted;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onNewDay()
        {
            if (!CurrentCrop.HasValue)
            {
                return;
            }
            CurrentCrop.Value.RecordGrowthDay(Fertility);
            if (CurrentCrop.Value.DaysRemaining <= 0)
            {
                harvestCropNow();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void harvestCropNow()
        {
            ProductQuantity harvested = CurrentCrop.Value.Harvest();
            HarvestedTotal += harvested.Quantity;
            PlantCrop(CurrentCrop.Value.Prototype);
        }

        /// <summary>The yield of the current crop at the farm's fertility.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProductQuantity GetCurrentYieldEstimate()
        {
            return CurrentCrop.HasValue ? yieldAtFertility(CurrentCrop.Value.Prototype) : default;
        }

        private ProductQuantity yieldAtFertility(CropProto crop)
        {
            return crop.ProductProduced.Product.WithQuantity(crop.ProductProduced.Quantity.ScaledBy(Fertility));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void recomputeYieldEstimates()
        {
            ProductQuantity estimate = yieldAtFertility(CurrentCrop.Value.Prototype);
            int harvestsPerYear = DAYS_PER_YEAR / CurrentCrop.Value.Prototype.DaysToGrow;
            m_avgYieldPerYear = new[] { estimate.Product.WithQuantity(estimate.Quantity.Value * harvestsPerYear) };
        }

        public IReadOnlyList<ProductQuantity> AvgYieldPerYear => m_avgYieldPerYear;
    }

    /// <summary>Tells which products a farm's ports carry.</summary>
    public class FarmPortProductResolver
    {
        private readonly ProtosDb m_protosDb;

        public FarmPortProductResolver(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public ImmutableArray<ProductProto> GetPortProducts(FarmProto proto, char portName) => getOutputPortProduct(proto, portName);

        /// <summary>The products of every crop for an output port of the farm; nothing for any other port.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImmutableArray<ProductProto> getOutputPortProduct(FarmProto proto, char portName)
        {
            foreach (IoPortTemplate port in proto.Layout.Ports)
            {
                if (port.Spec.Name == portName && port.Spec.Type == IoPortType.Output)
                {
                    var products = new List<ProductProto>();
                    foreach (CropProto crop in m_protosDb.All<CropProto>())
                    {
                        products.Add(crop.ProductProduced.Product);
                    }
                    return products.ToImmutableArray();
                }
            }
            return ImmutableArray<ProductProto>.Empty;
        }
    }
}

namespace Mafi.Core.Population
{
    public class FoodCategoryProto : Proto
    {
        public FoodCategoryProto(ID id, Str strings) : base(id, strings)
        {
        }
    }

    public class FoodProto : Proto
    {
        public ProductProto Product { get; }
        public FoodCategoryProto FoodCategory { get; }

        public FoodProto(ID id, Str strings, ProductProto product, FoodCategoryProto foodCategory) : base(id, strings)
        {
            Product = product;
            FoodCategory = foodCategory;
        }
    }
}

namespace Mafi.Core.Buildings.Settlements
{
    /// <summary>A settlement proto; its foods are the ones known when it was registered.</summary>
    public class SettlementProto : EntityProto
    {
        public ImmutableArray<FoodProto> FoodTypes { get; }

        public SettlementProto(ID id, Str strings, EntityCostsTpl costs, string prefabPath, ImmutableArray<FoodProto> foodTypes)
            : base(id, strings, costs, prefabPath)
        {
            FoodTypes = foodTypes;
        }
    }

    /// <summary>A settlement; it sets up its food needs by category when it is built.</summary>
    public class Settlement : Entity
    {
        public class FoodCategoryData
        {
            public FoodCategoryProto Prototype { get; }
            public ImmutableArray<FoodData> FoodTypes = ImmutableArray<FoodData>.Empty;

            public FoodCategoryData(FoodCategoryProto prototype)
            {
                Prototype = prototype;
            }
        }

        public class FoodData
        {
            public FoodProto Food { get; }
            public FoodCategoryData Category { get; }

            public FoodData(FoodProto food, FoodCategoryData category)
            {
                Food = food;
                Category = category;
            }
        }

        private readonly Dict<ProductProto, FoodData> m_foodTypesMap = new Dict<ProductProto, FoodData>();
        private ImmutableArray<FoodCategoryData> m_foodCategories = ImmutableArray<FoodCategoryData>.Empty;

        public new SettlementProto Prototype => (SettlementProto)base.Prototype;
        public ImmutableArray<FoodCategoryData> FoodCategories => m_foodCategories;

        public Settlement(EntityId id, SettlementProto prototype) : base(id, prototype)
        {
            initNeeds();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initNeeds()
        {
            var categories = new List<FoodCategoryData>();
            foreach (FoodProto food in Prototype.FoodTypes)
            {
                FoodCategoryData category = categories.Find(c => c.Prototype == food.FoodCategory);
                if (category == null)
                {
                    category = new FoodCategoryData(food.FoodCategory);
                    categories.Add(category);
                }
                var data = new FoodData(food, category);
                category.FoodTypes = category.FoodTypes.Add(data);
                m_foodTypesMap.Add(food.Product, data);
            }
            m_foodCategories = categories.ToImmutableArray();
        }
    }
}

namespace Mafi.Core.World.Contracts
{
    public class ContractProto : Proto
    {
        public ProductQuantity ProductToBuy { get; }
        public ProductQuantity ProductToPayWith { get; }
        public Upoints UpointsPerMonth { get; }
        public Upoints UpointsPer100ProductsBought { get; }
        public int MinReputationRequired { get; }

        public ContractProto(ID id, ProductQuantity productToBuy, ProductQuantity productToPayWith, Upoints upointsPerMonth,
            Upoints upointsPer100ProductsBought, int minReputationRequired) : base(id, CreateStr(id, id.Value))
        {
            ProductToBuy = productToBuy;
            ProductToPayWith = productToPayWith;
            UpointsPerMonth = upointsPerMonth;
            UpointsPer100ProductsBought = upointsPer100ProductsBought;
            MinReputationRequired = minReputationRequired;
        }
    }
}

namespace Mafi.Core.World.Entities
{
    using Mafi.Core.World.Contracts;

    public class WorldMapVillageProto : EntityProto
    {
        public ImmutableArray<ContractProto> Contracts { get; set; } = ImmutableArray<ContractProto>.Empty;

        public WorldMapVillageProto(ID id, Str strings) : base(id, strings, new EntityCostsTpl.Builder().Build(), null)
        {
        }
    }
}
