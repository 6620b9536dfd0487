/*
 * Builds two loose product prototypes, raw lithium and refined lithium, and adds each one to the
 * prototype database given to RegisterData. Both use the same pile prefab and material. They
 * differ only in ID, translated name and description, tint colour and icon key. Neither is
 * tradable, and both are visible to the player.
 */
using Mafi;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace RecipesPP
{
    /// <summary>
    /// Registers the two new lithium product prototypes:
    ///   Product_Lithium          — raw, mined from world-map deposits
    ///   Product_RefinedLithium   — processed from raw lithium and brine
    /// </summary>
    internal class LithiumData : IModData
    {
        /// <summary>
        /// These IDs are public and static, so other code can refer to either product by ID without
        /// holding its prototype.
        /// </summary>
        public static readonly ProductProto.ID LithiumId = new ProductProto.ID("Product_Lithium");
        public static readonly ProductProto.ID RefinedLithiumId = new ProductProto.ID("Product_RefinedLithium");

        /// <summary>
        /// Each key is passed as customIconPath, so each product shows its own icon instead of the
        /// one from the shared material.
        /// </summary>
        public const string LITHIUM_ICON_KEY = "RecipesPP/Lithium_icon";
        public const string REFINED_LITHIUM_ICON_KEY = "RecipesPP/RefinedLithium_icon";

        /// <summary>
        /// The cast on each CreateLooseGfx result throws InvalidCastException if the helper returns
        /// some other graphics type. In that case nothing after the failing cast is registered.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator)
        {
            // ── Lithium ──────────────────────────────────────────────────────────
            var lithiumProto = new LooseProductProto(
                LithiumId,
                Proto.CreateStr(LithiumId, ModTranslation.Get("Raw Lithium"),
                    ModTranslation.Get("Raw lithium ore, mined from world-map deposits. " +
                        "Must be processed before use.")),
                isTradable: false,
                isVisibleToPlayer: true,
                gfx: (LooseProductProto.Gfx)ProductCompat.CreateLooseGfx(registrator.PrototypesDb,
                    "Assets/Base/Transports/ConveyorLoose/PileSmooth.prefab",
                    "Assets/Base/Products/Loose/Quartz.mat",
                    useRoughPileMeshes: false, new ColorRgba(0x9AA7B0, 255), null,
                    customIconPath: Option<string>.Create(LITHIUM_ICON_KEY)));
            // The raw product is added before the refined one is built, so a failure while
            // building the refined product leaves only raw lithium registered.
            registrator.PrototypesDb.Add(lithiumProto);

            // ── RefinedLithium ───────────────────────────────────────────────────
            var refinedLithiumProto = new LooseProductProto(
                RefinedLithiumId,
                Proto.CreateStr(RefinedLithiumId, ModTranslation.Get("Lithium"),
                    ModTranslation.Get("Refined lithium, processed from raw lithium and brine.")),
                isTradable: false,
                isVisibleToPlayer: true,
                gfx: (LooseProductProto.Gfx)ProductCompat.CreateLooseGfx(registrator.PrototypesDb,
                    "Assets/Base/Transports/ConveyorLoose/PileSmooth.prefab",
                    "Assets/Base/Products/Loose/Quartz.mat",
                    useRoughPileMeshes: false, new ColorRgba(0xC8CCD0, 255), null,
                    customIconPath: Option<string>.Create(REFINED_LITHIUM_ICON_KEY)));
            registrator.PrototypesDb.Add(refinedLithiumProto);
        }
    }
}
