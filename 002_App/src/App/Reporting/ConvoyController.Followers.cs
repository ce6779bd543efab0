/*
 * Keeps a squad of at most four ambient peds around the player, recruiting, driving and releasing
 * them. The constructor puts seven delegates into PedQuery's static slots so other code can add,
 * query, order or drop followers, and a release with the shutdown flag clears those slots.
 * UpdateSquad is the per-tick driver: it checks for a player change, prunes dead followers,
 * handles the recruit control, runs each follower's state machine, and switches followers between
 * following and approaching the player as the player moves or stands still. Followers are tracked
 * by handle across many collections that AddFollower fills and PruneDeadFollowers and
 * ReleaseFollowers empty. All members share one PedGroup, which EnsureGroup rebuilds whenever the
 * leader differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using AnimationStates;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        private GangId RecruitGang = GangId.None;
        private GangId TargetGang = GangId.None;
        private readonly HashSet<int> RecruitedHandles = new HashSet<int>();
        private readonly HashSet<int> ExcludedHandles = new HashSet<int>();
        private readonly HashSet<int> alertedPedHandles = new HashSet<int>();
        private readonly HashSet<int> followingHandles = new HashSet<int>();
        private readonly HashSet<int> completedHandles = new HashSet<int>();
        private readonly HashSet<int> assignedPropHandles = new HashSet<int>();
        private readonly Dictionary<int, GangInteractState> assaultTasks = new Dictionary<int, GangInteractState>();
        private readonly Dictionary<int, List<PropAttachment>> queuedAssignments = new Dictionary<int, List<PropAttachment>>();
        private readonly Dictionary<int, Blip> pedBlips = new Dictionary<int, Blip>();
        private readonly object syncLock = new object();
        private readonly List<Ped> ManagedPeds = new List<Ped>();
        private readonly List<ConvoyContext> Entries = new List<ConvoyContext>();
        private readonly HashSet<int> HandledHandles = new HashSet<int>();
        private readonly HashSet<int> ProcessedHandles = new HashSet<int>();
        private readonly Random random = new Random();
        /// <summary>
        /// The live follower list. Its order matters because StartFollowing derives each ped's
        /// formation slot from its index here. The cap of four is checked by the callers of
        /// AddFollower, not by AddFollower itself.
        /// </summary>
        private readonly List<Ped> nearbyPeds = new List<Ped>();
        /// <summary>
        /// One state machine per follower, keyed by ped handle. AddFollower creates it, UpdateSquad
        /// ticks each one every frame, and pruning or release removes it.
        /// </summary>
        private readonly Dictionary<int, PedStateMachine> stateMachines = new Dictionary<int, PedStateMachine>();
        /// <summary>
        /// True after a ped has been sent to approach the player, false while it follows or right
        /// after it joins. ShouldSkipPed and the movement toggles in UpdateSquad test this flag.
        /// </summary>
        private readonly Dictionary<int, bool> FollowerActive = new Dictionary<int, bool>();
        /// <summary>
        /// Handles put on hold by HoldFollower. UpdateSquad's follow and approach toggles skip
        /// these peds until ReleaseHeldFollower removes them.
        /// </summary>
        private readonly HashSet<int> TrackedHandles = new HashSet<int>();
        private readonly HashSet<int> combatPedHandles = new HashSet<int>();
        private Modes engagementMode = Modes.PrimaryAlt;
        /// <summary>
        /// Game time at which the player was first seen standing still, or -1 while the player
        /// moves or the squad is empty.
        /// </summary>
        private int idleSinceTime = -1;
        private readonly List<PendingRecruit> Requests = new List<PendingRecruit>();
        private readonly Dictionary<int, int> activeTasks = new Dictionary<int, int>();
        private readonly Dictionary<int, string> handleToLabel = new Dictionary<int, string>();
        private readonly Dictionary<int, int> handleToGroupIndex = new Dictionary<int, int>();
        private readonly Dictionary<int, int> handleToRank = new Dictionary<int, int>();
        private readonly Dictionary<int, int> handleToOrder = new Dictionary<int, int>();
        private readonly List<Ped> formationPeds = new List<Ped>();
        private readonly List<float> formationOffsets = new List<float>();
        private readonly List<PedRecord> activeBuyers = new List<PedRecord>();
        private int formationIndex = -1;
        private readonly Dictionary<int, (Ped, PedStateMachine)> pedMachinePairs = new Dictionary<int, (Ped, PedStateMachine)>();
        private readonly Dictionary<int, AttackTask> attackTasks = new Dictionary<int, AttackTask>();
        private readonly HashSet<int> lostHandles = new HashSet<int>();
        private readonly HashSet<int> blockedPeds = new HashSet<int>();
        private readonly HashSet<Interaction> activeInteractions = new HashSet<Interaction>();
        private int lastEntryAttempt = -100000;
        private int lastPlayerSampleTime = -1;
        private readonly Dictionary<int, int> followerTimestamps = new Dictionary<int, int>();
        private readonly List<int> chatterSpeakers = new List<int>();
        private List<Ped> ambushCrew = new List<Ped>();
        private readonly HashSet<int> doneHandles = new HashSet<int>();
        private readonly HashSet<string> doneKeys = new HashSet<string>();
        private readonly HashSet<int> blockedHandles = new HashSet<int>();
        private readonly Dictionary<int, string> handleToName = new Dictionary<int, string>();
        private readonly HashSet<int> completedHandles2 = new HashSet<int>();
        private readonly DestinationBlipController notifier = new DestinationBlipController();
        private readonly List<ConvoySlotContext> convoySlots = new List<ConvoySlotContext>();
        private DrivingStyle2 convoyRole = DrivingStyle2.StandardAlt;
        private readonly Dictionary<int, (Vehicle, int)> temporaryVehicleLocks = new Dictionary<int, (Vehicle, int)>();
        private readonly Dictionary<int, CombatMode> followerData = new Dictionary<int, CombatMode>();
        private readonly Dictionary<int, uint> lastSeenTimes = new Dictionary<int, uint>();
        private readonly Dictionary<int, uint> lastHitTimes = new Dictionary<int, uint>();

        /// <summary>
        /// Only stores its arguments and registers delegates in PedQuery's static fields. Because
        /// those fields are static, the most recently constructed controller is the one they reach
        /// until a shutdown release sets them to null.
        /// </summary>
        public ConvoyController(Config config, Func<Ped, bool> pedFilter, Func<bool> isReadyCheck = null)
        {
            this.config = config;
            PedFilter = pedFilter;
            IsReadyCheck = isReadyCheck;
            PedQuery.gxp = new Func<Ped, bool>(AddSquadMember);
            PedQuery.gxq = new Func<Ped, bool>(IsFollower);
            PedQuery.gxr = new Func<Ped, bool>(ShouldSkipPed);
            PedQuery.gxs = new Action<Ped, string>(HandleExternalOrder);
            PedQuery.gxt = new Action<Ped>(RemovePedFromSquad);
            PedQuery.gxv = new Action<Ped, Ped, int, Action<int>, Action, Action>(OfferServiceChoice);
            PedQuery.gxw = new Action<Ped>(ResetInteraction);
        }

        /// <summary>
        /// Drops the ped from the group, the state-machine map and the active-flag map. nearbyPeds
        /// is left unchanged.
        /// </summary>
        private void RemovePedFromSquad(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            GroupFormationUtils.RemoveMember(Group, ped);
            stateMachines.Remove(ped.Handle);
            FollowerActive.Remove(ped.Handle);
        }

        /// <summary>
        /// Returns false only for a living ped on foot, not fighting, not already allied and
        /// flagged true in FollowerActive. For example, a ped that has just joined has the flag
        /// false and is skipped.
        /// </summary>
        private bool ShouldSkipPed(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return true;
            if (ped.IsInVehicle() || ped.IsInCombat || ped.IsInMeleeCombat) return true;
            if (IsAlreadyAllied(ped)) return true;
            bool active;
            return !(FollowerActive.TryGetValue(ped.Handle, out active) && active);
        }

        /// <summary>
        /// The order goes through TryIssueOrder with 0 and false. Only when that succeeds and the
        /// order equals one particular table string is the localized ticker posted.
        /// </summary>
        private void HandleExternalOrder(Ped ped, string order)
        {
            if (!TryIssueOrder(ped, order, 0f, false)) return;
            if (order != StringTable.als()) return;
            Notification.PostTicker(LocalizationUtils.Pick(StringTable.BGR(), StringTable.BGr(), config?.Language), false, true);
        }

        /// <summary>
        /// Full release with no ped kept; the shutdown flag also detaches the PedQuery delegates.
        /// </summary>
        public void Shutdown()
        {
            ReleaseFollowers(null, true);
        }

        /// <summary>
        /// Makes one native call with the ped handle and true. ReleaseFollowers runs it on every
        /// ped it detaches.
        /// </summary>
        private void KeepPedTask(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            Function.Call(unchecked((Hash)(-1333207332612738240L)), (InputArgument)ped.Handle, (InputArgument)true);
        }

        /// <summary>
        /// FollowerSlot holds the handle of the current leader. When the player character's handle
        /// differs, the new handle is recorded. On the first sighting (previous is 0), or when
        /// there are no followers, it returns false so UpdateSquad continues. Otherwise the whole
        /// squad is released and true stops UpdateSquad for this tick.
        /// </summary>
        private bool HandlePlayerChanged(Ped player)
        {
            if (FollowerSlot == player.Handle) return false;
            int previous = FollowerSlot;
            FollowerSlot = player.Handle;
            if (previous == 0 || nearbyPeds.Count == 0) return false;
            DebugUtils.Log(config, string.Format(StringTable.BGS(), previous, player.Handle) + string.Format(StringTable.BGs(), nearbyPeds.Count));
            ReleaseFollowers(null, false);
            return true;
        }

        /// <summary>
        /// Releases the whole squad. The given ped is only detached from the group and keeps its
        /// persistence, while every other follower gets the full hand-back.
        /// </summary>
        public void DismissPed(Ped ped)
        {
            ReleaseFollowers(ped, false);
        }

        /// <summary>
        /// Takes over a given set of peds under the given leader. The seen set drops duplicates
        /// inside this call. The capacity test counts followers already present, so the extra ped
        /// is only added when the list leaves a slot free. Adopted peds follow at once, with no hug
        /// and no cost charged.
        /// </summary>
        public void AdoptFollowers(IEnumerable<Ped> peds, Ped extra, Ped leader)
        {
            if (leader == null || !leader.Exists()) return;
            FollowerSlot = leader.Handle;
            HashSet<int> seen = new HashSet<int>();
            if (peds != null)
            {
                foreach (Ped ped in peds)
                {
                    if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && seen.Add(ped.Handle) && nearbyPeds.Count < 4)
                    {
                        AddFollower(ped, leader, true, false, false);
                    }
                }
            }
            if (extra != null && extra.Exists() && !extra.IsDead && !extra.IsPlayer && seen.Add(extra.Handle) && nearbyPeds.Count < 4)
            {
                AddFollower(extra, leader, true, false, false);
            }
            DebugUtils.Log(config, string.Format(StringTable.BGT(), nearbyPeds.Count) + string.Format(StringTable.BGt(), extra != null && extra.Exists() ? extra.Handle : 0));
        }

        /// <summary>
        /// Works in this order: the chase is ended, every follower is detached and possibly handed
        /// back, state machines are given a null state, all per-handle tracking is cleared, and
        /// then the group, blips, convoy and session are torn down.
        /// </summary>
        private void ReleaseFollowers(Ped keep, bool shutdown)
        {
            EndChaseWithMessage(shutdown ? StringTable.BGu() : StringTable.BGU());
            Ped player = Game.Player.Character;
            int keepHandle = keep != null && keep.Exists() ? keep.Handle : 0;
            // Iterates over a snapshot, so calls made inside the loop cannot disturb the
            // enumeration.
            foreach (Ped ped in nearbyPeds.ToArray())
            {
                if (ped == null || !ped.Exists()) continue;
                if (ped.Handle == keepHandle)
                {
                    GroupFormationUtils.SetNeverLeavesGroup(ped, false);
                    GroupFormationUtils.RemoveMember(Group, ped);
                    KeepPedTask(ped);
                    continue;
                }
                // The distance is -1 when there is no player ped; it is used only in the log line.
                float distance = player != null && player.Exists() ? ped.Position.DistanceTo(player.Position) : -1f;
                DebugUtils.Log(config, string.Format(StringTable.BGV(), ped.Handle, ped.IsDead) + string.Format(StringTable.BGv(), distance, shutdown));
                GroupFormationUtils.SetNeverLeavesGroup(ped, false);
                GroupFormationUtils.RemoveMember(Group, ped);
                KeepPedTask(ped);
                // A ped that PedQuery.FindInteraction reports as claimed keeps its persistence and current
                // behaviour. Only unclaimed peds are handed back to the game.
                bool claimed = PedQuery.FindInteraction(ped) != null;
                // Living unclaimed peds have their events unblocked and get two native calls. If
                // they are on foot and not fighting or fleeing, their tasks are cleared and they
                // are sent to wander.
                if (!ped.IsDead && !claimed)
                {
                    ped.BlockPermanentEvents = false;
                    Function.Call(unchecked((Hash)(-6950556924876694540L)), (InputArgument)ped.Handle, (InputArgument)false);
                    Function.Call((Hash)1807067481085428835L, (InputArgument)ped.Handle, (InputArgument)128, (InputArgument)true);
                    if (!ped.IsInVehicle() && !ped.IsInCombat && !ped.IsShooting && !ped.IsFleeing)
                    {
                        ped.Task.ClearAll();
                        ped.Task.Wander(40000f, false);
                    }
                }
                // Unclaimed peds, dead ones included, lose persistence so the game may remove
                // them. KeepTaskWhenMarkedAsNoLongerNeeded keeps the wander task running after
                // MarkAsNoLongerNeeded, and PedQuery stops tracking the ped.
                if (!claimed)
                {
                    ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                    ped.IsPersistent = false;
                    ped.MarkAsNoLongerNeeded();
                    PedQuery.ForgetPed(ped);
                }
            }
            // Attack and paired state machines are given a null state before their dictionaries
            // are dropped.
            foreach (AttackTask task in attackTasks.Values)
            {
                task.StateMachine?.SetState(null);
            }
            attackTasks.Clear();
            foreach ((Ped, PedStateMachine) pair in pedMachinePairs.Values)
            {
                pair.Item2?.SetState(null);
            }
            pedMachinePairs.Clear();
            PendingShot = null;
            nearbyPeds.Clear();
            stateMachines.Clear();
            FollowerActive.Clear();
            TrackedHandles.Clear();
            followerData.Clear();
            lastSeenTimes.Clear();
            lastHitTimes.Clear();
            combatPedHandles.Clear();
            followerTimestamps.Clear();
            lastPlayerSampleTime = -1;
            Stop(null, false);
            GroupFormationUtils.SafeDelete(Group);
            Group = null;
            ClearPlayerBlips();
            EndConvoy();
            ResetSession();
            // Only a shutdown release detaches the PedQuery delegates. A plain release keeps this
            // controller reachable for later recruiting.
            if (shutdown)
            {
                PedQuery.gxp = null;
                PedQuery.gxq = null;
                PedQuery.gxr = null;
                PedQuery.gxs = null;
                PedQuery.gxt = null;
                PedQuery.gxv = null;
                PedQuery.gxw = null;
            }
        }

        /// <summary>
        /// Called once per tick. A player change returns early, so nothing below runs in the same
        /// tick as the release it causes.
        /// </summary>
        public void UpdateSquad()
        {
            ApplyEngagementMode();
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            if (HandlePlayerChanged(player)) return;
            TrackPedestrians(player);
            PruneDeadFollowers();
            UpdatePlayerBlips();
            DrawCommandHud();
            UpdateFrame();
            UpdateInteractionPrompt();
            ProcessPendingShot();
            UpdatePendingWeaponDrop();
            UpdateActiveChase();
            int now = Game.GameTime;
            bool playerFighting = player.IsInCombat || player.IsInMeleeCombat || player.IsShooting;
            int control = (int)config.PlayerCommandRecruitControlParsed;
            bool locked = IsReadyCheck?.Invoke() ?? false;
            bool canRecruit = !player.IsInVehicle() && !playerFighting && HasPendingItems(player);
            // While recruiting is possible and not locked, the configured control is passed to the
            // same native twice, with first argument 0 and then 2.
            if (config != null && config.PlayerCommandEnabled && canRecruit && !locked)
            {
                Function.Call(unchecked((Hash)(-100848937243707716L)), (InputArgument)0, (InputArgument)control, (InputArgument)true);
                Function.Call(unchecked((Hash)(-100848937243707716L)), (InputArgument)2, (InputArgument)control, (InputArgument)true);
            }
            // The press counts when either of two natives reports the control for argument 0.
            bool pressed = Function.Call<bool>((Hash)6342219533232326959L, (InputArgument)0, (InputArgument)control)
                || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), (InputArgument)0, (InputArgument)control);
            // PriorityLevel debounces the control by 500 ms. A press at game time 10000 sets it to
            // 10500, so a press at 10200 falls through to the logging branch below.
            if (config != null && config.PlayerCommandEnabled && now >= PriorityLevel && !player.IsInVehicle() && !playerFighting && !locked
                && pressed && !(PedFilter?.Invoke(player) ?? false) && canRecruit)
            {
                PriorityLevel = now + 500;
                DebugUtils.Log(config, StringTable.BGW());
                BeginRecruit(player);
            }
            else if (config != null && config.PlayerCommandEnabled && pressed)
            {
                // Logs which condition blocked the press: the debounce, being in a vehicle,
                // fighting, the lock, or the ped filter.
                DebugUtils.Log(config, string.Format(StringTable.BGw(), new object[] { now < PriorityLevel, player.IsInVehicle(), playerFighting, locked, PedFilter?.Invoke(player) ?? false }));
            }
            UpdateCombatState(player);
            ShowFollowerPrompts(player);
            TryEnterNearbyVehicle(player);
            UpdateThreatTarget(player);
            UpdateTargetPed(player);
            UpdateEngagement(player);
            UpdateFollowers(player);
            UpdateCombatModes(player);
            UpdateSquadCommand(player);
            RefreshAllies(player);
            // Ticks a copy of the entries, so a state update that adds or removes a machine does
            // not break the loop.
            foreach (KeyValuePair<int, PedStateMachine> entry in stateMachines.ToList())
            {
                entry.Value.Update(DebugUtils.IsActive);
            }
            RecruitNearbyDrivers(player);
            // With no followers the idle timer is reset and the movement logic is skipped.
            if (nearbyPeds.Count == 0)
            {
                idleSinceTime = -1;
                return;
            }
            Vector3 velocity = player.Velocity;
            // Player moving faster than 0.5: the idle timer resets, and each eligible follower
            // flagged true (sent to approach) is flipped back to false and returned to following.
            // Each ped therefore switches once per change of movement.
            if (velocity.Length() > 0.5f)
            {
                idleSinceTime = -1;
                foreach (Ped ped in nearbyPeds)
                {
                    bool active;
                    if (ped.Exists() && !ped.IsInVehicle() && !IsPedBusy(ped) && !IsAlreadyAllied(ped) && !IsEngaged(ped) && !IsPedInvolvedInAmbush(ped)
                        && !HasActiveCommand(ped) && !IsTrackedAttacker(ped) && !TrackedHandles.Contains(ped.Handle)
                        && FollowerActive.TryGetValue(ped.Handle, out active) && active)
                    {
                        FollowerActive[ped.Handle] = false;
                        StartFollowing(ped, player);
                    }
                }
            }
            else
            {
                // The idle timer starts on the first still tick. Once more than 2500 ms have
                // passed, eligible followers not yet flagged are flagged and sent to approach. For
                // example, standing still from 20000 triggers this at 22501 or later.
                if (idleSinceTime < 0)
                {
                    idleSinceTime = now;
                }
                if (now - idleSinceTime > 2500)
                {
                    foreach (Ped ped in nearbyPeds)
                    {
                        bool active;
                        // Eligibility excludes peds in vehicles, busy, allied, engaged, in an
                        // ambush, under a command, tracked as attackers or on hold.
                        if (ped.Exists() && !ped.IsInVehicle() && !IsPedBusy(ped) && !IsAlreadyAllied(ped) && !IsEngaged(ped) && !IsPedInvolvedInAmbush(ped)
                            && !HasActiveCommand(ped) && !IsTrackedAttacker(ped) && !TrackedHandles.Contains(ped.Handle)
                            && !(FollowerActive.TryGetValue(ped.Handle, out active) && active))
                        {
                            FollowerActive[ped.Handle] = true;
                            ApproachPlayer(ped);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the list backwards, so RemoveAt does not shift entries that have not been checked
        /// yet.
        /// </summary>
        private void PruneDeadFollowers()
        {
            for (int i = nearbyPeds.Count - 1; i >= 0; i--)
            {
                Ped ped = nearbyPeds[i];
                // A null entry has no handle, so it is only removed from the list. A missing or
                // dead ped also has its machine stopped and unregistered and every per-handle
                // record cleared.
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    DebugUtils.Log(config, string.Format(StringTable.BGX(), ped?.Handle ?? 0, ped == null ? StringTable.aSb() : !ped.Exists() ? StringTable.BGx() : StringTable.lq()));
                    if (ped != null)
                    {
                        PedStateMachine machine;
                        if (stateMachines.TryGetValue(ped.Handle, out machine))
                        {
                            machine.SetState(null);
                            PedStateRegistry.UnregisterState(ped, machine);
                        }
                        FollowerActive.Remove(ped.Handle);
                        TrackedHandles.Remove(ped.Handle);
                        stateMachines.Remove(ped.Handle);
                        followerData.Remove(ped.Handle);
                        lastSeenTimes.Remove(ped.Handle);
                        lastHitTimes.Remove(ped.Handle);
                        followerTimestamps.Remove(ped.Handle);
                        GroupFormationUtils.RemoveMember(Group, ped);
                        RemovePlayerBlip(ped.Handle);
                        ClearHandleState(ped.Handle);
                        PedQuery.ForgetPed(ped);
                    }
                    nearbyPeds.RemoveAt(i);
                }
            }
            // Once the last follower is gone, the group is deleted.
            if (nearbyPeds.Count == 0 && Group != null)
            {
                GroupFormationUtils.SafeDelete(Group);
                Group = null;
            }
        }

        /// <summary>
        /// Reuses the group while it exists and is led by this leader. Otherwise it deletes the old
        /// group, creates one from the configured formation (default (Formation)4, spacing 2.5, and
        /// 30), and adds back every current follower, so a leader change keeps the squad's
        /// membership.
        /// </summary>
        private PedGroup EnsureGroup(Ped leader)
        {
            if (Group != null && Group.Exists() && Group.Leader == leader)
            {
                return Group;
            }
            GroupFormationUtils.SafeDelete(Group);
            Group = GroupFormationUtils.CreateGroup(leader, config?.SquadFormation ?? (Formation)4, config?.SquadFormationSeparation ?? 2.5f, 30f);
            foreach (Ped member in nearbyPeds)
            {
                GroupFormationUtils.TryAddMember(Group, member, true);
            }
            return Group;
        }

        private void BeginRecruit(Ped player)
        {
            HandleInteractionRequest(player);
        }

        /// <summary>
        /// Reapplies the same relationship, protection, loadout and combat setup as AddFollower.
        /// Unlike AddFollower, it changes nothing when the ped has no gang profile.
        /// </summary>
        private void RefreshFollowerLoadout(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;
            GangProfile profile = PedQuery.GetGangProfile(config, ped);
            if (profile == null) return;
            PedUtils.ApplyGangRelationship(ped, profile);
            PedUtils.ApplyPlayerAllyProtection(ped);
            PedUtils.ApplyLoadout(ped, profile, false, null);
            CacheWeapon(ped);
            InteractVScript.ApplyGangCombatAttributes(ped);
        }

        /// <summary>
        /// Does no capacity check of its own. When the feature is enabled and the ped has a
        /// recruitable group type, hugging and charging are turned off.
        /// </summary>
        private void AddFollower(Ped ped, Ped leader, bool follow = true, bool tryHug = true, bool charge = false)
        {
            bool recruitable = IsFeatureEnabled() && HasRecruitableGroupType(ped);
            if (recruitable)
            {
                tryHug = false;
                charge = false;
            }
            // A failed charge returns before any state changes, so the ped is never half-added.
            if (charge && !TryChargeRecruitCost()) return;
            DebugUtils.Log(config, string.Format(StringTable.BGY(), ped?.Handle ?? 0) + string.Format(StringTable.BGy(), recruitable, tryHug, charge) + string.Format(StringTable.BGZ(), follow, nearbyPeds.Count));
            PedQuery.TagPed(ped, StringTable.BGz());
            nearbyPeds.Add(ped);
            followerTimestamps.Remove(ped.Handle);
            // The flag starts at false, and any earlier state machine for this handle is replaced
            // with a fresh one.
            FollowerActive[ped.Handle] = false;
            stateMachines[ped.Handle] = new PedStateMachine(ped, null, StringTable.BgA());
            GangProfile profile = PedQuery.GetGangProfile(config, ped);
            if (profile != null)
            {
                PedUtils.ApplyGangRelationship(ped, profile);
                PedUtils.ApplyLoadout(ped, profile, false, null);
            }
            PedUtils.ApplyPlayerAllyProtection(ped);
            CacheWeapon(ped);
            InteractVScript.ApplyGangCombatAttributes(ped);
            // nearbyPeds already holds the ped here, so a group rebuilt inside EnsureGroup
            // includes it before the explicit TryAddMember.
            JoinPlayerGroup(ped);
            GroupFormationUtils.TryAddMember(EnsureGroup(leader), ped, true);
            GroupFormationUtils.SetNeverLeavesGroup(ped, true);
            // When tryHug is set and a hug starts, the hug state takes the place of following.
            // Otherwise the ped follows.
            if (follow && !(tryHug && TryStartHug(ped, leader)))
            {
                StartFollowing(ped, leader);
            }
            string label = IsFeatureEnabled()
                ? LocalizationUtils.Pick(StringTable.BgB(), StringTable.Bgb(), config?.Language)
                : LocalizationUtils.Pick(StringTable.acW(), StringTable.Bga(), config?.Language);
            // The ticker shows the new squad size against the fixed cap of 4.
            Notification.PostTicker(string.Format(StringTable.BgC(), label, nearbyPeds.Count, 4), false, true);
        }

        /// <summary>
        /// Recruiting is free when the cost is zero or less, when there is no economy or it is
        /// disabled, or when the player has no gang. Otherwise the cost is spent from the gang. For
        /// example, with a cost of 200 and a failed spend, the message with 200 is posted and false
        /// makes AddFollower abort.
        /// </summary>
        private bool TryChargeRecruitCost()
        {
            int cost = config?.SquadRecruitCostPerMember ?? 0;
            if (cost <= 0) return true;
            if (economy == null || !economy.IsEnabled) return true;
            GangId gang = PedQuery.GetPlayerGang(config);
            if (gang == GangId.None) return true;
            if (economy.TrySpend(gang.Ref, cost)) return true;
            Notification.PostTicker(LocalizationUtils.Pick(string.Format(StringTable.Bgc(), cost), string.Format(StringTable.BgD(), cost), config?.Language), false, true);
            return false;
        }

        /// <summary>
        /// Returns 0 whenever the economy is off, even if a cost is configured. Unlike
        /// TryChargeRecruitCost, it does not look at the player's gang.
        /// </summary>
        private int GetRecruitCost()
        {
            if (economy == null || !economy.IsEnabled) return 0;
            return config?.SquadRecruitCostPerMember ?? 0;
        }

        /// <summary>
        /// Both peds must be alive, on foot and not fighting, the ped's gang must be recruitable,
        /// and no other follower may already be hugging the target. True tells AddFollower to skip
        /// following.
        /// </summary>
        private bool TryStartHug(Ped ped, Ped target)
        {
            if (config == null) return false;
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle()) return false;
            if (target == null || !target.Exists() || target.IsDead || target.IsInVehicle()) return false;
            if (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting) return false;
            if (target.IsInCombat || target.IsInMeleeCombat || target.IsShooting) return false;
            GangId gang = PedQuery.GetGangId(config, ped);
            if (!recruitableGangs.Contains(gang)) return false;
            if (IsHugTargetTaken(ped, target)) return false;
            GetOrCreateStateMachine(ped).SetState(new HugGuyInteraction(ped, 10000, target, config));
            return true;
        }

        /// <summary>
        /// Scans every state machine except the ped's own for an unfinished HugGuyInteraction whose
        /// current target has the same handle.
        /// </summary>
        private bool IsHugTargetTaken(Ped self, Ped target)
        {
            if (target == null || !target.Exists()) return false;
            int targetHandle = target.Handle;
            foreach (KeyValuePair<int, PedStateMachine> entry in stateMachines)
            {
                PedStateMachine machine = entry.Value;
                if (machine.Ped == null || !machine.Ped.Exists()) continue;
                if (self != null && machine.Ped.Handle == self.Handle) continue;
                StateBase state = machine.CurrentState;
                if (state is HugGuyInteraction && !state.IsDone && state.CurrentTarget != null && state.CurrentTarget.Exists() && state.CurrentTarget.Handle == targetHandle)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The result holds every handled ped that is a follower after the call, including peds
        /// that were already following. Peds turned away for capacity are only counted in overflow.
        /// </summary>
        public HashSet<int> RecruitGroup(List<Ped> peds, Interaction interaction)
        {
            HashSet<int> recruited = new HashSet<int>();
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead || peds == null)
            {
                return recruited;
            }
            int overflow = 0;
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer) continue;
                if (!IsFollower(ped))
                {
                    // For example, with three followers and three new peds, the first new ped
                    // joins and the other two raise overflow to 2, which triggers the ticker.
                    if (nearbyPeds.Count >= 4)
                    {
                        overflow++;
                        continue;
                    }
                    bool tryHug = !IsFeatureEnabled() && !HasRecruitableGroupType(ped);
                    // Without an interaction the ped follows at once. With one, following is
                    // deferred and no cost is charged.
                    AddFollower(ped, player, interaction == null, tryHug, false);
                }
                recruited.Add(ped.Handle);
                // The ped is also made an ally of the interaction when the interaction is listed
                // in PedQuery.gyi and either of its two gangs matches the ped's gang.
                if (interaction != null && PedQuery.gyi.Contains(interaction) && !IsAlreadyAllied(ped))
                {
                    GangId gang = PedQuery.GetGangId(config, ped);
                    if (interaction.GangA == gang || interaction.GangB == gang)
                    {
                        RecruitAlly(ped, interaction, true, null);
                    }
                }
            }
            DebugUtils.Log(config, string.Format(StringTable.Bgd(), new object[] { recruited.Count, overflow, nearbyPeds.Count, 4, interaction != null ? StringTable.aHI() : StringTable.aHh() }));
            if (overflow > 0)
            {
                Notification.PostTicker(LocalizationUtils.Pick(StringTable.BgE(), StringTable.Bge(), config?.Language), false, true);
            }
            // After plain recruiting, TickCounter is reset and the threat target is refreshed in
            // the same tick.
            if (recruited.Count > 0 && interaction == null)
            {
                TickCounter = 0;
                UpdateThreatTarget(player);
            }
            return recruited;
        }

        /// <summary>
        /// Slots alternate sides and step back in pairs, using integer division: index 0 gives (-2,
        /// -2), 1 gives (2, -2), 2 gives (-2, -4) and 3 gives (2, -4). A ped missing from the list
        /// has index -1 and gets (2, -2).
        /// </summary>
        private void StartFollowing(Ped ped, Ped leader)
        {
            if (!ped.Exists()) return;
            JoinPlayerGroup(ped);
            GroupFormationUtils.TryAddMember(EnsureGroup(leader), ped, true);
            GroupFormationUtils.SetNeverLeavesGroup(ped, true);
            int index = nearbyPeds.IndexOf(ped);
            float side = index % 2 == 0 ? -2f : 2f;
            float back = -2f - index / 2 * 2f;
            GetOrCreateStateMachine(ped).SetState(new FollowPedState(ped, leader, side, back));
        }

        /// <summary>
        /// Adding the ped to TrackedHandles and setting its flag makes UpdateSquad's toggles leave
        /// it alone while it approaches the player.
        /// </summary>
        private void HoldFollower(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;
            TrackedHandles.Add(ped.Handle);
            FollowerActive[ped.Handle] = true;
            ApproachPlayer(ped);
            DebugUtils.Log(config, string.Format(StringTable.BgF(), ped.Handle));
        }

        /// <summary>
        /// The handle always leaves ExcludedHandles. The flag is reset to false only when the ped
        /// was actually on hold, which lets UpdateSquad's idle check send it to approach again.
        /// </summary>
        private void ReleaseHeldFollower(int handle)
        {
            ExcludedHandles.Remove(handle);
            if (TrackedHandles.Remove(handle))
            {
                FollowerActive[handle] = false;
                DebugUtils.Log(config, string.Format(StringTable.Bgf(), handle));
            }
        }
    }
}
