// Stand-in for the game's vehicles and their protos (Mafi.Core.Entities.Dynamic, Mafi.Core.Vehicles.*), for running the mod here.
using System;
using System.Numerics;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities.Dynamic
{
    /// <summary>
    /// Driving protos hold DrivingData and an optional fuel tank, and FuelTankProtoBuilder.Start
    /// ignores the vehicle id it is given. SetProduct resolves the product through GetOrThrow, so
    /// the product must already be registered. A truck State starts from the base truck's driving
    /// data, tank, product offsets and icon, and the setters replace these. BuildAndAdd always
    /// keeps the base truck's costs, prefab and capacity. SetFuelTank hands its function the shared
    /// tank builder and wraps the result as present. Truck.FuelMissing is the tank capacity minus
    /// the fuel, so a 40 tank holding 15 gives 25, and it is zero when the truck has no tank.
    /// </summary>
    public abstract class DynamicEntityProto : EntityProto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);

        protected DynamicEntityProto(ID id, Str strings, EntityCostsTpl costs, string prefabPath) : base(id, strings, costs, prefabPath)
        {
        }
    }

    public abstract class DrivingEntityProto : DynamicEntityProto
    {
        public DrivingData DrivingData { get; }
        public Option<FuelTankProto> FuelTankProto { get; }

        protected DrivingEntityProto(ID id, Str strings, EntityCostsTpl costs, string prefabPath, DrivingData drivingData,
            Option<FuelTankProto> fuelTankProto) : base(id, strings, costs, prefabPath)
        {
            DrivingData = drivingData;
            FuelTankProto = fuelTankProto;
        }
    }

    public class DrivingData
    {
        public RelTile1f MaxForwardsSpeed { get; }
        public RelTile1f MaxBackwardsSpeed { get; }
        public Percent SteeringSpeedMult { get; }
        public RelTile1f Acceleration { get; }
        public RelTile1f Braking { get; }
        public AngleDegrees1f MaxSteeringAngle { get; }
        public AngleDegrees1f MaxSteeringSpeed { get; }
        public Fix32 BrakingConservativness { get; }
        public RelTile1f SteeringAxleOffset { get; }
        public RelTile1f NonSteeringAxleOffset { get; }

        public DrivingData(RelTile1f maxForwardsSpeed, RelTile1f maxBackwardsSpeed, Percent steeringSpeedMult, RelTile1f acceleration,
            RelTile1f braking, AngleDegrees1f maxSteeringAngle, AngleDegrees1f maxSteeringSpeed, Fix32 brakingConservativness,
            RelTile1f steeringAxleOffset, RelTile1f nonSteeringAxleOffset, Fix32 offsetSpeedByAngle, RelTile1f reverseSpeedOffset)
        {
            MaxForwardsSpeed = maxForwardsSpeed;
            MaxBackwardsSpeed = maxBackwardsSpeed;
            SteeringSpeedMult = steeringSpeedMult;
            Acceleration = acceleration;
            Braking = braking;
            MaxSteeringAngle = maxSteeringAngle;
            MaxSteeringSpeed = maxSteeringSpeed;
            BrakingConservativness = brakingConservativness;
            SteeringAxleOffset = steeringAxleOffset;
            NonSteeringAxleOffset = nonSteeringAxleOffset;
        }
    }

    /// <summary>A vehicle's tank: which product it burns, how much it holds and how long a full tank lasts.</summary>
    public class FuelTankProto
    {
        public ProductProto Product { get; }
        public Quantity Capacity { get; }
        public Duration Duration { get; }
        public Duration ReserveDuration { get; }

        public FuelTankProto(ProductProto product, Quantity capacity, Duration duration, Duration reserveDuration)
        {
            Product = product;
            Capacity = capacity;
            Duration = duration;
            ReserveDuration = reserveDuration;
        }
    }

    public class FuelTankProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public FuelTankProtoBuilder(ProtosDb protosDb)
        {
            m_protosDb = protosDb;
        }

        public State Start(DynamicEntityProto.ID vehicleId) => new State(m_protosDb);

        public class State
        {
            private readonly ProtosDb m_protosDb;
            private Duration m_reserve;
            private ProductProto m_product;
            private Quantity m_capacity;
            private Duration m_duration;

            internal State(ProtosDb protosDb)
            {
                m_protosDb = protosDb;
            }

            public State SetReserve(Duration reserve)
            {
                m_reserve = reserve;
                return this;
            }

            public State SetProduct(ProductProto.ID product, Quantity capacity, Duration duration)
            {
                m_product = m_protosDb.GetOrThrow<ProductProto>(product);
                m_capacity = capacity;
                m_duration = duration;
                return this;
            }

            public FuelTankProto BuildTank() => new FuelTankProto(m_product, m_capacity, m_duration, m_reserve);
        }
    }
}

