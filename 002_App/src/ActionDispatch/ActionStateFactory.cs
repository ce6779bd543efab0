/*
 * Maps an upper-cased action type to a new state object for a ped, reading each state's settings
 * from the action's named parameters with fixed defaults. Branches are tried in order and the
 * first exact match on the whole type string wins, so unlike ActionRouter a type with dot segments
 * matches nothing here and yields null. Many branches need a target and fall back to
 * FaceTargetState with a null target when it is missing. Several branches read or update the
 * shared interaction in the scene context, such as its transport vehicle, ally lists and pursuit
 * flag.
 */
using System;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using AnimationStates;
using App.Hostage;
using App.MilitaryPatrols;
using App.PhoneSettings;
using Interactions;
using Interactions2;
using AmbulanceStates;
using Support;

namespace ActionDispatch
{
    internal static class ActionStateFactory
    {
        /// <summary>
        /// Wrapper over VehicleSelector, used only when the interaction's own transport vehicle is
        /// null or no longer exists.
        /// </summary>
        private static Vehicle GetTransportVehicle(Interaction interaction, Config config)
        {
            return VehicleSelector.GetTransportVehicle(interaction, config);
        }

        /// <summary>
        /// Each branch picks its own duration source: some pass stepDefinition.Duration and others
        /// durationMs, so the two are not interchangeable when adding a case. action.Type must be
        /// non-null, because it is upper-cased directly rather than through ActionRouter.Parse.
        /// </summary>
        public static StateBase CreateState(Ped ped, Ped target, ActorAction action, StepDefinition stepDefinition, SceneContext context, Config config, string stepId, int durationMs)
        {
            // Upper-cased with the invariant culture, as ActionRouter does, so the same type
            // string normalizes alike in the two dispatchers.
            var actionType = action.Type.ToUpperInvariant();

            if (actionType == StringTable.TextSlot3117())
            {
                // Pursuit applies only if the target still exists and its handle is in the
                // interaction's ExitedActors. IsPursuit is set on the shared interaction before
                // the follow state is built.
                if (target != null && target.Exists() && context?.Interaction != null
                    && context.Interaction.ExitedActors.Contains(target.Handle))
                {
                    context.Interaction.IsPursuit = true;
                    return new Interactions.FollowState(
                        ped,
                        stepDefinition.Duration,
                        target,
                        action.GetFloat(StringTable.TextSlot3048(), 2f),
                        action.GetFloat(StringTable.TextSlot5869(), 1f),
                        0,
                        false,
                        true,
                        config);
                }

                // Otherwise a new action with a single parameter is built, and ArmedCombatState
                // receives it instead of the caller's action. Parameters on the original action
                // are therefore not seen by that state.
                var idle = new ActorAction { Type = StringTable.TextSlot3115() };
                idle.Parameters[StringTable.TextSlot2389()] = StringTable.TextSlot3110();
                return new ArmedCombatState(ped, stepDefinition.Duration, target, idle, config, context?.Interaction);
            }

            if (actionType == StringTable.TextSlot3170())
                return new VehiclePursuitState(ped, stepDefinition.Duration, target, config, action.GetFloat(StringTable.TextSlot5872(), 12f));

            if (actionType == StringTable.TextSlot3172())
                return new Interactions.SurrenderState(ped, stepDefinition.Duration, target, config, context?.Interaction);

            if (actionType == StringTable.TextSlot3112())
                return new ApproachAndSpeakState(ped, stepDefinition.Duration, target, config);

            if (actionType == StringTable.TextSlot3237())
            {
                // With no explicit target, the cover state falls back to the context actor looked
                // up by TextSlot916. If there is no context either, it gets null.
                var coverTarget = target;
                if (coverTarget == null && context != null)
                    coverTarget = context.GetActor(StringTable.TextSlot916());
                return new TakeCoverState(
                    ped,
                    stepDefinition.Duration,
                    config,
                    action.GetParam(StringTable.TextSlot5882(), StringTable.TextSlot5881()),
                    action.GetInt(StringTable.TextSlot5883(), 30000),
                    action.GetFloat(StringTable.TextSlot1033(), 25f),
                    action.GetInt(StringTable.TextSlot5884(), 2),
                    coverTarget);
            }

            if (actionType == StringTable.TextSlot3235())
                return new ArrestExtractionEscape(ped, stepDefinition.Duration, target, config, context?.Interaction);

            if (actionType == StringTable.TextSlot3152())
            {
                var animation = action.GetParam(StringTable.TextSlot3156(), StringTable.TextSlot864());
                // A null, empty or whitespace animation name drops to CopWalkState, which ignores
                // the other animation parameters.
                if (!string.IsNullOrWhiteSpace(animation))
                {
                    return new PlayAnimationState(
                        ped,
                        stepDefinition.Duration,
                        target,
                        config,
                        action.GetParam(StringTable.TextSlot3154(), StringTable.TextSlot3161()),
                        animation,
                        action.GetFloat(StringTable.TextSlot8316(), 2.5f),
                        action.GetFloat(StringTable.TextSlot1954(), 1f));
                }
                return new CopWalkState(ped, stepDefinition.Duration, target, config);
            }

            if (actionType == StringTable.TextSlot867())
            {
                // Without a target, this branch and several later ones return FaceTargetState with
                // a null target rather than null, so the step still gets a state.
                if (target != null)
                {
                    return new ArrestState2(
                        ped,
                        durationMs,
                        target,
                        config,
                        action.GetParam(StringTable.TextSlot3097(), StringTable.TextSlot864()),
                        action.GetParam(StringTable.TextSlot3099(), StringTable.TextSlot864()),
                        action.GetParam(StringTable.TextSlot3175(), StringTable.TextSlot864()),
                        context?.Interaction);
                }
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot3179())
            {
                if (target != null)
                {
                    // The last argument is true only when the TextSlot2349 parameter equals
                    // TextSlot3182, ignoring case. The two flags before it are fixed to false.
                    return new CopSearchSuspectState(
                        ped,
                        durationMs,
                        target,
                        config,
                        context?.Interaction,
                        false,
                        false,
                        string.Equals(
                            action.GetParam(StringTable.TextSlot2349(), StringTable.TextSlot864()),
                            StringTable.TextSlot3182(),
                            StringComparison.OrdinalIgnoreCase));
                }
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot3184())
                return new CopSearchVehicleState(ped, durationMs, target, config, context?.Interaction, 15f);

            if (actionType == StringTable.TextSlot3187())
            {
                if (target != null)
                    return new CopCuffState(ped, durationMs, target, config);
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot3189() || actionType == StringTable.TextSlot8314())
            {
                if (target != null)
                {
                    // Both names share this branch. The flag is true only for the TextSlot8314
                    // name, checked against the raw Type ignoring case, which agrees with the
                    // upper-cased match above.
                    var simpleCuff = string.Equals(action.Type, StringTable.TextSlot8314(), StringComparison.OrdinalIgnoreCase);
                    return new CopCuffSimple(ped, durationMs, target, config, simpleCuff, null);
                }
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot3193())
            {
                // This is the AmbulanceStates follow state, not the Interactions one used in the
                // first branch.
                if (target != null)
                    return new AmbulanceStates.FollowState(ped, durationMs, target, context?.Interaction, config, false, null);
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot2089())
            {
                if (target != null)
                {
                    // A placement mode that is missing or not an integer comes from the tuning
                    // value. Math.Round rounds halves to even, so a tuned 1.5 gives 2 and 2.5 also
                    // gives 2.
                    int placementMode;
                    if (!int.TryParse(action.GetParam(StringTable.TextSlot2438(), StringTable.TextSlot864()), out placementMode))
                        placementMode = (int)Math.Round(StateTuning.Get(StringTable.TextSlot2434()));

                    Vector3 destination;
                    // Explicit coordinates win over any placement mode once the X parameter
                    // differs from the TextSlot864 default. A missing Y or Z then takes the ped's
                    // own coordinate, so X=100 alone gives (100, ped.Y, ped.Z).
                    if (action.GetParam(StringTable.TextSlot8317(), StringTable.TextSlot864()) != StringTable.TextSlot864())
                    {
                        destination = new Vector3(
                            action.GetFloat(StringTable.TextSlot8317(), ped.Position.X),
                            action.GetFloat(StringTable.TextSlot8318(), ped.Position.Y),
                            action.GetFloat(StringTable.TextSlot8319(), ped.Position.Z));
                    }
                    else if (placementMode == 1)
                    {
                        // Mode 1 first asks for a standing spot from the target and ped positions.
                        // Only if none is found does it use the transport vehicle or, failing
                        // that, a point 10 units behind the ped.
                        if (PedPlacementFinder.TryFindStandPosition(target.Position, ped.Position, ped, out var standPosition, out _))
                        {
                            destination = standPosition;
                        }
                        else
                        {
                            var transportVehicle = context?.Interaction?.TransportVehicle;
                            destination = transportVehicle != null && transportVehicle.Exists()
                                ? transportVehicle.Position
                                : ped.Position - ped.ForwardVector * 10f;
                        }
                    }
                    else if (placementMode == 2)
                    {
                        // Mode 2 searches for cover around the target, passing the player
                        // character and the dragging ped to the finder.
                        var player = Game.Player.Character;
                        destination = CoverFinder.FindCoverPosition(target.Position, player, ped);
                    }
                    else
                    {
                        // Any other mode, including 0 and negatives, goes straight to the
                        // transport vehicle position or the point behind the ped.
                        var transportVehicle = context?.Interaction?.TransportVehicle;
                        destination = transportVehicle != null && transportVehicle.Exists()
                            ? transportVehicle.Position
                            : ped.Position - ped.ForwardVector * 10f;
                    }

                    // Four style names select Tertiary and four others select Secondary, each
                    // compared ignoring case. A non-empty style that matches none of the eight
                    // keeps Primary.
                    var dragStep = Step.Primary;
                    var style = action.GetParam(StringTable.TextSlot2349(), StringTable.TextSlot864());
                    if (string.Equals(style, StringTable.TextSlot5979(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot8320(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot2427(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot8321(), StringComparison.OrdinalIgnoreCase))
                    {
                        dragStep = Step.Tertiary;
                    }
                    else if (string.Equals(style, StringTable.TextSlot3063(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot8322(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot2426(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(style, StringTable.TextSlot8323(), StringComparison.OrdinalIgnoreCase))
                    {
                        dragStep = Step.Secondary;
                    }
                    else if (string.IsNullOrEmpty(style))
                    {
                        // Only a null or empty style consults tuning: a rounded 2 gives Tertiary,
                        // 1 gives Secondary, and any other value keeps Primary.
                        var tunedStep = (int)Math.Round(StateTuning.Get(StringTable.TextSlot2422()));
                        if (tunedStep == 2)
                            dragStep = Step.Tertiary;
                        else if (tunedStep == 1)
                            dragStep = Step.Secondary;
                    }

                    // The lead ally is the ped of the first AlliesA entry when the list is
                    // non-empty. That entry may itself be null, and then leadAlly stays null.
                    Ped leadAlly = null;
                    if (context?.Interaction?.AlliesA != null && context.Interaction.AlliesA.Count > 0)
                        leadAlly = context.Interaction.AlliesA[0]?.Ped;

                    return new DragPedState(ped, durationMs, target, destination, config, dragStep, leadAlly);
                }
                return new FaceTargetState(ped, durationMs, target, config, null);
            }

            if (actionType == StringTable.TextSlot3215())
                return new EvictFromVehicleState(ped, stepDefinition.Duration, target, config);

            if (actionType == StringTable.TextSlot3195())
                return new FaceTargetState(ped, stepDefinition.Duration, target, config, action.GetParam(StringTable.TextSlot3370(), StringTable.TextSlot864()));

            if (actionType == StringTable.TextSlot3197())
            {
                // The first string falls back through two parameter names, TextSlot3108 and then
                // TextSlot8324, before using the TextSlot3198 default.
                return new PedFollowTargetState(
                    ped,
                    stepDefinition.Duration,
                    action.GetParam(StringTable.TextSlot3108(), action.GetParam(StringTable.TextSlot8324(), StringTable.TextSlot3198())),
                    target,
                    string.Equals(
                        action.GetParam(StringTable.TextSlot3109(), StringTable.TextSlot3366()),
                        StringTable.TextSlot3110(),
                        StringComparison.OrdinalIgnoreCase),
                    action.GetInt(StringTable.TextSlot8325(), 1500),
                    action.GetFloat(StringTable.TextSlot8326(), 20f));
            }

            // This name and the next both build the same ArrestState3. context must be non-null
            // here, because its Interaction is read without a null check.
            if (actionType == StringTable.TextSlot3200())
                return new ArrestState3(ped, stepDefinition.Duration, context.Interaction, config, false);

            if (actionType == StringTable.TextSlot3205())
                return new ArrestState3(ped, stepDefinition.Duration, context.Interaction, config, false);

            if (actionType == StringTable.TextSlot3202())
                return new TorchPatrolState(ped, stepDefinition.Duration, config);

            // The flag compares case-sensitively with TextSlot3110, unlike the ignore-case test in
            // the follow branch above.
            if (actionType == StringTable.TextSlot3249())
                return new IdleAnimationState(ped, stepDefinition.Duration, action.GetParam(StringTable.TextSlot8327(), StringTable.TextSlot3366()) == StringTable.TextSlot3110());

            if (actionType == StringTable.TextSlot3220())
                return new HandsUpState(ped, stepDefinition.Duration, action.GetParam(StringTable.TextSlot3099(), StringTable.TextSlot5875()), StringTable.TextSlot5876(), null);

            if (actionType == StringTable.TextSlot3222())
                return new PassiveAnimationState(ped, stepDefinition.Duration);

            if (actionType == StringTable.TextSlot2088())
            {
                return new HandsUpState4(
                    ped,
                    stepDefinition.Duration,
                    config,
                    action.GetParam(StringTable.TextSlot8328(), StringTable.TextSlot6815()),
                    action.GetParam(StringTable.TextSlot8329(), StringTable.TextSlot6817()),
                    action.GetParam(StringTable.TextSlot8330(), StringTable.TextSlot6819()),
                    action.GetParam(StringTable.TextSlot8331(), StringTable.TextSlot6821()),
                    action.GetParam(StringTable.TextSlot8332(), StringTable.TextSlot6823()),
                    action.GetParam(StringTable.TextSlot8333(), StringTable.TextSlot6825()),
                    action.GetParam(StringTable.TextSlot8334(), StringTable.TextSlot823()),
                    target);
            }

            if (actionType == StringTable.TextSlot3224())
            {
                // The transport vehicle is taken as is from the interaction, with no existence
                // check or VehicleSelector fallback, unlike the two vehicle branches further down.
                Vehicle transportVehicle = null;
                var interaction = context?.Interaction;
                if (interaction != null)
                    transportVehicle = interaction.TransportVehicle;
                var dictionary = action.GetParam(StringTable.TextSlot3097(), StringTable.TextSlot5876());
                var clip = action.GetParam(StringTable.TextSlot3099(), StringTable.TextSlot4314());
                // The first flag is true unless the TextSlot8335 parameter equals TextSlot3366.
                // The second is true only when TextSlot8336 equals TextSlot3110. Both comparisons
                // are case-sensitive.
                return new ArrestTransportState2(
                    ped,
                    stepDefinition.Duration,
                    transportVehicle,
                    action.GetFloat(StringTable.TextSlot5877(), 50f),
                    dictionary,
                    clip,
                    interaction,
                    action.GetParam(StringTable.TextSlot8335(), StringTable.TextSlot3110()) != StringTable.TextSlot3366(),
                    action.GetParam(StringTable.TextSlot8336(), StringTable.TextSlot3366()) == StringTable.TextSlot3110(),
                    false,
                    null);
            }

            if (actionType == StringTable.TextSlot3226())
            {
                var dictionary = action.GetParam(StringTable.TextSlot3097(), StringTable.TextSlot5876());
                var clip = action.GetParam(StringTable.TextSlot3099(), StringTable.TextSlot5879());
                return new HandsUpState2(ped, stepDefinition.Duration, action.GetParam(StringTable.TextSlot3370(), StringTable.TextSlot864()), dictionary, clip, null);
            }

            if (actionType == StringTable.TextSlot3217())
                return new PassiveAnimationState2(ped, stepDefinition.Duration, action.GetParam(StringTable.TextSlot3370(), StringTable.TextSlot864()));

            if (actionType == StringTable.TextSlot3231())
            {
                Vehicle followVehicle = null;
                // An existing interaction vehicle is preferred, and VehicleSelector is asked only
                // when it is null or gone. With no interaction the vehicle stays null, yet context
                // itself must be non-null since it is dereferenced directly.
                if (context.Interaction != null)
                {
                    followVehicle = context.Interaction.TransportVehicle;
                    if (followVehicle == null || !followVehicle.Exists())
                        followVehicle = GetTransportVehicle(context.Interaction, config);
                }
                return new FollowVehicleState(ped, stepDefinition.Duration, followVehicle, context.Interaction);
            }

            if (actionType == StringTable.TextSlot3233())
            {
                Vehicle transportVehicle = null;
                // Same vehicle choice as the branch above.
                if (context.Interaction != null)
                {
                    transportVehicle = context.Interaction.TransportVehicle;
                    if (transportVehicle == null || !transportVehicle.Exists())
                        transportVehicle = GetTransportVehicle(context.Interaction, config);
                }
                // The last flag lower-cases the TextSlot8339 parameter with the current culture
                // before comparing it to TextSlot3110.
                return new VehicleTransportState(
                    ped,
                    stepDefinition.Duration,
                    transportVehicle,
                    action.GetParam(StringTable.TextSlot3370(), StringTable.TextSlot864()),
                    context.Interaction,
                    config,
                    action.GetParam(StringTable.TextSlot8337(), StringTable.TextSlot864()),
                    action.GetParam(StringTable.TextSlot8338(), StringTable.TextSlot864()),
                    action.GetParam(StringTable.TextSlot8339(), StringTable.TextSlot864()).ToLower() == StringTable.TextSlot3110());
            }

            if (actionType == StringTable.TextSlot8315())
                return new SuspectExitVehicleState(ped, stepDefinition.Duration, target, config, true);

            if (actionType == StringTable.TextSlot3207())
            {
                string[] speeches = null;
                var speechBank = action.GetParam(StringTable.TextSlot3368(), StringTable.TextSlot864());
                // Speech lines are loaded only when a bank name is given. Otherwise
                // PursueTargetState receives a null array along with the separate speech name.
                if (!string.IsNullOrEmpty(speechBank))
                    speeches = PedSpeech.GetSpeeches(config, speechBank);
                var speechName = action.GetParam(StringTable.TextSlot2379(), StringTable.TextSlot864());
                return new PursueTargetState(ped, stepDefinition.Duration, target, config, speeches, speechName, null, false);
            }

            if (actionType == StringTable.TextSlot3209())
            {
                // Without parameters, the mode defaults to 0 and the range to 25.
                var combatMode = action.GetInt(StringTable.TextSlot8340(), 0);
                var combatRange = action.GetFloat(StringTable.TextSlot8341(), 25f);
                return new SuspectCombatState(ped, stepDefinition.Duration, target, config, combatMode, combatRange);
            }

            if (actionType == StringTable.TextSlot3211())
            {
                // Without parameters, the ability defaults to 2 and the movement to 3.
                var combatAbility = action.GetInt(StringTable.TextSlot8342(), 2);
                var combatMovement = action.GetInt(StringTable.TextSlot8343(), 3);
                return new CombatState(ped, stepDefinition.Duration, target, config, combatAbility, combatMovement);
            }

            // Passes a null Vector3? and reads context.Interaction directly, so context must be
            // non-null.
            if (actionType == StringTable.TextSlot3308())
                return new ArrestTransportState(ped, stepDefinition.Duration, context.Interaction, config, default(Vector3?));

            if (actionType == StringTable.TextSlot3213())
            {
                Vehicle backupVehicle = null;
                if (context?.Interaction != null)
                {
                    // The ped's ally record is found by handle, first in AlliesA and then in
                    // AlliesB. Both lists must be non-null whenever an interaction exists.
                    var ally = context.Interaction.AlliesA.Find(a => a.Ped != null && a.Ped.Handle == ped.Handle)
                        ?? context.Interaction.AlliesB.Find(a => a.Ped != null && a.Ped.Handle == ped.Handle);
                    backupVehicle = ally?.Vehicle;
                    // Each fallback runs only while the chosen vehicle is null or gone: first the
                    // ally's own vehicle, then CopEntryVehicle if this ped is LeaderA. The last
                    // resort is BackupPatrolVehicle, which is used without an existence check.
                    if (backupVehicle == null || !backupVehicle.Exists())
                    {
                        if (context.Interaction.LeaderA != null && context.Interaction.LeaderA.Exists()
                            && context.Interaction.LeaderA.Handle == ped.Handle)
                            backupVehicle = context.Interaction.CopEntryVehicle;
                    }
                    if (backupVehicle == null || !backupVehicle.Exists())
                        backupVehicle = context.Interaction.BackupPatrolVehicle;
                }
                // context may be null here, and then the state gets neither a vehicle nor an
                // interaction.
                return new BackupVehicleState(ped, stepDefinition.Duration, backupVehicle, context?.Interaction, config, false);
            }

            // Any type not matched above returns null.
            return null;
        }
    }
}
