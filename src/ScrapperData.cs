/*
 * Registers five shredder recipes. Each one turns 4 units of a finished product (iron, copper,
 * aluminum, gold or glass) into 4 units of its scrap or broken form over 10 seconds. The shredder
 * machine proto is fetched once. It is then handed to both RecipeCompat.Start and
 * RecipeCompat.Finish for every recipe, with the input, output and conversion-loss setting chained
 * in between.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Products = Mafi.Base.Ids.Products;

namespace RecipesPP
{
    internal class ScrapperData : IModData
    {
        /// <summary>
        /// Static ids, one for each recipe registered below, so other code can refer to these
        /// recipes without building the ids again.
        /// </summary>
        public static readonly RecipeProto.ID ShredIronId = new RecipeProto.ID("Recipe_ShredIron");
        public static readonly RecipeProto.ID ShredCopperId = new RecipeProto.ID("Recipe_ShredCopper");
        public static readonly RecipeProto.ID ShredAluminumId = new RecipeProto.ID("Recipe_ShredAluminum");
        public static readonly RecipeProto.ID ShredGoldId = new RecipeProto.ID("Recipe_ShredGold");
        public static readonly RecipeProto.ID ShredGlassId = new RecipeProto.ID("Recipe_ShredGlass");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // GetOrThrow makes registration fail at once if the shredder machine is not yet in the
            // database, so this must run after the shredder has been registered.
            var shredderProto = registrator.PrototypesDb.GetOrThrow<Mafi.Core.Factory.Machines.MachineProto>(Ids.Machines.Shredder);

            // The equal 4-in, 4-out amounts keep the conversion one to one. The four recipes below
            // follow the same pattern with other products.
            RecipeCompat.Finish(RecipeCompat
                .Start(registrator, ShredIronId, ModTranslation.Get("Iron shredding"), shredderProto)
                .AddInput(4, Products.Iron)
                .AddOutput(4, Products.IronScrap)
                .DisableSourceProductsConversionLoss()
                , shredderProto, 10.Seconds());

            RecipeCompat.Finish(RecipeCompat
                .Start(registrator, ShredCopperId, ModTranslation.Get("Copper shredding"), shredderProto)
                .AddInput(4, Products.Copper)
                .AddOutput(4, Products.CopperScrap)
                .DisableSourceProductsConversionLoss()
                , shredderProto, 10.Seconds());

            RecipeCompat.Finish(RecipeCompat
                .Start(registrator, ShredAluminumId, ModTranslation.Get("Aluminum shredding"), shredderProto)
                .AddInput(4, Products.Aluminum)
                .AddOutput(4, Products.AluminumScrap)
                .DisableSourceProductsConversionLoss()
                , shredderProto, 10.Seconds());

            RecipeCompat.Finish(RecipeCompat
                .Start(registrator, ShredGoldId, ModTranslation.Get("Gold shredding"), shredderProto)
                .AddInput(4, Products.Gold)
                .AddOutput(4, Products.GoldScrap)
                .DisableSourceProductsConversionLoss()
                , shredderProto, 10.Seconds());

            RecipeCompat.Finish(RecipeCompat
                .Start(registrator, ShredGlassId, ModTranslation.Get("Glass shredding"), shredderProto)
                .AddInput(4, Products.Glass)
                .AddOutput(4, Products.BrokenGlass)
                .DisableSourceProductsConversionLoss()
                , shredderProto, 10.Seconds());
        }
    }
}
