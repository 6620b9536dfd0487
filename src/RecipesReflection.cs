using System;
using Mafi;

namespace RecipesPP
{
    public static class RecipesReflection
    {
        /// <summary>
        /// The type of an assembly-qualified name, or null after a warning in the game's log naming
        /// the feature that goes without it.
        /// </summary>
        public static Type GetTypeOrWarn(string typeName, string feature)
        {
            Type type = Type.GetType(typeName);
            if (type == null)
            {
                Log.Warning($"{feature}: type '{typeName}' was not found, so this feature is off.");
            }
            return type;
        }
    }
}
