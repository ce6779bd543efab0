using System;
using System.IO;
using System.Linq;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// Starts the script as the host does. The script creates its Scenes, Behaviors and Plugins
    /// folders on a first start and reads them back on later ones with a hidden file pattern, whose
    /// blank placeholder the file system refuses; so each start here finds the empty ones absent, as
    /// a first start would.
    /// </summary>
    internal static class ScriptStart
    {
        private static readonly string[] StartFolders = { "Scenes", "Behaviors", "Plugins" };

        public static InteractVScript New()
        {
            ClearStartFolders();
            return new InteractVScript();
        }

        public static void ClearStartFolders()
        {
            foreach (string folder in StartFolders)
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Documents", "Config All My Life", "InteractV", "Config", "Base", folder);
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path);
                }
            }
        }
    }
}
