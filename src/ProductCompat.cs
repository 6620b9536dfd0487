using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace RecipesPP
{
    /// <summary>
    /// Version-tolerant construction of Product prototypes.
    ///
    /// The public Product Gfx and proto constructors have shrunk between builds
    /// (e.g. LooseProductProto.Gfx lost `prefabPath`, CountableProductProto.Gfx
    /// lost packingMode/customIconPath). Rather than pin one build's exact
    /// parameter list, this resolves constructors by parameter NAME via
    /// reflection and fills each parameter with its declared default (or a
    /// per-type zero). Providing exactly the parameters a given build declares
    /// is what the compiler normally enforces for named+defaulted arguments.
    /// </summary>
    public static class ProductCompat
    {
        // ---- Countable ---------------------------------------------------
        private static bool s_countableInit;
        private static ConstructorInfo s_countableGfxCtor;
        private static ConstructorInfo s_countableCtor;

        private static void InitCountable()
        {
            // The flag is set only at the end, so a ctor that is not found stays null and the
            // caller throws on every call rather than once.
            if (s_countableInit) return;
            s_countableGfxCtor = FindCtor(typeof(CountableProductProto.Gfx),
                new[] { "prefabPath", "customIconPath", "packingMode" }, null);
            s_countableCtor = FindCtor(typeof(CountableProductProto),
                new[] { "id", "strings", "graphics" }, null);
            s_countableInit = true;
        }

        public static CountableProductProto CreateCountable(
            ProductProto.ID id,
            Proto.Str strings,
            string prefabPath,
            Option<string> iconPath,
            CountableProductStackingMode packingMode,
            Quantity maxPerTransportedProduct,
            bool isStorable)
        {
            InitCountable();
            if (s_countableGfxCtor == null || s_countableCtor == null)
                throw new InvalidOperationException(
                    "CountableProductProto constructor not found for this game version.");

            var gfxArgs = DefaultArgs(s_countableGfxCtor);
            SetArg(s_countableGfxCtor, gfxArgs, "prefabPath", prefabPath);
            // Passed as the boxed Option<string> itself; Invoke needs the exact declared type, so
            // unwrapping it to a string would make the call fail.
            SetArg(s_countableGfxCtor, gfxArgs, "customIconPath", iconPath);      // Option<string>
            SetArg(s_countableGfxCtor, gfxArgs, "packingMode", packingMode);
            object gfx = s_countableGfxCtor.Invoke(gfxArgs);

            var protoArgs = DefaultArgs(s_countableCtor);
            SetArg(s_countableCtor, protoArgs, "id", id);
            SetArg(s_countableCtor, protoArgs, "strings", strings);
            SetArg(s_countableCtor, protoArgs, "graphics", gfx);
            // Skipped when the build declares no such parameter, so that parameter keeps its
            // declared default.
            SetArg(s_countableCtor, protoArgs, "maxQuantityPerTransportedProduct", maxPerTransportedProduct);
            SetArg(s_countableCtor, protoArgs, "isStorable", isStorable);

            return (CountableProductProto)s_countableCtor.Invoke(protoArgs);
        }

        // ---- Loose -------------------------------------------------------
        private static bool s_looseInit;
        private static ConstructorInfo s_newLooseGfxCtor; // line build  (prefabPath removed)
        private static ConstructorInfo s_oldLooseGfxCtor; // base build  (prefabPath present)
        private static FieldInfo s_looseGraphicsField;
        private static FieldInfo s_meshFamilyField;

        private static void InitLoose()
        {
            if (s_looseInit) return;
            var gfxType = typeof(LooseProductProto.Gfx);
            // Picks the newer shape by forbidding prefabPath; without that, a build that still
            // declares it could match here and skip the prefabPath branch.
            s_newLooseGfxCtor = FindCtor(gfxType,
                new[] { "pileMaterialAssetPath", "resourcesVizColor" },
                new[] { "prefabPath" });
            s_oldLooseGfxCtor = FindCtor(gfxType,
                new[] { "prefabPath", "pileMaterialAssetPath", "resourcesVizColor" }, null);
            s_looseGraphicsField = typeof(LooseProductProto).GetField("Graphics");
            s_meshFamilyField = gfxType.GetField("MeshFamily");
            s_looseInit = true;
        }

        /// <summary>
        /// Builds a LooseProductProto.Gfx on either build. When the build has no
        /// prefabPath parameter, borrows a MeshFamily from an existing loose
        /// product, and leaves the parameter at its default only if borrowing
        /// is impossible.
        /// </summary>
        public static object CreateLooseGfx(
            ProtosDb protosDb,
            string prefabPath,
            string pileMaterialAssetPath,
            bool useRoughPileMeshes,
            ColorRgba resourcesVizColor,
            ColorRgba? particleColor,
            Option<string> customIconPath)
        {
            InitLoose();

            // The newer shape wins when both exist; prefabPath and useRoughPileMeshes are then
            // dropped.
            if (s_newLooseGfxCtor != null)
            {
                // The first product found decides, so the borrowed mesh depends on prototype order
                // in the database.
                object meshFamily = FindAnyMeshFamily(protosDb);
                var args = DefaultArgs(s_newLooseGfxCtor);
                SetArg(s_newLooseGfxCtor, args, "pileMaterialAssetPath", pileMaterialAssetPath);
                SetArg(s_newLooseGfxCtor, args, "resourcesVizColor", resourcesVizColor);
                // When no loaded loose product offers a MeshFamily, the parameter keeps the value
                // DefaultArgs seeded, which is null for a reference type.
                if (meshFamily != null)
                    SetArg(s_newLooseGfxCtor, args, "meshFamily", meshFamily);
                SetArg(s_newLooseGfxCtor, args, "particleColor", particleColor);      // Nullable<ColorRgba>
                SetArg(s_newLooseGfxCtor, args, "customIconPath", customIconPath);    // Option<string>
                return s_newLooseGfxCtor.Invoke(args);
            }

            if (s_oldLooseGfxCtor == null)
                throw new InvalidOperationException(
                    "LooseProductProto.Gfx constructor not found for this game version.");

            var oldArgs = DefaultArgs(s_oldLooseGfxCtor);
            SetArg(s_oldLooseGfxCtor, oldArgs, "prefabPath", prefabPath);
            SetArg(s_oldLooseGfxCtor, oldArgs, "pileMaterialAssetPath", pileMaterialAssetPath);
            SetArg(s_oldLooseGfxCtor, oldArgs, "useRoughPileMeshes", useRoughPileMeshes);
            SetArg(s_oldLooseGfxCtor, oldArgs, "resourcesVizColor", resourcesVizColor);
            SetArg(s_oldLooseGfxCtor, oldArgs, "particleColor", particleColor);      // Nullable<ColorRgba>
            SetArg(s_oldLooseGfxCtor, oldArgs, "customIconPath", customIconPath);    // Option<string>
            return s_oldLooseGfxCtor.Invoke(oldArgs);
        }

        private static object FindAnyMeshFamily(ProtosDb protosDb)
        {
            // Either field missing on this build means there is nothing to borrow, and the caller
            // falls back to the default.
            if (s_looseGraphicsField == null || s_meshFamilyField == null) return null;
            foreach (var loose in protosDb.Filter<LooseProductProto>(x => true))
            {
                object graphics = s_looseGraphicsField.GetValue(loose);
                if (graphics == null) continue;
                object family = s_meshFamilyField.GetValue(graphics);
                if (family != null) return family;
            }
            return null;
        }

        // ---- Reflection helpers -----------------------------------------

        /// <summary>
        /// Finds a constructor that has every name in <paramref name="required"/>
        /// and none in <paramref name="forbidden"/> (pass null to ignore).
        /// Ties are broken in favour of the fewest parameters.
        /// </summary>
        private static ConstructorInfo FindCtor(Type type, string[] required, string[] forbidden)
        {
            ConstructorInfo best = null;
            int bestCount = int.MaxValue;
            // Only public constructors are considered. Among matches the fewest parameters wins,
            // and an equal count keeps the one enumerated first.
            foreach (var c in type.GetConstructors())
            {
                var ps = c.GetParameters();
                bool ok = true;
                foreach (var name in required)
                {
                    if (IndexOfParam(ps, name) < 0) { ok = false; break; }
                }
                if (ok && forbidden != null)
                {
                    foreach (var name in forbidden)
                    {
                        if (IndexOfParam(ps, name) >= 0) { ok = false; break; }
                    }
                }
                // With required and forbidden both satisfied, e.g. a 5-param and a 3-param ctor,
                // the 3-param one is kept.
                if (ok && ps.Length < bestCount)
                {
                    best = c;
                    bestCount = ps.Length;
                }
            }
            return best;
        }

        private static int IndexOfParam(ParameterInfo[] ps, string name)
        {
            for (int i = 0; i < ps.Length; i++)
                if (string.Equals(ps[i].Name, name, StringComparison.Ordinal)) return i;
            return -1;
        }

        private static bool SetArg(ConstructorInfo ctor, object[] args, string name, object value)
        {
            // Parameters are looked up again on every call; names are ordinal and case-sensitive.
            int idx = IndexOfParam(ctor.GetParameters(), name);
            // The false result lets a name absent from this build be skipped without error.
            if (idx < 0) return false;
            args[idx] = value;
            return true;
        }

        /// <summary>
        /// Seeds an argument array with each parameter's declared default, or a
        /// zero value for non-nullable value types / null otherwise.
        /// </summary>
        private static object[] DefaultArgs(ConstructorInfo ctor)
        {
            var ps = ctor.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // A declared default of null on a value type, or no default at all, both fall
                // through to the zero instance below.
                object d = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                // Nullable<T> parameters stay null; a boxed zero T would stand for a present
                // value.
                if (d == null && ps[i].ParameterType.IsValueType
                    && Nullable.GetUnderlyingType(ps[i].ParameterType) == null)
                {
                    // Needed because Invoke rejects null for a non-nullable value-type parameter.
                    d = Activator.CreateInstance(ps[i].ParameterType);
                }
                args[i] = d;
            }
            return args;
        }
    }
}
