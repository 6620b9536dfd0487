namespace RecipesPP
{
    /// <summary>
    /// Texts that the mod shows to the player. The project ships no translations, so each text is
    /// returned as it is given, in English.
    /// </summary>
    public static class ModTranslation
    {
        public static string Get(string text)
        {
            return text;
        }
    }
}
