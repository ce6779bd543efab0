/*
 * Makes nearby pedestrians witness either an attack on a victim or an event at a world position.
 * Each trigger method registers a game event, gathers nearby peds and filters them. Each ped that
 * passes gets a shocking-event reaction task, a chance to start a phone call through
 * BystanderCallManager, an ambient reaction animation and a ReactionEntry in _reactingPeds. Update
 * must be called repeatedly: it drops dead or vanished peds, and once a ped's delay has passed and
 * it is neither fleeing nor fighting, sends it back to a scenario or off wandering. Cleanup
 * releases every queued ped at once in the same way and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Support;
using InteractV.Enums;
using InteractV.Models;

namespace InteractV.Helpers
{
    /// <summary>
    /// Helper class for triggering bystander reactions to violence, explosions, and other events
    /// </summary>
    public class BystanderReactionHelper
    {
        /// <summary>
        /// Delay for peds that were using a scenario when they reacted, 8000 ms of game time,
        /// before they are sent back to one.
        /// </summary>
        private const int ReactionDelayMs = 8000;
        /// <summary>
        /// Shorter delay for peds that were not using a scenario, after which they are told to
        /// wander.
        /// </summary>
        private const int CombatReactionDelayMs = 4000;
        /// <summary>
        /// Peds given a reaction and not yet released; both trigger methods add to it, and Update
        /// and Cleanup drain it. TriggerReaction does no duplicate check, so a ped triggered twice
        /// before release has two entries.
        /// </summary>
        private readonly List<ReactionEntry> _reactingPeds = new List<ReactionEntry>();
        
        /// <summary>
        /// Trigger bystander reaction from a specific ped (victim)
        /// </summary>
        public void TriggerReaction(Ped victim, Ped aggressor, int eventType = 108, float radius = 25f)
        {
            // A missing victim returns before any event is registered or any ped is queried.
            if (victim == null || !victim.Exists()) return;
            
            // Register the event for bystanders to witness
            int shockingEvent = PedQuery.RegisterEvent(eventType, victim, 9000);
            // The interaction's start time becomes the call deduplication key. TryStartCall only
            // records keys above zero, so 0 (no interaction) lets every witness attempt its own
            // call.
            Interaction victimInteraction = PedQuery.GetCurrentPedInteraction(victim);
            int victimInteractionStart = victimInteraction != null ? victimInteraction.InteractionStartTime : 0;
            
            // Find nearby peds who should react
            Ped[] nearby = PedQuery.GetNearbyPeds(victim.Position, radius);
            if (nearby == null) return;
            
            foreach (Ped ped in nearby)
            {
                if (ped == null || !ped.Exists()) continue;
                
                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
                // Players are skipped, as are peds whose game type is 28; TriggerReactionAt
                // applies the same test.
                if (ped.IsPlayer || pedType == 28) continue;
                if (aggressor != null && ped.Handle == aggressor.Handle) continue; // skip the aggressor

                if (ped.Handle == victim.Handle) continue;
                // Peds that block events or are persistent are always left alone here;
                // TriggerReactionAt lets a caller override this.
                if (ped.BlockPermanentEvents || ped.IsPersistent) continue;
                if (ped.IsInVehicle()) continue;
                // Needs clear sight of the victim and, when the aggressor exists, of the aggressor
                // as well.
                if (!HasCombatWitnessLink(ped, victim, aggressor)) continue;

                // Read before the reaction task replaces the ped's activity. It sets the entry's
                // Flees flag, which decides both the delay and the release path in Update.
                bool usingScenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
                
                Function.Call(Hash.TASK_SHOCKING_EVENT_REACT, ped.Handle, shockingEvent);
                // The call manager may not have been constructed, hence the null-conditional;
                // whether a call starts has no effect on the reaction queued below.
                BystanderCallManager.GetInstance()?.TryStartCall(ped, victim.Position, victimInteractionStart, aggressor);

                // EventPosition stores the bystander's own position at this moment. Update later
                // searches for a scenario around this point, not around the victim.
                _reactingPeds.Add(new ReactionEntry
                {
                    Ped = ped,
                    EventPosition = ped.Position,
                    StartTime = Game.GameTime,
                    Flees = usingScenario,
                    EventType = eventType,
                    SpeechLine = "Combat-Trigger"
                });

                global::Animations.AmbientReactions.Play(ped, "Witnessed Shooting Event");
            }
        }

        /// <summary>
        /// Trigger reactions from nearby peds at any world position.
        /// </summary>
        public void TriggerReactionAt(Vector3 position, Ped aggressor, int eventType = 108, float radius = 25f,
            ISet<int> alreadyReacted = null, Func<Ped, bool> allowScriptLockedPed = null)
        {
            // A location event needs no source ped; it uses the same 9000 duration as
            // TriggerReaction.
            int shockingEvent = PedQuery.RegisterLocationEvent(eventType, position, 9000f);
            Ped[] nearby = PedQuery.GetNearbyPeds(position, radius);
            if (nearby == null) return;

            foreach (Ped ped in nearby)
            {
                if (ped == null || !ped.Exists()) continue;

                int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
                if (ped.IsPlayer || pedType == 28) continue;

                if (aggressor != null && ped.Handle == aggressor.Handle) continue; // skip the aggressor

                // A shared set lets a caller trigger several times without the same ped reacting
                // twice. Handles are added only after the ped has been given its reaction task.
                if (alreadyReacted != null && alreadyReacted.Contains(ped.Handle)) continue;

                // Event-blocking or persistent peds get through only when allowScriptLockedPed is
                // supplied and returns true for them.
                if ((ped.BlockPermanentEvents || ped.IsPersistent) && (allowScriptLockedPed == null || !allowScriptLockedPed(ped))) continue;

                if (ped.IsInVehicle()) continue;

                // A living aggressor must be in clear line of sight
                if (aggressor != null && aggressor.Exists() &&
                    !Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped.Handle, aggressor.Handle, 17))
                    continue;

                bool usingScenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
                
                Function.Call(Hash.TASK_SHOCKING_EVENT_REACT, ped.Handle, shockingEvent);
                if (alreadyReacted != null)
                    alreadyReacted.Add(ped.Handle);

                // There is no interaction id here, so 0 is passed and these calls are never
                // deduplicated by interaction.
                BystanderCallManager.GetInstance()?.TryStartCall(ped, position, 0, aggressor);

                _reactingPeds.Add(new ReactionEntry
                {
                    Ped = ped,
                    EventPosition = ped.Position,
                    StartTime = Game.GameTime,
                    Flees = usingScenario,
                    EventType = eventType,
                    SpeechLine = "Combat-Trigger"
                });

                global::Animations.AmbientReactions.Play(ped, "Witnessed Shooting Event");
            }
        }
        
        /// <summary>
        /// Update all active bystander reactions - check for fleeing/wander completion
        /// </summary>
        public void Update()
        {
            // Iterating backwards keeps the remaining indices valid while entries are removed.
            for (int i = _reactingPeds.Count - 1; i >= 0; i--)
            {
                ReactionEntry reactingPed = _reactingPeds[i];

                if (reactingPed.Ped == null || !reactingPed.Ped.Exists() || reactingPed.Ped.IsDead)
                {
                    _reactingPeds.RemoveAt(i);
                    continue;
                }

                // Example: a scenario ped triggered at GameTime 20000 becomes eligible at 28000,
                // and a non-scenario ped at 24000.
                int requiredReactionDelay = reactingPed.Flees ? ReactionDelayMs : CombatReactionDelayMs;
                bool reactionDelayElapsed = (Game.GameTime - reactingPed.StartTime) >= requiredReactionDelay;

                // Peds still fleeing or in combat keep their entry and are checked again on the
                // next Update, so release waits until those states end.
                if (reactionDelayElapsed && !reactingPed.Ped.IsFleeing && !reactingPed.Ped.IsInCombat)
                {
                    if (reactingPed.Flees)
                    {
                        // Looks for the nearest scenario within 10 units of the position recorded
                        // when the ped reacted.
                        Function.Call(Hash.TASK_USE_NEAREST_SCENARIO_TO_COORD, reactingPed.Ped.Handle, reactingPed.EventPosition.X, reactingPed.EventPosition.Y, reactingPed.EventPosition.Z, 10f, -1);
                    }
                    else
                    {
                        reactingPed.Ped.Task.Wander(40000, false);
                    }
                    // The entry is removed right after the task is issued, so each ped is released
                    // once per entry.
                    _reactingPeds.RemoveAt(i);
                }
            }

            // Debug Overlay
            if (DebugUtils.IsActive)
            {
                DrawDebugInfo();
            }
        }

        /// <summary>
        /// Checks that <paramref name="bystander"/> has a clear line of sight to <paramref name="victim"/>
        /// and, when an aggressor is supplied and exists, to the aggressor as well.
        /// </summary>
        private static bool HasCombatWitnessLink(Ped bystander, Ped victim, Ped aggressor)
        {
            // Victim sight is checked first, and every line-of-sight test in this file passes 17
            // as its flags. A missing or despawned aggressor does not block witnessing, so sight
            // of the victim alone is enough in that case.
            if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                    bystander.Handle, victim.Handle, 17))
                return false;
            if (aggressor == null || !aggressor.Exists())
                return true;
            return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                bystander.Handle, aggressor.Handle, 17);
        }

        /// <summary>
        /// Releases every queued ped at once without waiting for its delay, using the same two
        /// release paths as Update. Peds that are fleeing, fighting, dead or gone are dropped
        /// without a task, and the list is cleared in every case.
        /// </summary>
        public void Cleanup()
        {
            foreach (var reactingPed in _reactingPeds)
            {
                if (reactingPed.Ped != null && reactingPed.Ped.Exists() && !reactingPed.Ped.IsDead && !reactingPed.Ped.IsFleeing && !reactingPed.Ped.IsInCombat)
                {
                    if (reactingPed.Flees)
                    {
                        Function.Call(Hash.TASK_USE_NEAREST_SCENARIO_TO_COORD, reactingPed.Ped.Handle, reactingPed.EventPosition.X, reactingPed.EventPosition.Y, reactingPed.EventPosition.Z, 10f, -1);
                    }
                    else
                    {
                        reactingPed.Ped.Task.Wander(40000, false);
                    }
                }
            }
            _reactingPeds.Clear();
        }

        public void DrawDebugInfo()
        {
            // Repeats Update's debug check for direct calls.
            if (!DebugUtils.IsActive) return;
            foreach (var reactingPed in _reactingPeds)
            {
                if (reactingPed.Ped == null || !reactingPed.Ped.Exists() || reactingPed.Ped.IsDead) continue;
                
                string state;
                if (reactingPed.Ped.IsFleeing)
                    state = "Fleeing!";
                else if (reactingPed.Ped.IsInCombat)
                    state = "In Combat!";
                else
                {
                    int requiredReactionDelay = reactingPed.Flees ? ReactionDelayMs : CombatReactionDelayMs;
                    // Clamped at zero so a StartTime ahead of the current game time never shows a
                    // negative count.
                    int timeSinceWitness = Math.Max(0, Game.GameTime - reactingPed.StartTime);
                    if (timeSinceWitness < requiredReactionDelay)
                        state = $"Stunned ({timeSinceWitness/1000f:0.0}s / {requiredReactionDelay/1000f:0.0}s)";
                    else
                        state = reactingPed.Flees ? "Returning" : "Wandering";
                }
                string line = $"Reaction {reactingPed.EventType} — {state}";
                DebugUtils.DrawDebugText(reactingPed.Ped, line, System.Drawing.Color.Yellow, 0.2f);
            }
        }

        /// <summary>
        /// A struct, so reading an element from the list yields a copy; entries are only added and
        /// removed, never changed in place.
        /// </summary>
        private struct ReactionEntry
        {
            public Ped Ped;
            public Vector3 EventPosition;
            public int StartTime;
            public bool Flees;
            public int EventType;
            public string SpeechLine;
        }
    }
}
