/*
 * Runs one player-driven ped interaction at a time, keeps per-key timestamps for time-window
 * checks, decides whether a ped may demand a racket, and drags one ped by fixing its limbs to a
 * prop held in another ped's hand. InteractionController keeps a single PedStateMachine that a
 * Start method creates and that Tick advances each frame until it is done. RacketDemand shares a
 * static cooldown across all peds, and its check and its recording are separate calls. PedDragger
 * holds the dragged ped, the prop and flags recorded at StartDrag, which ReleaseHold and EndDrag
 * read to undo the setup.
 */
using System;
using System.Collections.Generic;

using GTA;
using GTA.Math;
using GTA.Native;

using InteractV.Configuration;
using InteractV.Features.Interactions;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Owns at most one state machine. IsBusy stays true from a Start call until the machine
    /// reports done or StopInteraction drops it, so a second Start call made in between returns
    /// without doing anything.
    /// </summary>
    internal sealed class InteractionController
    {
        private readonly Config _config;

        private readonly Action<string> _log;

        private PedStateMachine _machine;

        public InteractionController(Config config, Action<string> log)
        {
            _config = config;
            // Only the log callback is checked for null. The config is passed to the states as
            // given.
            _log = log ?? throw new ArgumentNullException(StringTable.aHx());
        }

        /// <summary>
        /// A null machine means idle. A machine that reports done still counts as idle here even
        /// before Tick clears it, so a Start call in that gap replaces it.
        /// </summary>
        public bool IsBusy => _machine != null && !_machine.IsStateDone();

        public void StartInteraction(Ped player, Ped target, bool alternate = false)
        {
            // Every Start method fails silently on a missing or dead player, a dead or player
            // target, or a busy controller, so callers can't tell a rejection from a start.
            if (player == null || !player.Exists() || player.IsDead) return;
            if (target == null || !target.Exists() || target.IsDead || target.IsPlayer) return;
            if (IsBusy) return;

            var interaction = PedQuery.FindInteraction(target);

            _machine = new PedStateMachine(player, null, StringTable.bfe());
            _machine.SetState(new Interactions2.BystanderReaction(player, 0, target, _config, alternate));
            // Adds to the score of the target's current interaction, if it has one. A target in no
            // interaction still gets the reaction state, and its log line uses the fallback text.
            interaction?.AddScore(StringTable.Pt(), 1f, 100f);

            _log(string.Format(StringTable.bfF(), target.Handle, alternate)
                + string.Format(StringTable.bff(), PedQuery.GetGangId(_config, target))
                + StringTable.Nl()
                + (interaction?.InteractionName ?? StringTable.BA()));
        }

        public void StartCompanionInteraction(Ped player, Ped target)
        {
            if (player == null || !player.Exists() || player.IsDead) return;
            if (target == null || !target.Exists() || target.IsDead || target.IsPlayer) return;
            if (IsBusy) return;

            // Same guards and machine setup as StartInteraction, but with a sync-scene state and
            // no interaction score change.
            _machine = new PedStateMachine(player, null, StringTable.bfe());
            _machine.SetState(new Interactions2.PedSyncSceneState(player, target, _config));

            _log(string.Format(StringTable.bfG(), target.Handle)
                + string.Format(StringTable.bfg(), PedQuery.GetGangId(_config, target)));
        }

        public void StartSoloInteraction(Ped player)
        {
            if (player == null || !player.Exists() || player.IsDead) return;
            if (IsBusy) return;

            _machine = new PedStateMachine(player, null, StringTable.bfe());
            // Same DiveTackleState as StartProximityInteraction, but with a null target and a
            // different string-table argument.
            _machine.SetState(new DiveTackle.DiveTackleState(player, 0, null, _config, 0, false, true, StringTable.bfH(), true));
            _log(string.Format(StringTable.bfh(), player.Handle));
        }

        public void StartProximityInteraction(Ped player, Ped target)
        {
            if (player == null || !player.Exists() || player.IsDead) return;
            if (target == null || !target.Exists() || target.IsDead || target.IsPlayer) return;
            if (IsBusy) return;

            _machine = new PedStateMachine(player, null, StringTable.bfe());
            _machine.SetState(new DiveTackle.DiveTackleState(player, 0, target, _config, 0, false, true, StringTable.bfI(), true));

            // Logs the player-to-target distance taken at start, in world units.
            _log(string.Format(StringTable.bfi(), player.Handle, target.Handle, player.Position.DistanceTo(target.Position)));
        }

        /// <summary>
        /// Driven per-frame by the script thread.
        /// </summary>
        public void Tick()
        {
            // With no machine this does nothing. Otherwise it first checks the current player
            // character, not the ped passed to Start, and stops the interaction if that ped is
            // gone or dead.
            if (_machine == null) return;

            var player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                StopInteraction();
                return;
            }

            _machine.Update(DebugUtils.IsActive);
            // Checked after Update, so a state that finishes during this frame's update is dropped
            // in the same Tick.
            if (_machine.IsStateDone()) StopInteraction();
        }

        /// <summary>
        /// Cancels the running interaction and drops the state machine.
        /// </summary>
        public void StopInteraction()
        {
            if (_machine == null) return;

            // The state is cleared before the reference is dropped, so the running state gets a
            // SetState(null) call instead of being abandoned.
            _machine.SetState(null);
            _machine = null;
        }
    }

    /// <summary>
    /// Maps keys to the clock value at their last Record call. Stale entries are removed lazily,
    /// and only when IsWithinWindow finds them expired.
    /// </summary>
    internal sealed class TimestampRegistry
    {
        private readonly Func<int> _clock;

        private readonly Dictionary<int, int> _timestamps = new Dictionary<int, int>();

        public TimestampRegistry(Func<int> clock)
        {
            _clock = clock ?? throw new ArgumentNullException(StringTable.BZL());
        }

        public int Count => _timestamps.Count;

        public void Record(int key)
        {
            // Zero and negative keys are never stored, so IsWithinWindow always returns false for
            // them.
            if (key <= 0) return;
            // Recording a key again overwrites its time, which restarts its window.
            _timestamps[key] = _clock();
        }

        public bool IsWithinWindow(int key, int windowMs)
        {
            if (!_timestamps.TryGetValue(key, out int recorded))
                return false;

            // The boundary counts as inside. For a key recorded at 1000 with a 500 window, a clock
            // of 1500 gives 500, which is not greater than 500, so it returns true. At 1600 the
            // gap is 600, so the entry is removed and the call returns false.
            if (_clock() - recorded > windowMs)
            {
                _timestamps.Remove(key);
                return false;
            }

            return true;
        }
    }

    internal static class RacketDemand
    {
        private const string ScoreKey = "RacketDemanded";

        private const int CooldownMs = 120000;

        private const float NeutralBalance = 1f;

        /// <summary>
        /// A value of -1 means no demand has been recorded yet. Because the field is static, one
        /// cooldown covers every ped.
        /// </summary>
        private static int _lastDemandTime = -1;

        /// <summary>
        /// Only checks and explains. The cooldown and the per-interaction block start only when the
        /// caller also calls RecordDemand. The reason string is set on every path.
        /// </summary>
        public static bool TryDemandRacket(Config config, Ped ped, Ped other, out string reason)
        {
            reason = null;
            if (ped == null || !ped.Exists() || other == null || !other.Exists())
            {
                reason = StringTable.bfK();
                return false;
            }

            int now = Game.GameTime;
            if (_lastDemandTime >= 0 && now - _lastDemandTime < CooldownMs)
            {
                // Remaining seconds use integer division. A demand at 10000 checked at 50000
                // leaves 120000 - 40000 = 80000 ms, so it reports 80.
                reason = string.Format(StringTable.bfk(), (CooldownMs - (now - _lastDemandTime)) / 1000);
                return false;
            }

            var interaction = PedQuery.FindInteraction(ped);
            // RecordDemand sets this same score key to 1, so an interaction that already had a
            // demand rejects any further demand regardless of the cooldown.
            if (interaction != null && interaction.GetScore(StringTable.bfL()) > 0f)
            {
                reason = StringTable.bfl();
                return false;
            }

            float balance = ComputeBalance(config, interaction, ped);

            // Exactly 1 is rejected. A ped with no interaction always gets 1 from ComputeBalance
            // and is therefore always refused here.
            if (balance <= 1f)
            {
                reason = string.Format(StringTable.bfM(), balance);
                return false;
            }

            reason = string.Format(StringTable.bfm(), balance);
            return true;
        }

        public static void RecordDemand(Ped ped)
        {
            _lastDemandTime = Game.GameTime;
            // The cooldown is restarted even when the ped has no interaction to mark.
            PedQuery.FindInteraction(ped)?.SetScore(StringTable.bfL(), 1f, 1f);
        }

        /// <summary>
        /// Computes the ratio of the ped's side to the opposing side. Any ped not found among side
        /// A's leader or allies is treated as side B.
        /// </summary>
        private static float ComputeBalance(Config config, Interaction interaction, Ped ped)
        {
            if (interaction == null) return 1f;

            bool onSideA = interaction.LeaderA == ped || interaction.AlliesA.Exists(ally => ally.Ped == ped);

            // The own count holds allies only, while the other count adds 1 for its leader. The
            // own leader is added back by the 1f + in the numerator.
            int ownStrength = onSideA ? interaction.AlliesA.Count : interaction.AlliesB.Count;
            int otherStrength = onSideA ? 1 + interaction.AlliesB.Count : 1 + interaction.AlliesA.Count;

            int playerSide = PedQuery.GetInvolvementSide(config, interaction);

            // Side 1 is paired with A and side 2 with B. Any other value from GetInvolvementSide
            // leaves both counts unchanged.
            if ((onSideA && playerSide == 1) || (!onSideA && playerSide == 2)) ownStrength++;
            else if ((onSideA && playerSide == 2) || (!onSideA && playerSide == 1)) otherStrength++;

            // For example, a ped on side A with 2 allies, against 1 ally on side B, with
            // playerSide 1 gives own 3 and other 2, so (1+3)/2 = 2 and the demand is allowed.
            // Math.Max keeps the divisor at 1 or more.
            return (1f + ownStrength) / Math.Max(1f, (float)otherStrength);
        }
    }

    /// <summary>
    /// Drags one ped at a time. Call StartDrag, then optionally ReleaseHold, then EndDrag, passing
    /// the same carrier to each, because the carrier is not stored.
    /// </summary>
    internal sealed class PedDragger
    {
        private const string PropModelName = "prop_candy_pqs";

        private const int CarrierAnimFlags = 49;

        private const int FeetPrimaryBone = 24806;

        private const int FeetSecondaryBone = 57717;

        private const int ArmsPrimaryBone = 61163;

        private const int ArmsSecondaryBone = 28252;

        private const int CarrierHandBone = 60309;

        private static readonly Hash AttachHash = unchecked((Hash)(-4366425103069638407L));

        private static readonly Hash ReleasePropHash = unchecked((Hash)(-862434309204272017L));

        private readonly Config _config;

        private Ped _carried;

        private Prop _prop;

        private bool _carriedWasDead;

        private bool _carriedFlagged;

        private bool _dragging;

        public PedDragger(Config config)
        {
            _config = config;
        }

        public Ped DraggedPed => _carried;

        /// <summary>
        /// Requires the flag set at the end of StartDrag and a carried ped that still exists.
        /// </summary>
        public bool IsDragging => _dragging && _carried != null && _carried.Exists();

        public bool StartDrag(Ped carrier, Ped carried, DragLimb limb = DragLimb.Auto)
        {
            if (carrier == null || !carrier.Exists() || carried == null || !carried.Exists())
                return false;

            // Stored before any setup so that EndDrag, called on the failure path, can undo what
            // was applied to this ped.
            _carried = carried;
            // Must be read before PrepareCarriedPed, whose steps and EndDrag's restore branch both
            // depend on it.
            _carriedWasDead = carried.IsDead;
            _carriedFlagged = Function.Call<bool>(unchecked((Hash)(-2398495413164845504L)), carried.Handle);

            PrepareCarriedPed(carried);
            PreparePair(carrier, carried);

            _prop = CreateCarryProp(carrier);
            // When the prop can't be made, EndDrag reverts the carried ped's preparation and
            // relationship setup, and _dragging stays false.
            if (_prop == null || !_prop.Exists())
            {
                DebugUtils.Log(_config, StringTable.bfN());
                EndDrag(carrier);
                return false;
            }

            AttachToProp(carrier, carried, _prop, limb);

            if (!_carriedWasDead)
            {
                Function.Call(unchecked((Hash)(-5865380420870110134L)), carried.Handle,
                    1000, 1000, 0, false, false, false);
            }

            // Starts the carrier animation with flag value 49 and a duration of -1. ReleaseHold
            // starts this same animation again when it has stopped.
            Function.Call(unchecked((Hash)(-1565002832890405996L)), carrier.Handle,
                StringTable.bEm(), StringTable.bEQ(), 8f, -8f, -1, CarrierAnimFlags, 0f, false, false, false);

            // Set only after every step has succeeded, so IsDragging stays false during setup and
            // after a failed start.
            _dragging = true;
            DebugUtils.Log(_config, string.Format(StringTable.bfn(), carried.Handle, _carriedWasDead, limb));
            return true;
        }

        private void PrepareCarriedPed(Ped carried)
        {
            if (_carriedWasDead)
            {
                // Dead peds are also made persistent for the drag. EndDrag sets IsPersistent back
                // to false only on its dead branch.
                Function.Call(unchecked((Hash)(-5948256542791926255L)), carried.Handle, true, true);
                carried.IsPersistent = true;
            }

            Function.Call(unchecked((Hash)(-6950556924876694540L)), carried.Handle, true);
            carried.BlockPermanentEvents = true;
            Function.Call(unchecked((Hash)(-5681229974298341846L)), carried.Handle, true);
        }

        private Prop CreateCarryProp(Ped carrier)
        {
            var model = new Model(StringTable.bEN());
            // The model is requested with a 1000 ms timeout and the result is not checked. A
            // failed load shows up as a null or missing prop, which the caller handles.
            if (!model.IsLoaded) model.Request(1000);

            // Created 0.5 m along the carrier's local Y axis, then attached to the hand bone, so
            // the spawn offset only affects where it first appears.
            var prop = World.CreateProp(model, carrier.GetOffsetPosition(new Vector3(0f, 0.5f, 0f)), true, false);
            if (prop == null || !prop.Exists())
                return null;

            // The bone id is turned into a bone index first, because the attach call takes an
            // index.
            int boneIndex = Function.Call<int>((Hash)4558360841545231921L, carrier.Handle, CarrierHandBone);

            Function.Call((Hash)7753999234533660383L, prop.Handle, carrier.Handle, boneIndex,
                0f, 0f, 0f, 0f, 0f, 0f, false, false, false, false, 2, true);

            Function.Call((Hash)4945100874290747328L, prop.Handle, 0, false);
            Function.Call(unchecked((Hash)(-1577279073827460165L)), prop.Handle, false, 0);

            return prop;
        }

        private void AttachToProp(Ped carrier, Ped carried, Prop prop, DragLimb limb)
        {
            bool byFeet;
            if (limb == DragLimb.Feet)
                byFeet = true;
            else if (limb == DragLimb.Arms)
                byFeet = false;
            else
            {
                // Auto: whichever limb is closest to the carrier's hand
                var handPos = Function.Call<Vector3>((Hash)1711508347870014286L, carrier.Handle, CarrierHandBone, 0f, 0f, 0f);
                // Both distances are taken from the carrier's hand bone to a primary bone on the
                // carried ped. A tie chooses feet, because the comparison is less than or equal.
                var feetPos = Function.Call<Vector3>((Hash)1711508347870014286L, carried.Handle, FeetPrimaryBone, 0f, 0f, 0f);
                var armsPos = Function.Call<Vector3>((Hash)1711508347870014286L, carried.Handle, ArmsPrimaryBone, 0f, 0f, 0f);
                byFeet = handPos.DistanceTo(feetPos) <= handPos.DistanceTo(armsPos);
            }

            int primaryBone = byFeet ? FeetPrimaryBone : ArmsPrimaryBone;
            int secondaryBone = byFeet ? FeetSecondaryBone : ArmsSecondaryBone;

            int primaryIndex = Function.Call<int>((Hash)4558360841545231921L, carried.Handle, primaryBone);
            int secondaryIndex = Function.Call<int>((Hash)4558360841545231921L, carried.Handle, secondaryBone);

            float primaryY = byFeet ? 0f : -0.1f;
            float primaryZ = byFeet ? -0.02f : 0f;
            // The primary bone gets a small offset, 0.02 down for feet or 0.1 back for arms. The
            // secondary bone below always uses -0.1 and -0.4, so the carried ped is held at two
            // points.
            Function.Call(AttachHash, carried.Handle, prop.Handle, primaryIndex, 0,
                0f, primaryY, primaryZ, 0f, 0f, 0f, 0f, 0f, 0f, 100000f, false, true, false, false, true);

            float secondaryY = -0.1f, secondaryZ = -0.4f;
            Function.Call(AttachHash, carried.Handle, prop.Handle, secondaryIndex, 0,
                0f, secondaryY, secondaryZ, 0f, 0f, 0f, 0f, 0f, 0f, 100000f, false, true, false, false, true);

            DebugUtils.Log(_config, string.Format(StringTable.bfO(), byFeet, limb, primaryBone, secondaryBone));
        }

        /// <summary>
        /// Does nothing unless a drag is active. It leaves _dragging and _carried set, so EndDrag
        /// is still needed afterwards.
        /// </summary>
        public void ReleaseHold(Ped carrier)
        {
            if (!_dragging || _carried == null || !_carried.Exists()) return;
            if (_prop != null && _prop.Exists()) Function.Call(ReleasePropHash, _prop.Handle);

            // Alive peds get the same call as in StartDrag. Dead peds get the call used in
            // PrepareCarriedPed instead.
            if (!_carriedWasDead)
                Function.Call(unchecked((Hash)(-5865380420870110134L)), _carried.Handle,
                    1000, 1000, 0, false, false, false);
            else
                Function.Call(unchecked((Hash)(-5681229974298341846L)), _carried.Handle, true);

            // Only restart the carry anim if the carrier no longer plays it
            if (carrier != null && carrier.Exists() &&
                !Function.Call<bool>((Hash)2237014829242392265L, carrier.Handle,
                    StringTable.bEm(), StringTable.bEQ(), 3))
            {
                Function.Call(unchecked((Hash)(-1565002832890405996L)), carrier.Handle,
                    StringTable.bEm(), StringTable.bEQ(), 8f, -8f, -1, CarrierAnimFlags, 0f, false, false, false);
            }
        }

        public void EndDrag(Ped carrier)
        {
            // Safe to call after a failed or partial StartDrag. The flag is cleared first, so
            // IsDragging is false even if a later step fails.
            Ped carried = _carried;
            _dragging = false;

            if (carried != null && carried.Exists())
            {
                Function.Call(unchecked((Hash)(-7630569688679760035L)), carried.Handle, false, true);

                if (carrier != null && carrier.Exists())
                {
                    // Repeats PreparePair for both directions with true instead of false, and only
                    // when the carrier still exists.
                    Function.Call(unchecked((Hash)(-6539555060529535670L)), carried.Handle, carrier.Handle, true);
                    Function.Call(unchecked((Hash)(-6539555060529535670L)), carrier.Handle, carried.Handle, true);
                }

                Function.Call((Hash)4071836030646819540L, carried.Handle, false);

                Function.Call(unchecked((Hash)(-6950556924876694540L)), carried.Handle, false);
                carried.BlockPermanentEvents = false;

                // Only one branch runs: a ped that was dead at start, a ped whose StartDrag native
                // check returned true, or otherwise an alive ped, which gets the call from
                // StartDrag with 3000 and 5000 instead of 1000.
                if (_carriedWasDead)
                {
                    carried.IsPersistent = false;
                    Function.Call(unchecked((Hash)(-5244823769485528369L)), carried.Handle);
                    DebugUtils.Log(_config, string.Format(StringTable.bfo(), carried.Handle));
                }
                else if (_carriedFlagged)
                {
                    Function.Call(unchecked((Hash)(-3612965007495222162L)), carried.Handle, carried.Handle, -1, 0);
                    DebugUtils.Log(_config, string.Format(StringTable.bfP(), carried.Handle));
                }
                else
                {
                    Function.Call(unchecked((Hash)(-5865380420870110134L)), carried.Handle,
                        3000, 5000, 0, false, false, false);
                    DebugUtils.Log(_config, string.Format(StringTable.bfp(), carried.Handle));
                }
            }

            // The prop is deleted even when the carried ped no longer exists, so no prop is left
            // behind.
            if (_prop != null && _prop.Exists())
            {
                _prop.Delete();
                _prop = null;
            }

            // The recorded dead and flagged values are not reset here. StartDrag overwrites them
            // before they are read again.
            _carried = null;
        }

        private static void PreparePair(Ped carrier, Ped carried)
        {
            // Applied in both directions, one call for each ped as the first argument. EndDrag
            // makes the same two calls with true.
            Function.Call(unchecked((Hash)(-6539555060529535670L)), carried.Handle, carrier.Handle, false);
            Function.Call(unchecked((Hash)(-6539555060529535670L)), carrier.Handle, carried.Handle, false);
        }
    }
}