namespace Mafi.Core.Vehicles
{
    /// <summary>A group of vehicles shown together; it is unlocked when research unlocks one of its vehicles.</summary>
    public class VehicleGroupProto : Proto
    {
        public ImmutableArray<DynamicEntityProto> Vehicles { get; }

        public VehicleGroupProto(ID id, Str strings, ImmutableArray<DynamicEntityProto> vehicles) : base(id, strings)
        {
            Vehicles = vehicles;
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public class FlatBedAttachmentProto
    {
        public static class Gfx
        {
            /// <summary>Where the products sit on the flat bed of the T2 truck.</summary>
            public static ImmutableArray<Vector3> ProductOffsetsTruckT2() => ImmutableArray.Create(
                new Vector3(-0.9f, 1.1f, 0f), new Vector3(0f, 1.1f, 0f), new Vector3(0.9f, 1.1f, 0f));
        }
    }

    public class TruckProto : DrivingEntityProto
    {
        public Quantity Capacity { get; }
        public ImmutableArray<Vector3> ProductOffsets { get; }
        public string IconPath { get; }

        public TruckProto(ID id, Str strings, EntityCostsTpl costs, string prefabPath, DrivingData drivingData, Option<FuelTankProto> fuelTank,
            Quantity capacity, ImmutableArray<Vector3> productOffsets, string iconPath)
            : base(id, strings, costs, prefabPath, drivingData, fuelTank)
        {
            Capacity = capacity;
            ProductOffsets = productOffsets;
            IconPath = iconPath;
        }
    }

    /// <summary>Builds a truck proto from a base truck, replacing what the calls set.</summary>
    public class TruckProtoBuilder
    {
        public ProtosDb ProtosDb { get; }
        private readonly FuelTankProtoBuilder m_fuelTankBuilder;

        public TruckProtoBuilder(ProtosDb protosDb, FuelTankProtoBuilder fuelTankBuilder)
        {
            ProtosDb = protosDb;
            m_fuelTankBuilder = fuelTankBuilder;
        }

        public State Start(string name, DynamicEntityProto.ID id, TruckProto baseTruck) => new State(this, name, id, baseTruck);

        public class State
        {
            private readonly TruckProtoBuilder m_builder;
            private readonly string m_name;
            private readonly DynamicEntityProto.ID m_id;
            private readonly TruckProto m_base;
            private string m_description;
            private DrivingData m_drivingData;
            private Option<FuelTankProto> m_fuelTank;
            private ImmutableArray<Vector3> m_productOffsets;
            private string m_iconPath;

            internal State(TruckProtoBuilder builder, string name, DynamicEntityProto.ID id, TruckProto baseTruck)
            {
                m_builder = builder;
                m_name = name;
                m_id = id;
                m_base = baseTruck;
                m_drivingData = baseTruck.DrivingData;
                m_fuelTank = baseTruck.FuelTankProto;
                m_productOffsets = baseTruck.ProductOffsets;
                m_iconPath = baseTruck.IconPath;
            }

            public State Description(string description)
            {
                m_description = description;
                return this;
            }

            public State SetDrivingData(Func<TruckProtoBuilder, DrivingData> drivingData)
            {
                m_drivingData = drivingData(m_builder);
                return this;
            }

            public State SetFuelTank(Func<FuelTankProtoBuilder, FuelTankProto> fuelTank)
            {
                m_fuelTank = Option.Some(fuelTank(m_builder.m_fuelTankBuilder));
                return this;
            }

            public State SetProductOffsets(ImmutableArray<Vector3> productOffsets)
            {
                m_productOffsets = productOffsets;
                return this;
            }

            public State SetCustomIconPath(string iconPath)
            {
                m_iconPath = iconPath;
                return this;
            }

            public TruckProto BuildAndAdd()
            {
                return m_builder.ProtosDb.Add(new TruckProto(m_id, Proto.CreateStr(m_id, m_name, m_description), m_base.Costs,
                    m_base.PrefabPath, m_drivingData, m_fuelTank, m_base.Capacity, m_productOffsets, m_iconPath));
            }
        }
    }

    /// <summary>A truck in the world; it carries fuel in its tank.</summary>
    public class Truck : Entity
    {
        public new TruckProto Prototype => (TruckProto)base.Prototype;
        public Quantity Fuel { get; private set; }
        public Quantity FuelMissing => Prototype.FuelTankProto.HasValue ? Prototype.FuelTankProto.Value.Capacity - Fuel : Quantity.Zero;

        public Truck(EntityId id, TruckProto prototype) : base(id, prototype)
        {
        }

        public void AddFuel(Quantity quantity)
        {
            Fuel += quantity;
        }
    }
}

namespace Mafi.Core.Vehicles.Excavators
{
    using Mafi.Core.Vehicles.Trucks;

