namespace RadialMenuUI
{
    /// <summary>
    /// A texture the game adds at run time (for example a ped headshot), drawn by its native
    /// texture dictionary and texture name rather than from a theme file.
    /// </summary>
    public sealed class RadialRuntimeTexture
    {
        public RadialRuntimeTexture(string dictionaryName, string textureName)
        {
            DictionaryName = dictionaryName;
            TextureName = textureName;
        }

        public string DictionaryName { get; }

        public string TextureName { get; }
    }
}
