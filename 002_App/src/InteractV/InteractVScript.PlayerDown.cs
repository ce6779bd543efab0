/*
 * Runs the player's downed state: ProcessTick watches the player's health each tick and calls
 * BeginDownSequence when health falls into a low band or the player dies while still playing.
 * BeginDownSequence makes the player invulnerable and ignored, takes the player out of every
 * interaction they belong to, stops nearby peds fighting them and shows downMenu. The menu's
 * StartHospitalTransport callback starts a three-stage fade, teleport and heal sequence that
 * RunHospitalTransport steps through once per tick. ResetDownState undoes all of it at once.
 * TryBackDown lets a player who leads a side quit a running interaction by staying away from it
 * long enough or by finishing an apology.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Animations;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Support;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Configuration;
using Interactions2;
using Localization;

namespace InteractV
{
    public partial class InteractVScript
    {
        /// <summary>
        /// Puts the player and this partial class back to the not-down state in one call. Field
        /// resets match BeginDownSequence and the end of RunHospitalTransport, and player flags are
        /// restored only when the player's ped exists.
        /// </summary>
        private void ResetDownState()
        {
            DebugUtils.Log(config, StringTable.on());

            arrestController?.Reset();
            StopCombatTask();
            downMenu?.Hide();
            StopTrackingPed();

            // Clearing hospitalSpawn matters first: while it is non-null, ProcessTick hands every
            // tick to RunHospitalTransport.
            hospitalSpawn = null;
            hospitalPatientCount = 0;
            hospitalBedIndex = 0;
            PedQuery.gxn = false;
            isDownActive = false;
            hospitalDoctorPed = null;
            handledActorHandles.Clear();
            pendingInteractions.Clear();
            downHandled = false;

            Ped playerPed = Game.Player?.Character;
            if (playerPed != null && playerPed.Exists())
            {
                PedStateRegistry.ClearState(playerPed);
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, playerPed.Handle);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, playerPed.Handle, false);
                Function.Call((Hash)0xDF1AF8B5D56542FA, playerPed.Handle, false);
                SetDownProtection(playerPed, false);
                Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, playerPed.Handle, true);
                Function.Call(Hash.SET_PED_CAN_BE_DRAGGED_OUT, playerPed.Handle, true);
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, playerPed.Handle, true);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, playerPed.Handle, 17, false);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, playerPed.Handle, 184, false);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, playerPed.Handle, 429, false);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, playerPed.Handle, false);
                playerPed.BlockPermanentEvents = false;
            }

            // These are player-level calls, not ped calls, so they run even when the player's ped
            // is missing.
            Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Handle, false);
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
            Function.Call(Hash.SET_PLAYER_CONTROL, Game.Player.Handle, true, 0);
            // Duration 0 fades back in at once, which covers a reset made while a hospital
            // fade-out is in progress.
            Function.Call(Hash.DO_SCREEN_FADE_IN, 0);

            Notification.PostTicker(LocalizationUtils.Pick(StringTable.oO(), StringTable.oo(), config?.Language), false, true);
        }
        /// <summary>
        /// Returns true only on the tick the player leaves the interaction, either through an
        /// apology that ran out its time or through a held retreat. The retreat path requires the
        /// player to lead side A or side B. On that path the player must stay at least the
        /// back-down distance from PlayerRetreatAnchor for the required delay; retargeting or an
        /// ongoing confrontation can still postpone the exit.
        /// </summary>
        private bool TryBackDown(Interaction def)
        {
            if (config == null || !config.EffectivePlayerInvolvement) return false;
            if (def == null || def.PlayerBackedDown) return false;
            // While a down sequence is active (BeginDownSequence sets this flag, the reset paths
            // clear it) backing down is not evaluated.
            if (PedQuery.gxn) return false;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead) return false;

            // On the apology path, GetApologyWatcherSide returning 0 cancels the apology. A return of 1 means
            // LeaderB's side is watching; any other value means LeaderA's. The TryConfront result
            // is ignored here; only PlayerApologyResolveAt decides.
            if (def.PlayerApologyPending)
            {
                int observation = GetApologyWatcherSide(def, player);
                if (observation == 0)
                {
                    def.PlayerApologyPending = false;
                    return false;
                }

                bool observedB = observation == 1;
                TryConfront(def, player, observedB, true);
                int apologyRemaining = def.PlayerApologyResolveAt - Game.GameTime;
                DebugUtils.DrawDebugText(observedB ? def.LeaderB : def.LeaderA, string.Format(StringTable.oP(), apologyRemaining > 0 ? apologyRemaining : 0), Color.Gold, 0f);
                if (apologyRemaining > 0) return false;

                // The apology timer has run out: PlayerBackDownTeam records the player's side (1
                // when side B watched, so the player is on A), and the player is marked as exited.
                def.PlayerApologyPending = false;
                def.PlayerBackDownTeam = observedB ? 1 : 2;
                def.PlayerRejoinWaitingForExit = true;
                def.ExitedActors.Add(player.Handle);
                def.PlayerBackedDown = true;
                DebugUtils.Log(config, StringTable.op() + def.InteractionName + StringTable.oQ());
                return true;
            }

            // Handles are compared so the player counts as leader only while that leader ped still
            // exists.
            bool playerIsLeaderA = def.LeaderA != null && def.LeaderA.Exists() && def.LeaderA.Handle == player.Handle;
            bool playerIsLeaderB = def.LeaderB != null && def.LeaderB.Exists() && def.LeaderB.Handle == player.Handle;
            if (!playerIsLeaderA && !playerIsLeaderB) return false;

            // Without a RuleDef the distance defaults to 18; a configured value of zero or less
            // disables backing down by retreat.
            float backDownDistance = def.RuleDef != null ? def.RuleDef.PlayerBackDownDistance : 18f;
            if (backDownDistance <= 0f) return false;

            // Vector3.Zero marks an unset anchor, so the anchor is taken from the player's own
            // side position the first time and kept after that.
            if (def.PlayerRetreatAnchor == Vector3.Zero)
                def.PlayerRetreatAnchor = playerIsLeaderA ? def.PosA : def.PosB;

            float retreatDistance = player.Position.DistanceTo(def.PlayerRetreatAnchor);
            // Coming back inside the distance restarts the timer, so the delay must be served
            // without a break.
            if (retreatDistance < backDownDistance)
            {
                def.PlayerRetreatSince = 0;
                return false;
            }

            // The first tick beyond the distance only stamps the start time; the delay counts from
            // the next tick on.
            if (def.PlayerRetreatSince == 0)
            {
                def.PlayerRetreatSince = Game.GameTime;
                DebugUtils.Log(config, string.Format(StringTable.oq(), def.InteractionName, retreatDistance, backDownDistance));
                return false;
            }

            // Running or sprinting shortens the wait. Defaults: 1500 ms when moving, 4000 ms
            // otherwise. Example: walking 20 m from the anchor with distance 18 needs 4000 ms of
            // game time beyond 18 m.
            bool isMoving = player.IsRunning || player.IsSprinting;
            int requiredDelay = def.RuleDef != null
                ? (isMoving ? def.RuleDef.PlayerBackDownRunDelay : def.RuleDef.PlayerBackDownDelay)
                : (isMoving ? 1500 : 4000);
            int elapsed = Game.GameTime - def.PlayerRetreatSince;
            DebugUtils.DrawDebugText(playerIsLeaderA ? def.LeaderB : def.LeaderA, string.Format(StringTable.oR(), retreatDistance, backDownDistance, isMoving ? StringTable.oS() : StringTable.@or(), requiredDelay - elapsed > 0 ? requiredDelay - elapsed : 0), Color.Gold, 0f);
            if (elapsed < requiredDelay) return false;

            // A retarget moves the anchor to the player and clears the timer through LogRetreat,
            // so the whole retreat has to be served again.
            if (TryRetargetLeader(def, player, playerIsLeaderA)) return false;
            if (TryConfront(def, player, playerIsLeaderA, false)) return false;

            // Adding the player to ExitedActors also makes GetPlayerSide report 0 for this
            // interaction from now on.
            def.ExitedActors.Add(player.Handle);
            def.PlayerBackedDown = true;
            DebugUtils.Log(config, string.Format(StringTable.os(), def.InteractionName, retreatDistance));
            return true;
        }
        /// <summary>
        /// Returns true when an opposing leader is still close enough to keep the player engaged.
        /// Either the current opposing leader qualifies, or the nearest eligible opposing ally
        /// within the radius (default 12) is promoted to leader and removed from the allies list. A
        /// radius of zero or less turns this off.
        /// </summary>
        private bool TryRetargetLeader(Interaction def, Ped player, bool playerIsLeaderA)
        {
            float radius = def.RuleDef != null ? def.RuleDef.PlayerBackDownRetargetRadius : 12f;
            if (radius <= 0f) return false;

            // The opposing side is the side the player does not lead.
            Ped currentLeader = playerIsLeaderA ? def.LeaderB : def.LeaderA;
            var allies = playerIsLeaderA ? def.AlliesB : def.AlliesA;
            if (currentLeader != null && currentLeader.Exists() &&
                !currentLeader.IsDead &&
                !def.ExitedActors.Contains(currentLeader.Handle) &&
                !def.FleeingActors.Contains(currentLeader.Handle) &&
                player.Position.DistanceTo(currentLeader.Position) <= radius)
            {
                LogRetreat(def, player, string.Format(StringTable.oT(), currentLeader.Handle));
                return true;
            }

            // Candidates must be alive, unobserved, not exited or fleeing, and within the radius;
            // OrderBy then FirstOrDefault picks the closest. With no allies list the result is
            // null.
            Ally replacement = allies?
                .Where(ally => ally.IsAlive &&
                    ally.Ped.Exists() &&
                    !ally.IsObserved &&
                    !def.ExitedActors.Contains(ally.Ped.Handle) &&
                    !def.FleeingActors.Contains(ally.Ped.Handle) &&
                    player.Position.DistanceTo(ally.Ped.Position) <= radius)
                .OrderBy(ally => player.Position.DistanceTo(ally.Ped.Position))
                .FirstOrDefault();

            if (replacement == null) return false;

            // Both the ally's own blip and any blip attached to its ped are deleted before it
            // becomes leader.
            if (replacement.Blip != null && replacement.Blip.Exists()) replacement.Blip.Delete();
            if (replacement.Ped.AttachedBlip != null) replacement.Ped.AttachedBlip.Delete();

            // The bool passed to StoreOriginalVehicle is true when the promoted ped becomes
            // LeaderA and false for LeaderB.
            if (playerIsLeaderA)
            {
                def.LeaderB = replacement.Ped;
                StoreOriginalVehicle(def, replacement, false);
                def.AlliesB.Remove(replacement);
            }
            else
            {
                def.LeaderA = replacement.Ped;
                StoreOriginalVehicle(def, replacement, true);
                def.AlliesA.Remove(replacement);
            }

            LogRetreat(def, player, string.Format(StringTable.ot(), replacement.Ped.Handle));
            return true;
        }

        /// <summary>
        /// Re-anchors the retreat at the player's current position and clears the timer, then logs
        /// the reason.
        /// </summary>
        private void LogRetreat(Interaction def, Ped player, string reason)
        {
            def.PlayerRetreatAnchor = player.Position;
            def.PlayerRetreatSince = 0;
            DebugUtils.Log(config, StringTable.oU() + reason + StringTable.ou());
        }
        /// <summary>
        /// Returns true while any selected ped on the observed side still has an unfinished
        /// confront machine. Candidates are living, non-exited, non-fleeing members from
        /// CollectCombatants, nearest first. A ped gets a machine only once per interaction, keyed
        /// by handle in ConfrontMachines, so calls on later ticks check progress instead of
        /// restarting it.
        /// </summary>
        private bool TryConfront(Interaction def, Ped player, bool observedLeaderIsB, bool observeBothLeaders)
        {
            Ped speaker = observedLeaderIsB ? def.LeaderB : def.LeaderA;
            var allies = observedLeaderIsB ? def.AlliesB : def.AlliesA;

            List<Ped> candidates = CollectCombatants(speaker, allies)
                .Where(ped => ped != null &&
                    ped.Exists() &&
                    !ped.IsDead &&
                    !def.ExitedActors.Contains(ped.Handle) &&
                    !def.FleeingActors.Contains(ped.Handle))
                .OrderBy(ped => player.Position.DistanceTo(ped.Position))
                .ToList();

            // For apology watching only the two nearest candidates within the retarget radius
            // (default 12) are used; the retreat path keeps every candidate.
            if (observeBothLeaders)
            {
                float scanRange = def.RuleDef != null ? def.RuleDef.PlayerBackDownRetargetRadius : 12f;
                candidates = candidates
                    .Where(ped => player.Position.DistanceTo(ped.Position) <= scanRange)
                    .Take(2)
                    .ToList();
            }

            if (candidates.Count == 0) return false;

            bool anyActive = false;
            foreach (var ped in candidates)
            {
                if (!def.ConfrontMachines.ContainsKey(ped.Handle))
                {
                    // Retreat gets a ConfrontState and watching gets a WatchState;
                    // RetargetOnComplete records which kind the entry is.
                    var machine = new PedStateMachine(ped, null, StringTable.oV());
                    StateBase state;
                    if (!observeBothLeaders)
                        state = new ConfrontState(ped, 3000, player, false);
                    else
                        state = new WatchState(ped, player);
                    machine.SetState(state);
                    def.ConfrontMachines[ped.Handle] = new ConfrontMachineEntry
                    {
                        Ped = ped,
                        Machine = machine,
                        RetargetOnComplete = observeBothLeaders
                    };
                    DebugUtils.Log(config, string.Format(StringTable.ov(), ped.Handle, observeBothLeaders));
                }

                // Looked up again so entries made on earlier ticks also count toward anyActive.
                if (def.ConfrontMachines.TryGetValue(ped.Handle, out var confrontMachine) && !confrontMachine.Machine.IsStateDone())
                    anyActive = true;
            }

            return anyActive;
        }
        /// <summary>
        /// Upper bound of the health band that counts as down: 100 plus half the health above 100,
        /// at least 1. Max 200 gives 150; max 300 gives 200; max 101 gives 100 + max(1, 0) = 101. A
        /// max of 100 or less is treated as 200, so the result is 150.
        /// </summary>
        private static int ComputeDownHealth(Ped player)
        {
            int maxHealth = Function.Call<int>(Hash.GET_PED_MAX_HEALTH, player.Handle);
            if (maxHealth <= 100) maxHealth = 200;

            int headroom = (int)((maxHealth - 100) * 0.5f);
            return 100 + Math.Max(1, headroom);
        }

        /// <summary>
        /// Switches player invincibility, invincibility with reactions and entity invincibility
        /// together; the entity call is skipped when the ped is null or gone.
        /// </summary>
        private static void SetDownProtection(Ped player, bool enable)
        {
            int playerHandle = Game.Player.Handle;
            Function.Call(Hash.SET_PLAYER_INVINCIBLE, playerHandle, enable);
            Function.Call(Hash.SET_PLAYER_INVINCIBLE_BUT_HAS_REACTIONS, playerHandle, enable);
            if (player != null && player.Exists())
                Function.Call(Hash.SET_ENTITY_INVINCIBLE, player.Handle, enable, false);
        }
        /// <summary>
        /// Per-tick driver. A true result from RunPedScan skips the whole tick. A dead player is
        /// offered a model swap before the enabled check. While down, a hospital transport takes
        /// priority, then death ends the state. When not down, a living player with low health or a
        /// dead player who is still playing starts a down sequence.
        /// </summary>
        private void ProcessTick()
        {
            if (RunPedScan()) return;
            if (config == null) return;

            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists()) return;

            if (player.IsDead) SwapToProtagonist(player);
            if (!config.PlayerDownEnabled) return;

            if (isDownActive)
            {
                // During a transport the down upkeep below is skipped; RunHospitalTransport sets
                // its own protection.
                if (hospitalSpawn != null)
                {
                    RunHospitalTransport(player);
                    return;
                }
                // Death while down (protection notwithstanding) ends the down state first, then
                // SwapToProtagonist is offered.
                if (player.IsDead)
                {
                    ResetDownState();
                    SwapToProtagonist(player);
                    return;
                }

                // Protection and the ignore flags are reapplied every tick, so anything that
                // cleared them is overridden on the next tick.
                SetDownProtection(player, true);
                Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, player.Handle, false);

                // Any health drop between two down ticks sets isHospitalAlarm once per sequence;
                // lastHealth of -1 from BeginDownSequence makes the first tick only record the
                // value.
                int guardHealth = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
                if (!isHospitalAlarm && lastHealth >= 0 && guardHealth < lastHealth)
                {
                    isHospitalAlarm = true;
                    DebugUtils.Log(config, string.Format(StringTable.oW(), lastHealth, guardHealth) + StringTable.ow());
                }
                lastHealth = guardHealth;

                Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Handle, true);
                Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, true);
                if (Game.Player.Wanted.WantedLevel > 0) ArrestController.ClearWanted();
                // A fresh 1500 ms ragdoll each tick keeps the player on the ground for as long as
                // the state lasts.
                Function.Call(Hash.SET_PED_TO_RAGDOLL, player.Handle, 1500, 1500, 0, false, false, false);
                Game.DisableControlThisFrame(GTA.Control.CharacterWheel);
                Game.DisableControlThisFrame(GTA.Control.SelectCharacterMultiplayer);

                downMenu?.Tick();
                return;
            }

            // Clearing downHandled here lets SwapToProtagonist act again after a later death.
            // Example with max 200: health 140 starts the sequence unchanged (health argument 0);
            // health 160 or 100 does not.
            if (!player.IsDead)
            {
                downHandled = false;
                int health = Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle);
                if (health > 100 && health <= ComputeDownHealth(player))
                    BeginDownSequence(player, 0);
                return;
            }

            // A dead player still reported as playing is downed with health set to the band's
            // upper bound.
            if (Function.Call<bool>(Hash.IS_PLAYER_PLAYING, Game.Player.Handle))
            {
                BeginDownSequence(player, ComputeDownHealth(player));
                return;
            }

            // Otherwise health is forced to 150; if that revives the player, the down sequence
            // starts, else the model swap is tried.
            Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, 150, 0, 0);
            if (!player.IsDead)
            {
                DebugUtils.Log(config, StringTable.oX());
                BeginDownSequence(player, ComputeDownHealth(player));
                return;
            }

            SwapToProtagonist(player);
        }
        /// <summary>
        /// At most once until downHandled is cleared again, and only when the current model is not
        /// one ProtagonistUtils resolves; it then changes the player model to currentModelHash.
        /// </summary>
        private void SwapToProtagonist(Ped player)
        {
            if (downHandled) return;
            downHandled = true;

            if (ProtagonistUtils.Resolve(player.Model.Hash) != default) return;

            DebugUtils.Log(config, string.Format(StringTable.ox(), player.Model.Hash) + string.Format(StringTable.oY(), currentModelHash));

            Model fallbackModel = new Model(currentModelHash);
            // Model.Request waits up to 3000 ms; on failure the model is released and the player
            // keeps the current model.
            if (!fallbackModel.Request(3000))
            {
                fallbackModel.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, StringTable.oy());
                return;
            }

            Function.Call(Hash.SET_PLAYER_MODEL, Game.Player.Handle, fallbackModel.Hash);
            fallbackModel.MarkAsNoLongerNeeded();
        }
        /// <summary>
        /// Enters the down state. health 0 keeps the current health; a positive value sets it.
        /// hospitalDoctorPed receives the attacker found by FindPlayerAttacker.
        /// </summary>
        private void BeginDownSequence(Ped player, int health)
        {
            isDownActive = true;
            hospitalDoctorPed = FindPlayerAttacker(player);
            handledActorHandles.Clear();
            if (health > 0)
                Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, health, 0, 0);

            pendingInteractions.Clear();
            // Sides must be read before RemovePlayerFromPendingInteractions adds the player to
            // ExitedActors, since GetPlayerSide returns 0 for exited actors.
            foreach (Interaction interaction in PedQuery.gyi)
            {
                if (interaction == null) continue;
                int team = GetPlayerSide(interaction, player);
                if (team != 0)
                    pendingInteractions.Add((interaction, team));
            }

            // This flag stops TryBackDown from acting while the player is down.
            PedQuery.gxn = true;
            downHandled = false;
            lastHealth = -1;
            isHospitalAlarm = false;

            SetDownProtection(player, true);
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, player.Handle, false);
            Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Handle, true);
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, true);
            Function.Call(Hash.SET_PED_TO_RAGDOLL, player.Handle, 1500, 1500, 0, false, false, false);
            RemovePlayerFromPendingInteractions(player);
            StopPedsFightingPlayer(player);

            // The menu is built on the first down and reused later. Its last argument accepts only
            // existing peds that do not belong to this script.
            if (downMenu == null)
            {
                downMenu = new PlayerDownMenu(
                    config,
                    SetPlayerBlocked,
                    StartHospitalTransport,
                    ApplyCombatTask,
                    SetPedBlocked,
                    GetPlayerDownTargets,
                    ped => ped != null && ped.Exists() && !Function.Call<bool>(Hash.DOES_ENTITY_BELONG_TO_THIS_SCRIPT, ped.Handle, false));
            }

            phoneOperations?.RefreshProposal();
            pedActionMenu?.Hide();
            combatTracker2?.CloseAllMenus();
            downMenu.Show();

            Ped target = downMenu.GetSelectedTarget();
            DebugUtils.Log(config,
                StringTable.oZ() +
                string.Format(StringTable.oz(), Function.Call<int>(Hash.GET_ENTITY_HEALTH, player.Handle)) +
                string.Format(StringTable.PA(), pendingInteractions.Count) +
                StringTable.Pa() + (hospitalDoctorPed != null ? hospitalDoctorPed.Handle.ToString() : StringTable.TextSlot104()) +
                StringTable.PB() + (target != null ? target.Handle.ToString() : StringTable.TextSlot104()));
        }
        /// <summary>
        /// Ignored when not down, when spawn is null or when a transport is already running. Starts
        /// stage 1 of the transport with a 400 ms fade-out.
        /// </summary>
        private void StartHospitalTransport(HospitalSpawnDefinition spawn)
        {
            if (!isDownActive || spawn == null || hospitalSpawn != null)
                return;

            StopCombatTask();
            downMenu?.Hide();
            hospitalSpawn = spawn;
            hospitalPatientCount = 1;
            // hospitalBedIndex holds a game-time deadline here: 1500 ms for the screen to finish
            // fading out.
            hospitalBedIndex = Game.GameTime + 1500;
            Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);

            DebugUtils.Log(config,
                StringTable.Pb() + spawn.Alias + StringTable.TextSlot51() +
                string.Format(StringTable.PC(), spawn.X, spawn.Y, spawn.Z, spawn.Heading));
        }
        /// <summary>
        /// Steps the transport once per tick by hospitalPatientCount: 1 waits for the fade-out,
        /// then freezes, teleports and fully heals the player; 2 waits up to 2000 ms for collision,
        /// then unfreezes and fades in; 3 waits up to 1500 ms for the fade-in, then clears the down
        /// state.
        /// </summary>
        private void RunHospitalTransport(Ped player)
        {
            HospitalSpawnDefinition spawn = hospitalSpawn;
            if (spawn == null) return;
            SetDownProtection(player, true);

            if (hospitalPatientCount == 1)
            {
                // If the fade-out has not finished by the deadline, the transport is dropped
                // through EndDownWithReason and the player stays down.
                if (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT))
                {
                    if (Game.GameTime >= hospitalBedIndex)
                        EndDownWithReason(StringTable.Pc());
                    return;
                }

                DebugUtils.Log(config, StringTable.PD() + spawn.Alias + StringTable.HK());
                player.Task.ClearAll();
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, spawn.X, spawn.Y, spawn.Z);
                // The player is frozen before the move so they do not fall while collision around
                // the spawn is still loading.
                Function.Call(Hash.FREEZE_ENTITY_POSITION, player.Handle, true);
                Function.Call(Hash.SET_ENTITY_COORDS_NO_OFFSET, player.Handle, spawn.X, spawn.Y, spawn.Z, false, false, false);
                Function.Call(Hash.SET_ENTITY_HEADING, player.Handle, spawn.Heading);
                Function.Call(Hash.SET_ENTITY_VELOCITY, player.Handle, 0f, 0f, 0f);
                int maxHealth = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, player.Handle);
                Function.Call(Hash.SET_ENTITY_HEALTH, player.Handle, maxHealth, 0, 0);
                hospitalPatientCount = 2;
                hospitalBedIndex = Game.GameTime + 2000;
                return;
            }

            if (hospitalPatientCount == 2)
            {
                bool collisionLoaded = Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, player.Handle);
                // Collision keeps being requested until it loads or the 2000 ms deadline passes;
                // either way the sequence goes on, and the log records which.
                if (!collisionLoaded && Game.GameTime < hospitalBedIndex)
                {
                    Function.Call(Hash.REQUEST_COLLISION_AT_COORD, spawn.X, spawn.Y, spawn.Z);
                    return;
                }

                DebugUtils.Log(config, string.Format(StringTable.Pd(), collisionLoaded, spawn.Alias));
                Function.Call(Hash.FREEZE_ENTITY_POSITION, player.Handle, false);
                Function.Call(Hash.DO_SCREEN_FADE_IN, 400);
                hospitalPatientCount = 3;
                hospitalBedIndex = Game.GameTime + 1500;
                return;
            }

            bool fadedIn = Function.Call<bool>(Hash.IS_SCREEN_FADED_IN);

            // After the 1500 ms deadline the state is cleared even if the fade-in has not
            // finished.
            if (!fadedIn && Game.GameTime < hospitalBedIndex)
                return;

            // Protection, targeting and ignore flags are switched back and the down fields are
            // cleared here, without the rest of ResetDownState.
            SetDownProtection(player, false);
            Function.Call(Hash.SET_PED_CAN_BE_TARGETTED, player.Handle, true);
            Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Handle, false);
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
            PedQuery.gxn = false;
            isDownActive = false;
            hospitalDoctorPed = null;
            handledActorHandles.Clear();
            pendingInteractions.Clear();
            hospitalSpawn = null;
            hospitalPatientCount = 0;
            hospitalBedIndex = 0;

            DebugUtils.Log(config, string.Format(StringTable.PE(), spawn.Alias, fadedIn));
        }
        /// <summary>
        /// Cancels a transport and returns to the downed menu. isDownActive stays true, so
        /// ProcessTick resumes the down upkeep on the next tick.
        /// </summary>
        private void EndDownWithReason(string reason)
        {
            HospitalSpawnDefinition spawn = hospitalSpawn;
            Ped p = Game.Player?.Character;

            // The player may have been frozen in stage 1 before the cancel, so the freeze is
            // released.
            if (p != null && p.Exists())
                Function.Call(Hash.FREEZE_ENTITY_POSITION, p.Handle, false);

            hospitalSpawn = null;
            hospitalPatientCount = 0;
            hospitalBedIndex = 0;

            Function.Call(Hash.DO_SCREEN_FADE_IN, 200);
            downMenu?.Show();
            Ped target = downMenu?.GetSelectedTarget();
            Notification.PostTicker(
                LocalizationUtils.Pick(StringTable.Pe(), StringTable.PF(), config?.Language),
                false,
                true);

            DebugUtils.Log(config,
                StringTable.Pf() + reason + StringTable.PG() + (spawn?.Alias ?? StringTable.hr()) +
                StringTable.Pg() + (target != null ? target.Handle.ToString() : StringTable.TextSlot104()));
        }

        /// <summary>
        /// The ped that downed the player: the source of death when it is a living ped other than
        /// the player, otherwise the nearest living ped within 50 m that is in combat with the
        /// player. Null when there is none.
        /// </summary>
        private Ped FindPlayerAttacker(Ped player)
        {
            if (player == null || !player.Exists())
                return null;

            // Handles of 0 or less are treated as no source; a source that is not a ped becomes
            // null through the as cast.
            int sourceHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, player.Handle);
            Ped source = (sourceHandle > 0 ? Entity.FromHandle(sourceHandle) : null) as Ped;
            if (source != null && source.Exists() && !source.IsDead && source.Handle != player.Handle)
                return source;

            Ped nearest = null;
            // Starting the best distance at 50 means only peds strictly closer than 50 m can win.
            float nearestDistance = 50f;
            foreach (Ped ped in World.GetNearbyPeds(player, 50f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;
                if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, player.Handle))
                    continue;

                float distance = ped.Position.DistanceTo(player.Position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = ped;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The player's side in an interaction: 1 for side A, 2 for side B, 0 when the player is
        /// neither leader, ally nor virtual ally there, or has already left it.
        /// </summary>
        private static int GetPlayerSide(Interaction interaction, Ped player)
        {
            if (interaction == null || player == null || !player.Exists())
                return 0;

            int handle = player.Handle;
            // An exited player gets 0 even when a virtual-ally flag is still set.
            if (interaction.ExitedActors.Contains(handle))
                return 0;
            // Side A is tested first, so when both flags or both memberships apply, the result is
            // 1.
            if (interaction.IsHandleTeamA(handle) || interaction.PlayerVirtualAllyA)
                return 1;
            bool isSideB = (interaction.LeaderB != null && interaction.LeaderB.Handle == handle)
                || interaction.AlliesB.Exists(ally => ally != null && ally.Ped != null && ally.Ped.Handle == handle);
            if (isSideB || interaction.PlayerVirtualAllyB)
                return 2;
            return 0;
        }

        /// <summary>
        /// Which side watches the player's apology: 1 for LeaderB's side when the player is on
        /// side A, 2 for LeaderA's side when the player is on side B. 0 when the player is on
        /// neither side or no member of the other side is still alive and in the interaction.
        /// </summary>
        private static int GetApologyWatcherSide(Interaction interaction, Ped player)
        {
            int team = GetPlayerSide(interaction, player);
            if (team == 0)
                return 0;

            bool watchersAreB = team == 1;
            Ped leader = watchersAreB ? interaction.LeaderB : interaction.LeaderA;
            List<Ally> allies = watchersAreB ? interaction.AlliesB : interaction.AlliesA;
            // A watcher is the opposing leader or any opposing ally that passes IsWatchingMember.
            bool anyWatcher = IsWatchingMember(interaction, leader)
                || (allies != null && allies.Exists(ally => ally != null && IsWatchingMember(interaction, ally.Ped)));
            if (!anyWatcher)
                return 0;
            return watchersAreB ? 1 : 2;
        }

        private static bool IsWatchingMember(Interaction interaction, Ped ped)
        {
            // Players never count, so the player's own ped cannot be its own watcher.
            return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !interaction.ExitedActors.Contains(ped.Handle);
        }

        /// <summary>
        /// Takes the downed player out of the fights recorded in pendingInteractions: each lists
        /// the player as exited and drops the virtual-ally flag of the player's side.
        /// </summary>
        private void RemovePlayerFromPendingInteractions(Ped player)
        {
            if (player == null || !player.Exists())
                return;

            foreach ((Interaction interaction, int team) in pendingInteractions)
            {
                interaction.ExitedActors.Add(player.Handle);
                // Only teams 1 and 2 are ever stored, so every other value here means side B.
                if (team == 1)
                    interaction.PlayerVirtualAllyA = false;
                else
                    interaction.PlayerVirtualAllyB = false;
            }
        }

        /// <summary>
        /// Every ped within 50 m that is fighting the downed player stops: its tasks are cleared
        /// and its handle goes into handledActorHandles, so it is handled once per down sequence.
        /// </summary>
        private void StopPedsFightingPlayer(Ped player)
        {
            if (player == null || !player.Exists())
                return;

            foreach (Ped ped in World.GetNearbyPeds(player, 50f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;
                // handledActorHandles was just cleared by BeginDownSequence, so this skips only
                // peds that World.GetNearbyPeds returns more than once.
                if (handledActorHandles.Contains(ped.Handle))
                    continue;
                if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, player.Handle))
                    continue;

                ped.Task.ClearAll();
                handledActorHandles.Add(ped.Handle);
            }
        }
    }
}
