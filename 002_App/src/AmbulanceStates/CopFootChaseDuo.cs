/*
 * Drives one or more police peds through a scripted on-foot chase of a criminal ped, advanced by
 * repeated calls to Process after OnEnter. A phase enum picks the current step, and every phase
 * change in SetState exits and clears all per-cop sub-states, then builds a fresh sub-state for
 * each cop through CreateSubState. Because of this, cops, subStates, aimedStates and aimedTimers
 * are parallel lists that must stay index-aligned. The phases run from chasing, to tackling, to a
 * stun-gun handover by one active cop, to cuffing, and then to an escort or a hand-off to the
 * scene. When requireOfficerCommand is set, the criminal is left to outside control, no backup is
 * recruited and a range gate runs on each call. Fail, criminal death and cuffing all set Finished
 * and release weapon and movement overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using Animations;
using App.PhoneSettings;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions;
using Interactions3;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using NativeColor = System.Drawing.Color;

namespace AmbulanceStates
{
    /// <summary>
    /// Cop Foot Chase Duo - Combined state for managing one or more cops chasing a criminal on foot.
    /// The initial cop can also receive additional cops via <see cref="AddOfficer"/> (backup or assist).
    /// Sub-states are temporary scripted behaviors; the combined state is the conductor FSM.
    /// </summary>
    [StateAction("COP_FOOT_CHASE_DUO")]
    [EditorInfo("Cop Foot Chase Duo", "Police")]
    internal class CopFootChaseDuo : StateBase
    {
        /// <summary>
        /// Phase that Process dispatches on and that CreateSubState reads to choose each cop's
        /// role. Fail, Stop, criminal death and cuffing set Finished. Once Finished is set,
        /// AddOfficer ignores new cops and the range gate stops checking.
        /// </summary>
        private enum PursuitState
        {
            /// <summary>
            /// Foot chase: cops run pursuit sub-states and, in self-driven mode, the criminal is
            /// ordered to flee.
            /// </summary>
            Approach,
            /// <summary>
            /// Tackle step: cops within 4 m dive-tackle and the others keep chasing.
            /// </summary>
            Pursue,
            /// <summary>
            /// Handover: the active cop holds a stun gun in a combat sub-state while the others
            /// observe.
            /// </summary>
            Armed,
            /// <summary>
            /// Cuffing by the active cop.
            /// </summary>
            Engage,
            /// <summary>
            /// Escort by cop 0, or a hand-off when a scene context exists.
            /// </summary>
            Flee,
            Finished
        }

        private readonly Ped criminal;
        private readonly Config playerSettings;
        private readonly SceneContext sceneContext;
        private readonly Interaction interaction;
        /// <summary>
        /// When true, the criminal is driven from outside this state. No flee orders or move-rate
        /// overrides are applied to it, no backup is recruited, CheckCopsInRange runs on each call,
        /// and a handover or cuff that does not end in the expected sub-state fails the chase.
        /// </summary>
        private readonly bool requireOfficerCommand;
        /// <summary>
        /// Invoked with the cuffing cop by HandlePedCuffed, at most once because of cuffHandled.
        /// </summary>
        private readonly Action<Ped> onPedCuffed;
        /// <summary>
        /// Receives the final status text from Fail and from criminal death. Stop and the cuff path
        /// do not call it.
        /// </summary>
        private readonly Action<string> onComplete;

        /// <summary>
        /// Index-aligned with subStates, aimedStates and aimedTimers. AddInternalUnit appends to
        /// all four lists and RemoveUnit removes from all four. Index 0 is the leader and acts as
        /// the primary cop: it is the flee target, it leads the escort, and its death fails the
        /// chase.
        /// </summary>
        private readonly List<Ped> cops = new List<Ped>();
        private readonly List<StateBase> subStates = new List<StateBase>();
        /// <summary>
        /// Holds the tackle action for each cop that got one on entering the tackle phase, and null
        /// for the rest. RunApproach reads it to learn whether any tackle ran and which one holds
        /// the captive.
        /// </summary>
        private readonly List<CopDiveTackleAction> aimedStates = new List<CopDiveTackleAction>();
        /// <summary>
        /// Game time at which each cop was first seen beyond range without line of sight, or -1
        /// while no timer runs. Only the range gate uses it.
        /// </summary>
        private readonly List<int> aimedTimers = new List<int>();
        /// <summary>
        /// Firearms taken from the active cop before the handover, with their ammo, so
        /// RestoreStashedWeapons can give them back.
        /// </summary>
        private readonly List<(WeaponHash Weapon, int Ammo)> stashedCopWeapons = new List<(WeaponHash Weapon, int Ammo)>();

        private PursuitState state = PursuitState.Approach;
        /// <summary>
        /// Index into cops of the cop doing the handover and cuffing. It is chosen from the tackle
        /// that holds the captive, reset to 0 when it is invalid, and shifted down by RemoveUnit
        /// when an earlier cop is removed.
        /// </summary>
        private int activeCopIndex;
        /// <summary>
        /// Set by PrepareHandcuffs on entering Engage. False gives the active cop a CopCuffState
        /// and true gives it an ArrestState2.
        /// </summary>
        private bool criminalSubdued;
        /// <summary>
        /// True only when the handover ended with the active cop's sub-state being a
        /// SuspectCombatState. PrepareHandcuffs reads it and clears it.
        /// </summary>
        private bool handoverSucceeded;
        private bool cuffHandled;
        /// <summary>
        /// The cop whose firearms are in stashedCopWeapons, or null when nothing is stashed.
        /// </summary>
        private Ped stashedCop;
        /// <summary>
        /// These five tuning defaults are replaced by StateTuning values in OnEnter, which forces a
        /// tuning read.
        /// </summary>
        private float chaseSprintSpeed = 1.25f;
        private float pursuitJogSpeed = 1f;
        private float maxDistance = 25f;
        private float runThreshold = 45f;
        private int awayTimeMs = 600;
        /// <summary>
        /// Last StateTuning.Revision that was applied. RefreshTuning skips re-reading while the
        /// revision is unchanged.
        /// </summary>
        private int tuningRevision = -1;
        /// <summary>
        /// Latched on the first FreezeCriminal call that finds a live player character, so that
        /// call's log line appears once.
        /// </summary>
        private bool criminalTackled;
        /// <summary>
        /// Game time of the last flee order. ApplyChaseSpeeds checks whether to reorder at most
        /// once every 3000 ms.
        /// </summary>
        private int criminalPursuitOrderTime;
        /// <summary>
        /// Game time before which LogCriminalCondition stays quiet. Each log pushes it 1000 ms
        /// ahead.
        /// </summary>
        private int nextConditionLogTime;

        /// <summary>
        /// Registers the leader at index 0, and the optional extra cop at index 1, through
        /// AddInternalUnit so the parallel lists start aligned. Sub-states are only created later,
        /// by SetState.
        /// </summary>
        public CopFootChaseDuo(Ped leader, int index, Ped criminal, Config playerSettings, Ped additionalCop = null, SceneContext sceneContext = null, Interaction interaction = null, bool requireOfficerCommand = false, Action<Ped> onPedCuffed = null, Action<string> onComplete = null)
            : base(leader, index)
        {
            this.criminal = criminal;
            this.playerSettings = playerSettings;
            this.sceneContext = sceneContext;
            // An explicit interaction wins; otherwise the scene's interaction is used, or null
            // when neither is given.
            this.interaction = interaction ?? sceneContext?.Interaction;
            this.requireOfficerCommand = requireOfficerCommand;
            this.onPedCuffed = onPedCuffed;
            this.onComplete = onComplete;
            AddInternalUnit(leader);
            if (additionalCop != null)
            {
                AddInternalUnit(additionalCop);
            }
        }

        /// <summary>
        /// Null when activeCopIndex is out of range, for example after RemoveUnit shrinks the list.
        /// </summary>
        private Ped ActiveCop
        {
            get
            {
                if (activeCopIndex < 0 || activeCopIndex >= cops.Count)
                {
                    return null;
                }
                return cops[activeCopIndex];
            }
        }

        public override string DisplayName
        {
            get
            {
                return StringTable.Action03_Pursuing() + (requireOfficerCommand
                    ? StringTable.Action03_WithExternal()
                    : StringTable.Action03_WithState());
            }
        }
        public override NativeColor DebugColor => NativeColor.MediumPurple;

        /// <summary>
        /// Handles of the cops, plus the criminal only when this state drives it, meaning
        /// requireOfficerCommand is false.
        /// </summary>
        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                if (requireOfficerCommand)
                    return LiveHandles(cops);
                return LiveHandles(cops.Concat(new[] { criminal }));
            }
        }

        /// <summary>
        /// Returns the live list itself rather than a copy, so callers see later additions and
        /// removals.
        /// </summary>
        public IReadOnlyList<Ped> GetOfficers()
        {
            return cops;
        }

        /// <summary>
        /// Validates the leader and the criminal, then recruits backup and forces a tuning read. It
        /// sets up each existing cop as a law ped and enters Approach, which creates the first
        /// sub-states. An invalid start only marks the state done with a status and does not call
        /// Fail, so onComplete is not invoked.
        /// </summary>
        public override void OnEnter()
        {
            if (!IsAlive(cops.Count > 0 ? cops[0] : null) || criminal == null || !criminal.Exists())
            {
                IsDone = true;
                Status = StringTable.Action03_FailedInvalidCriminal();
                return;
            }

            // Backup is found before SetupLawPed and SetState, so a recruited cop is also set up
            // and gets a sub-state.
            if (!requireOfficerCommand)
            {
                EnsureBackupUnit();
            }

            RefreshTuning(true);

            // Setup cops      
            foreach (var cop in cops)
            {
                if (cop != null && cop.Exists())
                {
                    PedUtils.SetupLawPed(cop);
                }
            }
            SetState(PursuitState.Approach);
            // The guard above proves cops[0] is alive here. The backup handle is logged as 0 when
            // no second cop was found.
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogStarted(), cops.Count, cops[0].Handle)
                + (!requireOfficerCommand ? string.Format(StringTable.Action03_LogBackupCop(), cops.Count > 1 ? cops[1].Handle : 0) : StringTable.EmptyText())
                + string.Format(StringTable.Action03_LogCriminal(), criminal.Handle, requireOfficerCommand ? StringTable.Action03_LogCriminalExternalControl() : StringTable.EmptyText()));
        }

        /// <summary>
        /// Checks failures in a fixed order: primary cop, then criminal existence, then criminal
        /// death. It then keeps the backup or culls dead extras, refreshes tuning, runs the range
        /// gate in external mode, and finally runs the phase handler, which relies on cops[0] and
        /// the criminal being valid.
        /// </summary>
        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            // Losing the leader fails the chase even when other cops are alive. Only indices 1 and
            // up are culled below.
            if (cops.Count == 0 || !IsAlive(cops[0]))
            {
                Fail(StringTable.Action03_FailedResponder());
                return;
            }
            if (criminal == null || !criminal.Exists())
            {
                Fail(StringTable.Action03_FailedCriminalMissing());
                return;
            }
            // Death takes its own path so the status and log record the killer and the phase in
            // which it happened.
            if (criminal.IsDead)
            {
                HandleCriminalDeath();
                return;
            }

            // Backup strategy
            if (!requireOfficerCommand && (cops.Count < 2 || !IsAlive(cops[1])))
            {
                // A cop added here gets no sub-state until the next SetState, because
                // AddInternalUnit stores null.
                EnsureBackupUnit();
            }
            else
            {
                // Cull cops which becomes null (e.g. killed)
                for (int i = cops.Count - 1; i >= 1; i--)
                {
                    // Walking backward keeps RemoveAt from shifting entries still to be visited.
                    // Index 0 is skipped because its death already failed the chase above.
                    if (!IsAlive(cops[i]))
                    {
                        RemoveUnit(i, StringTable.Action03_FailedResponder());
                    }
                }
            }

            // Refresh live tuning from the system.
            RefreshTuning();

            // A true result means the gate already called Fail, so the phase handler must not run.
            if (requireOfficerCommand && CheckCopsInRange())
            {
                return;
            }

            // Approach and Pursue reapply move rates on every call while the chase is running.
            switch (state)
            {
                // Approach is the foot-chase step, handled by RunFootPursuit.
                case PursuitState.Approach: ApplyChaseSpeeds(); RunFootPursuit(); break;
                // Pursue is the tackle step, handled by RunApproach.
                case PursuitState.Pursue: ApplyChaseSpeeds(); RunApproach(); break;
                case PursuitState.Armed: RunHandover(); break;
                case PursuitState.Engage: RunHandcuff(); break;
                case PursuitState.Flee: RunEscort(); break;
            }
        }

        /// <summary>
        /// Unlike backup found by EnsureBackupUnit, a cop added here gets a sub-state for the
        /// current phase at once. Calls are ignored after Finished, and for dead peds, the criminal
        /// or duplicates.
        /// </summary>
        public void AddOfficer(Ped ped)
        {
            if (state == PursuitState.Finished)
            {
                return;
            }
            if (!IsAlive(ped) || ped == criminal || cops.Contains(ped))
            {
                return;
            }
            int index = AddInternalUnit(ped);
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogCopAdded(), new object[] { ped.Handle, index, cops.Count, state }));
            // The new cop is appended after the active cop, so in Armed or Engage it gets an
            // observer role. In Pursue, if it is within 4 m, it also gets a tackle entry in
            // aimedStates.
            StateBase sub = CreateSubState(index);
            subStates[index] = sub;
            sub?.OnEnter();
        }

        /// <summary>
        /// Appends the ped and placeholders to all four lists (no sub-state, no tackle, timer -1)
        /// and returns the new index. It does no checking, so callers must filter dead or duplicate
        /// peds.
        /// </summary>
        private int AddInternalUnit(Ped ped)
        {
            cops.Add(ped);
            subStates.Add(null);
            aimedStates.Add(null);
            aimedTimers.Add(-1);
            return cops.Count - 1;
        }

        // --- Foot Chase State ---  

        private void RunFootPursuit()
        {
            // The tackle phase starts once any live cop's pursuit reports ArrestTriggered or any
            // live cop is within 3.5 m. CreateSubState only tackles within 4 m, so a cop at 3.8 m
            // gets a tackle even though it did not trigger the phase, while a cop at 6 m whose
            // ArrestTriggered fired just chases again.
            bool tackleReady = false;
            for (int i = 0; i < cops.Count; i++)
            {
                if (!IsAlive(cops[i]))
                {
                    continue;
                }
                var chase = subStates[i] as CopFootPursuitState;
                if ((chase != null && chase.ArrestTriggered) || cops[i].Position.DistanceTo(criminal.Position) <= 3.5f)
                {
                    tackleReady = true;
                    break;
                }
            }

            if (tackleReady)
            {
                SetState(PursuitState.Pursue);
                return;
            }

            // Sub-states are ticked only when no phase change happened, because SetState has
            // already replaced them.
            for (int i = 0; i < subStates.Count; i++)
            {
                subStates[i]?.Process();
            }
        }

        // --- Tackle State ---  

        private void RunApproach()
        {
            // Ticks every sub-state and waits while any tackle is still running. If no cop was
            // within 4 m, no tackle exists and the chase resumes. After all tackles finish, the
            // first cop holding a captive becomes active and the handover starts; otherwise the
            // chase resumes.
            for (int i = 0; i < subStates.Count; i++)
            {
                subStates[i]?.Process();
            }

            // Example: tackles at indices 0 and 2, with 0 done and 2 still running, give
            // anyApproach true and allApproachDone false, so the method keeps waiting.
            bool anyApproach = false;
            bool allApproachDone = true;
            for (int i = 0; i < aimedStates.Count; i++)
            {
                if (aimedStates[i] != null)
                {
                    anyApproach = true;
                    if (!aimedStates[i].IsDone)
                    {
                        allApproachDone = false;
                    }
                }
            }

            if (anyApproach && !allApproachDone)
            {
                return;
            }

            // Resume chase if no cop was close enough to tackle
            if (!anyApproach)
            {
                SetState(PursuitState.Approach);
                return;
            }

            // The lowest index with a captive wins when two tackles succeed.
            int selectedIndex = -1;
            for (int i = 0; i < aimedStates.Count; i++)
            {
                if (aimedStates[i] != null && aimedStates[i].HasCaptive())
                {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex >= 0)
            {
                activeCopIndex = selectedIndex;
                // Resets every cop to the normal rate, because the later phases never call
                // ApplyChaseSpeeds again.
                for (int i = 0; i < cops.Count; i++)
                {
                    SetCopMovement(cops[i], 1f);
                }
                SetState(PursuitState.Armed);
            }
            else
            {
                SetState(PursuitState.Approach);
            }
        }

        // --- Handover State ---  

        private void RunHandover()
        {
            // Logs conditions at most once a second, ticks all sub-states and waits for the active
            // cop's sub-state to finish. The handover counts as successful only if that finished
            // sub-state is a SuspectCombatState. External mode fails on anything else, while
            // self-driven mode moves to Engage either way.
            LogCriminalCondition(StringTable.Action03_DiagHandover());
            if (requireOfficerCommand)
            {
                FreezeCriminal();
            }

            for (int i = 0; i < subStates.Count; i++)
            {
                subStates[i]?.Process();
            }

            // An index past the end gives null, which counts as finished rather than pending.
            StateBase activeSub = activeCopIndex < subStates.Count ? subStates[activeCopIndex] : null;
            if (activeSub != null && !activeSub.IsDone)
            {
                return;
            }

            bool combatFinished = activeSub is SuspectCombatState;
            // Read by PrepareHandcuffs, which SetState(Engage) calls next and which treats a
            // successful handover as a subdued criminal.
            handoverSucceeded = combatFinished;

            if (requireOfficerCommand)
            {
                if (combatFinished && activeCopIndex < cops.Count)
                {
                    // Player weapon controls are blocked for this frame before the phase changes.
                    // RunHandcuff keeps blocking them on each call in external mode.
                    DisableWeaponControls();
                    SetState(PursuitState.Engage);
                    return;
                }
                Fail(StringTable.Action03_FailedHandover());
                return;
            }

            SetState(PursuitState.Engage);
        }

        // --- Handcuff State ---  

        private void FreezeCriminal()
        {
            // Called on each handover tick in external mode. It needs a live player character,
            // calls SET_POLICE_IGNORE_PLAYER with false every time, and logs the tackle only on
            // the first such call.
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists())
            {
                return;
            }
            Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Handle, false);
            if (criminalTackled)
            {
                return;
            }

            criminalTackled = true;
            DebugUtils.Log(playerSettings, StringTable.Action03_LogCriminalTackled());
        }

        private void RunHandcuff()
        {
            // Cuffing phase. In external mode the active cop must hold an ArrestState2, which
            // CreateSubState gives only when PrepareHandcuffs found the criminal subdued;
            // otherwise the chase fails on the first call. External mode completes only when the
            // finished arrest reports IsRestrained and the active cop lives. Self-driven mode
            // moves to escort whatever the result.
            if (requireOfficerCommand)
            {
                DisableWeaponControls();
            }
            LogCriminalCondition(StringTable.DiagLabelCuff());

            for (int i = 0; i < subStates.Count; i++)
            {
                subStates[i]?.Process();
            }

            StateBase activeSub = activeCopIndex < subStates.Count ? subStates[activeCopIndex] : null;
            // This check comes before the wait, so a wrong sub-state fails at once instead of
            // after it finishes.
            if (requireOfficerCommand && !(activeSub is ArrestState2))
            {
                Fail(StringTable.Action03_FailedCommand());
                return;
            }

            if (activeSub != null && !activeSub.IsDone)
            {
                return;
            }

            if (requireOfficerCommand)
            {
                if (activeSub is ArrestState2 arrestState && arrestState.IsRestrained && activeCopIndex < cops.Count && IsAlive(cops[activeCopIndex]))
                {
                    DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogCuffCompleted(), cops[activeCopIndex].Handle));
                    HandlePedCuffed(cops[activeCopIndex]);
                    return;
                }
                Fail(StringTable.Action03_FailedCuff());
                return;
            }

            SetState(PursuitState.Flee);
        }

        /// <summary>
        /// Blocks the frame controls handled by PlayerControlState plus weapon selection and the
        /// weapon wheel, for the current frame only, so it must be repeated on each frame that
        /// needs it.
        /// </summary>
        private static void DisableWeaponControls()
        {
            PlayerControlState.DisableFrameControls();
            Game.DisableControlThisFrame(Control.SelectWeapon);
            Game.DisableControlThisFrame(Control.WeaponWheelUpDown);
            Game.DisableControlThisFrame(Control.WeaponWheelLeftRight);
        }

        /// <summary>
        /// With a scene context, ensures an escort vehicle is nearby and hands off by marking the
        /// state done without calling Stop. Without one, it ticks the sub-states and stops once the
        /// leader's sub-state is missing or done.
        /// </summary>
        private void RunEscort()
        {
            if (sceneContext != null)
            {
                EnsureEscortVehicle();
                IsDone = true;
                Status = StringTable.Action03_StateHandedToScene();
                DebugUtils.Log(playerSettings, StringTable.Action03_LogHandedToScene());
                return;
            }

            for (int i = 0; i < subStates.Count; i++)
            {
                subStates[i]?.Process();
            }

            // Index 0 holds the FollowState, so only the leader's completion ends the escort.
            if (subStates.Count == 0 || subStates[0] == null || subStates[0].IsDone)
            {
                Stop();
            }
        }

        /// <summary>
        /// Exits and clears every sub-state and tackle entry, records the phase, runs the phase's
        /// entry work, then creates and enters one sub-state per cop. The entry work must come
        /// first because CreateSubState reads activeCopIndex and criminalSubdued, which that work
        /// sets. Flee with a scene context and Finished return before any sub-states are rebuilt.
        /// </summary>
        private void SetState(PursuitState state)
        {
            for (int i = 0; i < subStates.Count; i++)
            {
                if (subStates[i] != null)
                {
                    subStates[i].ExitState();
                }
                subStates[i] = null;
                aimedStates[i] = null;
            }
            this.state = state;
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogState(), state));

            switch (state)
            {
                case PursuitState.Approach:
                    // Re-entering Approach after a failed tackle reissues the flee order each
                    // time.
                    OrderCriminalFlee();
                    Status = StringTable.Action03_StateFoot();
                    break;
                case PursuitState.Pursue:
                    Status = StringTable.Action03_StateTackle();
                    break;
                case PursuitState.Armed:
                    SelectActiveCopForHandcuffs();
                    Status = StringTable.Action03_StateHandover();
                    break;
                case PursuitState.Engage:
                    // PrepareHandcuffs sets Status itself.
                    PrepareHandcuffs();
                    break;
                case PursuitState.Flee:
                    EnsureEscortVehicle();
                    if (sceneContext != null)
                    {
                        IsDone = true;
                        Status = StringTable.Action03_StateHandedToScene();
                        return;
                    }
                    Status = StringTable.Action03_StateEscort();
                    break;
                case PursuitState.Finished:
                    Stop();
                    return;
            }

            for (int i = 0; i < cops.Count; i++)
            {
                StateBase sub = CreateSubState(i);
                subStates[i] = sub;
                sub?.OnEnter();
            }
        }

        /// <summary>
        /// Picks the role for the cop at index from the current phase. In Pursue, a live cop within
        /// 4 m gets a tackle, also stored in aimedStates, and the others keep chasing. In Armed and
        /// Engage the active cop gets the combat or cuff role and the rest observe with weapon
        /// switching locked. In Flee, cop 0 follows the criminal. Finished returns null.
        /// </summary>
        private StateBase CreateSubState(int index)
        {
            var ped = cops[index];
            switch (state)
            {
                case PursuitState.Approach:
                    return new CopFootPursuitState(ped, Duration, criminal, playerSettings, requireOfficerCommand);

                case PursuitState.Pursue:
                    if (ped != null && ped.Exists() && !ped.IsDead && ped.Position.DistanceTo(criminal.Position) <= 4f)
                    {
                        var tackle = new CopDiveTackleAction(ped, Duration, criminal, playerSettings, 0, !requireOfficerCommand);
                        aimedStates[index] = tackle;
                        return tackle;
                    }

                    aimedStates[index] = null;
                    return new CopFootPursuitState(ped, Duration, criminal, playerSettings, requireOfficerCommand);

                case PursuitState.Armed:
                    if (index == activeCopIndex)
                    {
                        return new SuspectCombatState(ped, Duration, criminal, playerSettings, 0, 25f);
                    }

                    // Weapon switching locked here is re-enabled for every cop by
                    // ReleaseWeaponOverrides.
                    Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, ped.Handle, false);
                    // Only the first supporting cop receives the statement lines; the others get
                    // null.
                    return new PursueTargetState(ped, Duration, criminal, playerSettings, IsFirstSupportingCop(index) ? new[] { StringTable.Action03_Statement1(), StringTable.Action03_StatementCopy() } : null, StringTable.Action03_IdleObserving(), null, false);

                case PursuitState.Engage:
                    if (index == activeCopIndex)
                    {
                        // criminalSubdued was set by PrepareHandcuffs in SetState just before this
                        // rebuild.
                        if (!criminalSubdued)
                        {
                            return new CopCuffState(ped, Duration, criminal, playerSettings);
                        }
                        return new ArrestState2(ped, Duration, criminal, playerSettings, null, null, null, null);
                    }

                    Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, ped.Handle, false);
                    return new PursueTargetState(ped, Duration, criminal, playerSettings, null, StringTable.Action03_IdleObserving(), null, false);

                case PursuitState.Flee:
                    if (index == 0)
                    {
                        return new FollowState(ped, Duration, criminal, interaction, playerSettings, false, null);
                    }

                    return new PursueTargetState(ped, Duration, criminal, playerSettings, null, StringTable.Action03_IdleCuffing(), null, false);

                default:
                    return null;
            }
        }

        /// <summary>
        /// True for the lowest-numbered cop that is not the active one. Example: with active 0,
        /// index 1 is first; with active 1, index 0 is first and index 2 is not, because index 0 is
        /// a non-active lower index.
        /// </summary>
        private bool IsFirstSupportingCop(int index)
        {
            if (index == activeCopIndex)
            {
                return false;
            }
            for (int i = 0; i < index; i++)
            {
                if (i != activeCopIndex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Falls back to cop 0 when the chosen cop is gone, then stashes that cop's firearms, locks
        /// weapon switching and equips a stun gun, giving one with 10 rounds if the cop lacks it.
        /// activeCopIndex must be settled first, because StashActiveCopWeapons reads ActiveCop.
        /// </summary>
        private void SelectActiveCopForHandcuffs()
        {
            if (activeCopIndex >= cops.Count || !IsAlive(cops[activeCopIndex]))
            {
                activeCopIndex = 0;
            }

            StashActiveCopWeapons();
            Ped activeCop = cops[activeCopIndex];
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, activeCop.Handle, false);

            if (!activeCop.Weapons.HasWeapon(WeaponHash.StunGun))
            {
                activeCop.Weapons.Give(WeaponHash.StunGun, 10, true, true);
            }
            activeCop.Weapons.Select(WeaponHash.StunGun);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, activeCop.Handle, (uint)WeaponHash.StunGun, true);
        }

        /// <summary>
        /// Ragdolls the criminal if it is not ragdolled yet, then counts it as subdued when it is
        /// ragdolled, getting up, face-down or the handover succeeded. Face-down means forward Z
        /// below -0.2: -0.5 counts, -0.1 does not. handoverSucceeded is cleared so a later entry
        /// into Engage cannot reuse it.
        /// </summary>
        private void PrepareHandcuffs()
        {
            if (activeCopIndex >= cops.Count || !IsAlive(cops[activeCopIndex]))
            {
                activeCopIndex = 0;
            }

            KnockDownCriminal();
            bool faceDown = criminal.ForwardVector.Z < -0.2f;
            bool grounded = (Function.Call<bool>(Hash.IS_PED_RAGDOLL, criminal.Handle) || Function.Call<bool>(Hash.IS_PED_GETTING_UP, criminal.Handle)) | faceDown;
            bool handover = handoverSucceeded;
            handoverSucceeded = false;
            criminalSubdued = grounded | handover;
            Status = criminalSubdued ? StringTable.Action03_StateCuffGrounded() : StringTable.Action03_StateHandcuff();
        }

        /// <summary>
        /// Success exit for external mode. It clears sub-states the same way Fail does, releases
        /// overrides, marks the state done and notifies onPedCuffed. onComplete is not called here.
        /// </summary>
        private void HandlePedCuffed(Ped ped)
        {
            if (cuffHandled)
            {
                return;
            }
            cuffHandled = true;

            for (int i = 0; i < subStates.Count; i++)
            {
                if (subStates[i] != null)
                {
                    subStates[i].ExitState();
                }
                subStates[i] = null;
                aimedStates[i] = null;
            }
            state = PursuitState.Finished;
            ReleaseWeaponOverrides();
            ReleaseCopMovementOverrides();
            Status = StringTable.Action03_StateComplete();
            IsDone = true;
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogCuffed(), ped?.Handle ?? 0));
            onPedCuffed?.Invoke(ped);
        }

        /// <summary>
        /// Acts only for a live criminal in self-driven mode. It re-enables event reactions, orders
        /// a flee from cop 0 out to 150 m with a -1 duration, and records the time so
        /// ApplyChaseSpeeds can reissue the order.
        /// </summary>
        private void OrderCriminalFlee()
        {
            if (criminal == null || !criminal.Exists() || criminal.IsDead)
            {
                return;
            }
            if (requireOfficerCommand)
            {
                return;
            }

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, criminal.Handle, false);
            criminal.BlockPermanentEvents = false;
            Function.Call(Hash.TASK_SMART_FLEE_PED, criminal.Handle, cops[0].Handle, 150f, -1, false, false);
            criminalPursuitOrderTime = Game.GameTime;
        }

        /// <summary>
        /// Sets each live cop to chaseSprintSpeed, which SetCopMovement caps at 1.18, so the
        /// default 1.25 lands as 1.18. In self-driven mode it also sets the criminal, uncapped, to
        /// pursuitJogSpeed. Every 3000 ms the window restarts, and the flee order is reissued if
        /// the criminal's speed is below 1.
        /// </summary>
        private void ApplyChaseSpeeds()
        {
            for (int i = 0; i < cops.Count; i++)
            {
                if (IsAlive(cops[i]))
                {
                    SetCopMovement(cops[i], chaseSprintSpeed);
                }
            }
            if (requireOfficerCommand)
            {
                return;
            }

            SetCopMovement(criminal, pursuitJogSpeed);
            if (Game.GameTime - criminalPursuitOrderTime >= 3000)
            {
                criminalPursuitOrderTime = Game.GameTime;
                if (criminal != null && criminal.Exists() && !criminal.IsDead && criminal.Speed < 1f)
                {
                    Function.Call(Hash.TASK_SMART_FLEE_PED, criminal.Handle, cops[0].Handle, 150f, -1, false, false);
                }
            }
        }

        /// <summary>
        /// Range gate for external mode; it returns true after failing the chase. From the end of
        /// the list, each cop within maxDistance stays. Beyond that distance, a cop with line of
        /// sight stays up to runThreshold, while a cop without sight gets awayTimeMs of grace. With
        /// the field defaults 25, 45 and 600, a cop 30 m away in sight stays, one 50 m away in
        /// sight is removed, and one 30 m away out of sight is removed after 600 ms. Unlike the
        /// cull in Process, this gate can remove cop 0.
        /// </summary>
        private bool CheckCopsInRange()
        {
            if (state == PursuitState.Finished)
            {
                return false;
            }
            if (criminal == null || !criminal.Exists())
            {
                Fail(StringTable.Action03_GateCriminalMissing());
                return true;
            }
            if (criminal.IsInVehicle())
            {
                Fail(StringTable.Action03_GateCriminalInVehicle());
                return true;
            }

            int inRange = 0;
            for (int i = cops.Count - 1; i >= 0; i--)
            {
                Ped cop = cops[i];
                if (!IsAlive(cop))
                {
                    RemoveUnit(i, StringTable.Action03_GateCopDown());
                    continue;
                }

                float distance = cop.Position.DistanceTo(criminal.Position);
                if (distance <= maxDistance)
                {
                    aimedTimers[i] = -1;
                    inRange++;
                }
                else if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, cop.Handle, criminal.Handle, 17))
                {
                    if (distance > runThreshold)
                    {
                        RemoveUnit(i, StringTable.Action03_GateCopTooFar());
                    }
                    else
                    {
                        aimedTimers[i] = -1;
                        inRange++;
                    }
                }
                else
                {
                    // The first out-of-sight check only starts the timer and still counts the cop
                    // as present.
                    if (aimedTimers[i] < 0)
                    {
                        aimedTimers[i] = Game.GameTime;
                    }
                    else if (Game.GameTime - aimedTimers[i] >= awayTimeMs)
                    {
                        RemoveUnit(i, StringTable.Action03_GateCopLostSight());
                        continue;
                    }
                    inRange++;
                }
            }

            // Fails only when no cop counted as present; a single cop in range keeps the chase
            // going.
            if (inRange == 0)
            {
                Fail(StringTable.Action03_GateNoCops());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exits the cop's sub-state and resets its move rate, then removes it from all four lists
        /// together to keep them aligned. activeCopIndex follows the cop it pointed at. Removing
        /// the active cop falls back to 0, and removing an earlier cop shifts the index down: with
        /// active 2, removing index 0 makes it 1.
        /// </summary>
        private void RemoveUnit(int index, string reason)
        {
            Ped cop = cops[index];
            if (subStates[index] != null)
            {
                subStates[index].ExitState();
            }
            subStates[index] = null;
            aimedStates[index] = null;
            SetCopMovement(cop, 1f);
            // The count is logged as Count - 1 because the removal happens just after.
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogCopRemoved(), cop.Handle, reason, cops.Count - 1));
            cops.RemoveAt(index);
            subStates.RemoveAt(index);
            aimedStates.RemoveAt(index);
            aimedTimers.RemoveAt(index);
            if (index == activeCopIndex)
            {
                activeCopIndex = 0;
                return;
            }
            if (index < activeCopIndex)
            {
                activeCopIndex--;
            }
        }

        /// <summary>
        /// Logs at most once per 1000 ms of game time: the criminal's health, its ragdoll and
        /// getting-up flags, and whether any cop has damaged it.
        /// </summary>
        private void LogCriminalCondition(string label)
        {
            if (criminal == null || !criminal.Exists())
            {
                return;
            }
            if (Game.GameTime < nextConditionLogTime)
            {
                return;
            }
            nextConditionLogTime = Game.GameTime + 1000;

            bool isRagdoll = Function.Call<bool>(Hash.IS_PED_RAGDOLL, criminal.Handle);
            bool isGettingUp = Function.Call<bool>(Hash.IS_PED_GETTING_UP, criminal.Handle);
            bool damagedByCop = false;
            for (int i = 0; i < cops.Count; i++)
            {
                if (cops[i] != null && cops[i].Exists() && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, criminal.Handle, cops[i].Handle, true))
                {
                    damagedByCop = true;
                    break;
                }
            }
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogDiag(), label, criminal.Handle, criminal.Health) + string.Format(StringTable.Action03_LogDiagFlags(), isRagdoll, isGettingUp, damagedByCop));
        }

        /// <summary>
        /// Ragdolls a live criminal with 1500 ms timings unless it is already ragdolled, so
        /// PrepareHandcuffs can read it as grounded.
        /// </summary>
        private void KnockDownCriminal()
        {
            if (criminal == null || !criminal.Exists() || criminal.IsDead)
            {
                return;
            }
            if (!Function.Call<bool>(Hash.IS_PED_RAGDOLL, criminal.Handle))
            {
                Function.Call(Hash.SET_PED_TO_RAGDOLL, criminal.Handle, 1500, 1500, 0, true, true, false);
            }
        }

        /// <summary>
        /// Looks within 40 m of the criminal for existing, drivable emergency vehicles moving
        /// slower than 2. If any are found it only logs the count; otherwise it asks
        /// StreetVehicleSpawner to spawn one.
        /// </summary>
        private void EnsureEscortVehicle()
        {
            List<Vehicle> vehicles = World.GetNearbyVehicles(criminal.Position, 40f)
                .Where(v => v.Exists() && !v.IsDead && v.IsDriveable && VehicleClassifier.IsEmergencyVehicle(v) && v.Speed < 2f)
                .ToList();
            if (vehicles.Count > 0)
            {
                DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogVehiclesNearby(), vehicles.Count));
                return;
            }

            DebugUtils.Log(playerSettings, StringTable.Action03_LogSpawningVehicle());
            StreetVehicleSpawner.SpawnVehicle(interaction, criminal, null, null);
        }

        /// <summary>
        /// Self-driven mode only, and does nothing while slot 1 holds a live cop. It searches scene
        /// actors first, then the interaction's AlliesA, then peds within 25 m of cop 0. It takes
        /// the first live law-enforcement ped that is neither cop 0 nor the criminal.
        /// </summary>
        private void EnsureBackupUnit()
        {
            if (requireOfficerCommand)
            {
                return;
            }
            if (cops.Count >= 2 && IsAlive(cops[1]))
            {
                return;
            }

            Ped backup = null;
            if (sceneContext?.Actors != null)
            {
                foreach (var kvp in sceneContext.Actors)
                {
                    if (kvp.Value != null && kvp.Value.Exists() && kvp.Value != cops[0] && kvp.Value != criminal && !kvp.Value.IsDead && WitnessDetector.IsLawEnforcementPed(kvp.Value))
                    {
                        backup = kvp.Value;
                        break;
                    }
                }
            }

            if (backup == null && interaction?.AlliesA != null)
            {
                foreach (var ally in interaction.AlliesA)
                {
                    if (ally.Ped != null && ally.Ped.Exists() && ally.Ped != cops[0] && ally.Ped != criminal && !ally.Ped.IsDead && WitnessDetector.IsLawEnforcementPed(ally.Ped))
                    {
                        backup = ally.Ped;
                        break;
                    }
                }
            }

            if (backup == null)
            {
                var peds = PedQuery.GetNearbyPeds(cops[0].Position, 25f);
                foreach (var p in peds)
                {
                    if (p != null && p.Exists() && p != cops[0] && p != criminal && !p.IsDead && WitnessDetector.IsLawEnforcementPed(p))
                    {
                        backup = p;
                        break;
                    }
                }
            }

            // A ped already tracked at another index is not added a second time.
            if (backup != null && !cops.Contains(backup))
            {
                AddInternalUnit(backup);
            }
        }

        /// <summary>
        /// Applies a move-rate override to a live ped. Cops are capped at 1.18, while the criminal
        /// is uncapped and, in external mode, never touched. The release paths pass 1.
        /// </summary>
        private void SetCopMovement(Ped ped, float speed)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            if (requireOfficerCommand && ped == criminal)
            {
                return;
            }
            float capped = ped == criminal ? speed : Math.Min(speed, 1.18f);
            Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ped.Handle, capped);
        }

        /// <summary>
        /// Re-reads all five values only when forced or when StateTuning.Revision has changed. For
        /// example, after reading revision 3, later calls skip until the revision changes.
        /// </summary>
        private void RefreshTuning(bool forceApply = false)
        {
            int revision = StateTuning.Revision;
            if (!forceApply && revision == tuningRevision)
            {
                return;
            }
            tuningRevision = revision;

            chaseSprintSpeed = StateTuning.Get(StringTable.TuningKey_ChaseSpeed());
            pursuitJogSpeed = StateTuning.Get(StringTable.TuningKey_PursuitJogSpeed());
            maxDistance = StateTuning.Get(StringTable.TuningKey_SearchMaxDistance());
            runThreshold = StateTuning.Get(StringTable.TuningKey_RunThreshold());
            awayTimeMs = StateTuning.GetInt(StringTable.TuningKey_AwayTimeMs());
        }

        /// <summary>
        /// Logs the phase, the death-source handle (or the plain-hit text when it is 0) and the
        /// cause. It then clears sub-states, sets Finished, releases overrides and reports through
        /// onComplete. External mode uses a failure status; self-driven mode uses a completion
        /// status.
        /// </summary>
        private void HandleCriminalDeath()
        {
            if (state == PursuitState.Finished)
            {
                return;
            }
            PursuitState previousState = state;
            int killerHandle = (criminal != null && criminal.Exists()) ? Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, criminal.Handle) : 0;
            string killerText = killerHandle == 0 ? StringTable.Action03_HitDeath() : string.Format(StringTable.Action03_KillerHandle(), killerHandle);
            WeaponHash causeOfDeath = (criminal != null && criminal.Exists()) ? criminal.CauseOfDeath : default(WeaponHash);
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogDeath(), new object[]
            {
                previousState,
                criminal?.Handle ?? 0,
                killerText,
                causeOfDeath
            }));

            for (int i = 0; i < subStates.Count; i++)
            {
                if (subStates[i] != null)
                {
                    subStates[i].ExitState();
                }
                subStates[i] = null;
                aimedStates[i] = null;
            }

            state = PursuitState.Finished;
            ReleaseWeaponOverrides();
            ReleaseCopMovementOverrides();
            Status = requireOfficerCommand ? StringTable.Action03_FailedCriminalKilled() : StringTable.Action03_CriminalKilled();
            IsDone = true;
            DebugUtils.Log(playerSettings, requireOfficerCommand ? StringTable.Action03_LogDeathExternal() : StringTable.Action03_LogStateVFCComplete());
            onComplete?.Invoke(Status);
        }

        /// <summary>
        /// Sub-state entries are nulled in place rather than removed, so cops stays intact for the
        /// release loops that follow.
        /// </summary>
        private void Fail(string reason)
        {
            for (int i = 0; i < subStates.Count; i++)
            {
                if (subStates[i] != null)
                {
                    subStates[i].ExitState();
                }
                subStates[i] = null;
                aimedStates[i] = null;
            }
            state = PursuitState.Finished;
            ReleaseWeaponOverrides();
            ReleaseCopMovementOverrides();
            Status = reason;
            IsDone = true;
            DebugUtils.Log(playerSettings, StringTable.Action03_FailedPrefix() + reason);
            onComplete?.Invoke(reason);
        }

        /// <summary>
        /// Ends the escort path and releases only weapon overrides. Unlike Fail, it neither exits
        /// sub-states, resets move rates nor calls onComplete; OnExit resets the move rates.
        /// </summary>
        private void Stop()
        {
            state = PursuitState.Finished;
            Status = StringTable.Action03_StateFinished();
            IsDone = true;
            ReleaseWeaponOverrides();
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogStopping(), cops.Count > 0 ? cops[0].Handle : 0, criminal.Handle));
        }

        /// <summary>
        /// Running the releases again is harmless because RestoreStashedWeapons returns early once
        /// the stash is empty.
        /// </summary>
        public override void OnExit()
        {
            ReleaseWeaponOverrides();
            ReleaseCopMovementOverrides();
        }

        /// <summary>
        /// SetCopMovement skips dead or missing peds, so only live ones return to rate 1.
        /// </summary>
        private void ReleaseCopMovementOverrides()
        {
            for (int i = 0; i < cops.Count; i++)
            {
                SetCopMovement(cops[i], 1f);
            }
            if (!requireOfficerCommand)
            {
                SetCopMovement(criminal, 1f);
            }
        }

        /// <summary>
        /// Stashed firearms are returned first. Weapon switching is then re-enabled for every
        /// existing cop, including cops that were never locked.
        /// </summary>
        private void ReleaseWeaponOverrides()
        {
            RestoreStashedWeapons();
            for (int i = 0; i < cops.Count; i++)
            {
                if (cops[i] != null && cops[i].Exists())
                {
                    Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, cops[i].Handle, true);
                }
            }
        }

        /// <summary>
        /// Takes each firearm (as WeaponClassifier decides) from the active cop and records its
        /// ammo. It remembers that ped so the weapons go back to the same cop even if
        /// activeCopIndex changes later.
        /// </summary>
        private void StashActiveCopWeapons()
        {
            Ped cop = ActiveCop;
            if (cop == null || !cop.Exists() || cop.IsDead)
            {
                return;
            }

            stashedCopWeapons.Clear();
            foreach (WeaponHash weapon in PedWeaponInventory.GetWeapons(cop))
            {
                if (WeaponClassifier.IsFirearm(weapon))
                {
                    int ammo = PedWeaponInventory.GetAmmo(cop, weapon);
                    stashedCopWeapons.Add((weapon, ammo));
                    cop.Weapons.Remove(weapon);
                }
            }
            stashedCop = cop;
            DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogWeaponsStashed(), cop.Handle, stashedCopWeapons.Count));
        }

        /// <summary>
        /// Gives each stashed weapon back with its recorded ammo if the cop still lives. The stash
        /// and stashedCop are cleared either way, so a dead cop's weapons are dropped.
        /// </summary>
        private void RestoreStashedWeapons()
        {
            if (stashedCop == null)
            {
                return;
            }

            if (stashedCop.Exists() && !stashedCop.IsDead)
            {
                foreach (var stashed in stashedCopWeapons)
                {
                    stashedCop.Weapons.Give(stashed.Weapon, stashed.Ammo, false, true);
                }
                DebugUtils.Log(playerSettings, string.Format(StringTable.Action03_LogWeaponsRestored(), stashedCopWeapons.Count, stashedCop.Handle));
            }
            stashedCopWeapons.Clear();
            stashedCop = null;
        }

        /// <summary>
        /// A null, missing or dead ped counts as not alive.
        /// </summary>
        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }
    }
}
