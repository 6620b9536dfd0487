/*
 * Adds trade contracts to existing world-map villages, in which the player buys a product from
 * this mod with a base-game product. RegisterData looks up every product with GetOrThrow, so those
 * product protos must already be registered when it runs. The battery contract is added only when
 * BatteryData.BatteryEnabled is true.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.World.Contracts;
using Mafi.Core.World.Entities;

namespace RecipesPP
{
    internal class ContractsData : IModData
    {
        public void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb prototypesDb = registrator.PrototypesDb;

            ProductProto lithiumProto = prototypesDb.GetOrThrow<ProductProto>(LithiumData.LithiumId);
            ProductProto syntheticDieselProto = prototypesDb.GetOrThrow<ProductProto>(SyntheticDieselData.SyntheticDieselId);
            ProductProto liquifiedCoalProto = prototypesDb.GetOrThrow<ProductProto>(LiquifiedCoalData.LiquifiedCoalId);

            ProductProto crudeProto = prototypesDb.GetOrThrow<ProductProto>(Ids.Products.CrudeOil);
            ProductProto dieselProto = prototypesDb.GetOrThrow<ProductProto>(Ids.Products.Diesel);
            ProductProto sulfurProto = prototypesDb.GetOrThrow<ProductProto>(Ids.Products.Sulfur);

            ProductProto fuelGasProto = prototypesDb.GetOrThrow<ProductProto>(Ids.Products.FuelGas);

            // Arguments run village, product paid, amount paid, product bought, amount bought,
            // upoints per 100 bought, upoints per month, then minimum reputation; here Settlement3
            // takes 60 crude oil for 40 lithium.
            AddContract(prototypesDb, Ids.World.Settlement3, crudeProto, 60, lithiumProto, 40, 0.1, 0.2, 2);
            AddContract(prototypesDb, Ids.World.Settlement4, dieselProto, 30, lithiumProto, 40, 0.1, 0.2, 2);
            AddContract(prototypesDb, Ids.World.SettlementForFuel, sulfurProto, 50, syntheticDieselProto, 50, 0.1, 0.2, 2);

            AddContract(prototypesDb, Ids.World.Settlement2, fuelGasProto, 65, liquifiedCoalProto, 35, 0.1, 0.2, 2);

            if (BatteryData.BatteryEnabled)
            {
                ProductProto hydrogenProto = prototypesDb.GetOrThrow<ProductProto>(Ids.Products.Hydrogen);
                ProductProto batteryProto = prototypesDb.GetOrThrow<ProductProto>(BatteryData.EmptyBatteryId);

                AddContract(prototypesDb, Ids.World.Settlement5, hydrogenProto, 40, batteryProto, 20, 0.1, 0.2, 2);
            }
        }

        private static void AddContract(ProtosDb protosDb, EntityProto.ID villageId, ProductProto productToPayWith, int quantityToPayWith, ProductProto productToBuy, int quantityToBuy, double upointsPer100Bought, double upointsPerMonth, int minReputation)
        {
            WorldMapVillageProto village = protosDb.GetOrThrow<WorldMapVillageProto>(villageId);
            // The id is built as "Contract_<bought id>_For_<paid id>", so each product pair gives
            // one fixed id. The constructor takes upoints per month before upoints per 100 bought,
            // the reverse of this method's parameter order.
            ContractProto contract = protosDb.Add(new ContractProto(new Proto.ID("Contract_" + productToBuy.Id.Value + "_For_" + productToPayWith.Id.Value), productToBuy.WithQuantity(quantityToBuy), productToPayWith.WithQuantity(quantityToPayWith), upointsPerMonth.Upoints(), upointsPer100Bought.Upoints(), minReputation), false);
            // Add returns a collection that is assigned back, so the contract is appended to
            // whatever contracts the village already had.
            village.Contracts = village.Contracts.Add(contract);
        }
    }
}
