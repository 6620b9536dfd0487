/*
 * Registers a battery-fuelled fuel station, six trucks and a huge excavator as prototypes. Each
 * one is copied from a base prototype found in the database, with charged cells as its fuel.
 * RegisterData builds the station first. It then builds each vehicle through startBatteryTruck,
 * which gives the tank the base truck's capacity and duration through makeBatteryFuelTank, or
 * through createExcavatorBattery. The resulting array feeds both the vehicle group and the
 * research node's unlock list. Base prototypes and BatteryData ids are looked up with GetOrThrow,
 * so they must already be in the database when RegisterData runs.
 */
using System;
using System.Numerics;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
namespace RecipesPP
{
    internal class BatteryVehiclesData : IModData
    {
        /// <summary>
        /// Ids of the prototypes registered below. The research node unlocks the station by
        /// BatteryStationId and each vehicle by the Id read back from its built prototype.
        /// </summary>
        public static readonly StaticEntityProto.ID BatteryStationId = new StaticEntityProto.ID("FuelStationBattery");
        public static readonly DynamicEntityProto.ID TruckT2BatteryId = new DynamicEntityProto.ID("TruckT2Battery");
        public static readonly DynamicEntityProto.ID TruckT3LooseBatteryId = new DynamicEntityProto.ID("TruckT3LooseBattery");
        public static readonly DynamicEntityProto.ID TruckT3FluidBatteryId = new DynamicEntityProto.ID("TruckT3FluidBattery");
        public static readonly DynamicEntityProto.ID HeavyHaulerBatteryId = new DynamicEntityProto.ID("TruckHeavyHaulerBattery");
        public static readonly DynamicEntityProto.ID TerexBatteryId = new DynamicEntityProto.ID("TruckTerexBattery");
        public static readonly DynamicEntityProto.ID HeavyTankerBatteryId = new DynamicEntityProto.ID("TruckHeavyTankerBattery");
        public static readonly DynamicEntityProto.ID ExcavatorHugeBatteryId = new DynamicEntityProto.ID("ExcavatorHugeBattery");
        public static readonly Proto.ID BatteryGroupId = new Proto.ID("RecipesPP_BatteryGroup");
        public static readonly ResearchNodeProto.ID BatteryVehiclesResearchId = new ResearchNodeProto.ID("RecipesPP_BatteryVehicles");
        /// <summary>
        /// The excavator icon goes into the rebuilt excavator graphics; every other path is passed
        /// to SetCustomIconPath.
        /// </summary>
        private const string STATION_ICON = "Assets/Unity/Generated/Icons/LayoutEntity/FuelStationT2.png";
        private const string ICON_T2 = "Assets/Unity/Generated/Icons/Vehicle/TruckT2.png"; 
        private const string ICON_T3L = "Assets/Unity/Generated/Icons/Vehicle/TruckT3Loose.png";
        private const string ICON_T3F = "Assets/Unity/Generated/Icons/Vehicle/TruckT3Fluid.png";
        private const string HEAVY_HAULER_ICON = "GameplayPP/Icons/HeavyHaulerOrange.png"; 
        private const string TEREX_ICON = "GameplayPP/Icons/TerexTruck.png";
        private const string HEAVY_TANKER_ICON = "GameplayPP/Icons/HeavyTanker.png";   
        private const string EXCAVATOR_ICON = "GameplayPP/Icons/HugeExcavatorDarkOrange.png";
        /// <summary>
        /// Registers the Battery Station, the battery trucks and excavator, their vehicle group and
        /// the research node that unlocks them. Battery Technology and both cells must already be
        /// registered.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb protosDb = registrator.PrototypesDb;

            // The base fuel station, fuelled by charged cells on the flat port A. The empty cells
            // leave through the output ports X and Y.
            registrator.FuelStationProtoBuilder
                .Start(ModTranslation.Get("Battery Station"), BatteryStationId, protosDb.GetOrThrow<FuelStationProto>(new StaticEntityProto.ID("FuelStation")))
                .Description(ModTranslation.Get("Charges battery vehicles with charged 18650 cells and sends the empty cells out through its output ports."))
                .SetFuel(BatteryData.ChargedBatteryId)
                .SetLayout(
                    "A#>[3][3][3]>#X",
                    "   [3][3][3]>#Y")
                .SetCustomIconPath(STATION_ICON)
                .BuildAndAdd();

