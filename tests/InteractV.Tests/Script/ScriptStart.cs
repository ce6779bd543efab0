using System;
using System.IO;
using System.Linq;
using GTA;
using InteractV.Configuration;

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

        /// <summary>
        /// The start through the host stand-in on a new world: the ini holds the given lines (none: no ini), the
        /// host sets up its world and creates the script; what the host prints goes to output.
        /// </summary>
        public static Host.ScriptHost Host(StringWriter output, params string[] iniLines)
        {
            World.Reset();
            ClearStartFolders();
            string ini = PathConfig.GetIniPath();
            if (iniLines.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ini));
                File.WriteAllLines(ini, iniLines);
            }
            else
            {
                File.Delete(ini);
            }
            var host = new Host.ScriptHost(output);
            host.SetUpWorld();
            host.Load(typeof(InteractVScript).Assembly.Location);
            return host;
        }

        /// <summary>The ped nearest the player in the host's world (the player excluded).</summary>
        public static Ped NearestPed()
        {
            Ped player = Game.Player.Character;
            return World.GetAllPeds().Where(p => !p.IsPlayer).OrderBy(p => p.Position.DistanceTo(player.Position)).First();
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
