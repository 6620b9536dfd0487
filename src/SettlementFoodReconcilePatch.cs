/*
 * Adds to each settlement any food type that the prototypes database holds but the settlement's
 * food map lacks. It does this in a Harmony postfix that runs after Settlement.initNeeds.
 * SetProtosDb must be called with the database before the postfix runs, or the postfix does
 * nothing. For each missing food it finds the settlement category with the same id, appends a new
 * FoodData to that category's FoodTypes array and records the food in the map. Private members are
 * reached by reflection, and any exception is swallowed so it never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Population;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace RecipesPP
{
    public static class SettlementFoodReconcilePatch
    {
        /// <summary>
        /// Set by SetProtosDb and read on every postfix call; it is null until then.
        /// </summary>
        static ProtosDb s_protosDb;

        public static void SetProtosDb(ProtosDb protosDb)
        {
            s_protosDb = protosDb;
        }

        public static void Apply(Harmony harmony)
        {
            var initMethod = AccessTools.Method(typeof(Settlement), "initNeeds");
            // If initNeeds cannot be found by name, nothing is patched.
            if (initMethod != null)
            {
                harmony.Patch(initMethod, postfix: new HarmonyMethod(typeof(SettlementFoodReconcilePatch).GetMethod("InitNeedsPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }

        static void InitNeedsPostfix(Settlement __instance)
        {
            try
            {
                if (s_protosDb == null) return;

                FieldInfo mapField = AccessTools.Field(typeof(Settlement), "m_foodTypesMap");
                FieldInfo categoriesField = AccessTools.Field(typeof(Settlement), "m_foodCategories");
                FieldInfo foodTypesField = AccessTools.Field(typeof(Settlement.FoodCategoryData), "FoodTypes");
                if (mapField == null || categoriesField == null || foodTypesField == null) return;

                var map = mapField.GetValue(__instance) as Dict<ProductProto, Settlement.FoodData>;
                if (map == null) return;

                ImmutableArray<Settlement.FoodCategoryData> categories = (ImmutableArray<Settlement.FoodCategoryData>)categoriesField.GetValue(__instance);

                foreach (FoodProto food in s_protosDb.All<FoodProto>())
                {
                    if (food?.Product == null) continue;
                    // Foods already in the map are skipped, so a second run adds no duplicates.
                    if (map.TryGetValue(food.Product, out _)) continue;

                    Settlement.FoodCategoryData category = null;
                    foreach (Settlement.FoodCategoryData candidate in categories)
                    {
                        if (candidate.Prototype == null || food.FoodCategory == null) continue;
                        // Categories are matched by the value of their id, not by reference.
                        if (candidate.Prototype.Id.Value == food.FoodCategory.Id.Value)
                        {
                            category = candidate;
                            break;
                        }
                    }

                    // A food whose category this settlement does not have is left out.
                    if (category == null) continue;

                    var data = new Settlement.FoodData(food, category);

                    // FoodTypes is an immutable array, so a copy with the new entry appended is
                    // written back through the reflected field.
                    var builder = new List<Settlement.FoodData>();
                    foreach (Settlement.FoodData existing in category.FoodTypes)
                        builder.Add(existing);
                    builder.Add(data);

                    foodTypesField.SetValue(category, builder.ToImmutableArray());
                    map.TryAdd(food.Product, data);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