            // Each entry is built and added to the database as the array is filled. The same array
            // is reused for the group and for the unlock loop, so a vehicle added here is grouped
            // and unlocked with no other change. Heavy Hauler and Terex start from TruckT3Loose
            // and Heavy Tanker from TruckT3Fluid, so they differ from the dump and tank trucks in
            // icon and, for the tanker, in speed.
            DynamicEntityProto[] vehicles = {
                startBatteryTruck(registrator, TruckT2BatteryId, "Truck T2 B", "Battery-electric pickup truck with a raised flat bed. Runs on charged 18650 cells with zero pollution.", "TruckT2", ICON_T2)
                    .SetProductOffsets(scaledFlatBedOffsets()).BuildAndAdd(),
                startBatteryTruck(registrator, TruckT3LooseBatteryId, "Dump Truck B", "Battery-electric dump truck. 35% slower. Runs on charged 18650 cells with zero pollution.", "TruckT3Loose", ICON_T3L)
                    .SetDrivingData(getT3ReducedSpeedDrivingData).BuildAndAdd(),
                startBatteryTruck(registrator, TruckT3FluidBatteryId, "Tank Truck B", "Battery-electric tank truck. 35% slower. Runs on charged 18650 cells with zero pollution.", "TruckT3Fluid", ICON_T3F)
                    .SetDrivingData(getT3ReducedSpeedDrivingData).BuildAndAdd(),
                startBatteryTruck(registrator, HeavyHaulerBatteryId, "Heavy Hauler B", "Battery-electric heavy hauler. 35% slower. Runs on charged 18650 cells with zero pollution.", "TruckT3Loose", HEAVY_HAULER_ICON)
                    .SetDrivingData(getT3ReducedSpeedDrivingData).BuildAndAdd(),
                startBatteryTruck(registrator, TerexBatteryId, "Terex Truck B", "Battery-electric haul truck. 35% slower. Runs on charged 18650 cells with zero pollution.", "TruckT3Loose", TEREX_ICON)
                    .SetDrivingData(getT3ReducedSpeedDrivingData).BuildAndAdd(),
                startBatteryTruck(registrator, HeavyTankerBatteryId, "Heavy Tanker B", "Battery-electric heavy tanker. Runs on charged 18650 cells with zero pollution.", "TruckT3Fluid", HEAVY_TANKER_ICON)
                    .SetDrivingData(getTankerDrivingData).BuildAndAdd(),
                createExcavatorBattery(registrator, protosDb),
            };
            // The group's strings are created from the group id, and the vehicles are passed as an
            // immutable array.
            protosDb.Add(new VehicleGroupProto(BatteryGroupId, Proto.CreateStr(BatteryGroupId, ModTranslation.Get("Battery vehicles")), vehicles.ToImmutableArray()));