    public class ExcavatorProto : DrivingEntityProto
    {
        public class Gfx
        {
            public readonly string PrefabPath;
            public readonly RelTile1f FrontContactPtsOffset;
            public readonly RelTile1f RearContactPtsOffset;
            public readonly string DustParticles;
            public readonly string ExhaustParticlesSpec;
            public readonly string EngineSoundPath;
            public readonly string MovementSoundPath;
            public readonly string CabinModelName;
            public readonly string LeftTrackModelName;
            public readonly string RightTrackModelName;
            public readonly float SpacingBetweenTracks;
            public readonly float TrackTextureLength;
            public readonly string IdleStateName;
            public readonly string PileParentPath;
            public readonly string PileModelName;
            public readonly ImmutableArray<string> DigSounds;
            public readonly ImmutableArray<string> DumpSounds;
            public readonly Option<string> CustomIconPath;
            public readonly float CabinAngleCompensation;

            public Gfx(string prefabPath, RelTile1f frontContactPtsOffset, RelTile1f rearContactPtsOffset, string dustParticles,
                string exhaustParticlesSpec, string engineSoundPath, string movementSoundPath, string cabinModelName, string leftTrackModelName,
                string rightTrackModelName, float spacingBetweenTracks, float trackTextureLength, string idleStateName, string pileParentPath,
                string pileModelName, ImmutableArray<string> digSounds, ImmutableArray<string> dumpSounds, Option<string> customIconPath,
                float cabinAngleCompensation)
            {
                PrefabPath = prefabPath;
                FrontContactPtsOffset = frontContactPtsOffset;
                RearContactPtsOffset = rearContactPtsOffset;
                DustParticles = dustParticles;
                ExhaustParticlesSpec = exhaustParticlesSpec;
                EngineSoundPath = engineSoundPath;
                MovementSoundPath = movementSoundPath;
                CabinModelName = cabinModelName;
                LeftTrackModelName = leftTrackModelName;
                RightTrackModelName = rightTrackModelName;
                SpacingBetweenTracks = spacingBetweenTracks;
                TrackTextureLength = trackTextureLength;
                IdleStateName = idleStateName;
                PileParentPath = pileParentPath;
                PileModelName = pileModelName;
                DigSounds = digSounds;
                DumpSounds = dumpSounds;
                CustomIconPath = customIconPath;
                CabinAngleCompensation = cabinAngleCompensation;
            }
        }

        public RelTile3i EntitySize { get; }
        /// <summary>How fast the cabin turns.</summary>
        public AngleDegrees1f RotatingCabinDriverProto { get; }
        public Quantity Capacity { get; }
        public RelTile1f MinMiningDistance { get; }
        public RelTile1f MaxMiningDistance { get; }
        public ImmutableArray<RelTile1f> MinedThicknessByDistance { get; }
        public ImmutableArray<string> MineAnimations { get; }
        public ImmutableArray<string> DumpAnimations { get; }
        public RelTile1f PathFindingParams { get; }
        public ImmutableArray<RelTile1f> DisruptionByDistance { get; }
        public int VehicleQuotaCost { get; }
        public RelTile1f MaxMiningOceanDepth { get; }
        public readonly Gfx Graphics;
        private readonly Func<TruckProto, bool> m_isTruckSupportedFunc;

        public ExcavatorProto(ID id, Str strings, RelTile3i entitySize, EntityCostsTpl costs, DrivingData drivingData,
            AngleDegrees1f rotatingCabinDriverProto, Quantity capacity, RelTile1f minMiningDistance, RelTile1f maxMiningDistance,
            ImmutableArray<RelTile1f> minedThicknessByDistance, ImmutableArray<string> mineAnimations, ImmutableArray<string> dumpAnimations,
            Option<FuelTankProto> fuelTankProto, RelTile1f pathFindingParams, ImmutableArray<RelTile1f> disruptionByDistance,
            Duration mineTileDuration, Func<TruckProto, bool> isTruckSupportedFunc, Gfx graphics, Option<DrivingEntityProto> nextTier,
            int vehicleQuotaCost, RelTile1f maxMiningOceanDepth)
            : base(id, strings, costs, graphics.PrefabPath, drivingData, fuelTankProto)
        {
            EntitySize = entitySize;
            RotatingCabinDriverProto = rotatingCabinDriverProto;
            Capacity = capacity;
            MinMiningDistance = minMiningDistance;
            MaxMiningDistance = maxMiningDistance;
            MinedThicknessByDistance = minedThicknessByDistance;
            MineAnimations = mineAnimations;
            DumpAnimations = dumpAnimations;
            PathFindingParams = pathFindingParams;
            DisruptionByDistance = disruptionByDistance;
            m_isTruckSupportedFunc = isTruckSupportedFunc;
            Graphics = graphics;
            VehicleQuotaCost = vehicleQuotaCost;
            MaxMiningOceanDepth = maxMiningOceanDepth;
        }

        public bool IsTruckSupported(TruckProto truck) => m_isTruckSupportedFunc(truck);
    }
}
