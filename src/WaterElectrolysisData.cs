/*
 * Registers two water electrolysis recipes, one for each electrolyzer tier. Both have the same
 * input, outputs and 420% power multiplier. Only the duration differs: 30 seconds on the first
 * tier and 7.5 seconds on the second, so the second tier runs 8 cycles a minute against 2. Both
 * machine protos are fetched with GetOrThrow, so registration throws if either electrolyzer is
 * missing.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace RecipesPP;

/// <summary>
/// Adds realistic water electrolysis recipes for both electrolyzer tiers:
/// 1 water -> 1 oxygen + 2 hydrogen at 420% power.
/// </summary>
class WaterElectrolysisData : IModData
{
    public static readonly RecipeProto.ID RealisticElectrolysisT1Id = new RecipeProto.ID("Recipe_RealisticWaterElectrolysisT1");
    public static readonly RecipeProto.ID RealisticElectrolysisT2Id = new RecipeProto.ID("Recipe_RealisticWaterElectrolysisT2");

    public void RegisterData(ProtoRegistrator registrator)
    {
        ProtosDb db = registrator.PrototypesDb;
        Mafi.Core.Factory.Machines.MachineProto electrolyzer = db.GetOrThrow<Mafi.Core.Factory.Machines.MachineProto>(Ids.Machines.Electrolyzer);
        Mafi.Core.Factory.Machines.MachineProto deoxoElectrolyzer = db.GetOrThrow<Mafi.Core.Factory.Machines.MachineProto>(Ids.Machines.ElectrolyzerT2);
        // Each recipe goes through Start and then Finish, with the same machine passed to both.
        // The chained calls in between set the input, the outputs and the power.
        var recipeT1 = RecipeCompat.Start(registrator, RealisticElectrolysisT1Id, ModTranslation.Get("Water electrolysis (realistic)"), electrolyzer);
        RecipeCompat.Finish(recipeT1
            .AddInput(1, Ids.Products.Water, "*")
            .AddOutput(1, Ids.Products.Oxygen, "X")
            .AddOutput(2, Ids.Products.Hydrogen, "Y")
            .SetPowerMultiplier(420.Percent()),
            electrolyzer, 30.Seconds());
        var recipeT2 = RecipeCompat.Start(registrator, RealisticElectrolysisT2Id, ModTranslation.Get("Water electrolysis (realistic)"), deoxoElectrolyzer);
        RecipeCompat.Finish(recipeT2
            .AddInput(1, Ids.Products.Water, "*")
            .AddOutput(1, Ids.Products.Oxygen, "X")
            .AddOutput(2, Ids.Products.Hydrogen, "Y")
            .SetPowerMultiplier(420.Percent()),
            deoxoElectrolyzer, 7.5.Seconds());
    }
}