            // The builder is kept in a variable because vehicles are added in the loop below
            // before it is built. GetOrThrow on the Battery Technology id throws if BatteryData
            // has not registered that node yet.
            var research = registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("Battery Vehicles"), BatteryVehiclesResearchId, 50, "title of a research node in the research tree")
                .Description(ModTranslation.Get("Unlocks the Battery Station and the battery trucks and excavator."), "description of a research node")
                .SetGridPosition(new Vector2i(152, -3))
                .AddParents(protosDb.GetOrThrow<ResearchNodeProto>(BatteryData.BatteryTechResearchId))
                .AddLayoutEntityToUnlock(BatteryStationId)
                .AddProductIcon(BatteryData.ChargedBatteryId);
            foreach (DynamicEntityProto vehicle in vehicles)
            {
                research.AddVehicleToUnlock(vehicle.Id);
            }
            // Built only after the loop, so all seven vehicles are on the node's unlock list when
            // it is added.
            research.BuildAndAdd();
        }
        /// <summary>
        /// Starts a truck from its base truck, with the icon and a battery tank of the base tank's
        /// capacity and duration.
        /// </summary>
        private static TruckProtoBuilder.State startBatteryTruck(ProtoRegistrator registrator, DynamicEntityProto.ID id, string name, string description, string baseTruckId, string icon)
        {
            // GetOrThrow throws for an unknown base id, and Value below needs the base truck to
            // have a fuel tank.
            TruckProto baseTruck = registrator.PrototypesDb.GetOrThrow<TruckProto>(new DynamicEntityProto.ID(baseTruckId));
            FuelTankProto baseTank = baseTruck.FuelTankProto.Value;
            // Returns an unfinished builder state so the caller can set product offsets or driving
            // data before calling BuildAndAdd.
            return registrator.TruckProtoBuilder
                .Start(ModTranslation.Get(name), id, baseTruck)
                .Description(ModTranslation.Get(description))
                .SetFuelTank(makeBatteryFuelTank(id, baseTank.Capacity, baseTank.Duration))
                .SetCustomIconPath(icon);
        }
        /// <summary>
        /// Copies the T2 flat-bed product offsets and raises each by 0.55 on Y, leaving X and Z as
        /// they are; an offset of (1, 0.2, 0) becomes (1, 0.75, 0).
        /// </summary>
        private static ImmutableArray<Vector3> scaledFlatBedOffsets()
        {
            ImmutableArray<Vector3> baseOffsets = FlatBedAttachmentProto.Gfx.ProductOffsetsTruckT2();
            // Same length as the source, so the number of product positions is unchanged.
            Vector3[] offsets = new Vector3[baseOffsets.Length];
            for (int i = 0; i < baseOffsets.Length; i++)
            {
                offsets[i] = new Vector3(baseOffsets[i].X, baseOffsets[i].Y + 0.55f, baseOffsets[i].Z);
            }
            return offsets.ToImmutableArray();
        }
        /// <summary>
        /// Always reads TruckT3Loose's driving data, whichever truck is being built. The tank truck
        /// therefore also gets the loose truck's steering and braking values.
        /// </summary>
        private DrivingData getT3ReducedSpeedDrivingData(TruckProtoBuilder builder)
        {
            DrivingData drivingData = builder.ProtosDb.GetOrThrow<TruckProto>(new DynamicEntityProto.ID("TruckT3Loose")).DrivingData;
            // Scales both top speeds to 65%, so a speed of 10 becomes 6.5, in line with the "35%
            // slower" descriptions. All other fields are copied, except the last two arguments,
            // which are zero.
            return new DrivingData(drivingData.MaxForwardsSpeed.ScaledBy(65.Percent()), drivingData.MaxBackwardsSpeed.ScaledBy(65.Percent()), drivingData.SteeringSpeedMult, drivingData.Acceleration, drivingData.Braking, drivingData.MaxSteeringAngle, drivingData.MaxSteeringSpeed, drivingData.BrakingConservativness, drivingData.SteeringAxleOffset, drivingData.NonSteeringAxleOffset, default(Fix32), default(RelTile1f));
        }
        /// <summary>
        /// Like the method above, it starts from TruckT3Loose's driving data even though the
        /// tanker's base truck is TruckT3Fluid.
        /// </summary>
        private DrivingData getTankerDrivingData(TruckProtoBuilder builder)
        {
            DrivingData drivingData = builder.ProtosDb.GetOrThrow<TruckProto>(new DynamicEntityProto.ID("TruckT3Loose")).DrivingData;
            // Both speeds are scaled twice, to 58% and then 110%, about 63.8% overall. A speed of
            // 10 becomes 5.8 and then 6.38. The last two arguments are zero, not copied from the
            // source.
            return new DrivingData(drivingData.MaxForwardsSpeed.ScaledBy(58.Percent()).ScaledBy(110.Percent()), drivingData.MaxBackwardsSpeed.ScaledBy(58.Percent()).ScaledBy(110.Percent()), drivingData.SteeringSpeedMult, drivingData.Acceleration, drivingData.Braking, drivingData.MaxSteeringAngle, drivingData.MaxSteeringSpeed, drivingData.BrakingConservativness, drivingData.SteeringAxleOffset, drivingData.NonSteeringAxleOffset, default(Fix32), default(RelTile1f));
        }
        /// <summary>
        /// Builds the excavator with its constructor rather than a builder, copying most values
        /// from ExcavatorHuge.
        /// </summary>
        private ExcavatorProto createExcavatorBattery(ProtoRegistrator registrator, ProtosDb protosDb)
        {
            ExcavatorProto baseExcavator = protosDb.GetOrThrow<ExcavatorProto>(new DynamicEntityProto.ID("ExcavatorHuge"));
            // The graphics are read through reflection. DeclaredOnly limits the lookup to a public
            // instance field declared on ExcavatorProto itself.
            var gfxField = typeof(ExcavatorProto).GetField("Graphics", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
            ExcavatorProto.Gfx gfx = (ExcavatorProto.Gfx)gfxField.GetValue(baseExcavator);
            // Copies every graphics value and replaces only the icon, with EXCAVATOR_ICON.
            var newGfx = new ExcavatorProto.Gfx(gfx.PrefabPath, gfx.FrontContactPtsOffset, gfx.RearContactPtsOffset, gfx.DustParticles, gfx.ExhaustParticlesSpec, gfx.EngineSoundPath, gfx.MovementSoundPath, gfx.CabinModelName, gfx.LeftTrackModelName, gfx.RightTrackModelName,  gfx.SpacingBetweenTracks, gfx.TrackTextureLength, gfx.IdleStateName, gfx.PileParentPath, gfx.PileModelName, gfx.DigSounds, gfx.DumpSounds, Option.Some(EXCAVATOR_ICON), gfx.CabinAngleCompensation);
            var truckSupportedField = typeof(ExcavatorProto).GetField("m_isTruckSupportedFunc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The private delegate that decides which trucks the excavator can load is copied, so
            // the battery excavator accepts the same trucks as its base.
            Func<TruckProto, bool> isTruckSupported = (Func<TruckProto, bool>)truckSupportedField.GetValue(baseExcavator);
            Option<FuelTankProto> fuelTankProto = baseExcavator.FuelTankProto;
            FuelTankProto fuelTank;
            // With a base tank, the reserve is kept, the capacity gains 15 and the duration drops
            // to 75%. A tank of 20 lasting 4000 ticks becomes 35 cells lasting 3000 ticks. The int
            // cast truncates, so 1001 ticks gives 750.
            if (fuelTankProto.HasValue)
            {
                FuelTankProto baseTank = fuelTankProto.Value;
                Duration duration = Duration.FromTicks((int)(baseTank.Duration.Ticks * 0.75));
                fuelTank = registrator.FuelTankProtoBuilder.Start(ExcavatorHugeBatteryId).SetReserve(baseTank.ReserveDuration).SetProduct(BatteryData.ChargedBatteryId, baseTank.Capacity + new Quantity(15), duration).BuildTank();
            }
            else
            {
                // Without a base tank, fixed values are used: 35 cells lasting 9 minutes, with a
                // 2-minute reserve.
                fuelTank = registrator.FuelTankProtoBuilder.Start(ExcavatorHugeBatteryId).SetReserve(2.Minutes()).SetProduct(BatteryData.ChargedBatteryId, new Quantity(35), 9.Minutes()).BuildTank();
            }
            Proto.Str strings = Proto.CreateStr(ExcavatorHugeBatteryId, ModTranslation.Get("Huge Excavator B"), ModTranslation.Get("Battery-electric Huge Excavator with bucket capacity of 85. 20% slower. Runs on charged 18650 cells with zero pollution."), "name of the huge excavator battery vehicle");
            // Everything is copied from the base except the 85 bucket quantity, the battery tank,
            // the 180-second value, the new graphics and the empty Option in place of a base
            // value.
            ExcavatorProto excavatorProto = new ExcavatorProto(ExcavatorHugeBatteryId, strings, baseExcavator.EntitySize, baseExcavator.Costs, baseExcavator.DrivingData, baseExcavator.RotatingCabinDriverProto, 85.Quantity(), baseExcavator.MinMiningDistance, baseExcavator.MaxMiningDistance, baseExcavator.MinedThicknessByDistance, baseExcavator.MineAnimations, baseExcavator.DumpAnimations, Option.Some(fuelTank), baseExcavator.PathFindingParams, baseExcavator.DisruptionByDistance, 180.Seconds(), isTruckSupported, newGfx, Option<DrivingEntityProto>.None, baseExcavator.VehicleQuotaCost, baseExcavator.MaxMiningOceanDepth);
            // Added directly rather than through a builder. The returned proto goes into the
            // vehicles array, so the group and the research node include it.
            protosDb.Add(excavatorProto, false);
            return excavatorProto;
        }
        /// <summary>
        /// Returns a delegate instead of a tank, so the truck builder runs it with its own
        /// FuelTankProtoBuilder, using the captured id, size and duration. The reserve is fixed at
        /// 2 minutes, whereas the excavator keeps its base tank's reserve.
        /// </summary>
        private static Func<FuelTankProtoBuilder, FuelTankProto> makeBatteryFuelTank(DynamicEntityProto.ID vehicleId, Quantity tankSize, Duration duration){ 
            return delegate(FuelTankProtoBuilder tb)
            {
                return tb.Start(vehicleId).SetReserve(2.Minutes()).SetProduct(BatteryData.ChargedBatteryId, tankSize, duration).BuildTank();
            };
        }
    }
}
