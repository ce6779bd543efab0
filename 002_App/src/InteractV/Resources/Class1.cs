using System.Linq;
using System.Resources;

namespace InteractV.Resources
{
    /// <summary>
    /// The script's resource strings, from Class1.resx beside this file.
    /// </summary>
    internal static class Class1
    {
        /// <summary>Looks the strings up by key; the resource's values are blank placeholders.</summary>
        public static readonly ResourceManager ResMgr = Create();

        /// <summary>
        /// The build names the embedded resource after the file's folder, so its name is looked
        /// up rather than assumed.
        /// </summary>
        private static ResourceManager Create()
        {
            const string suffix = ".resources";
            var assembly = typeof(Class1).Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + nameof(Class1) + suffix));
            return new ResourceManager(name != null ? name.Substring(0, name.Length - suffix.Length) : typeof(Class1).FullName, assembly);
        }
    }
}
