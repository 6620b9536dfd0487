// Stand-in for the game's products (Mafi.Core.Products), for running the mod here.
using System;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Products
{
    /// <summary>
    /// Product protos carry typed ids that convert implicitly to Proto.ID, and the countable and
    /// loose kinds take their icon path from the CustomIconPath in their Gfx, which is null when
    /// that option is empty. ProductQuantity counts as empty with a null product or zero quantity.
    /// ProductBuffer.StoreAsMuchAs fills only up to capacity, so a buffer of 10 holding 7 stores 3
    /// of 5 offered, and RemoveExactly throws when asked for more than it holds.
    /// </summary>
    public class ProductProto : Proto
    {
        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public new ID Id => new ID(base.Id.Value);
        public string IconPath { get; }

        public ProductProto(ID id, Str strings, string iconPath) : base(id, strings)
        {
            IconPath = iconPath;
        }

        public ProductQuantity WithQuantity(int quantity) => new ProductQuantity(this, new Quantity(quantity));
        public ProductQuantity WithQuantity(Quantity quantity) => new ProductQuantity(this, quantity);
    }

    public readonly record struct ProductQuantity(ProductProto Product, Quantity Quantity)
    {
        public bool IsEmpty => Product == null || Quantity.Value == 0;
        public bool IsNotEmpty => !IsEmpty;
    }

    public enum CountableProductStackingMode
    {
        Auto,
    }

    public class CountableProductProto : ProductProto
    {
        public class Gfx
        {
            public readonly string PrefabPath;
            public readonly Option<string> CustomIconPath;

            public Gfx(string prefabPath, Option<string> customIconPath, CountableProductStackingMode packingMode)
            {
                PrefabPath = prefabPath;
                CustomIconPath = customIconPath;
            }
        }

        public readonly Gfx Graphics;
        public readonly Quantity MaxQuantityPerTransportedProduct;

        public CountableProductProto(ID id, Str strings, Gfx graphics, Quantity maxQuantityPerTransportedProduct, bool isStorable)
            : base(id, strings, graphics.CustomIconPath.ValueOrNull)
        {
            Graphics = graphics;
            MaxQuantityPerTransportedProduct = maxQuantityPerTransportedProduct;
        }
    }

    public class LooseProductProto : ProductProto
    {
        public class Gfx
        {
            public readonly string PileMaterialAssetPath;
            public readonly ColorRgba ResourcesVizColor;
            /// <summary>Prefab path of the pile meshes.</summary>
            public readonly string MeshFamily;
            public readonly Option<string> CustomIconPath;

            public Gfx(string pileMaterialAssetPath, ColorRgba resourcesVizColor, string meshFamily, ColorRgba? particleColor,
                Option<string> customIconPath)
            {
                PileMaterialAssetPath = pileMaterialAssetPath;
                ResourcesVizColor = resourcesVizColor;
                MeshFamily = meshFamily;
                CustomIconPath = customIconPath;
            }
        }

        public readonly Gfx Graphics;
        public readonly bool IsTradable;

        public LooseProductProto(ID id, Str strings, bool isTradable, bool isVisibleToPlayer, Gfx gfx)
            : base(id, strings, gfx.CustomIconPath.ValueOrNull)
        {
            Graphics = gfx;
            IsTradable = isTradable;
        }
    }

    public class FluidProductProto : ProductProto
    {
        public FluidProductProto(ID id, Str strings, ColorRgba color, string iconPath) : base(id, strings, iconPath)
        {
        }
    }

    /// <summary>Holds up to a capacity of one product.</summary>
    public class ProductBuffer
    {
        public Quantity Capacity { get; }
        public ProductProto Product { get; }
        public Quantity Quantity { get; private set; }

        public ProductBuffer(Quantity capacity, ProductProto product)
        {
            Capacity = capacity;
            Product = product;
        }

        /// <summary>Stores what fits and returns what was stored.</summary>
        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            Quantity stored = Quantity.Min(quantity, Capacity - Quantity);
            Quantity += stored;
            return stored;
        }

        public void RemoveExactly(Quantity quantity)
        {
            if (quantity.Value > Quantity.Value)
            {
                throw new InvalidOperationException($"Cannot remove {quantity} from a buffer holding {Quantity}.");
            }
            Quantity -= quantity;
        }
    }
}
