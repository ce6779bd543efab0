/*
 * Builds every file and folder path the program reads or writes, all under one Config folder
 * inside the user's Documents directory. The folder fields are computed once when the class is
 * first used and do not change for the rest of the process. Some getters return a fixed path, some
 * test whether a file or folder exists and fall back to another location, and the storage getters
 * create their folder before returning. None of these methods create the files themselves, so
 * callers must still check that a file exists before reading it.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace InteractV.Configuration
{
    /// <summary>
    /// Centralized path configuration for all InteractV file storage.
    /// All paths are relative to the UserProfile directory.
    /// </summary>
    public static class PathConfig
    {
        /// <summary>
        /// Built from the UserProfile folder plus a literal "Documents" segment, not from the
        /// system's MyDocuments special folder, so a relocated Documents folder is not followed.
        /// </summary>
        private static readonly string BaseRootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Documents", "Config All My Life", "InteractV", "Config");

        private static readonly string BaseConfigPath = Path.Combine(BaseRootPath, "Base");
        private static readonly string BaseCorePath = Path.Combine(BaseConfigPath, "Core");
        private static readonly string StorageRootPath = Path.Combine(BaseConfigPath, "Storage");
        private static readonly string GroupsPath = Path.Combine(BaseConfigPath, "Groups");
        private static readonly string BehaviorsPath = Path.Combine(BaseConfigPath, "Behaviors");
        private static readonly string UsersConfigPath = Path.Combine(BaseConfigPath, "Users");
        private static readonly string ScenesPath = Path.Combine(BaseConfigPath, "Scenes");
        private static readonly string SpeechPath = Path.Combine(BaseConfigPath, "Speech");
        private static readonly string SpeechAudioPath = Path.Combine(SpeechPath, "Audio");
        private static readonly string SpeechBasePath = Path.Combine(SpeechPath, "Base");

        public static string GetConfigPath(string fileName, string legacyFileName = null)
        {
            // The Base/Core copy wins whenever it exists. Otherwise the root folder is used under
            // legacyFileName, or under the same name if no legacy name is given. The fallback is
            // returned without checking that it exists. Example: GetConfigPath("A.xml", "Old.xml")
            // with no Core copy gives Config/Old.xml.
            string primaryPath = Path.Combine(BaseCorePath, fileName);
            if (File.Exists(primaryPath))
                return primaryPath;

            string fallbackName = string.IsNullOrEmpty(legacyFileName) ? fileName : legacyFileName;
            return Path.Combine(BaseRootPath, fallbackName);
        }

        public static string GetIniPath()
        {
            return GetConfigPath("InteractV.ini");
        }

        public static string GetFactionProfilePath()
        {
            return GetConfigPath("FactionProfile.xml");
        }

        public static string GetRobberyShopsPath()
        {
            return Path.Combine(UsersConfigPath, "Jobs", "RobberyShops.xml");
        }

        private static string EnsureStorageFile(string fileName)
        {
            // Creating the Storage folder on each call lets savers write to the path straight
            // away; CreateDirectory does nothing if the folder exists, but it can throw on
            // permission or IO errors.
            Directory.CreateDirectory(StorageRootPath);
            return Path.Combine(StorageRootPath, fileName);
        }

        public static string GetFactionStatePath()
        {
            return EnsureStorageFile("FactionState.xml");
        }

        public static string GetFactionEconomyStatePath()
        {
            return EnsureStorageFile("FactionEconomyState.xml");
        }

        public static string GetAppearancePresetsPath()
        {
            return EnsureStorageFile("AppearancePresets.xml");
        }

        public static string GetPlayerFactionSelectionPath()
        {
            return EnsureStorageFile("PlayerFactionSelection.xml");
        }

        public static string GetPlayerFactionVehiclesPath()
        {
            return EnsureStorageFile("PlayerFactionVehicles.xml");
        }

        public static string GetPlayerPhoneSettingsPath()
        {
            return EnsureStorageFile("PlayerPhoneSettings.xml");
        }

        public static string GetCrewPresetsPath()
        {
            return EnsureStorageFile("CrewPresets.xml");
        }

        public static string GetPlayerFactionProfilePath()
        {
            return EnsureStorageFile("PlayerFactionProfile.xml");
        }

        public static string GetCustomFactionDirectory()
        {
            string path = Path.Combine(GroupsPath, "CustomFaction");
            // Unlike the other Groups paths, this folder is created on demand so callers can list
            // or write into it immediately.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetInteractionRulesDirectory()
        {
            return Path.Combine(BaseConfigPath, "InteractionRules");
        }

        public static string GetSpeechBanksPath()
        {
            // The order here runs the other way from GetConfigPath: the Speech folder is checked
            // first and Core is the fallback, returned without an existence check.
            string primaryPath = Path.Combine(SpeechPath, "SpeechBanks.xml");
            if (File.Exists(primaryPath))
                return primaryPath;

            return Path.Combine(BaseCorePath, "SpeechBanks.xml");
        }

        public static IEnumerable<string> GetGroupDirectories()
        {
            // Yields the Base/Groups folder first and the older root-level Groups folder second,
            // so a caller that keeps the first match prefers the newer layout. Neither folder is
            // checked for existence.
            yield return GroupsPath;
            yield return Path.Combine(BaseRootPath, "Groups");
        }

        public static IEnumerable<string> GetBehaviorDirectories()
        {
            // Same two-location order as GetGroupDirectories, applied to Behaviors.
            yield return BehaviorsPath;
            yield return Path.Combine(BaseRootPath, "Behaviors");
        }

        public static IEnumerable<string> GetSceneDirectories()
        {
            yield return ScenesPath;
        }

        public static string GetPrimarySceneDirectory()
        {
            return ScenesPath;
        }

        public static string GetPrimaryBehaviorDirectory()
        {
            return BehaviorsPath;
        }

        public static string GetPlayerDownHospitalsPath()
        {
            return Path.Combine(UsersConfigPath, "Jobs", "PlayerDownFallbackHospitals.xml");
        }

        public static string GetFactionEconomyTuningPath()
        {
            // This shares its file name with GetFactionEconomyStatePath but sits under
            // Users/Factions, so the two are separate files.
            return Path.Combine(UsersConfigPath, "Factions", "FactionEconomyState.xml");
        }

        public static string GetAmbientPatrolsTuningPath()
        {
            return Path.Combine(UsersConfigPath, "Factions", "AmbientPatrols.xml");
        }

        public static string GetAirAttackTuningPath()
        {
            return Path.Combine(UsersConfigPath, "Factions", "AirAttack.xml");
        }

        public static string GetMilitaryZoneTrafficTuningPath()
        {
            return Path.Combine(UsersConfigPath, "Factions", "MilitaryZoneTraffic.xml");
        }

        public static string GetPlayerArrestStationsPath()
        {
            return Path.Combine(UsersConfigPath, "Jobs", "PlayerArrestStations.xml");
        }

        public static string GetRideAlongClubDefinitionPath()
        {
            return Path.Combine(UsersConfigPath, "Core", "RideAlongClub.xml");
        }

        public static string GetPhoneOperationsTuningPath()
        {
            return Path.Combine(UsersConfigPath, "Factions", "PhoneOperations.xml");
        }

        public static string GetVoicesPath()
        {
            // Speech/Base/Voices.xml is used if present; otherwise the Speech folder's own
            // Voices.xml is returned unchecked.
            string primaryPath = Path.Combine(SpeechBasePath, "Voices.xml");
            if (File.Exists(primaryPath))
                return primaryPath;

            return Path.Combine(SpeechPath, "Voices.xml");
        }

        public static string GetAudioRoot()
        {
            // Checks for the Audio subfolder and falls back to the Speech folder itself.
            if (Directory.Exists(SpeechAudioPath))
                return SpeechAudioPath;

            return SpeechPath;
        }

        public static string GetPluginsDirectory()
        {
            return Path.Combine(BaseConfigPath, "Plugins");
        }

        public static string GetEventsDirectory()
        {
            return Path.Combine(BaseConfigPath, "Events");
        }

        public static string GetScenePositionsPath()
        {
            return EnsureStorageFile("ScenePositions.xml");
        }

        public static string GetStateTuningPath()
        {
            return EnsureStorageFile("StateTuning.xml");
        }

        public static string GetAnimTestSpecPath()
        {
            return EnsureStorageFile("AnimTestSpec.xml");
        }

        public static string GetGangZonesPath()
        {
            // GangSpotStore reads and writes this path, and its folder is created here, so SaveAll
            // does not have to create it.
            return EnsureStorageFile("GangZones.xml");
        }

        public static string GetTerritoryConfigPath()
        {
            // Read-only configuration in Base/Core, unlike the storage files, which are returned
            // with their folder already created.
            return Path.Combine(BaseCorePath, "Territory.xml");
        }

        public static string GetTerritoryWinsPath()
        {
            // Created in Storage like other saved state, so the wins file can be written without
            // extra setup.
            return EnsureStorageFile("TerritoryWins.xml");
        }
    }
}
