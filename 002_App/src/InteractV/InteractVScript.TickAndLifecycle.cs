/*
 * Runs the script's per-frame update and the steps around it: loading scene and behavior XML,
 * switching the player's model and gang, setting gang relationship groups and combat settings, and
 * tearing the world down on pause, disable or abort. OnTick2 is the hub. It waits for
 * initialization, pauses scene audio along with the game, and shuts the world down while missions
 * block control or the mod is disabled. On resume it rebuilds the phone controllers, then calls
 * each subsystem in a fixed order, with several scans limited to once per second. ShutdownWorld is
 * shared by the mission pause, the disable path and OnAborted. It leaves phoneOperations null
 * until RebuildPhoneReinforcement runs again. Both loaders clear their caches first, then read
 * embedded resources before files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using App.PhoneSettings;
using App.Reporting;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Features.Reactions;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Puts the player ped and every gang profile's relationship group into the game's
        /// relationship table, at most once per 5000 ms of game time.
        /// </summary>
        private void RefreshGangRelationships()
        {
            // Without gang loadouts there are no groups to set, and the throttle time is left
            // untouched.
            if (config?.GangLoadouts == null)
                return;

            // UpdateGangSystems checks this same field, so a refresh here also holds back its
            // affiliation check until the next 5000 ms window.
            if (Game.GameTime < nextGangRefreshTime)
                return;

            // Example: a call at GameTime 12000 sets the next allowed refresh to 17000; calls at
            // 12001 to 16999 return at the check above.
            nextGangRefreshTime = Game.GameTime + 5000;

            // The player's group hash is computed from a fixed text slot on each refresh, and the
            // player ped is moved into it before gang relations are set against it.
            uint playerGroup = (uint)AtHashValue.FromString(StringTable.TextSlot749());
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists())
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, player.Handle, playerGroup);

            // Affiliations are copied into a set so the Contains test in the loop is cheap, and a
            // null list counts as no affiliation.
            var playerGangs = new HashSet<GangId>(config.PlayerGangAffiliations ?? new List<GangId>());
            // seenGroups keeps the self-relationship call to one per hash when several gangs share
            // a group. groupNames collects names case-insensitively, and only for the log line.
            var seenGroups = new HashSet<uint>();
            var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<GangId, GangProfile> entry in config.GangLoadouts)
            {
                GangProfile profile = entry.Value;
                // Profiles without a relationship group are skipped entirely and get no
                // relationship to the player.
                if (string.IsNullOrEmpty(profile.RelationshipGroup))
                    continue;

                RegisterNativeName(profile.RelationshipGroup);
                uint groupHash = (uint)AtHashValue.FromString(profile.RelationshipGroup);
                if (seenGroups.Add(groupHash))
                {
                    // Members of a group get level 1 towards their own group, set once per
                    // distinct hash.
                    Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 1, groupHash, groupHash);
                    groupNames.Add(profile.RelationshipGroup);
                }

                // Affiliated gangs get level 1 towards the player's group and the rest get 3, set
                // in both directions. If two gangs share a group but differ in affiliation, the
                // entry enumerated later decides the result, because each call overwrites the
                // previous one.
                int relationship = playerGangs.Contains(entry.Key) ? 1 : 3;
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relationship, groupHash, playerGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, relationship, playerGroup, groupHash);
            }

            DebugUtils.Log(config, StringTable.TextSlot750() + string.Join(StringTable.TextSlot137(), groupNames) + StringTable.TextSlot751() + string.Join(StringTable.TextSlot137(), playerGangs) + StringTable.TextSlot739());
        }

        /// <summary>
        /// Static so any spawner can call it. It turns on a fixed list of combat attributes for the
        /// ped, sets flee attribute 0 off, sets fixed range, movement and ability values, and rolls
        /// an accuracy.
        /// </summary>
        public static void ApplyGangCombatAttributes(Ped p)
        {
            // Returns quietly for a null or despawned ped, since native calls need a live handle.
            if (p == null || !p.Exists())
                return;

            int[] attributes = { 0, 1, 2, 3, 4, 9, 12, 13, 14, 15, 21, 22, 24, 28, 29, 31, 34, 39, 41, 42, 43, 44, 45, 47, 49, 50, 53, 58, 62, 67, 71, 78, 79 };
            foreach (int attribute in attributes)
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p.Handle, attribute, true);

            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p.Handle, 0, false);
            Function.Call(Hash.SET_PED_COMBAT_RANGE, p.Handle, 2);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, p.Handle, 3);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, p.Handle, 0);

            // Random.Next has an exclusive upper bound, so accuracy falls in 0..49.
            int accuracy = new Random().Next(0, 50);
            Function.Call(Hash.SET_PED_ACCURACY, p.Handle, accuracy);
        }

        /// <summary>
        /// Creates the phone controller pair only when phone reinforcement is enabled, a gang
        /// registry exists and a gang loadout is present. Otherwise it leaves phoneOperations null
        /// and detaches the proposals controller.
        /// </summary>
        private void RebuildPhoneReinforcement()
        {
            // The existing controller is always disposed. conquestProposals is kept across rebuilds and
            // attached to each new controller.
            phoneOperations?.Dispose();
            // Cleared before the condition, so a failed condition leaves no disposed controller
            // referenced.
            phoneOperations = null;

            if (config != null && config.PhoneReinforceEnabled && gangRegistry != null && HasGangLoadout())
            {
                // The proposals controller learns of the new session and the phone controller gets
                // the proposals controller as its conquest handler, so each holds the other.
                phoneOperations = new PhoneOperationController(config, gangRegistry);
                if (conquestProposals == null)
                    conquestProposals = new ConquestProposalController(config, gangRegistry);

                conquestProposals.AttachSession(phoneOperations);
                phoneOperations.SetConquestHandler(conquestProposals);
                return;
            }

            // When phone reinforcement is off, the proposals controller survives but drops its tie
            // to the disposed session.
            conquestProposals?.ReleaseSession();
        }

        /// <summary>
        /// Returns one entry per weapon the ped holds, excluding unarmed. ElapsedMs carries the
        /// weapon hash, RetryCount the ammo, and IsActive marks the weapon currently selected.
        /// RestoreWeapons reads the entries back in the same way.
        /// </summary>
        private static List<PedSpawnState> CaptureWeapons(Ped ped)
        {
            var weapons = new List<PedSpawnState>();
            // An empty list, not null, is returned for a missing ped, so callers can count it
            // without a null check.
            if (ped == null || !ped.Exists())
                return weapons;

            // The selected weapon is read before the loop so each owned weapon can be compared
            // against it.
            uint selected = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
            var seen = new HashSet<uint>();
            // Walks every WeaponHash enum value. The seen set skips enum names that share a
            // numeric value, so each weapon is queried and added once.
            foreach (WeaponHash weapon in Enum.GetValues(typeof(WeaponHash)))
            {
                uint weaponHash = (uint)weapon;
                if (weaponHash == (uint)WeaponHash.Unarmed || !seen.Add(weaponHash))
                    continue;

                if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, weaponHash, false))
                    continue;

                int ammo = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, ped.Handle, weaponHash);
                weapons.Add(new PedSpawnState
                {
                    ElapsedMs = weaponHash,
                    RetryCount = ammo,
                    IsActive = weaponHash == selected
                });
            }

            return weapons;
        }

        /// <summary>
        /// Gives back every captured weapon with its ammo, then equips the one flagged as selected.
        /// Nothing happens for an empty or null list.
        /// </summary>
        private static void RestoreWeapons(Ped ped, List<PedSpawnState> weapons)
        {
            if (ped == null || !ped.Exists() || weapons == null || weapons.Count == 0)
                return;

            // A value of 0 means no weapon was flagged, and in that case no weapon is equipped
            // afterwards.
            uint selected = 0u;
            foreach (PedSpawnState weapon in weapons)
            {
                Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, weapon.ElapsedMs, weapon.RetryCount, false, false);
                if (weapon.IsActive)
                    selected = weapon.ElapsedMs;
            }

            if (selected != 0u)
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, selected, true);
        }

        /// <summary>
        /// Swaps the player to the named model, optionally at the same spot, keeps the weapons and
        /// sets the given gang as the player's only, explicit, in-game-chosen affiliation. A blank
        /// model name does nothing.
        /// </summary>
        private void ChangePlayerGang(GangId gang, string modelName, bool randomizeOutfit = false)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return;

            // The Model is created outside the try so the finally block can release it on every
            // path, including the early return after a failed load.
            Model model = new Model(PedLookup.ParseHash(modelName));
            try
            {
                // Waits up to 5000 ms for the model to stream in. On a timeout it posts a ticker
                // with the model name and changes nothing.
                if (!model.Request(5000))
                {
                    Notification.PostTicker(StringTable.TextSlot752() + modelName, false, true);
                    return;
                }

                Ped player = Game.Player.Character;
                Vector3? position = null;
                float? heading = null;
                List<PedSpawnState> weapons = null;
                // Position, heading and weapons are read from the old ped before ChangeModel,
                // because the player's Character is a different ped afterwards and is read again
                // below.
                if (player != null && player.Exists())
                {
                    position = player.Position;
                    heading = player.Heading;
                    weapons = CaptureWeapons(player);
                }

                Game.Player.ChangeModel(model);

                player = Game.Player.Character;
                if (player != null && player.Exists())
                {
                    // Position and heading are restored only when the config asks for it and both
                    // were captured, so a player ped that was missing before the swap keeps the
                    // spawn position.
                    if (config != null && config.PlayerGangChangeRespawnAtSamePosition && position.HasValue && heading.HasValue)
                    {
                        player.Position = position.Value;
                        player.Heading = heading.Value;
                    }

                    bool outfitRandomized = false;
                    if (randomizeOutfit)
                    {
                        try
                        {
                            // A randomized outfit counts only if both native calls return without
                            // throwing. Any failure is logged and falls through to the default
                            // variation.
                            Function.Call(Hash.SET_PED_RANDOM_COMPONENT_VARIATION, player.Handle, true);
                            Function.Call(Hash.SET_PED_RANDOM_PROPS, player.Handle);
                            outfitRandomized = true;
                        }
                        catch (Exception outfitError)
                        {
                            DebugUtils.Log(config, StringTable.TextSlot753() + outfitError.Message);
                        }
                    }

                    if (!outfitRandomized)
                        Function.Call(Hash.SET_PED_DEFAULT_COMPONENT_VARIATION, player.Handle);

                    // All weapons the new model spawned with are removed first, so the ped ends up
                    // with exactly the captured set.
                    Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, player.Handle, true);
                    RestoreWeapons(player, weapons);
                }

                // The affiliation fields are written after the model swap, so a failed load leaves
                // the previous affiliation intact. EnsureAffiliationSet then runs on the new
                // values.
                config.PlayerGroupType = StringTable.TextSlot711();
                config.PlayerGangAffiliations = new List<GangId> { gang };
                config.PlayerAffiliationExplicit = true;
                config.PlayerAffiliationChosenInGame = true;
                new PlayerAffiliationManager(config).RecordCurrentPlayerFaction();
                EnsureAffiliationSet();

                Notification.PostTicker(StringTable.TextSlot754() + modelName, false, true);
                // The logged weapon count is 0 when no player ped existed to capture from.
                DebugUtils.Log(config, string.Format(StringTable.TextSlot755(), modelName, gang, randomizeOutfit, weapons?.Count ?? 0));
            }
            catch (Exception ex)
            {
                // Any exception from the swap or the config update is shown as a ticker as well as
                // logged, and the model is still released.
                Notification.PostTicker(StringTable.TextSlot756() + ex.Message, false, true);
                DebugUtils.Log(config, StringTable.TextSlot757() + ex.Message);
            }
            finally
            {
                model.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Builds the base directories for resolving relative paths: the working directory, the app
        /// domain base and the executing assembly's folder, each with its parent and grandparent.
        /// Example: root A\B\C adds A\B\C, A\B and A.
        /// </summary>
        private List<string> GetSearchDirectories()
        {
            var roots = new List<string>();
            // Each source sits in its own try, so one that throws or is blank only drops that root
            // and the others still count.
            try
            {
                string currentDir = Directory.GetCurrentDirectory();
                if (!string.IsNullOrWhiteSpace(currentDir))
                    roots.Add(currentDir);
            }
            catch
            {
            }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                    roots.Add(baseDir);
            }
            catch
            {
            }

            try
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(assemblyDir))
                    roots.Add(assemblyDir);
            }
            catch
            {
            }

            var directories = new List<string>();
            foreach (string root in roots.Where(dir => !string.IsNullOrWhiteSpace(dir)))
            {
                directories.Add(root);
                // A failing parent lookup keeps the root already added and only loses its
                // ancestors.
                try
                {
                    DirectoryInfo parent = Directory.GetParent(root);
                    if (parent != null)
                        directories.Add(parent.FullName);

                    DirectoryInfo grandParent = parent?.Parent;
                    if (grandParent != null)
                        directories.Add(grandParent.FullName);
                }
                catch
                {
                }
            }

            // Duplicates are removed case-insensitively, and the first occurrence keeps its place,
            // so the working directory's entries are tried first.
            return directories
                .Where(dir => !string.IsNullOrWhiteSpace(dir))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The places a configured path may live: a rooted path as given, a relative one under
        /// each search directory in GetSearchDirectories order.
        /// </summary>
        private IEnumerable<string> EnumerateCandidateDirectories(string path)
        {
            // Lazy iterator. A blank path yields nothing, so FirstOrDefault on it returns null.
            if (string.IsNullOrWhiteSpace(path))
                yield break;

            if (Path.IsPathRooted(path))
            {
                yield return path;
                yield break;
            }

            foreach (string root in GetSearchDirectories())
                yield return Path.Combine(root, path);
        }

        /// <summary>
        /// Rebuilds loadedScenes and the SceneDefinition cache: embedded scenes first, then XML
        /// files from the first existing candidate of each configured scene directory, then every
        /// result is registered in the cache.
        /// </summary>
        private void LoadScenes()
        {
            // Both stores are emptied up front, and the cache stays empty until the register loop
            // at the end, so a reload never keeps scenes removed since the last load.
            loadedScenes.Clear();
            SceneDefinition.ClearCache();

            bool anyInstalled = false;

            foreach (KeyValuePair<string, XDocument> embedded in ResourceLoader.GetEmbeddedXDocuments(StringTable.TextSlot758(), config))
            {
                try
                {
                    // A scene that fails to parse is logged and skipped, so one bad resource does
                    // not stop the rest. A null definition is dropped without a message.
                    SceneDefinition def = SceneDefinition.LoadFromXDocument(embedded.Value, embedded.Key);
                    if (def != null)
                        loadedScenes[embedded.Key] = def;
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(config, StringTable.TextSlot759() + ex.Message);
                }
            }

            int successCount = 0;
            foreach (string sceneDir in PathConfig.GetSceneDirectories())
            {
                // Only the first candidate that exists is used for each configured directory, so
                // copies of the same relative folder under other search roots are ignored.
                string resolvedDir = EnumerateCandidateDirectories(sceneDir)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(Directory.Exists);
                if (string.IsNullOrEmpty(resolvedDir))
                    continue;

                // Set for any existing directory, even one with no files or no valid scenes, so an
                // empty install does not trigger directory creation.
                anyInstalled = true;
                foreach (string xmlPath in Directory.GetFiles(resolvedDir, StringTable.TextSlot760(), SearchOption.AllDirectories))
                {
                    try
                    {
                        SceneDefinition def = SceneDefinition.LoadFromXmlMultiFile(xmlPath);
                        if (def != null)
                        {
                            string sceneName = Path.GetFileNameWithoutExtension(xmlPath);
                            // Keyed by file name without extension and assigned with the indexer,
                            // so a later file with the same name, or one matching an embedded key,
                            // replaces the earlier entry.
                            loadedScenes[sceneName] = def;
                            successCount++;
                            ResourceLoader.LocalScenarios++;
                            DebugUtils.LogDetailed(config, StringTable.TextSlot761() + sceneName + StringTable.TextSlot6() + xmlPath + StringTable.TextSlot7());
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugUtils.Log(config, StringTable.TextSlot762() + xmlPath + StringTable.TextSlot763() + ex.Message);
                    }
                }
            }

            // successCount counts only disk files. Embedded scenes never add to it, so the
            // no-files message can appear while embedded scenes loaded.
            if (successCount > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot764(), successCount));
            }
            else
            {
                DebugUtils.Log(config, StringTable.TextSlot765() + string.Join(StringTable.TextSlot137(), PathConfig.GetSceneDirectories()) + StringTable.TextSlot7());
            }

            // When no scene directory exists, the primary one is created. A relative path is
            // placed under the first search directory, or used as given if none were found.
            if (!anyInstalled)
            {
                string primaryDir = PathConfig.GetPrimarySceneDirectory();
                if (!Path.IsPathRooted(primaryDir))
                    primaryDir = EnumerateCandidateDirectories(primaryDir).FirstOrDefault() ?? primaryDir;
                Directory.CreateDirectory(primaryDir);
            }

            foreach (KeyValuePair<string, SceneDefinition> def in loadedScenes)
            {
                SceneDefinition.RegisterInCache(def.Key, def.Value);
            }

            DebugUtils.Log(config, string.Format(StringTable.TextSlot766(), loadedScenes.Count));
        }

        /// <summary>
        /// Refills the BehaviorProfileLoader cache from embedded resources and then from every
        /// existing behavior directory, keyed by profile name. A later profile with the same name
        /// replaces the earlier one, so disk files win over embedded profiles.
        /// </summary>
        private void LoadBehaviorProfiles()
        {
            BehaviorProfileLoader.ClearCache();

            bool anyInstalled = false;

            int successCount = 0;
            foreach (KeyValuePair<string, XDocument> embedded in ResourceLoader.GetEmbeddedXDocuments(StringTable.TextSlot767(), config))
            {
                try
                {
                    InteractAI.Models.BehaviorProfile profile = BehaviorProfileLoader.LoadFromXDocument(embedded.Value, embedded.Key);
                    if (profile != null)
                        BehaviorProfileLoader.Cache(profile.Name, profile);
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(config, StringTable.TextSlot768() + ex.Message);
                }
            }

            foreach (string behaviorDir in PathConfig.GetBehaviorDirectories())
            {
                // Unlike LoadScenes, the directories are checked as given, so relative ones
                // resolve against the process's working directory.
                if (!Directory.Exists(behaviorDir))
                    continue;

                anyInstalled = true;
                foreach (var xmlPath in Directory.GetFiles(behaviorDir, StringTable.TextSlot760(), SearchOption.AllDirectories))
                {
                    try
                    {
                        InteractAI.Models.BehaviorProfile profile = BehaviorProfileLoader.LoadFromXml(xmlPath);
                        if (profile != null)
                        {
                            BehaviorProfileLoader.Cache(profile.Name, profile);
                            ResourceLoader.LocalBehaviors++;
                            successCount++;
                            DebugUtils.LogDetailed(config, StringTable.TextSlot769() + profile.Name + StringTable.TextSlot6() + xmlPath + StringTable.TextSlot7());
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugUtils.Log(config, StringTable.TextSlot770() + ex.Message);
                    }
                }
            }

            // Creates the primary behavior directory only when none of the configured directories
            // exists.
            if (!anyInstalled)
                Directory.CreateDirectory(PathConfig.GetPrimaryBehaviorDirectory());

            if (successCount > 0)
                DebugUtils.Log(config, string.Format(StringTable.TextSlot771(), successCount));
            else
                DebugUtils.Log(config, StringTable.TextSlot772() + string.Join(StringTable.TextSlot137(), PathConfig.GetBehaviorDirectories()) + StringTable.TextSlot7());

            // The final count comes from the cache, so it includes embedded profiles and counts
            // each name once.
            DebugUtils.Log(config, string.Format(StringTable.TextSlot773(), BehaviorProfileLoader.Count));
        }

        /// <summary>
        /// The per-frame handler. Nothing runs until initialization is done. Some controllers run
        /// even while the game is paused or the mod is shut down, and the main update order is
        /// wrapped so an exception in one frame is reported and the next frame runs again.
        /// </summary>
        private void OnTick2(object sender, EventArgs e)
        {
            if (!isInitialized)
                return;

            InteractV.Helpers.TickProfiler.BeginTick(config);

            // These controllers and the world reactions tick before the pause and mission checks,
            // so they also run on paused frames and during the mission shutdown.
            hostageController?.Tick();
            dragController?.Update();
            diveAssist?.Tick();
            missionTracker?.Update();

            WorldReactionHost.Instance.Update(config);

            // On the first initialized frame only, the area around the player is cleared once. The
            // flag is never reset in this code.
            if (!isSpawnPending)
            {
                isSpawnPending = true;
                ArrestArea.ClearAreaEntities(Game.Player.Character.Position, config);
            }

            bool gamePaused = Game.IsPaused;

            // Scene audio follows the game's pause state. The flag makes the pause and resume
            // calls happen once per transition, not on every frame.
            if (gamePaused && !audioPaused)
            {
                foreach (Interaction pauseInteraction in PedQuery.ActiveInteractions)
                    pauseInteraction.SceneExecutor?.PauseAudio();
                audioPaused = true;
            }
            else if (!gamePaused && audioPaused)
            {
                foreach (Interaction resumeInteraction in PedQuery.ActiveInteractions)
                    resumeInteraction.SceneExecutor?.ResumeAudio();
                audioPaused = false;
            }

            // On a paused frame nothing below runs, so timers compared against GameTime simply
            // wait.
            if (gamePaused)
                return;

            if (config != null && config.DisableDuringMissions)
            {
                // When missions block control and no hospital respawn or arrest session is in
                // progress, the world is shut down once, and every later frame returns here. The
                // pause start time is reset so each release of control starts a fresh wait.
                if (hospitalSpawn == null && !(arrestController?.HasActiveSession() ?? false) && IsControlBlocked())
                {
                    missionPauseStart = 0;
                    if (!isConquestRunning)
                    {
                        isConquestRunning = true;
                        ShutdownWorld();
                        Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot774(), StringTable.TextSlot775(), config.Language), false, true);
                    }
                    return;
                }
                // After control returns, resume waits 1500 ms. Example: first free frame at 20000
                // stores 20000, and frames up to 21499 still return; at 21500 or later the phone
                // controllers are rebuilt and territory resumes.
                if (isConquestRunning)
                {
                    if (missionPauseStart == 0)
                        missionPauseStart = Game.GameTime;
                    if (Game.GameTime - missionPauseStart < 1500)
                        return;
                    isConquestRunning = false;
                    missionPauseStart = 0;
                    RebuildPhoneReinforcement();
                    territory?.OnResume();
                    Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot776(), StringTable.TextSlot777(), config.Language), false, true);
                    FlagNotification();
                }
            }

            try
            {
                // Everything up to ModEnabled runs even while the mod is disabled, so tickers,
                // notifications, menus and the cash HUD keep updating.
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot778());
                DiscordReporter.FlushTickers();
                OnProtagonistChanged();
                FlushNotification();
                Tick2();
                HandleControlHold();
                combatTracker2?.UpdateMenus();
                ambientScene?.Update();
                combatDirector?.Update();
                leadershipMenu?.Process();
                ambientDirector2?.EndSession();
                ambientDirector2?.CloseMenu();
                streetCashHud?.Update();

                // Disabling the mod shuts the world down once, guarded by the flag, and then ends
                // each frame here.
                if (config != null && !config.ModEnabled)
                {
                    if (!isRaidActive)
                    {
                        isRaidActive = true;
                        DebugUtils.Log(config, StringTable.TextSlot779());
                        ShutdownWorld();
                    }
                    return;
                }

                // On the first frame after the mod is enabled again, the same resume steps as
                // after a mission run.
                if (isRaidActive)
                {
                    isRaidActive = false;
                    DebugUtils.Log(config, StringTable.TextSlot780());
                    RebuildPhoneReinforcement();
                    territory?.OnResume();
                    Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot776(), StringTable.TextSlot777(), config.Language), false, true);
                    FlagNotification();
                }

                // A one-time ticker shown 2000 ms after the first frame that gets here. The time
                // is stored on that first frame, and the flag then keeps the ticker from
                // repeating.
                if (isInitialized && config != null && !isConquestLost)
                {
                    if (recruitNoticeTime == 0)
                        recruitNoticeTime = Game.GameTime + 2000;
                    if (Game.GameTime >= recruitNoticeTime)
                    {
                        isConquestLost = true;
                        Notification.PostTicker(LocalizationUtils.Pick(StringTable.TextSlot781(), StringTable.TextSlot782(), config.Language), false, true);
                    }
                }

                // Same pattern with a 2500 ms delay, ending in one FlagNotification call.
                if (isInitialized && config != null && !isTerritoryContested)
                {
                    if (gangStrength == 0)
                        gangStrength = Game.GameTime + 2500;
                    if (Game.GameTime >= gangStrength)
                    {
                        isTerritoryContested = true;
                        FlagNotification();
                    }
                }

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot783());
                // Invalid peds are pruned before state updates and queue processing, so later
                // steps in this block do not touch despawned handles.
                PedQuery.PruneInvalid();
                PedStateRegistry.UpdateStates();
                PedQuery.Update(config);
                CombatRelationshipUtils.Tick(config);
                PedStateRegistry.CleanupStaleStates();
                HandcuffService.UpdateRestraints();
                PedQuery.ProcessPending();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot784());
                pedVehicleScanner.Scan();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot785());
                UpdateGangSystems();
                // If the gang loadouts disappear while a phone controller exists, the rebuild
                // disposes it and detaches the proposals controller.
                if (phoneOperations != null && !HasGangLoadout())
                    RebuildPhoneReinforcement();
                UpdateOrders();
                ProcessTick();
                UpdateTrackedPed();
                OfferStartingRecruits();
                ClearRuntimeState();
                DialogueQueue.FlushDue();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot786());
                ScanNearbyPeds();
                // Both values feed the gangRegistry.Tick gate near the end of the frame, and
                // convoyActive also gates the proposals tick.
                bool notSpeeding = UpdateSpeedingState();
                bool convoyActive = ambientDirector2?.IsActive2() ?? false;
                if (convoyActive)
                    DebugUtils.LogState(config, StringTable.TextSlot787(), StringTable.TextSlot788());

                int now = Game.GameTime;
                // Three independent throttles, each run at most once per 1000 ms. Example: with
                // now at 5000 and a stored 4000 the block runs and stores 6000. Because the test
                // is strict, a frame at exactly 6000 still waits.
                if (now > nextTerritoryScanTime)
                {
                    InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot789());
                    territory?.TryScan();
                    nextTerritoryScanTime = now + 1000;
                }
                if (now > nextSlowScanTime)
                {
                    InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot790());
                    RefreshNearbyGangs();
                    nextSlowScanTime = now + 1000;
                }
                if (now > nextSlowTickTime)
                {
                    InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot791());
                    // The cop response, the nearby-ped pass and the weapon check share one
                    // throttle, so they always run on the same frame.
                    RequestCopResponse();
                    InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot792());
                    ProcessNearbyPeds();
                    InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot793());
                    CheckCopWeaponOffence();
                    nextSlowTickTime = now + 1000;
                }

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot794());
                HandlePlayerAiming();
                ApplyGangRelationships();
                ProtectPlayerAllies();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot795());
                territory?.OnTick();
                FlushSmsBatches();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot796());
                factionBrain?.Tick();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot797());
                economyService?.Tick();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot798());
                crowdSpawner?.Update();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot799());
                raidSpawner?.Update();
                ambientDirector?.RefreshPatrols();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot800());
                streetCrowd?.Tick();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot801());
                bystanderCalls?.Tick();
                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot802());
                phoneOperations?.TickCallFrame();
                // While a convoy is active, conquestProposals ticks only if a negotiation is already
                // busy.
                if (!convoyActive || (conquestProposals?.IsBusy() ?? false))
                    conquestProposals?.Tick();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot803());
                dogAllies?.Tick();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot804());
                // Debug text and overlays are drawn only while debug output is active. The ped
                // labels and profiler report below are called every frame.
                if (DebugUtils.IsActive)
                {
                    DrawDebugTexts();
                    UpdateDebugTexts();
                    territory?.DrawDebugOverlay();
                    economyService?.DrawDebugOverlay();
                }

                DrawPedDebugLabels();
                devProfiler?.Report(config);

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot805());
                ProcessInteractions();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot806());
                ApplyTrafficReduction();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot807());
                UpdatePoliceCombatDisarm();
                TickGangWeaponSwap();
                UpdateWeaponDrops();
                UpdateStateMachines();
                UpdateLootingCorpses();
                UpdateReactionStates();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot808());
                // The registry's tick receives true only when UpdateSpeedingState returned true
                // and no convoy is active.
                gangRegistry.Tick(notSpeeding && !convoyActive);

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot809());
                ProcessLlmActions();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot810());
                UpdateScene();

                InteractV.Helpers.TickProfiler.Phase(StringTable.TextSlot811());
                FinishTick();
            }
            catch (Exception ex)
            {
                LogUnhandledError(StringTable.TextSlot812(), ex);
                Notification.PostTicker(StringTable.TextSlot813() + ex.Message, true, true);
            }
            finally
            {
                // Closes the profiler's frame on the try path. Returns made before the try do not
                // reach this.
                InteractV.Helpers.TickProfiler.EndTick(config);
            }
        }

        /// <summary>
        /// Writes the exception to the file log with type, message and stack trace, then reports it
        /// with the declaring type and method where it was thrown, or a fixed fallback text when
        /// either is unknown.
        /// </summary>
        private void LogUnhandledError(string context, Exception ex)
        {
            try
            {
                FileLogger.Write(StringTable.TextSlot814() + context + StringTable.TextSlot51() + ex.GetType().Name + StringTable.TextSlot763() + ex.Message + StringTable.TextSlot63() + ex.StackTrace, Game.GameTime);
                string site = ex.TargetSite != null
                    ? (ex.TargetSite.DeclaringType?.FullName ?? StringTable.TextSlot815()) + StringTable.TextSlot816() + ex.TargetSite.Name
                    : StringTable.TextSlot815();
                DiscordReporter.Report(ex.GetType().Name + StringTable.TextSlot817() + site, StringTable.TextSlot818(), ex.Message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spawns the starting recruits of the player's gang once per session, after a 3500 ms
        /// delay from the last greeting. Temporary obstacles retry every 1000 ms. A gang without
        /// recruits, or a successful spawn, ends the offer for good.
        /// </summary>
        private void OfferStartingRecruits()
        {
            if (isGangAlerted || config == null || ambientDirector2 == null)
                return;

            if (Game.GameTime < lastGreetingTime + 3500 || Game.GameTime < nextRecruitCheck)
                return;

            Ped player = Game.Player?.Character;
            // The player must be alive, on foot and in control. Otherwise the check is pushed 1000
            // ms later instead of being dropped.
            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle() || IsControlBlocked())
            {
                nextRecruitCheck = Game.GameTime + 1000;
                return;
            }

            GangId gang = PedQuery.GetPlayerGang(config);
            GangProfile profile;
            // A gang with no loadout or an empty recruit list sets the done flag, so the lookup is
            // not repeated each frame.
            if (!config.GangLoadouts.TryGetValue(gang, out profile) || profile?.StartingRecruits == null || profile.StartingRecruits.Count == 0)
            {
                isGangAlerted = true;
                return;
            }

            int spawned;
            // Success ends the offer even when zero recruits spawned, and the ticker appears only
            // for a positive count.
            if (ambientDirector2.SpawnGangRecruits(profile, out spawned))
            {
                isGangAlerted = true;
                if (spawned > 0)
                {
                    Notification.PostTicker(LocalizationUtils.Pick(string.Format(StringTable.TextSlot819(), spawned), string.Format(StringTable.TextSlot820(), spawned), config.Language), false, true);
                }
            }
            else
            {
                nextRecruitCheck = Game.GameTime + 1000;
            }
        }

        /// <summary>
        /// Keeps the player's affiliation in step with the player model, at most every 5000 ms:
        /// a model that names a gang's loadout sets the affiliation unless it was chosen
        /// explicitly, and the relationship groups are refreshed.
        /// </summary>
        private void UpdateGangSystems()
        {
            // Shares nextGangRefreshTime with RefreshGangRelationships, so this runs only in the
            // same 5000 ms windows.
            if (config == null || Game.GameTime < nextGangRefreshTime)
                return;

            EnsureAffiliationSet();
        }

        /// <summary>
        /// Hands the tick on to the player's crew: recruit control, crew boarding, chauffeur
        /// controls and the orders given to the followers.
        /// </summary>
        private void UpdateOrders()
        {
            ambientDirector2?.UpdateSquad();
        }

        /// <summary>
        /// The involvement pass over the gang peds around the player: each ped within the widest
        /// start range is checked once, and at most one interaction with the player starts. While
        /// the player is wanted only law peds come up to the player.
        /// </summary>
        private void RefreshNearbyGangs()
        {
            Ped player = Game.Player?.Character;
            if (config == null || player == null || !player.Exists())
                return;

            SetLastPlayerGroup(config.PlayerGroupType);
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(player.Position, GetMaxScanRange());
            if (nearbyPeds == null || nearbyPeds.Length == 0)
                return;

            bool lawOnly = Game.Player.Wanted.WantedLevel > 0;
            // Snapshots are built for the same array that is processed, so both see the same set
            // of peds.
            ProcessNearbyPeds(nearbyPeds, player, lawOnly, BuildPedSnapshots(nearbyPeds, false), false);
        }

        /// <summary>
        /// The last phase of the tick: the scene started from the menus runs its step, or settles
        /// and is cleared once nobody fights any more.
        /// </summary>
        private void FinishTick()
        {
            UpdateActiveScene();
        }

        /// <summary>
        /// Saves the player's faction for the current player model when it was chosen in game,
        /// so the next start applies it again.
        /// </summary>
        private void PersistSessionState()
        {
            // Nothing is saved when the affiliation was not chosen in game, so an affiliation
            // taken only from the config is not recorded.
            if (config == null || !config.PlayerAffiliationChosenInGame)
                return;

            new PlayerAffiliationManager(config).RecordCurrentPlayerFaction();
        }

        /// <summary>
        /// Runs when the script is aborted. It logs and reports any profiler phase left open, which
        /// points to the phase where the abort hit, saves the session, shuts the world down, and
        /// then clears the static registries and subsystems.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            string openPhase = InteractV.Helpers.TickProfiler.DescribeOpenPhase();
            if (openPhase != null)
            {
                DebugUtils.Log(config, StringTable.TextSlot821() + openPhase);
                DiscordReporter.Report(StringTable.TextSlot822() + openPhase, StringTable.TextSlot823(), StringTable.TextSlot824() + openPhase);
            }

            DebugUtils.Log(config, string.Format(StringTable.TextSlot825(), PedQuery.ActiveInteractions.Count, gangRegistry.LiveEncounterCount));
            // The faction is saved before ShutdownWorld, while config and the player model still
            // hold the session's values.
            PersistSessionState();
            ShutdownWorld();
            CombatRelationshipUtils.RevertAllActive();
            PedStateRegistry.ClearAll();
            WorldReactionHost.Instance.Clear();
            factionBrain?.PersistState();
            economyService?.Shutdown();
            PedQuery.Shutdown();
            ambientDirector2?.Shutdown();
            diveAssist?.Dispose();
        }

        /// <summary>
        /// Stops every running interaction and releases the ped registry, disposes the phone
        /// controller and resets the spawners, patrols, queues, blips and scene. Subsystem objects
        /// stay in place, so a later resume can continue with them.
        /// </summary>
        private void ShutdownWorld()
        {
            // A running takedown is cleared first so the player is not left in its state after the
            // interactions end.
            if (StepRunner.TakedownActive)
                StepRunner.ResetPlayerState();

            radialMenuManager?.CloseMenu();
            combatTracker2?.CloseMenusAndCancelAnimTest();

            // Each interaction is ended first and the list is cleared afterwards, so pedBehaviors
            // and the registry release below no longer see running interactions.
            foreach (Interaction interaction in PedQuery.ActiveInteractions)
                PedQuery.EndInteraction(interaction, false, config);
            PedQuery.ActiveInteractions.Clear();
            pedBehaviors.Clear();

            // The number of released peds is logged only when it is above zero.
            int released = PedRegistry.ReleaseAll();
            if (released > 0)
                DebugUtils.Log(config, string.Format(StringTable.TextSlot826(), released));

            // phoneOperations is nulled so that the next resume, which calls RebuildPhoneReinforcement,
            // builds a fresh controller. ShutdownWorld serves the mission pause, the disable path
            // and abort.
            phoneOperations?.Dispose();
            phoneOperations = null;
            // gangRegistry is used without a null check, both here and in the tick, so
            // ShutdownWorld assumes it was created.
            gangRegistry.ResetAll();
            crowdSpawner?.Reset();
            raidSpawner?.Stop();
            ambientDirector?.StopPatrols();
            PedQuery.ClearCooldowns();
            PedQuery.ClearTracked();
            PedQuery.ClearQueues();
            territory?.CleanupBlips();
            dogAllies?.Reset();
            ResetScene(true);
            RemoveStrayBlips();
        }
    }
}
