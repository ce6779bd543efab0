/*
 * Builds the runtime state object for one scripted step by comparing the action's type with a
 * fixed list of action names and calling the matching state constructor. Each constructor gets the
 * actor, the partner, the step duration (the trunk states get the step index instead) and action
 * parameters with hard-coded fallbacks. Several branches first gather the peds involved: every
 * occupant of the actor's vehicle when the actor is in one that still exists, otherwise the actor
 * alone. The car-jack branch writes the partner's vehicle into the interaction's TransportVehicle,
 * and the seat-entry branch reads that property first, so a car-jack step placed before a
 * seat-entry step supplies the vehicle to enter. Types that match no name yield null.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Helpers;
using AmbulanceStates;
using AnimationStates;
using App.Hostage;
using Interactions2;
using Localization;
using Support;
using TrunkReactions;
using VehicleStates;

namespace ActionDispatch
{
    /// <summary>
    /// Stateless dispatcher: each call builds a fresh state and keeps nothing between calls.
    /// </summary>
    internal static class ActionStateFactory2
    {
        /// <summary>
        /// Returns a new StateBase for the action, or null when its type matches no branch. action
        /// and actor are used without null checks, and action.Type must be non-null because it is
        /// upper-cased first. sceneContext is read only through null-conditional access, so a null
        /// context passes a null interaction to the states.
        /// </summary>
        public static StateBase CreateState(
            Ped actor,
            Ped partner,
            ActorAction action,
            StepDefinition step,
            SceneContext sceneContext,
            Config cfg,
            string behaviorPreset,
            int stepIndex)
        {
            StateBase result = null;
            // The type is upper-cased once so that every comparison below works on the same
            // normalised text. Branches are tested in order and the first equal name wins.
            string actionType = action.Type.ToUpperInvariant();

            // Passes the actor's current vehicle only when the actor is in one, and null
            // otherwise. The approach radius defaults to 3.0 and the speed to 3.5 when the action
            // omits them.
            if (actionType == StringTable.VehicleApproachAction())
            {
                result = new VehicleApproachState(
                    actor,
                    step.Duration,
                    partner,
                    cfg,
                    (actor.IsInVehicle()) ? actor.CurrentVehicle : null,
                    null,
                    action.GetFloat(StringTable.ApproachRadiusKey(), 3.0f),
                    action.GetFloat(StringTable.ApproachSpeedKey(), 3.5f),
                    false,
                    true,
                    false,
                    null);
            }
            else if (actionType == StringTable.PatientBoardAction())
            {
                result = new PatientBoardState(actor, step.Duration, partner);
            }
            else if (actionType == StringTable.MedicCprAction())
            {
                // The medic and rescue states can be built without a scene, in which case they
                // receive a null interaction.
                result = new MedicCprState(actor, step.Duration, partner, sceneContext?.Interaction, cfg, null, false);
            }
            else if (actionType == StringTable.MedicEscortAction())
            {
                result = new MedicEscortState(actor, step.Duration, partner, sceneContext?.Interaction, cfg, null);
            }
            else if (actionType == StringTable.MedicTreatAction())
            {
                result = new MedicTreatState(actor, step.Duration, partner, sceneContext?.Interaction, cfg, null);
            }
            else if (actionType == StringTable.RescueVictimAction())
            {
                result = new RescueVictimState(actor, step.Duration, partner, sceneContext?.Interaction, cfg);
            }
            else if (actionType == StringTable.AcceptTrunkAction())
            {
                // Both trunk reactions read the same search-range parameter, which defaults to 48.
                result = new AcceptTrunkReaction(actor, step.Duration, partner, action.GetInt(StringTable.SearchRangeKey(), 48), cfg);
            }
            else if (actionType == StringTable.RefuseTrunkAction())
            {
                result = new RefuseTrunkReaction(actor, step.Duration, partner, action.GetInt(StringTable.SearchRangeKey(), 48), cfg);
            }
            else if (actionType == StringTable.PoliceCombatFleeAction())
            {
                result = new PoliceCombatFleeState(actor, step.Duration, partner);
            }
            else if (actionType == StringTable.ReturnVehicleAction())
            {
                // The last argument is true only when the flag parameter, defaulting to
                // StringTable.FlagDefault(), equals StringTable.FlagEnabled() ignoring case.
                result = new ReturnVehicleState(
                    actor,
                    step.Duration,
                    sceneContext?.Interaction,
                    cfg,
                    string.Equals(action.GetParam(StringTable.ReturnFlagKey(), StringTable.FlagDefault()), StringTable.FlagEnabled(), StringComparison.OrdinalIgnoreCase));
            }
            else if (actionType == StringTable.BuyerPickupAction())
            {
                // Each numeric setting falls back to a literal when the action does not supply it:
                // counts 3 and 2, search radius 80 and surround radius 9.
                result = new BuyerPickupState(
                    actor,
                    step.Duration,
                    sceneContext?.Interaction,
                    cfg,
                    action.GetInt(StringTable.MinCountKey(), 3),
                    action.GetInt(StringTable.MaxCountKey(), 2),
                    action.GetFloat(StringTable.SearchRadiusKey(), 80.0f),
                    action.GetFloat(StringTable.SurroundRadiusKey(), 9.0f));
            }
            else if (actionType == StringTable.DriveByAction())
            {
                // The attackers are every occupant of the actor's live vehicle, the actor among
                // them, or just the actor when on foot or when the vehicle no longer exists.
                List<Ped> attackPeds = new List<Ped>();
                if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                {
                    attackPeds.AddRange(actor.CurrentVehicle.Occupants);
                }
                else
                {
                    attackPeds.Add(actor);
                }
                // The gang id passed to the state is resolved from the partner, not from the
                // attackers.
                GangId attackGangId = PedQuery.GetGangId(cfg, partner);
                result = new DriveByState(
                    actor,
                    step.Duration,
                    attackPeds,
                    partner,
                    Vector3.Zero,
                    cfg,
                    attackGangId,
                    null,
                    null);
            }
            else if (actionType == StringTable.TorchVehicleAction())
            {
                // Each torch setting has a literal fallback: distance 25, trigger distance 7,
                // offsets 1 and 2, minimum speed 14 and maximum distance 25. The text parameter
                // falls back to StringTable.SpeedDefault().
                result = new TorchVehicleState(
                    actor,
                    step.Duration,
                    cfg,
                    action.GetFloat(StringTable.DistanceKey(), 25.0f),
                    action.GetFloat(StringTable.TriggerDistanceKey(), 7f),
                    action.GetInt(StringTable.OffsetMinKey(), 1),
                    action.GetInt(StringTable.OffsetMaxKey(), 2),
                    action.GetParam(StringTable.TextSlot212(), StringTable.SpeedDefault()),
                    action.GetFloat(StringTable.MinSpeedKey(), 14.0f),
                    action.GetFloat(StringTable.MaxDistanceKey(), 25.0f));
            }
            else if (actionType == StringTable.ArrivalHandoffAction())
            {
                // The handoff mode is passed on as raw text and defaults to
                // StringTable.HandoffModeDefault().
                result = new ArrivalHandoffState(
                    actor,
                    step.Duration,
                    partner,
                    sceneContext?.Interaction,
                    cfg,
                    action.GetParam(StringTable.HandoffModeKey(), StringTable.HandoffModeDefault()));
            }
            else if (actionType == StringTable.DismountAssaultAction())
            {
                // Uses the same occupant-or-actor rule as the drive-by branch.
                List<Ped> dismountPeds = new List<Ped>();
                if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                {
                    dismountPeds.AddRange(actor.CurrentVehicle.Occupants);
                }
                else
                {
                    dismountPeds.Add(actor);
                }
                // The delay prefers the spawn-delay parameter, then the range parameter, then 0.
                // For example, with only range set to 20 the delay is 20, and with neither set it
                // is 0.
                float dismountDelay = action.GetFloat(StringTable.SpawnDelayKey(), action.GetFloat(StringTable.RangeKey(), 0f));
                // Neutral mode is chosen when the mode parameter equals
                // StringTable.NeutralModeValue() ignoring case; any other value takes the gang
                // branch.
                if (string.Equals(action.GetParam(StringTable.ModeKey(), StringTable.ModeDefault()), StringTable.NeutralModeValue(), StringComparison.OrdinalIgnoreCase))
                {
                    // Neutral assault uses no gang and takes its weapon from the action. It
                    // replaces a delay of 0 or less with 50, so an action with neither delay
                    // parameter waits 50.
                    result = new DismountAssaultState(
                        actor,
                        step.Duration,
                        dismountPeds,
                        partner,
                        Vector3.Zero,
                        cfg,
                        GangId.None,
                        25f,
                        55f,
                        DismountAssaultState.AssaultMode.Neutral,
                        action.GetParam(StringTable.WeaponKey(), StringTable.DefaultWeapon()),
                        dismountDelay > 0f ? dismountDelay : 50f,
                        null,
                        null);
                }
                else
                {
                    // Gang assault looks up the gang from the partner and always uses
                    // StringTable.DefaultWeapon(). It passes the delay unchanged, so an unset
                    // delay stays 0 here.
                    GangId dismountGangId = PedQuery.GetGangId(cfg, partner);
                    result = new DismountAssaultState(
                        actor,
                        step.Duration,
                        dismountPeds,
                        partner,
                        Vector3.Zero,
                        cfg,
                        dismountGangId,
                        25f,
                        50f,
                        DismountAssaultState.AssaultMode.Gang,
                        StringTable.DefaultWeapon(),
                        dismountDelay,
                        null,
                        null);
                }
            }
            else if (actionType == StringTable.GangKidnappingAction())
            {
                List<Ped> kidnapPeds = new List<Ped>();
                // The vehicle is captured even when the actor is on foot and is passed to the
                // state as CurrentVehicle returned it.
                Vehicle kidnapVehicle = actor.CurrentVehicle;
                if (actor.IsInVehicle() && kidnapVehicle != null && kidnapVehicle.Exists())
                {
                    kidnapPeds.AddRange(kidnapVehicle.Occupants);
                }
                else
                {
                    kidnapPeds.Add(actor);
                }
                Ped kidnapTarget = partner;
                // The delay defaults to 10, and the inner and outer radii default to 16 and 32.
                float kidnapDelay = action.GetFloat(StringTable.SpawnDelayKey(), 10f);
                float innerRadius = action.GetFloat(StringTable.InnerRadiusKey(), 16f);
                float outerRadius = action.GetFloat(StringTable.OuterRadiusKey(), 32f);
                // The destination is fixed at creation, 150 units along the actor's facing. An
                // actor at (0,0,0) facing (0,1,0) gets (0,150,0).
                Vector3 kidnapDestination = actor.Position + actor.ForwardVector * 150f;
                result = new GangKidnappingState(
                    actor,
                    step.Duration,
                    kidnapPeds,
                    kidnapTarget,
                    kidnapVehicle,
                    kidnapDestination,
                    cfg,
                    innerRadius,
                    outerRadius,
                    kidnapDelay);
            }
            else if (actionType == StringTable.SuicideBombAction())
            {
                // Unlike the other groups, this list holds only the other live occupants of the
                // actor's vehicle, so it is empty when the actor is on foot or alone.
                List<Ped> hostagePeds = new List<Ped>();
                if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                {
                    foreach (Ped occupant in actor.CurrentVehicle.Occupants)
                    {
                        // Comparing handles leaves the actor out even though it sits in the same
                        // vehicle.
                        if (occupant != null && occupant.Exists() && occupant.Handle != actor.Handle)
                        {
                            hostagePeds.Add(occupant);
                        }
                    }
                }
                // The target point is the partner's position when the partner exists, otherwise 8
                // units ahead of the actor. The trigger range defaults to 2.5. The maneuver time
                // defaults to the step duration capped at 30000: 45000 gives 30000, and 12000
                // stays 12000.
                result = new SuicideBomb(
                    actor,
                    step.Duration,
                    hostagePeds,
                    partner,
                    (partner != null && partner.Exists()) ? partner.Position : actor.Position + actor.ForwardVector * 8f,
                    Vector3.Zero,
                    cfg,
                    action.GetParam(StringTable.WeaponKey(), StringTable.BombWeaponDefault()),
                    action.GetFloat(StringTable.TriggerRangeKey(), 2.5f),
                    action.GetInt(StringTable.ManeuverTimeKey(), Math.Min(step.Duration, 30000))
                );
            }
            else if (actionType == StringTable.SuicideBomberAction())
            {
                List<Ped> bomberPeds = new List<Ped>();
                if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                {
                    bomberPeds.AddRange(actor.CurrentVehicle.Occupants);
                }
                else
                {
                    bomberPeds.Add(actor);
                }
                // Follows the same pattern as the previous branch, with three differences: the
                // whole occupant list including the actor is used, the fallback point is 6 units
                // ahead, and the trigger range defaults to 4.
                result = new SuicideBomberState(
                    actor,
                    step.Duration,
                    bomberPeds,
                    partner,
                    (partner != null && partner.Exists()) ? partner.Position : actor.Position + actor.ForwardVector * 6f,
                    Vector3.Zero,
                    cfg,
                    action.GetFloat(StringTable.TriggerRangeKey(), 4.0f),
                    action.GetInt(StringTable.ManeuverTimeKey(), Math.Min(step.Duration, 30000))
                );
            }
            else if (actionType == StringTable.DismountNeutralAction())
            {
                List<Ped> fleePeds = new List<Ped>();
                if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                {
                    fleePeds.AddRange(actor.CurrentVehicle.Occupants);
                }
                else
                {
                    fleePeds.Add(actor);
                }
                // Builds the neutral dismount directly. Unlike the neutral path above, the delay
                // comes only from the range parameter, defaults to 50 and is passed without the
                // 0-or-less replacement.
                result = new DismountAssaultState(
                    actor,
                    step.Duration,
                    fleePeds,
                    partner,
                    Vector3.Zero,
                    cfg,
                    GangId.None,
                    25f,
                    55f,
                    DismountAssaultState.AssaultMode.Neutral,
                    action.GetParam(StringTable.WeaponKey(), StringTable.DefaultWeapon()),
                    action.GetFloat(StringTable.RangeKey(), 50f),
                    null,
                    null);
            }
            else if (actionType == StringTable.PullOverAction())
            {
                // True only when the flag parameter equals StringTable.FlagEnabled() ignoring
                // case.
                bool pullOverFlag = string.Equals(action.GetParam(StringTable.PullOverFlagKey(), StringTable.FlagDefault()), StringTable.FlagEnabled(), StringComparison.OrdinalIgnoreCase);
                result = new Interactions2.PullOverState(actor, step.Duration, cfg, partner, pullOverFlag);
            }
            else if (actionType == StringTable.PoliceFollowVehicleAction())
            {
                // Both follow flags lower-case the parameter and then compare it exactly with
                // StringTable.FlagEnabled(). The second flag defaults to StringTable.FlagEnabled()
                // rather than FlagDefault().
                bool followFlag = action.GetParam(StringTable.FollowFlagKey(), StringTable.FlagDefault()).ToLower() == StringTable.FlagEnabled();
                bool secondFollowFlag = action.GetParam(StringTable.SecondFollowFlagKey(), StringTable.FlagEnabled()).ToLower() == StringTable.FlagEnabled();
                // The follow distance defaults to 15 and the maximum distance to 30.
                float followDistance = action.GetFloat(StringTable.FollowDistanceKey(), 15f);
                float followMaxDistance = action.GetFloat(StringTable.FollowMaxDistanceKey(), 30f);
                result = new PoliceFollowVehicleState(actor, step.Duration, partner, cfg, followFlag, secondFollowFlag, followDistance, followMaxDistance);
            }
            else if (actionType == StringTable.CarJackAction())
            {
                // Records the vehicle to be taken on the interaction before building the state, so
                // a later seat-entry step can find it. This is skipped when there is no
                // interaction or no live partner.
                if (sceneContext?.Interaction != null && partner != null && partner.Exists())
                {
                    Vehicle jackVehicle = null;
                    if (partner.IsInVehicle())
                    {
                        jackVehicle = partner.CurrentVehicle;
                    }
                    // Falls back to the partner's last vehicle when the partner is on foot or its
                    // current vehicle is gone.
                    if (jackVehicle == null || !jackVehicle.Exists())
                    {
                        if (partner.LastVehicle != null && partner.LastVehicle.Exists())
                        {
                            jackVehicle = partner.LastVehicle;
                        }
                    }
                    // TransportVehicle is left unchanged when neither vehicle exists; CarJackState
                    // is created in every case.
                    if (jackVehicle != null && jackVehicle.Exists())
                    {
                        sceneContext.Interaction.TransportVehicle = jackVehicle;
                    }
                }
                result = new CarJackState(actor, step.Duration, partner, cfg);
            }
            else if (actionType == StringTable.CloseTrunkAction() || actionType == StringTable.OpenTrunkAction())
            {
                // The vehicle is chosen in this order: leader A's original vehicle from the
                // interaction, then the actor's current vehicle, then a searchable vehicle near
                // the actor within the distance parameter (default 15). Whatever the search
                // returns is passed on as is.
                Vehicle trunkVehicle = (sceneContext?.Interaction != null
                    && sceneContext.Interaction.LeaderAOriginalVehicle != null
                    && sceneContext.Interaction.LeaderAOriginalVehicle.Exists())
                    ? sceneContext.Interaction.LeaderAOriginalVehicle
                    : null;
                if (trunkVehicle == null || !trunkVehicle.Exists())
                {
                    if (actor.IsInVehicle() && actor.CurrentVehicle != null && actor.CurrentVehicle.Exists())
                    {
                        trunkVehicle = actor.CurrentVehicle;
                    }
                }
                if (trunkVehicle == null || !trunkVehicle.Exists())
                {
                    trunkVehicle = VehicleTrunkUtils.FindSearchableVehicle(actor.Position, action.GetFloat(StringTable.DistanceKey(), 15f), cfg);
                }
                // Re-derives the upper-cased type, which equals actionType, to pick close versus
                // open. Both trunk states take stepIndex instead of the step duration, and the
                // close delay defaults to 0.2.
                result = (action.Type.ToUpperInvariant() == StringTable.CloseTrunkAction())
                    ? (StateBase)new CloseTrunkState(
                        actor,
                        stepIndex,
                        trunkVehicle,
                        cfg,
                        action.GetParam(StringTable.ClosePhaseKey(), StringTable.EmptyDefault()),
                        action.GetParam(StringTable.PhaseKey(), StringTable.EmptyDefault()),
                        action.GetFloat(StringTable.CloseDelayKey(), 0.2f),
                        action.GetParam(StringTable.CloseAnimKey(), StringTable.EmptyDefault()))
                    : new OpenTrunkState(actor, stepIndex, trunkVehicle, cfg, action.GetParam(StringTable.PhaseKey(), StringTable.EmptyDefault()));
            }
            else if (actionType == StringTable.LeaveVehicleAction())
            {
                // forceExit is true whenever the parameter differs from StringTable.FlagDefault().
                bool forceExit = action.GetParam(StringTable.ForceExitKey(), StringTable.EmptyDefault()) != StringTable.FlagDefault();
                result = new LeaveVehicle2(actor, step.Duration, forceExit);
            }
            else if (actionType == StringTable.SeatEntryAction())
            {
                // Prefers the interaction's TransportVehicle, which the car-jack branch may have
                // set, and otherwise takes the partner's current vehicle.
                Vehicle transportVeh = sceneContext?.Interaction?.TransportVehicle;
                if ((transportVeh == null || !transportVeh.Exists()) && partner != null)
                {
                    Ped p = partner;
                    if (p.Exists())
                    {
                        transportVeh = p.CurrentVehicle;
                    }
                }
                // Without a live vehicle to enter, the step becomes a PoliceCombatFleeState built
                // with the partner instead of a seat entry.
                if (transportVeh != null && transportVeh.Exists())
                {
                    result = new SeatEntry(actor, step.Duration, transportVeh);
                }
                else
                {
                    result = new PoliceCombatFleeState(actor, step.Duration, partner);
                }
            }
            else
            {
                // Unknown types return null directly, so callers must handle a null state.
                return null;
            }

            return result;
        }
    }
}
