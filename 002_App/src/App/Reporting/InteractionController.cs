/*
 * Runs one player-led arrest as a state machine that advances once per Tick call.
 * TryStartInteraction finds the nearest station, records the target and the current pool allies,
 * builds the Interaction, and starts a passive player state. After that, each Tick reapplies
 * per-frame restrictions and checks for abort conditions, then moves PedState forward when the
 * player's PedStateMachine or the pool's state for the target reports done. The phases run from
 * approach through cuffing, loading and transport, then to a station handover and a release
 * sequence, with gang ambush or escape branches along the way. Reset is the shared exit that
 * returns every field to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Animations;
using Interactions;
using AmbulanceStates;
using App.Hostage;
using App.PhoneSettings;
using Support;
using Localization;

namespace App.Reporting
{
    /// <summary>
    /// Holds at most one arrest at a time. IsActive stays true from a successful
    /// TryStartInteraction until Reset sets state back to Idle. Dispose calls Reset and then always
    /// issues two player natives, even when the controller is already Idle.
    /// </summary>
    internal sealed class InteractionController : IDisposable
    {
        /// <summary>
        /// Times are milliseconds compared against Game.GameTime, and distances are world units
        /// measured with DistanceTo.
        /// </summary>
        private const int ApproachTimeoutMs = 1800;
        private const int CuffAnimationMs = 5000;
        private const int PursueTimeoutMs = 120000;
        private const int ShortFollowMs = 1000;
        private const float StopSearchRadius = 6f;
        private const float StopSpotRadius = 3.5f;
        private const int WalkToTimeoutMs = 30000;
        private const int ArrestStateTimeoutMs = 60000;
        private const int ReleaseHoursSkipped = 18;
        private const int FadeWaitMs = 2000;
        private const int TeleportWaitMs = 3000;
        private const int SeatExitWaitMs = 1500;
        private const int TransportTimeoutMs = 120000;
        private const float OccupantReleaseDistance = 1.5f;
        private const int GangSurveyIntervalMs = 5000;
        private const float StationArrivalDistance = 50f;
        /// <summary>
        /// The ambush distances are measured from the transport vehicle. A gang ped on foot counts
        /// within 45. Any gang ped counts within 30 once the vehicle's speed is at or below
        /// StoppedSpeed. A shooting gang ped counts within 60.
        /// </summary>
        private const float AmbushFootDistance = 45f;
        private const float StoppedSpeed = 1f;
        private const float AmbushStoppedDistance = 30f;
        private const float AmbushShootingDistance = 60f;
        private const int CombatTimeoutMs = 180000;
        private const int EscapeWantedLevel = 3;
        private const int EscortTimeoutMs = 120000;

        /// <summary>
        /// These match values returned by the ped-type native read in IsEscapeUnderway and
        /// AbortTargetLost. A cop or SWAT driver rules out an escape, and so does an army driver.
        /// </summary>
        private const int PedTypeCop = 6;
        private const int PedTypeSwat = 27;
        private const int PedTypeArmy = 29;

        private readonly Config config;
        private readonly PedPool pedPool;
        /// <summary>
        /// Handles of the pool peds that existed when the arrest began. ClearScene deletes these
        /// peds as well. ReleaseAllies skips them, so only allies added later are marked as no
        /// longer needed.
        /// </summary>
        private readonly HashSet<int> originalAllyHandles = new HashSet<int>();

        /// <summary>
        /// Weapon held at start, but only when the player counted as armed. BeginArmedCuffing
        /// re-equips it, and Reset sets it back to Unarmed.
        /// </summary>
        private WeaponHash heldWeapon = WeaponHash.Unarmed;

        /// <summary>
        /// Current phase. Several checks compare it by range rather than by equality, so the
        /// declared order of PedState is part of the logic.
        /// </summary>
        private PedState state = PedState.Idle;

        private Interaction interaction;
        private Ped targetPed;
        private ArrestStation station;

        /// <summary>
        /// Drives the player's own animation or walk. Tick treats IsStateDone as the signal to
        /// leave Approaching, Detaining and Cuffing. It is null between phases, after
        /// ClearPlayerStateMachine has run.
        /// </summary>
        private PedStateMachine playerStateMachine;

        /// <summary>
        /// Player handle captured at start. If Tick receives a ped with a different handle, it
        /// aborts the arrest.
        /// </summary>
        private int playerHandle;

        /// <summary>
        /// Game time before which IsPlayerInTransport stays silent. This spaces the vehicle hint
        /// and the loading retry 1500 ms apart.
        /// </summary>
        private int nextVehicleHintTime;
        /// <summary>
        /// Upper time bound for ReleaseWalking and Finishing. Either phase also ends early when its
        /// native check returns true.
        /// </summary>
        private int phaseDeadline;

        /// <summary>
        /// Ensures only one vehicle-exit request is made during Releasing. The player then gets
        /// until exitDeadline, 1500 ms later, before the release continues whether or not the exit
        /// finished.
        /// </summary>
        private bool exitRequested;
        private int exitDeadline;

        /// <summary>
        /// Makes ClearScene run at most once per arrest. Reset clears it for the next arrest.
        /// </summary>
        private bool sceneCleared;

        /// <summary>
        /// Tracks whether the help text is on screen. ShowHelp is therefore sent once per display,
        /// and HideHelp only issues its native when something is shown.
        /// </summary>
        private bool promptShown;
        /// <summary>
        /// Last health reading used by WasRecaptured. It is lowered on each drop so the same drop
        /// is not counted twice, and it is never raised when health goes up.
        /// </summary>
        private int lastHealth;
        /// <summary>
        /// Chooses the armed or the unarmed cuffing path. It is fixed for the whole arrest at
        /// start.
        /// </summary>
        private bool playerArmed;
        /// <summary>
        /// Handles treated as escorts: the target, plus the allies added in BeginTransport. The
        /// same set is shared by reference with OccupantController, and IsEscortHandle reads it as
        /// the escort filter given to the pool.
        /// </summary>
        private readonly HashSet<int> escortHandles = new HashSet<int>();

        /// <summary>
        /// The target's transport state. UpdateTransport polls its IsRetreating flag to decide when
        /// to start the station handover.
        /// </summary>
        private ArrestTransportState transportState;
        private GangId gangId = GangId.None;
        /// <summary>
        /// gangEngaged is set when a survey finds gang peds. gangNoticeSent is set after the
        /// no-gang message has been queued once. gangDefeated is set when none of the found gang
        /// peds is still alive. With gangId None, no survey gets far enough to set gangEngaged.
        /// </summary>
        private bool gangEngaged;
        private bool gangDefeated;
        private bool gangNoticeSent;

        /// <summary>
        /// Throttles SurveyHostileGang to one pass every 5000 ms.
        /// </summary>
        private int nextGangSurveyTime;
        /// <summary>
        /// Refilled by every survey that reaches the collection step. The three ambush checks,
        /// BeginAmbushDefense and UpdateAmbush all read from it.
        /// </summary>
        private readonly List<Ped> hostileGangPeds = new List<Ped>();
        /// <summary>
        /// Handles occupants of the transport vehicle. It is built with the shared escortHandles
        /// set and the CurrentTarget delegate.
        /// </summary>
        private readonly OccupantController occupants;

        /// <summary>
        /// Remembers that an ambush was already seen, so BeginAmbushDefense fires only on the first
        /// detection. The Pursuing branch copies the latest detection result into it whenever it
        /// does not start a defense.
        /// </summary>
        private bool ambushActive;
        /// <summary>
        /// arrestAreaActive keeps the start and stop calls paired. The stored center is reused
        /// later by ClearArrestArea.
        /// </summary>
        private bool arrestAreaActive;
        private Vector3 arrestAreaCenter;
        /// <summary>
        /// Caches the last value sent to the ignore-player native. Tick calls
        /// SetEveryoneIgnorePlayer on every frame, but the native only fires when the value
        /// changes.
        /// </summary>
        private bool everyoneIgnoresPlayer;

        public bool IsActive => state != PedState.Idle;

        /// <summary>
        /// Set true only by OnEscape, and Reset leaves it set. This lets the caller read it,
        /// together with PoliceVehicle, after the controller has gone Idle. TryStartInteraction
        /// clears both at the start of the next arrest.
        /// </summary>
        public bool IsHandcuffed { get; private set; }

        public Vehicle PoliceVehicle { get; private set; }

        /// <summary>
        /// True during the three phases of UpdateRelease, from BeginRelease until Reset.
        /// </summary>
        public bool IsReleasing => state == PedState.Releasing || state == PedState.ReleaseWalking || state == PedState.Finishing;

        public void SetGangId(GangId gang) => gangId = gang;

        /// <summary>
        /// Passed to OccupantController as a delegate so it always sees the current target,
        /// including null after Reset.
        /// </summary>
        private Ped CurrentTarget() => targetPed;

        private void Log(string message) => DebugUtils.Log(config, message);

        /// <summary>
        /// occupants is built from the constructor parameters before the fields are assigned, so it
        /// receives the same pool instance that this class stores.
        /// </summary>
        public InteractionController(
            Config config,
            PedPool pedPool)
        {
            occupants = new OccupantController(pedPool, escortHandles, CurrentTarget, Log);
            this.config = config;
            this.pedPool = pedPool;
        }

        /// <summary>
        /// Returns false when no station is found. In that case it shows only a ticker and leaves
        /// the target, the pool and the state untouched. IsHandcuffed, PoliceVehicle and
        /// sceneCleared have already been cleared before that check.
        /// </summary>
        public bool TryStartInteraction(Ped player, Ped target)
        {
            IsHandcuffed = false;
            PoliceVehicle = null;
            sceneCleared = false;
            station = ArrestStations.FindNearest(player.Position, config);
            if (station == null)
            {
                Notification.PostTicker(
                    LocalizationUtils.Pick(StringTable.TextSlot7888(), StringTable.TextSlot7889(), config?.Language),
                    false,
                    true);
                return false;
            }

            // The target's handle is tracked by the pool. Ally handles are recorded before any
            // state is assigned, so allies that appear later can be told apart from these.
            targetPed = target;
            pedPool.SetTrackedHandle(target.Handle);
            foreach (Ped ally in pedPool.GetPeds())
            {
                if (ally != null && ally.Exists())
                    originalAllyHandles.Add(ally.Handle);
            }

            // The Interaction must exist before FindTransportVehicle runs, because its candidate
            // filter passes the interaction field to
            // ReactionStateFactory.IsTransportVehicleUsable.
            interaction = CreateInteraction(player, target);
            interaction.TransportVehicle = FindTransportVehicle(player.Position);
            playerHandle = player.Handle;
            SetEveryoneIgnorePlayer(true);

            // The same native goes to the player and to each live pool ped. WasRecaptured issues
            // it again for the player after reading the flag it stores in damaged.
            Function.Call((Hash)0xA72CD9CA74A5ECBA, player.Handle);
            foreach (Ped ally in pedPool.GetPeds())
            {
                if (ally != null && ally.Exists())
                    Function.Call((Hash)0xA72CD9CA74A5ECBA, ally.Handle);
            }

            // Baseline for WasRecaptured's health comparison.
            lastHealth = Function.Call<int>((Hash)0xEEF059FAD016D209, player.Handle);

            // A ped counts as armed when its current weapon is outside the unarmed, melee and
            // thrown groups. A player holding a melee weapon is switched to Unarmed and goes down
            // the unarmed cuffing path.
            playerArmed = IsArmed(player);
            heldWeapon = playerArmed && player.Weapons?.Current != null ? player.Weapons.Current.Hash : WeaponHash.Unarmed;
            if (!playerArmed)
                player.Weapons.Select(WeaponHash.Unarmed);
            // Flag 416 is set here and cleared again in RestorePlayer.
            Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 416, true);

            // The player starts in an 1800 ms passive state. When it finishes, Tick calls
            // OnApproachFinished.
            playerStateMachine = new PedStateMachine(player, this, StringTable.TextSlot7890());
            playerStateMachine.SetState(new PassiveAnimationState2(player, 1800, null));
            state = PedState.Approaching;

            BeginArrestArea(player.Position);

            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7891(), target.Handle, station.GetName()) +
                StringTable.TextSlot7892() +
                (interaction.TransportVehicle?.Handle.ToString() ?? StringTable.TextSlot104()));
            return true;
        }

        /// <summary>
        /// Per-frame restrictions come first because DisableControlThisFrame lasts only one frame.
        /// Wanted level is cleared on every tick. Abort checks run before the skip prompt, and
        /// because the prompt itself can end the arrest, IsActive is checked again afterwards.
        /// </summary>
        public void Tick(Ped player)
        {
            if (!IsActive)
                return;

            DisableCombatControls();
            ArrestArea.UpdateArrestArea(config);
            SetEveryoneIgnorePlayer(true);
            CheckPlayerWanted();
            if (player.IsDead)
            {
                Abort(
                    StringTable.TextSlot7893(),
                    StringTable.TextSlot7894(),
                    StringTable.TextSlot7895());
                return;
            }

            if (playerHandle != player.Handle)
            {
                Abort(
                    StringTable.TextSlot7896(),
                    StringTable.TextSlot7897(),
                    StringTable.TextSlot7898());
                return;
            }

            // The recapture and hostile-fire aborts apply only from Approaching through
            // BackupArrived. They are suppressed while a configured gang is engaged, so a gang
            // fight does not end the arrest through this path.
            if ((!gangEngaged || gangId.IsNone) && state >= PedState.Approaching && state <= PedState.BackupArrived && WasRecaptured(player))
            {
                Abort(
                    StringTable.TextSlot7899(),
                    StringTable.TextSlot7900(),
                    StringTable.TextSlot7901());
                return;
            }

            if ((!gangEngaged || gangId.IsNone) && state >= PedState.Approaching && state <= PedState.BackupArrived && IsHostileFireNearby(player))
            {
                Abort(
                    StringTable.TextSlot7902(),
                    StringTable.TextSlot7903(),
                    StringTable.TextSlot7904());
                return;
            }

            UpdateSkipPrompt(player);
            if (!IsActive)
                return;

            // The pool is updated here only up to BackupArrived. During the release phases it is
            // not ticked from this method.
            if (state <= PedState.BackupArrived) {
                pedPool.Update(player, IsEscortHandle, null, false, null);
            }
            LogTargetEnteredVehicle();
            playerStateMachine?.Update(config?.DeveloperMode ?? false);
            EnforceDisarm(player);
            // Waiting phases poll the pool's state for the target. Player-driven phases poll
            // playerStateMachine.
            switch (state)
            {
                case PedState.Approaching:
                    if (playerStateMachine != null && playerStateMachine.IsStateDone())
                        OnApproachFinished();
                    break;
                case PedState.WaitingForStop:
                    if (pedPool.IsStateDone(targetPed))
                        BeginStop();
                    break;
                case PedState.Detaining:
                    if (playerStateMachine != null && playerStateMachine.IsStateDone())
                        BeginCuffing();
                    break;
                case PedState.WaitingForCuffs:
                    if (pedPool.IsStateDone(targetPed))
                        BeginTargetCuffing();
                    break;
                case PedState.Cuffing:
                    if (playerStateMachine != null && playerStateMachine.IsStateDone())
                        OnCuffingFinished();
                    break;
                // WaitingForVehicle and LoadingVehicle share one handler. Both go to
                // BeginVehicleLoading once the target's pool state is done.
                case PedState.WaitingForVehicle:
                case PedState.LoadingVehicle:
                    if (pedPool.IsStateDone(targetPed))
                        BeginVehicleLoading();
                    break;
                // Transport starts only when the target's follow state is done and the player is
                // inside the transport. Until then, IsPlayerInTransport restarts loading at most
                // once every 1500 ms.
                case PedState.ChasingVehicle:
                    if (pedPool.IsStateDone(targetPed) && IsPlayerInTransport(player))
                        BeginTransport();
                    break;
                // An escape takes priority over an ambush. When an ambush is detected while
                // ambushActive is already true, the code keeps running UpdateTransport instead of
                // starting a second defense.
                case PedState.Pursuing:
                    if (IsEscapeUnderway())
                        OnEscape(player);
                    else
                    {
                        bool ambush = IsAmbushUnderway();
                        if (ambush && !ambushActive)
                            BeginAmbushDefense();
                        else
                        {
                            ambushActive = ambush;
                            UpdateTransport(player);
                        }
                    }
                    break;
                case PedState.BackupRequested:
                    UpdateAmbush(player);
                    break;
                case PedState.BackupArrived:
                    UpdateHandover(player);
                    break;
                case PedState.Releasing:
                case PedState.ReleaseWalking:
                case PedState.Finishing:
                    UpdateRelease(player);
                    break;
            }
        }

        /// <summary>
        /// A native test over the box from the player's position minus (80, 80, 10) to plus (80,
        /// 80, 10) gates a scan of peds within 80 units. A ped counts only if it is alive, not a
        /// player, at least 12 units away, shooting with something other than a stun gun, and not a
        /// pool member.
        /// </summary>
        bool IsHostileFireNearby(Ped player)
        {
            Vector3 position = player.Position;

            if (!Function.Call<bool>(
                    (Hash)0xA0D3D71EA1086C55,
                    position.X - 80f,
                    position.Y - 80f,
                    position.Z - 10f,
                    position.X + 80f,
                    position.Y + 80f,
                    position.Z + 10f,
                    true,
                    true))
            {
                return false;
            }

            // Example: a non-pool shooter 10 units away is skipped, while one 20 units away aborts
            // the arrest.
            const float minimumDistance = 12f;
            foreach (Ped ped in PedQuery.GetNearbyPeds(position, 80f))
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;

                if (ped.Position.DistanceTo(position) < minimumDistance)
                    continue;

                if (ped.IsShooting && ped.Weapons.Current.Hash != WeaponHash.StunGun && !IsPoolMember(ped))
                {
                    DebugUtils.Log(
                        config,
                        string.Format(StringTable.TextSlot7905(), ped.Handle, ped.Position.DistanceTo(position)));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A linear scan of the pool comparing handles. It returns false for a null or missing ped.
        /// </summary>
        bool IsPoolMember(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;

            foreach (Ped member in pedPool.GetPeds())
            {
                if (member != null && member.Exists() && member.Handle == ped.Handle)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the damage flag is set and health has fallen since the last reading,
        /// or when the pool reports a hostile within 40 units. Example: with lastHealth 200, a
        /// reading of 180 with the flag set returns true and lowers lastHealth to 180, so a second
        /// reading of 180 does not count again.
        /// </summary>
        bool WasRecaptured(Ped player)
        {
            bool damaged = Function.Call<bool>((Hash)0x605F5A140F202491, player.Handle);
            if (damaged)
                Function.Call((Hash)0xA72CD9CA74A5ECBA, player.Handle);

            int health = Function.Call<int>((Hash)0xEEF059FAD016D209, player.Handle);
            bool healthDropped = health < lastHealth;
            if (healthDropped)
                lastHealth = health;

            if (damaged && healthDropped)
                return true;

            return pedPool.IsNearHostile(player, 40f);
        }

        /// <summary>
        /// Runs every tick. Any wanted level above zero is logged with the current state and then
        /// cleared.
        /// </summary>
        void CheckPlayerWanted()
        {
            if (Game.Player.Wanted.WantedLevel <= 0)
                return;

            DebugUtils.LogState(
                config,
                StringTable.TextSlot7906(),
                string.Format(StringTable.TextSlot7907(), state));
            ArrestController.ClearWanted();
        }

        /// <summary>
        /// Filter handed to pedPool.Update and BindInteraction. It matches the target or any handle
        /// in escortHandles.
        /// </summary>
        bool IsEscortHandle(int handle)
        {
            return (targetPed != null && targetPed.Handle == handle) || escortHandles.Contains(handle);
        }

        /// <summary>
        /// Logs once each time the target is seen in a vehicle during the waiting, cuffing and
        /// loading phases. The flag is re-armed when the phase no longer matches, the target is
        /// gone, or the target leaves the vehicle.
        /// </summary>
        void LogTargetEnteredVehicle()
        {
            if (state != PedState.WaitingForStop && state != PedState.WaitingForCuffs && state != PedState.Cuffing &&
                state != PedState.WaitingForVehicle && state != PedState.LoadingVehicle || targetPed == null || !targetPed.Exists())
            {
                targetInVehicleLogged = false;
                return;
            }

            if (!targetPed.IsInVehicle())
            {
                targetInVehicleLogged = false;
                return;
            }

            if (targetInVehicleLogged)
                return;

            targetInVehicleLogged = true;

            // The two task-status reads are used only in the log line.
            bool driveByActive = Function.Call<bool>((Hash)0xB0760331C7AA4155, targetPed.Handle, 160);
            bool goToActive = Function.Call<bool>((Hash)0xB0760331C7AA4155, targetPed.Handle, 162);

            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7908(), targetPed.Handle) +
                string.Format(StringTable.TextSlot7909(), targetPed.CurrentVehicle?.Handle.ToString() ?? StringTable.TextSlot815(), state) +
                StringTable.TextSlot7910() +
                pedPool.GetTag(targetPed) +
                StringTable.TextSlot3962() +
                string.Format(StringTable.TextSlot7911(), driveByActive, goToActive));
        }

        /// <summary>
        /// Set while the current in-vehicle sighting has already been logged.
        /// </summary>
        private bool targetInVehicleLogged;

        /// <summary>
        /// If there is both a usable transport and at least one other live ally, the target-side
        /// stop state is skipped and BeginStop runs immediately. Otherwise the target gets a 12000
        /// ms state and Tick waits in WaitingForStop.
        /// </summary>
        void OnApproachFinished()
        {
            ClearPlayerStateMachine();
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            bool hasTransport = interaction?.TransportVehicle != null && interaction.TransportVehicle.Exists();
            bool hasAllies = pedPool.GetPeds().Count(ally => ally != null && ally.Exists() && ally.IsAlive && ally.Handle != targetPed.Handle) > 0;
            if (hasTransport && hasAllies)
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.TextSlot7912(), interaction.TransportVehicle.Handle) + StringTable.TextSlot7913());
                BeginStop();
            }
            else
            {
                pedPool.AssignState(targetPed, new ArrestState3(targetPed, 12000, interaction, config, false));
                state = PedState.WaitingForStop;
            }
        }

        /// <summary>
        /// Outside a stop zone, or inside one with no free spot, it goes straight to cuffing.
        /// Inside a zone with a spot, the player walks there for up to 30000 ms while the target
        /// pursues the player, and Detaining waits for that walk to finish.
        /// </summary>
        void BeginStop()
        {
            ClearPlayerStateMachine();
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            // Uses Game.Player.Character rather than the ped passed to Tick, since Tick's
            // playerHandle check has already matched the two.
            Ped player = Game.Player.Character;
            bool inZone = IsInStopZone(player.Position);
            Vector3 position;
            string spotName;
            if (!inZone || !TryFindStopSpot(player, out position, out spotName))
            {
                if (inZone)
                {
                    DebugUtils.Log(
                        config,
                        StringTable.TextSlot7914());
                }

                BeginCuffing();
            }
            else
            {
                playerStateMachine = new PedStateMachine(player, this, StringTable.TextSlot7890());
                playerStateMachine.SetState(new WalkToState(player, 30000, position, config));
                pedPool.AssignState(targetPed, new PursueTargetState(targetPed, 120000, player, config, null, StringTable.TextSlot7883(), null, false));
                PedSpeech.PlaySpeech(targetPed, StringTable.TextSlot7915(), StringTable.TextSlot1102());
                Screen.ShowSubtitle(
                    LocalizationUtils.Pick(StringTable.TextSlot7916(), StringTable.TextSlot7917(), config?.Language),
                    3500);
                state = PedState.Detaining;
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.TextSlot7918(), spotName, position));
            }
        }

        /// <summary>
        /// The branch depends on playerArmed, recorded at start, not on the weapon currently held.
        /// </summary>
        void BeginCuffing()
        {
            if (playerArmed)
                BeginArmedCuffing();
            else
                BeginUnarmedCuffing();
        }

        static bool IsInStopZone(Vector3 position)
        {
            return StopZone.Contains(position, 6f);
        }

        /// <summary>
        /// Searches around the target when it is valid, otherwise around the player, using a 6
        /// search radius and a 3.5 spot radius.
        /// </summary>
        bool TryFindStopSpot(Ped player, out Vector3 position, out string spotName)
        {
            return StopZone.TryFindSpot(player, IsTargetValid() ? targetPed.Position : player.Position, 6f, 3.5f, out position, out spotName);
        }

        /// <summary>
        /// Armed path: the held weapon is restored and the player plays a 5000 ms passive state
        /// while the target follows. OnCuffingFinished then hands the target an arrest state.
        /// </summary>
        void BeginArmedCuffing()
        {
            ClearPlayerStateMachine();
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            Ped player = Game.Player.Character;

            RestoreHeldWeapon(player);

            playerStateMachine = new PedStateMachine(player, this, StringTable.TextSlot7890());
            playerStateMachine.SetState(new PassiveAnimationState(player, 5000));
            pedPool.AssignState(targetPed, new PursueTargetState(targetPed, 120000, player, config, null, StringTable.TextSlot7883(), null, false));
            state = PedState.Cuffing;

            DebugUtils.Log(config, StringTable.TextSlot7919());
        }

        /// <summary>
        /// Gives the target a 60000 ms arrest state. Tick then waits in WaitingForVehicle for it to
        /// finish.
        /// </summary>
        void OnCuffingFinished()
        {
            ClearPlayerStateMachine();
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            pedPool.AssignState(targetPed, new ArrestState2(targetPed, 60000, Game.Player.Character, config, null, null, null, null));
            state = PedState.WaitingForVehicle;
        }

        static bool IsArmed(Ped ped)
        {
            Weapon weapon = ped?.Weapons?.Current;
            if (weapon == null || weapon.Hash == WeaponHash.Unarmed || weapon.Group == WeaponGroup.Unarmed || weapon.Group == WeaponGroup.Melee || weapon.Group == WeaponGroup.Thrown)
                return false;
            return true;
        }

        /// <summary>
        /// Issues the weapon native only when a weapon was remembered and it is not already the
        /// current one.
        /// </summary>
        void RestoreHeldWeapon(Ped player)
        {
            if (player == null || !player.Exists())
                return;

            if (heldWeapon == WeaponHash.Unarmed)
                return;

            if (player.Weapons?.Current?.Hash == heldWeapon)
                return;

            Function.Call((Hash)0xADF692B254977C0C, player.Handle, (uint)heldWeapon, true);
        }

        /// <summary>
        /// Unarmed path: the target follows the player for 1000 ms, and WaitingForCuffs then starts
        /// the target's cuff state.
        /// </summary>
        void BeginUnarmedCuffing()
        {
            ClearPlayerStateMachine();
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }
            pedPool.AssignState(targetPed, new PursueTargetState(targetPed, 1000, Game.Player.Character, config, null, StringTable.TextSlot7883(), null, false));
            state = PedState.WaitingForCuffs;
        }

        /// <summary>
        /// Jumps straight to LoadingVehicle, skipping WaitingForVehicle. Both share the same Tick
        /// handler, so the flow continues the same way.
        /// </summary>
        void BeginTargetCuffing()
        {
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            pedPool.AssignState(targetPed, new CopCuffSimple(targetPed, 20000, Game.Player.Character, config, false, null));
            state = PedState.LoadingVehicle;
        }

        /// <summary>
        /// True within 50 units of the station exit. Example: 49.5 units away starts the handover
        /// instead of a transport leg.
        /// </summary>
        bool IsNearStation(Ped player)
        {
            return station != null && player != null && player.Exists() && player.Position.DistanceTo(station.GetExitPosition()) <= 50f;
        }

        /// <summary>
        /// Near a station, the transport leg is skipped and the handover starts at once. Otherwise
        /// a missing transport is searched for again, the target is told to follow the player to
        /// it, and the escort filter is bound to the interaction.
        /// </summary>
        void BeginVehicleLoading()
        {
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            Ped player = Game.Player.Character;

            if (IsNearStation(player))
            {
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.TextSlot7920(), player.Position.DistanceTo(station.GetExitPosition())) +
                    StringTable.TextSlot748() +
                    station.GetName() +
                    StringTable.TextSlot7921());
                Screen.ShowSubtitle(
                    LocalizationUtils.Pick(StringTable.TextSlot7922(), StringTable.TextSlot7923(), config?.Language),
                    3500);
                BeginStationHandover(player);
                return;
            }

            if (interaction.TransportVehicle == null || !interaction.TransportVehicle.Exists())
            {
                interaction.TransportVehicle = FindTransportVehicle(player.Position);
            }

            pedPool.AssignState(targetPed, new AmbulanceStates.FollowState(targetPed, 120000, player, interaction, config, false, null));
            pedPool.BindInteraction(interaction, IsEscortHandle);
            state = PedState.ChasingVehicle;
        }

        /// <summary>
        /// When the player is not in the transport, every 1500 ms this shows a hint and calls
        /// BeginVehicleLoading again. That reassigns the follow state and may pick a new transport
        /// or switch to the station handover, which changes state inside a query.
        /// </summary>
        bool IsPlayerInTransport(Ped player)
        {
            Vehicle transport = interaction?.TransportVehicle;
            if (transport != null && transport.Exists() && player.IsInVehicle(transport))
                return true;

            if (Game.GameTime < nextVehicleHintTime)
                return false;

            nextVehicleHintTime = Game.GameTime + 1500;
            DebugUtils.Log(
                config,
                StringTable.TextSlot7924());
            Screen.ShowSubtitle(
                LocalizationUtils.Pick(StringTable.TextSlot7925(), StringTable.TextSlot7926(), config?.Language),
                2200);
            BeginVehicleLoading();
            return false;
        }

        /// <summary>
        /// Clears the wanted level and ends the arrest area. The target gets a transport state
        /// toward the station exit, and every other pool ped gets a transport state for the same
        /// vehicle. All of them are recorded as escorts, and the loop iterates over a copy of the
        /// pool list.
        /// </summary>
        void BeginTransport()
        {
            if (!IsTargetValid())
            {
                AbortTargetLost();
                return;
            }

            Ped player = Game.Player.Character;
            Vehicle transport = interaction?.TransportVehicle;

            ArrestController.ClearWanted();
            EndArrestArea();

            transportState = new ArrestTransportState(targetPed, 120000, interaction, config, station?.GetExitPosition());

            pedPool.AssignState(targetPed, transportState);

            escortHandles.Add(targetPed.Handle);

            foreach (Ped ally in pedPool.GetPeds().ToList())
            {
                if (ally != null && ally.Exists() && ally.Handle != targetPed.Handle)
                {
                    pedPool.AssignState(ally, new VehicleTransportState2(ally, 120000, transport, player, interaction, config));

                    escortHandles.Add(ally.Handle);
                }
            }

            state = PedState.Pursuing;
            HideHelp();
            Screen.ShowSubtitle(
                LocalizationUtils.Pick(StringTable.TextSlot7927(), StringTable.TextSlot7928(), config?.Language),
                4000);
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7929(), targetPed.Handle) +
                string.Format(StringTable.TextSlot7930(), escortHandles.Count, transport?.Handle.ToString() ?? StringTable.TextSlot104()));
        }

        /// <summary>
        /// Logging only; called on every Pursuing tick through UpdateTransport. Escort handles no
        /// longer in the pool are skipped.
        /// </summary>
        void LogEscortState()
        {
            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists())
                return;

            foreach (int handle in escortHandles)
            {
                Ped escort = pedPool.GetPeds().FirstOrDefault(ped => ped != null && ped.Exists() && ped.Handle == handle);
                if (escort == null)
                    continue;

                bool inTransport = escort.IsInVehicle(transport);
                bool driveByActive = Function.Call<bool>((Hash)0xB0760331C7AA4155, escort.Handle, 160);
                bool goToActive = Function.Call<bool>((Hash)0xB0760331C7AA4155, escort.Handle, 162);
                Vehicle currentVehicle = escort.IsInVehicle() ? escort.CurrentVehicle : null;
                Vehicle enteringVehicle = Function.Call<Vehicle>((Hash)0x814FA8BE5449445D, escort.Handle);
                int enteringSeat = Function.Call<int>((Hash)0x6F4C85ACD641BCD2, escort.Handle);
                DebugUtils.LogState(
                    config,
                    string.Format(StringTable.TextSlot7931(), handle),
                    string.Format(StringTable.TextSlot7932(), handle, inTransport) +
                    StringTable.TextSlot7933() +
                    (inTransport ? escort.SeatIndex.ToString() : StringTable.TextSlot104()) +
                    StringTable.TextSlot51() +
                    string.Format(
                        StringTable.TextSlot7934(),
                        transport.Handle,
                        currentVehicle != null && currentVehicle.Exists()
                            ? currentVehicle.Handle.ToString()
                            : StringTable.TextSlot104()) +
                    string.Format(StringTable.TextSlot7935(), enteringVehicle != null && enteringVehicle.Exists() ? enteringVehicle.Handle.ToString() : StringTable.TextSlot104(), enteringSeat) +
                    string.Format(StringTable.TextSlot7936(), pedPool.GetTag(escort), driveByActive, goToActive));
            }
        }

        /// <summary>
        /// Thin wrappers over OccupantController. The release distance is fixed at 1.5 units.
        /// </summary>
        void EjectWatchedOccupants(Vehicle vehicle)
        {
            occupants.EjectWatchedOccupants(vehicle);
        }

        void RestoreEjected()
        {
            occupants.RestoreEjected();
        }

        void ReleaseDistantOccupants(Vehicle vehicle)
        {
            occupants.ReleaseDistantOccupants(vehicle, 1.5f);
        }

        /// <summary>
        /// Runs each Pursuing tick. Occupant handling comes first. A missing or undriveable
        /// transport then goes straight to release, otherwise the gang survey runs, and a
        /// retreating transport state starts the station handover.
        /// </summary>
        void UpdateTransport(Ped player)
        {
            if (!IsTargetValid())
            {
                DebugUtils.Log(config, StringTable.TextSlot7937());
                AbortTargetLost();
                return;
            }

            LogEscortState();
            EjectWatchedOccupants(interaction?.TransportVehicle);
            ReleaseDistantOccupants(interaction?.TransportVehicle);

            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists() || !transport.IsDriveable)
            {
                DebugUtils.Log(config, StringTable.TextSlot7938());
                BeginRelease(player);
                return;
            }

            SurveyHostileGang(transport);

            if (transportState != null && transportState.IsRetreating)
                BeginStationHandover(player);
        }

        /// <summary>
        /// Runs at most every 5000 ms and never after the gang is engaged. It skips when there is
        /// no gang, no vehicle or no driver, and before BackupArrived also when the vehicle moves
        /// slower than 1.5. A hit sets gangEngaged; a miss queues the gang message once.
        /// </summary>
        void SurveyHostileGang(Vehicle vehicle)
        {
            if (gangEngaged)
                return;
            if (Game.GameTime < nextGangSurveyTime)
                return;
            // The next survey time is pushed forward before any early return, so a skipped survey
            // still waits the full 5000 ms.
            nextGangSurveyTime = Game.GameTime + 5000;

            if (gangId.IsNone)
            {
                DebugUtils.LogState(
                    config,
                    StringTable.TextSlot7939(),
                    StringTable.TextSlot7940());
                return;
            }

            if (vehicle == null || !vehicle.Exists())
            {
                DebugUtils.LogState(
                    config,
                    StringTable.TextSlot7939(),
                    StringTable.TextSlot7941());
                return;
            }

            Ped driver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
            // From BackupArrived on, an empty driver seat is treated as driven by the target, so
            // the survey can still run at the station.
            bool targetDriving = state >= PedState.BackupArrived && IsTargetValid() && !targetPed.IsDead;
            if ((driver == null || !driver.Exists()) && targetDriving)
                driver = targetPed;
            if (driver == null || !driver.Exists())
            {
                DebugUtils.LogState(
                    config,
                    StringTable.TextSlot7939(),
                    StringTable.TextSlot7942());
                return;
            }

            // Example: before BackupArrived, a speed of 1.2 skips the survey and logs that speed.
            if (state < PedState.BackupArrived && vehicle.Speed < 1.5f)
            {
                DebugUtils.LogState(
                    config,
                    StringTable.TextSlot7939(),
                    StringTable.TextSlot7943() +
                    string.Format(StringTable.TextSlot7944(), vehicle.Speed));
                return;
            }

            // If the registry instance is absent, the list stays empty, which counts as no gang
            // found.
            hostileGangPeds.Clear();
            if (GangRegistry.GetInstance() != null)
            {
                hostileGangPeds.AddRange(
                    GangRegistry.GetInstance().CollectGangPeds(gangId, driver, vehicle, pedPool.GetPeds().ToList()));
            }

            bool found = hostileGangPeds.Count > 0;
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7945(), gangId, found) +
                string.Format(StringTable.TextSlot7946(), state, !found));

            if (found)
            {
                gangEngaged = true;
                gangNoticeSent = false;
                return;
            }

            // Besides limiting the message to one, gangNoticeSent is what lets UpdateHandover
            // finish once a survey has found no gang.
            if (!gangNoticeSent)
            {
                gangNoticeSent = true;

                GangProfile loadout;
                // The sender falls back from the trimmed SmsSenderName, to RefName, to a table
                // string. The icon falls back to a table string when empty.
                GangProfile profile = config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out loadout) ? loadout : null;
                string sender = profile == null || string.IsNullOrWhiteSpace(profile.SmsSenderName) ? (profile?.RefName ?? StringTable.TextSlot1595()) : profile.SmsSenderName.Trim();
                string icon =
                    string.IsNullOrWhiteSpace(profile?.NotifyIcon)
                        ? StringTable.TextSlot3388()
                        : profile.NotifyIcon;

                DialogueQueue.Enqueue(
                    sender,
                    StringTable.TextSlot1211(),
                    LocalizationUtils.Pick(StringTable.TextSlot7947(), StringTable.TextSlot7948(), config?.EffectiveFactionSmsLanguage),
                    icon,
                    true,
                    DialogueQueue.MessagePriority.Normal);
            }
        }

        bool IsGangOnFootNearby()
        {
            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists())
                return false;

            foreach (Ped gangPed in hostileGangPeds)
            {
                if (gangPed == null || !gangPed.Exists() || gangPed.IsDead || gangPed.IsInVehicle())
                    continue;

                if (gangPed.Position.DistanceTo(transport.Position) <= AmbushFootDistance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false while the transport moves faster than StoppedSpeed. Gang peds still in
        /// vehicles count here.
        /// </summary>
        bool IsGangNearStoppedVehicle()
        {
            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists())
                return false;

            if (transport.Speed > StoppedSpeed)
                return false;

            foreach (Ped gangPed in hostileGangPeds)
            {
                if (gangPed == null || !gangPed.Exists() || gangPed.IsDead)
                    continue;

                if (gangPed.Position.DistanceTo(transport.Position) <= AmbushStoppedDistance)
                    return true;
            }

            return false;
        }

        bool IsGangShootingNearby()
        {
            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists())
                return false;

            foreach (Ped gangPed in hostileGangPeds)
            {
                if (gangPed == null || !gangPed.Exists() || gangPed.IsDead)
                    continue;

                if (gangPed.IsShooting && gangPed.Position.DistanceTo(transport.Position) <= AmbushShootingDistance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True if any of the three gang checks holds, all measured against the current
        /// hostileGangPeds list.
        /// </summary>
        bool IsAmbushUnderway()
        {
            return IsGangOnFootNearby() || IsGangNearStoppedVehicle() || IsGangShootingNearby();
        }

        /// <summary>
        /// Restores ejected occupants first. Each live pool ped is then sent into a 180000 ms
        /// combat state against the gang ped nearest to it. An ally with no live gang ped to target
        /// keeps its current state.
        /// </summary>
        void BeginAmbushDefense()
        {
            state = PedState.BackupRequested;
            ambushActive = true;
            RestoreEjected();
            foreach (Ped ally in pedPool.GetPeds().ToList())
            {
                if (ally == null || !ally.Exists() || ally.IsDead)
                    continue;

                Ped nearest = FindClosest(hostileGangPeds, ally.Position);
                if (nearest == null)
                    continue;

                pedPool.AssignState(ally, new ArmedCombatState(ally, 180000, nearest, new ActorAction
                {
                    Type = StringTable.TextSlot1107()
                }, config, interaction));
            }

            Screen.ShowSubtitle(
                LocalizationUtils.Pick(StringTable.TextSlot7949(), StringTable.TextSlot7950(), config?.Language),
                4000);
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7951(), hostileGangPeds.Count, pedPool.ActiveCount()) +
                string.Format(StringTable.TextSlot7952(), IsGangOnFootNearby(), IsGangNearStoppedVehicle()) +
                string.Format(StringTable.TextSlot7953(), IsGangShootingNearby()));
        }

        /// <summary>
        /// BackupRequested ends either through an escape or once no found gang ped is alive. This
        /// method sets no timeout of its own.
        /// </summary>
        void UpdateAmbush(Ped player)
        {
            if (IsEscapeUnderway())
            {
                OnEscape(player);
                return;
            }

            bool anyAlive = hostileGangPeds.Any(gangPed => gangPed != null && gangPed.Exists() && !gangPed.IsDead);
            if (!anyAlive)
            {
                OnAmbushDefeated();
                return;
            }
        }

        /// <summary>
        /// Dismisses the gang and queues the defeat message. It then rebuilds the transport: live
        /// allies get new transport states and a valid target gets a fresh transport state,
        /// returning to Pursuing.
        /// </summary>
        void OnAmbushDefeated()
        {
            DebugUtils.Log(
                config,
                StringTable.TextSlot7954());

            gangDefeated = true;
            DismissHostileGang(StringTable.TextSlot7955());

            GangProfile loadout;
            GangProfile profile = config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gangId, out loadout) ? loadout : null;
            string sender = profile == null || string.IsNullOrWhiteSpace(profile.SmsSenderName) ? (profile?.RefName ?? StringTable.TextSlot1595()) : profile.SmsSenderName.Trim();
            string icon =
                string.IsNullOrWhiteSpace(profile?.NotifyIcon)
                    ? StringTable.TextSlot3388()
                    : profile.NotifyIcon;

            DialogueQueue.Enqueue(
                sender,
                StringTable.TextSlot1211(),
                LocalizationUtils.Pick(StringTable.TextSlot7956(), StringTable.TextSlot7957(), config?.EffectiveFactionSmsLanguage),
                icon,
                true,
                DialogueQueue.MessagePriority.Normal);

            Vehicle transport = interaction?.TransportVehicle;
            Ped player = Game.Player.Character;
            foreach (Ped ally in pedPool.GetPeds().ToList())
            {
                if (ally == null || !ally.Exists() || ally.IsDead)
                    continue;

                pedPool.AssignState(ally, new VehicleTransportState2(ally, 120000, transport, player, interaction, config));
            }

            if (IsTargetValid())
            {
                transportState = new ArrestTransportState(targetPed, 120000, interaction, config, station?.GetExitPosition());

                pedPool.AssignState(targetPed, transportState);
            }

            // ambushActive stays true here, so a detection on the next Pursuing tick continues the
            // transport instead of starting a new defense.
            state = PedState.Pursuing;
        }

        /// <summary>
        /// Acts only for an engaged gang. Missing registry or a zero count means nothing is logged.
        /// </summary>
        void DismissHostileGang(string reason)
        {
            if (gangId.IsNone || !gangEngaged)
                return;

            int dismissed = GangRegistry.GetInstance()?.EndMissionsNearPeds(
                          StringTable.TextSlot7958() +
                          reason,
                          hostileGangPeds.Where(gangPed => gangPed != null && gangPed.Exists()).ToArray()) ??
                      0;

            if (dismissed == 0)
                return;

            DebugUtils.Log(config, string.Format(StringTable.TextSlot7959(), reason, hostileGangPeds.Count));
        }

        /// <summary>
        /// Uses a strict less-than, so the first of several equally distant peds wins. Returns null
        /// when the sequence is empty or holds only dead or missing peds.
        /// </summary>
        static Ped FindClosest(
            IEnumerable<Ped> peds,
            Vector3 position)
        {
            Ped closest = null;
            float closestDistance = float.MaxValue;

            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                    continue;

                float distance = ped.Position.DistanceTo(position);
                if (distance >= closestDistance)
                    continue;

                closestDistance = distance;
                closest = ped;
            }

            return closest;
        }

        /// <summary>
        /// Requires an engaged gang, the player inside the transport and a live driver. A player
        /// driver always counts as an escape. A cop, SWAT or army driver does not, and any other
        /// type does. Example: type 6 returns false and type 4 returns true.
        /// </summary>
        bool IsEscapeUnderway()
        {
            if (gangId.IsNone || !gangEngaged)
                return false;

            Vehicle transport = interaction?.TransportVehicle;
            if (transport == null || !transport.Exists())
                return false;

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || !player.IsInVehicle(transport))
                return false;

            Ped driver = transport.GetPedOnSeat(VehicleSeat.Driver);
            if (driver == null || !driver.Exists() || driver.IsDead)
                return false;
            if (driver.IsPlayer)
            {
                return true;
            }

            int pedType = Function.Call<int>((Hash)0xFF059E1E4C01E63C, driver.Handle);
            switch (pedType)
            {
                case PedTypeCop:
                case PedTypeSwat:
                    return false;
            }

            return pedType != PedTypeArmy;
        }

        /// <summary>
        /// Sets IsHandcuffed and PoliceVehicle before Reset. This makes Reset skip the gang
        /// dismissal and RestorePlayer skip the native it guards with IsHandcuffed, and both values
        /// survive Reset for the caller. A wanted level of 3 is then applied at once.
        /// </summary>
        void OnEscape(Ped player)
        {
            DebugUtils.Log(config, StringTable.TextSlot7960());
            Screen.ShowSubtitle(
                LocalizationUtils.Pick(StringTable.TextSlot7961(), StringTable.TextSlot7962(), config?.Language),
                4000);

            IsHandcuffed = true;
            PoliceVehicle = interaction?.TransportVehicle;
            Reset();

            Game.Player.Wanted.SetWantedLevel(3, false);
            Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
        }

        /// <summary>
        /// Sets BackupArrived first, so the failure path and later ticks both land in
        /// UpdateHandover or release. The target gets a vehicle-entry state, which receives the
        /// transport only when the player is inside it.
        /// </summary>
        void BeginStationHandover(Ped player)
        {
            state = PedState.BackupArrived;

            if (!IsTargetValid() || station == null)
            {
                DebugUtils.Log(
                    config,
                    StringTable.TextSlot7963());

                BeginRelease(player);
                return;
            }

            Vehicle transport = interaction?.TransportVehicle;
            bool inTransport = transport != null && transport.Exists() && player.IsInVehicle(transport);
            pedPool.AssignState(targetPed, new VehicleEntryState(targetPed, 120000, player, inTransport ? transport : null, station.GetExitPosition(), station.GetHeading(), config));
            DismissEscorts(inTransport ? transport : null);
            if (inTransport)
            {
                Screen.ShowSubtitle(
                    LocalizationUtils.Pick(StringTable.TextSlot7964(), StringTable.TextSlot7965(), config?.Language),
                    3500);
            }

            DebugUtils.Log(
                config,
                StringTable.TextSlot7966() + station.GetName() +
                StringTable.TextSlot3962() +
                string.Format(StringTable.TextSlot7967(), station.GetExitPosition().X, station.GetExitPosition().Y));
        }

        /// <summary>
        /// Restores and forgets ejected occupants. Then every live pool ped other than the target
        /// is removed from escorts, and for those inside the given transport a native is issued
        /// with the ally and transport handles.
        /// </summary>
        void DismissEscorts(Vehicle transport)
        {
            RestoreEjected();
            occupants.ClearEjected();

            foreach (Ped ally in pedPool.GetPeds().ToList())
            {
                if (ally == null || !ally.Exists() || ally.IsDead)
                    continue;

                if (targetPed == null || ally.Handle != targetPed.Handle)
                {
                    escortHandles.Remove(ally.Handle);

                    if (transport != null && transport.Exists() && ally.IsInVehicle(transport))
                    {
                        Function.Call((Hash)0xD3DBCE61A490BE02, ally.Handle, transport.Handle, 0);
                    }
                }
            }

            DebugUtils.Log(
                config,
                StringTable.TextSlot7968());
        }

        /// <summary>
        /// The survey runs again during the handover, and gang peds on foot near the transport
        /// start the ambush defense even from here. Otherwise release starts when the target is
        /// gone, or when its entry state is done and the gang condition below allows it.
        /// </summary>
        void UpdateHandover(Ped player)
        {
            SurveyHostileGang(interaction?.TransportVehicle);
            if (IsGangOnFootNearby())
            {
                BeginAmbushDefense();
                return;
            }

            if (!IsTargetValid())
            {
                BeginRelease(player);
                return;
            }

            if (pedPool.IsStateDone(targetPed))
            {
                // With a gang configured but not yet engaged, the handover waits until a survey
                // finds no convoy (or no transport is left to survey), so a late convoy can still
                // trigger an ambush.
                Vehicle surveyed = interaction?.TransportVehicle;
                if (gangId.IsNone || gangEngaged || gangNoticeSent || surveyed == null || !surveyed.Exists())
                {
                    BeginRelease(player);
                }
            }
        }

        /// <summary>
        /// The prompt exists only from Approaching through BackupArrived, and not while an engaged
        /// gang is undefeated. Its text is chosen when it is first shown. BeginTransport's HideHelp
        /// clears promptShown, so the next tick shows the Pursuing text. Pressing light melee
        /// releases the pool, clears the area and jumps to release.
        /// </summary>
        void UpdateSkipPrompt(Ped player)
        {
            if (state < PedState.Approaching || state > PedState.BackupArrived || (gangEngaged && !gangId.IsNone && !gangDefeated))
            {
                HideHelp();
                return;
            }
            if (!promptShown)
            {
                promptShown = true;
                ShowHelp(state == PedState.Pursuing ? LocalizationUtils.Pick(StringTable.TextSlot7971(), StringTable.TextSlot7972(), config?.Language) : LocalizationUtils.Pick(StringTable.TextSlot7969(), StringTable.TextSlot7970(), config?.Language));
            }

            if (!Game.IsControlJustPressed(Control.MeleeAttackLight))
                return;

            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7973(), state));

            pedPool.ReleaseAll(true, 0);
            ClearArrestArea(player);

            BeginRelease(player);
        }

        /// <summary>
        /// Sends the three help-text natives in order. The first takes a table string and the
        /// second the displayed text.
        /// </summary>
        static void ShowHelp(string text)
        {
            Function.Call((Hash)0x8509B634FBE7DA11, StringTable.TextSlot117());
            Function.Call((Hash)0x6C188BE134E074AA, text);
            Function.Call((Hash)0x238FFE5C7B0498A6, 0, false, true, -1);
        }

        /// <summary>
        /// Does nothing when no prompt is shown, which keeps the per-tick HideHelp calls cheap.
        /// </summary>
        void HideHelp()
        {
            if (!promptShown)
                return;

            promptShown = false;
            Function.Call((Hash)0x6178F68A87A4D3A0);
        }

        /// <summary>
        /// Issues two player and screen natives and enters Releasing. The Releasing branch then
        /// waits only on its own native check.
        /// </summary>
        void BeginRelease(Ped player)
        {
            Function.Call((Hash)0x3882114BDE571AD4, player.Handle, true, false);
            Function.Call((Hash)0x891B5B39AC6302AF, 500);

            phaseDeadline = Game.GameTime + 2000;
            state = PedState.Releasing;
        }

        /// <summary>
        /// Releasing waits for a native check, requests a vehicle exit once and waits up to 1500
        /// ms, then clears the scene and passes the station destination, radius and
        /// ReleaseHoursSkipped to natives. ReleaseWalking reissues the destination until its check
        /// passes or 3000 ms elapse. Finishing waits for its check or 2000 ms, then calls Reset and
        /// posts the ticker.
        /// </summary>
        void UpdateRelease(Ped player)
        {
            if (state == PedState.Releasing)
            {
                if (!Function.Call<bool>((Hash)0xB16FCE9DDC7BA182))
                    return;
                if (player.IsInVehicle())
                {
                    if (!exitRequested)
                    {
                        Function.Call((Hash)0xD3DBCE61A490BE02, player.Handle, player.CurrentVehicle.Handle, 16);
                        exitRequested = true;
                        exitDeadline = Game.GameTime + 1500;
                    }

                    // If the player is still inside after the deadline, the release continues
                    // anyway and only logs.
                    if (Game.GameTime < exitDeadline)
                        return;

                    DebugUtils.Log(
                        config,
                        StringTable.TextSlot7974());
                }

                // Cleared so the next arrest can request an exit again.
                exitRequested = false;
                Function.Call((Hash)0xAAA34F8A7CB32098, player.Handle);

                Function.Call((Hash)0xDF1AF8B5D56542FA, player.Handle, false);
                // The scene is cleared before the destination natives, and ClearScene itself keeps
                // the player's current vehicle.
                ClearScene(player);

                Function.Call((Hash)0x07503F7948F491A7, station.GetDestination().X, station.GetDestination().Y, station.GetDestination().Z);

                Function.Call((Hash)0x428CA6DBD1094446, player.Handle, true);

                Function.Call((Hash)0x239A3351AC1DA385, player.Handle, station.GetDestination().X, station.GetDestination().Y, station.GetDestination().Z, false, false, false);

                Function.Call((Hash)0x8E2530AA8ADA980E, player.Handle, station.GetRadius());

                Function.Call((Hash)0x1C99BB7B6E96D16F, player.Handle, 0.0f, 0.0f, 0.0f);

                Function.Call((Hash)0xD716F30D8C8980E2, ReleaseHoursSkipped, 0, 0);

                phaseDeadline = Game.GameTime + 3000;
                state = PedState.ReleaseWalking;
                return;
            }

            if (state == PedState.ReleaseWalking)
            {
                if (!Function.Call<bool>((Hash)0xE9676F61BC0B3321, player.Handle) && Game.GameTime < phaseDeadline)
                {
                    Function.Call((Hash)0x07503F7948F491A7, station.GetDestination().X, station.GetDestination().Y, station.GetDestination().Z);
                    return;
                }

                Function.Call((Hash)0x428CA6DBD1094446, player.Handle, false);
                Function.Call((Hash)0xD4E8E24955024033, 500);
                phaseDeadline = Game.GameTime + 2000;
                state = PedState.Finishing;
                return;
            }

            if (!Function.Call<bool>((Hash)0x5A859503B0C08678) && Game.GameTime < phaseDeadline)
                return;

            // The station name is read before Reset sets station to null.
            string stationName = station.GetName();
            ArrestController.ClearWanted();
            Reset();
            Notification.PostTicker(
                LocalizationUtils.Pick(string.Format(StringTable.TextSlot7975(), ReleaseHoursSkipped, stationName), string.Format(StringTable.TextSlot7976(), ReleaseHoursSkipped, stationName), config?.Language),
                false,
                true);
        }

        /// <summary>
        /// The target becomes leader A with its looked-up gang, and the player becomes leader B
        /// with no gang. Pool peds present at creation, except the target, become A's allies.
        /// </summary>
        Interaction CreateInteraction(Ped player, Ped target)
        {
            Interaction created = new Interaction
            {
                InteractionName = StringTable.TextSlot7977(),
                LeaderA = target,
                LeaderB = player,
                GangA = PedQuery.GetGang(config, target),
                GangB = GangId.None,
                CaptorIsLaw = true,
                InteractionStartTime = Game.GameTime,
                StartPosition = player.Position
            };
            foreach (Ped ally in pedPool.GetPeds())
            {
                if (ally != null && ally.Exists() && ally.Handle != target.Handle)
                    created.AlliesA.Add(new Ally(ally));
            }

            return created;
        }

        /// <summary>
        /// Candidates come from each pool ped's current and last vehicle, plus vehicles within 80
        /// units. They are filtered for existence, driveability and both usability checks, and
        /// deduplicated by handle. Returns the one nearest to origin, or null when none qualify.
        /// </summary>
        Vehicle FindTransportVehicle(Vector3 origin)
        {
            List<Vehicle> candidates = new List<Vehicle>();
            HashSet<int> addedHandles = new HashSet<int>();

            void TryAddCandidate(Vehicle vehicle)
            {
                if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
                    return;
                if (!ReactionStateFactory.IsTransportVehicleUsable(interaction, config, vehicle))
                    return;
                if (!PedQuery.IsUsableVehicle(vehicle) || !addedHandles.Add(vehicle.Handle))
                    return;
                candidates.Add(vehicle);
            }

            foreach (Ped ally in pedPool.GetPeds())
            {
                if (ally.IsInVehicle())
                    TryAddCandidate(ally.CurrentVehicle);
                TryAddCandidate(ally.LastVehicle);
            }

            foreach (Vehicle vehicle in PedQuery.GetNearbyVehicles(origin, 80f))
                TryAddCandidate(vehicle);

            return candidates.OrderBy(vehicle => vehicle.Position.DistanceTo(origin)).FirstOrDefault();
        }

        bool IsTargetValid()
        {
            return PedPool.IsUsable(targetPed);
        }

        /// <summary>
        /// Logs handle, existence, death and ped type, using 0 and -1 when the target no longer
        /// exists. A dead target gets its own abort texts; every other loss uses the generic ones.
        /// </summary>
        void AbortTargetLost()
        {
            bool exists = targetPed != null && targetPed.Exists();
            bool dead = exists && targetPed.IsDead;
            int handle = exists ? targetPed.Handle : 0;
            int pedType = exists ? Function.Call<int>((Hash)0xFF059E1E4C01E63C, targetPed.Handle) : -1;
            DebugUtils.Log(config, string.Format(StringTable.TextSlot7978(), handle, exists, dead, pedType));
            if (dead)
            {
                Abort(StringTable.TextSlot7979(), StringTable.TextSlot7980(), StringTable.TextSlot7981());
                return;
            }

            Abort(StringTable.TextSlot7982(), StringTable.TextSlot7983(), StringTable.TextSlot7984());
        }

        void Abort(string reason, string primaryText, string secondaryText)
        {
            // The subtitle and log run while the state is still set, so Reset's own log reports
            // the phase being left.
            Screen.ShowSubtitle(LocalizationUtils.Pick(primaryText, secondaryText, config?.Language), 3000);
            DebugUtils.Log(config, StringTable.TextSlot7985() + reason);
            // Reset runs before the player is pulled from a vehicle, and the combat monitor starts last.
            Reset();
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists() && !player.IsDead && player.IsInVehicle())
            {
                Function.Call((Hash)0xD3DBCE61A490BE02, player.Handle, player.CurrentVehicle.Handle, 0);
                DebugUtils.Log(config, StringTable.TextSlot7986());
            }

            ArrestController.StartCombatMonitor(config);
        }

        /// <summary>
        /// Clears the state and unregisters the machine before dropping the reference, so the
        /// registry is not left holding this machine.
        /// </summary>
        void ClearPlayerStateMachine()
        {
            if (playerStateMachine == null)
                return;

            Ped ped = playerStateMachine.Ped;
            playerStateMachine.SetState(null);
            PedStateRegistry.UnregisterState(ped, playerStateMachine);
            playerStateMachine = null;
        }

        /// <summary>
        /// Ignores repeat calls while an area is active, keeping it paired with EndArrestArea.
        /// </summary>
        void BeginArrestArea(Vector3 position)
        {
            if (arrestAreaActive)
                return;

            arrestAreaActive = true;
            arrestAreaCenter = position;
            ArrestArea.StartArrestArea(position, config.ArrestAreaBlockRadius, config, StringTable.TextSlot7987(), null);
        }

        void EndArrestArea()
        {
            if (!arrestAreaActive)
                return;

            arrestAreaActive = false;
            ArrestArea.StopArrestArea(config, StringTable.TextSlot7987());
        }

        /// <summary>
        /// Collects every ped and vehicle tied to the arrest into handle-keyed dictionaries, which
        /// removes duplicates and excludes the player. It then releases the pool and the player
        /// registration, and deletes the collected entities. Each deletion is wrapped in its own
        /// try block, so one failure is logged and does not stop the rest.
        /// </summary>
        private void ClearScene(Ped player)
        {
            if (sceneCleared)
                return;

            sceneCleared = true;

            Dictionary<int, Ped> pedsToRemove = new Dictionary<int, Ped>();
            Dictionary<int, Vehicle> vehiclesToRemove = new Dictionary<int, Vehicle>();

            void AddPed(Ped ped)
            {
                if (ped == null || !ped.Exists() || ped.Handle == player.Handle)
                    return;
                pedsToRemove[ped.Handle] = ped;
            }

            void AddVehicle(Vehicle vehicle)
            {
                if (vehicle == null || !vehicle.Exists())
                    return;
                vehiclesToRemove[vehicle.Handle] = vehicle;
            }

            AddPed(targetPed);
            foreach (Ped ally in pedPool.GetPeds().ToList())
                AddPed(ally);
            foreach (int handle in originalAllyHandles)
                AddPed(Entity.FromHandle(handle) as Ped);
            foreach (int handle in escortHandles)
                AddPed(Entity.FromHandle(handle) as Ped);

            if (interaction != null)
            {
                AddPed(interaction.LeaderA);
                AddPed(interaction.TransportDriver);
                foreach (Ally ally in interaction.AlliesA)
                    AddPed(ally?.Ped);
                AddVehicle(interaction.TransportVehicle);
                AddVehicle(interaction.BackupPatrolVehicle);
                AddVehicle(interaction.CopEntryVehicle);
                AddVehicle(interaction.LeaderAOriginalVehicle);
                foreach (Ally ally in interaction.AlliesA)
                    AddVehicle(ally?.Vehicle);
            }

            // Runs after all peds are collected, so their current and last vehicles are included
            // as well.
            foreach (Ped ped in pedsToRemove.Values)
            {
                if (ped.IsInVehicle())
                    AddVehicle(ped.CurrentVehicle);
                AddVehicle(ped.LastVehicle);
            }

            // Ejected occupants are restored and the pool is released before any deletion, so no
            // pool state still refers to a ped being deleted.
            RestoreEjected();
            pedPool.ReleaseAll(false, 0);
            pedPool.SetTrackedHandle(0);
            PedRegistry.Release(player);

            int deletedPeds = 0;
            foreach (Ped ped in pedsToRemove.Values)
            {
                if (ped == null || !ped.Exists())
                    continue;

                try
                {
                    ped.BlockPermanentEvents = false;
                    Function.Call((Hash)0x9F8AA94D6D97DBF4, ped.Handle, false);
                    ped.Delete();
                    deletedPeds++;
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot7988(), ped.Handle, ex.Message));
                }
            }

            int deletedVehicles = 0;
            // Example: if the player is still in the transport, that vehicle is logged and kept,
            // while the other collected vehicles are deleted.
            int playerVehicleHandle = player.IsInVehicle() ? (player.CurrentVehicle?.Handle ?? 0) : 0;
            foreach (Vehicle vehicle in vehiclesToRemove.Values)
            {
                if (vehicle == null || !vehicle.Exists())
                    continue;

                if (vehicle.Handle == playerVehicleHandle)
                {
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot7989(), vehicle.Handle));
                    continue;
                }

                try
                {
                    vehicle.IsSirenActive = false;
                    Function.Call((Hash)0xF4924635A19EB37D, vehicle.Handle, false);
                    vehicle.Delete();
                    deletedVehicles++;
                }
                catch (Exception ex)
                {
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot7990(), vehicle.Handle, ex.Message));
                }
            }

            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot7991(), deletedPeds) +
                string.Format(StringTable.TextSlot7992(), deletedVehicles));
        }

        /// <summary>
        /// Returns early when Idle, so a second call does nothing. Cleanup runs before the fields
        /// are cleared, because ReleaseVehicles and ReleaseAllies read interaction. IsHandcuffed
        /// and PoliceVehicle are deliberately left as they are.
        /// </summary>
        void Reset()
        {
            if (state == PedState.Idle)
                return;

            DebugUtils.Log(config, string.Format(StringTable.TextSlot7993(), state));
            if (!IsHandcuffed)
                DismissHostileGang(StringTable.TextSlot7994());

            EndArrestArea();
            ClearPlayerStateMachine();
            RestoreEjected();
            pedPool.ReleaseAll(true, 0);
            pedPool.SetTrackedHandle(0);
            RestorePlayer();
            ReleaseVehicles();
            ReleaseAllies();

            state = PedState.Idle;
            interaction = null;
            targetPed = null;
            station = null;
            playerHandle = 0;
            nextVehicleHintTime = 0;
            phaseDeadline = 0;
            exitRequested = false;
            exitDeadline = 0;
            sceneCleared = false;
            HideHelp();
            lastHealth = 0;
            playerArmed = false;
            heldWeapon = WeaponHash.Unarmed;
            escortHandles.Clear();
            occupants.ClearEjected();
            transportState = null;
            gangId = GangId.None;
            gangEngaged = false;
            gangNoticeSent = false;
            gangDefeated = false;
            ambushActive = false;
            nextGangSurveyTime = 0;
            hostileGangPeds.Clear();
        }

        /// <summary>
        /// Undoes settings made at start. Flag 416 from TryStartInteraction is cleared together
        /// with four other flags. The ignore state is switched off through SetEveryoneIgnorePlayer
        /// so its cached value stays in step with the native.
        /// </summary>
        void RestorePlayer()
        {
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists())
            {
                Function.Call((Hash)0x3882114BDE571AD4, player.Handle, false, false);
                Function.Call((Hash)0x428CA6DBD1094446, player.Handle, false);
                if (!IsHandcuffed)
                    Function.Call((Hash)0xDF1AF8B5D56542FA, player.Handle, false);
                else
                    DebugUtils.Log(config, string.Format(StringTable.TextSlot7995(), player.Handle));

                Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 17, false);
                Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 184, false);
                Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 429, false);
                Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 48, false);
                Function.Call((Hash)0x1913FE4CBF41C463, player.Handle, 416, false);
                Function.Call((Hash)0xC1670E958EEE24E5, player.Handle, true);
                Function.Call((Hash)0x9F8AA94D6D97DBF4, player.Handle, false);
                player.BlockPermanentEvents = false;
            }

            SetEveryoneIgnorePlayer(false);
            Function.Call((Hash)0x32C62AA929C2DA6A, Game.Player.Handle, false);
            Function.Call((Hash)0xD4E8E24955024033, 0);
        }

        /// <summary>
        /// Only allies whose handles were not recorded at start are released. originalAllyHandles
        /// is emptied afterwards, ready for the next arrest.
        /// </summary>
        void ReleaseAllies()
        {
            if (interaction == null)
                return;

            foreach (Ally ally in interaction.AlliesA)
            {
                Ped ped = ally?.Ped;
                if (ped == null || !ped.Exists() || originalAllyHandles.Contains(ped.Handle))
                    continue;

                ped.BlockPermanentEvents = false;
                Function.Call((Hash)0x9F8AA94D6D97DBF4, ped.Handle, false);
                ped.MarkAsNoLongerNeeded();
            }

            Vehicle backupVehicle = interaction.BackupPatrolVehicle;
            if (backupVehicle != null && backupVehicle.Exists())
            {
                backupVehicle.IsPersistent = false;
                backupVehicle.MarkAsNoLongerNeeded();
            }

            originalAllyHandles.Clear();
        }

        /// <summary>
        /// Releases the transport, backup and entry vehicles, the transport driver, and both ally
        /// sides' vehicles, then logs how many vehicles were released.
        /// </summary>
        void ReleaseVehicles()
        {
            if (interaction == null)
                return;

            int released = 0;
            ReleaseVehicle(interaction.TransportVehicle, StringTable.TextSlot346(), ref released);
            ReleaseVehicle(interaction.BackupPatrolVehicle, StringTable.TextSlot343(), ref released);
            ReleaseVehicle(interaction.CopEntryVehicle, StringTable.TextSlot7996(), ref released);

            Ped driver = interaction.TransportDriver;
            if (driver != null && driver.Exists())
            {
                driver.BlockPermanentEvents = false;
                driver.KeepTaskWhenMarkedAsNoLongerNeeded = false;
                driver.IsPersistent = false;
                driver.MarkAsNoLongerNeeded();
                DebugUtils.Log(config, string.Format(StringTable.TextSlot7997(), driver.Handle));
            }

            foreach (Ally ally in interaction.AlliesA)
                ReleaseVehicle(ally?.Vehicle, StringTable.TextSlot7998(), ref released);

            foreach (Ally ally in interaction.AlliesB)
                ReleaseVehicle(ally?.Vehicle, StringTable.TextSlot7999(), ref released);

            DebugUtils.Log(config, string.Format(StringTable.TextSlot8000(), released));
        }

        /// <summary>
        /// Null or missing vehicles are skipped and not counted.
        /// </summary>
        void ReleaseVehicle(Vehicle vehicle, string label, ref int released)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            vehicle.IsSirenActive = false;
            vehicle.IsPersistent = false;
            vehicle.MarkAsNoLongerNeeded();
            released = released + 1;
        }

        /// <summary>
        /// Uses the center stored by BeginArrestArea and the configured radius. Every ped and
        /// vehicle inside loses persistence except the player, and two natives are then issued on
        /// the player.
        /// </summary>
        private void ClearArrestArea(Ped player)
        {
            Vector3 center = arrestAreaCenter;
            float radius = config.ArrestAreaBlockRadius;
            int keepHandle = player?.Handle ?? -1;

            Ped[] peds = PedQuery.GetNearbyPeds(center, radius);
            int releasedPeds = 0;
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.Handle == keepHandle)
                    continue;

                ped.BlockPermanentEvents = false;
                Function.Call((Hash)0x9F8AA94D6D97DBF4, ped.Handle, false);
                ped.IsPersistent = false;
                releasedPeds++;
            }

            Vehicle[] vehicles = PedQuery.GetNearbyVehicles(center, radius);
            int releasedVehicles = 0;
            foreach (Vehicle vehicle in vehicles)
            {
                if (vehicle == null || !vehicle.Exists())
                    continue;

                vehicle.IsSirenActive = false;
                Function.Call((Hash)0xF4924635A19EB37D, vehicle.Handle, false);
                vehicle.IsPersistent = false;
                releasedVehicles++;
            }

            if (player != null && player.Exists())
            {
                Function.Call((Hash)0x8FE22675A5A45817, player.Handle);
                Function.Call((Hash)0xF25DF915FA38C5F3, player.Handle, true);
            }

            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot8001(), releasedPeds, releasedVehicles) +
                string.Format(StringTable.TextSlot8002(), radius));
        }

        /// <summary>
        /// From WaitingForVehicle through BackupArrived, any held weapon is swapped for Unarmed on
        /// every tick, and from ChasingVehicle on a further native is issued as well. Example:
        /// during Cuffing nothing happens here, so the weapon restored on the armed path stays in
        /// hand.
        /// </summary>
        void EnforceDisarm(Ped player)
        {
            if (player == null || !player.Exists())
                return;

            if (state < PedState.WaitingForVehicle || state > PedState.BackupArrived)
                return;

            if (player.Weapons?.Current != null && player.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                Function.Call(
                    (Hash)0xADF692B254977C0C,
                    player.Handle,
                    (uint)WeaponHash.Unarmed,
                    true);
            }

            if (state >= PedState.ChasingVehicle)
            {
                Function.Call((Hash)0xDF1AF8B5D56542FA, player.Handle, true);
            }
        }

        /// <summary>
        /// Tick calls this every frame. The cache means the native and the log run only when the
        /// value actually changes.
        /// </summary>
        void SetEveryoneIgnorePlayer(bool ignore)
        {
            if (everyoneIgnoresPlayer == ignore)
                return;

            everyoneIgnoresPlayer = ignore;
            Function.Call((Hash)0x8EEDA153AD141BA4, Game.Player.Handle, ignore);
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot8003(), ignore));
        }

        /// <summary>
        /// Must run every frame while active. Besides the attack and aim controls, it blocks
        /// movement, sprint, jump, vehicle enter and exit, and weapon selection.
        /// </summary>
        static void DisableCombatControls()
        {
            Game.DisableControlThisFrame(Control.Attack);
            Game.DisableControlThisFrame(Control.Attack2);
            Game.DisableControlThisFrame(Control.Aim);
            Game.DisableControlThisFrame(Control.MeleeAttack1);
            Game.DisableControlThisFrame(Control.MeleeAttack2);
            Game.DisableControlThisFrame(Control.MoveLeftRight);
            Game.DisableControlThisFrame(Control.MoveUpDown);
            Game.DisableControlThisFrame(Control.Sprint);
            Game.DisableControlThisFrame(Control.Jump);
            Game.DisableControlThisFrame(Control.Enter);
            Game.DisableControlThisFrame(Control.VehicleExit);
            Game.DisableControlThisFrame(Control.SelectWeapon);
            Game.DisableControlThisFrame(Control.WeaponWheelUpDown);
            Game.DisableControlThisFrame(Control.WeaponWheelLeftRight);
        }

        public void Dispose()
        {
            Reset();
            Function.Call((Hash)0x32C62AA929C2DA6A, Game.Player.Handle, false);
            Function.Call((Hash)0x8EEDA153AD141BA4, Game.Player.Handle, false);
        }

        /// <summary>
        /// Declaration order matters: Tick, UpdateSkipPrompt, EnforceDisarm and SurveyHostileGang
        /// compare states with &lt; and &gt;. Inserting a member between Approaching and
        /// BackupArrived, for example, moves it into the abort and prompt ranges.
        /// </summary>
        private enum PedState
        {
            Idle,
            Approaching,
            WaitingForStop,
            Detaining,
            WaitingForCuffs,
            Cuffing,
            WaitingForVehicle,
            LoadingVehicle,
            ChasingVehicle,
            Pursuing,
            BackupRequested,
            BackupArrived,
            Releasing,
            ReleaseWalking,
            Finishing
        }
    }
}
