/*
 * Pulls nearby peds that pass IsFriendlyPed into interactions that leader peds are already part
 * of, and sweeps hostile gang peds to react when they fall. A leader's side can be handed to the
 * nearest running scene. A spare ped can be claimed and paired against a leader using a configured
 * action definition. Leaders and allies can be made to stand still, look at someone and speak.
 * RunInteraction shares one processed-handle set between ClaimNearbyPed and TryPairPeds.
 * ClaimNearbyPed reserves the ped it picks, and TryPairPeds releases that reservation and sets a
 * 60000 pedCooldowns deadline that later claims respect. A throttled tick prunes and updates the
 * per-handle dictionaries and sets used by the fall sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using LemonUI;
using LemonUI.Menus;
using iFruitAddon2;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Helpers;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Hands the ending interaction's side A to another running scene. It returns false on a
        /// null interaction or when LeaderA fails IsFriendlyPed. It picks the nearest running scene
        /// within range and enlists LeaderA and every living AlliesA ped with it. Every ped the
        /// scene accepts is removed from this interaction. The result is true only when at least
        /// one ped was accepted.
        /// </summary>
        private bool ProcessLeaderInteraction(Interaction interaction)
        {
            // The LINQ callbacks below read Center, Target and Handles from this object, so these
            // must be set before each query runs.
            var selector = new CandidateSelector { Exclude = interaction, Owner = this };
            if (interaction == null) return false;
            if (!IsFriendlyPed(interaction.LeaderA)) return false;
            // Center falls back to LeaderB, then to Vector3.Zero when neither leader exists. In
            // that case the range check measures from the world origin.
            selector.Center = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Position
                : (interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB.Position : Vector3.Zero);
            // Candidates are sorted by ascending distance before FirstOrDefault tests range, so
            // the nearest scene is the only one that can win. With a 30 m limit and leaders at 12
            // m and 45 m, the 12 m scene is chosen. If the nearest is at 35 m, the result is null.
            selector.Target = PedQuery.gyi.Where(selector.IsRunningScenePartner).OrderBy(selector.GetLeaderDistance).FirstOrDefault(selector.IsWithinRange);
            if (selector.Target == null) return false;

            // Handles stops a ped from being enlisted twice, for example when LeaderA also appears
            // in AlliesA. Count then matches the number of accepted peds.
            selector.Handles = new HashSet<int>();
            selector.Count = 0;

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && !interaction.LeaderA.IsDead)
            {
                // LeaderA is cleared only when the scene accepts it, so a refused leader stays
                // with this interaction.
                if (selector.TryAddAlly(interaction.LeaderA)) interaction.LeaderA = null;
            }
            // The loop runs over a copy of the list. The accepted allies are taken out afterward
            // in a single RemoveAll pass.
            foreach (var ally in interaction.AlliesA.ToList())
            {
                if (ally?.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead) continue;
                selector.TryAddAlly(ally.Ped);
            }
            if (selector.Handles.Count > 0)
            {
                interaction.AlliesA.RemoveAll(x => x != null && x.Ped != null && selector.Handles.Contains(x.Ped.Handle));
                // A transport driver who was handed on no longer drives for this interaction.
                if (interaction.TransportDriver != null && selector.Handles.Contains(interaction.TransportDriver.Handle)) interaction.TransportDriver = null;
                DebugUtils.Log(config, $"SURRENDER -> {selector.Count} participant(s) raise their hands; fight aborted");
            }
            return selector.Count > 0;
        }

        /// <summary>
        /// Among non-player peds within 80 m of LeaderA that pass IsFriendlyPed, this finds the one
        /// nearest to either leader and no further than nearRange. bestDist is float.MaxValue and
        /// bestGang is null when nothing qualifies. The result is false when LeaderA is missing.
        /// </summary>
        private bool TryFindNearestPed(Interaction interaction, out Ped bestGang, out float bestDist)
        {
            bestGang = null; bestDist = float.MaxValue;
            if (interaction == null || interaction.LeaderA == null || !interaction.LeaderA.Exists()) return false;

            var peds = PedQuery.GetNearbyPeds(interaction.LeaderA.Position, 80f)
                .Where(p => p != null && p.Exists() && !p.IsPlayer);
            // nearRange is the FirstEntranceDistance of the first InteractionDetected cancel
            // condition, or 20 when there is no such condition or key. The scan centres on LeaderA
            // only. So a ped 5 m from LeaderB but 90 m from LeaderA is never seen, whatever
            // nearRange is.
            var cancelDef = interaction.RuleDef?.CancelConditions?.FirstOrDefault(c =>
                c != null && string.Equals(c.Type, "InteractionDetected", StringComparison.OrdinalIgnoreCase));
            var nearRange = cancelDef?.GetFloat("FirstEntranceDistance", 20f) ?? 20f;
            foreach (var p in peds)
            {
                if (!IsFriendlyPed(p)) continue;

                float dA = interaction.LeaderA != null && interaction.LeaderA.Exists() ? interaction.LeaderA.Position.DistanceTo(p.Position) : float.MaxValue;
                float dB = interaction.LeaderB != null && interaction.LeaderB.Exists() ? interaction.LeaderB.Position.DistanceTo(p.Position) : float.MaxValue;
                float d = Math.Min(dA, dB);
                if (d > nearRange) continue;

                // A ped in a vehicle counts only as its driver, only when IsInSuitableVehicle is
                // false, and only at a vehicle speed of 15.5 or less.
                if (p.IsInVehicle())
                {
                    var v = p.CurrentVehicle;
                    if (v == null || !v.Exists()) continue;
                    if (p.SeatIndex != VehicleSeat.Driver) continue;
                    if (IsInSuitableVehicle(p)) continue;
                    if (v.Speed > 15.5f) continue;
                }

                // The strict comparison keeps the earlier ped when two are at the same distance.
                if (d < bestDist)
                {
                    bestDist = d;
                    bestGang = p;
                }
            }

            return bestGang != null && bestGang.Exists();
        }

        private InteractionDefinition ResolveDefinition(Interaction interaction, InteractionDefinition def)
        {
            return def;
        }

        /// <summary>
        /// Uses the first configured definition that has an ActionDef of actionType, compared
        /// without regard to case. If there is none, it logs and returns 0. It claims one helper
        /// near each leader and pairs each helper against its leader. It returns how many pairs
        /// formed, from 0 to 2. Both leaders are then ordered to stand and look at their nearest
        /// friendly ped, whether or not pairing worked.
        /// </summary>
        private int RunInteraction(Interaction interaction, string actionType = "cop_patrol")
        {
            if (interaction == null) return 0;

            var def = config.Interactions.FirstOrDefault(d =>
                d.ActionDefs != null && d.ActionDefs.Any(a =>
                    string.Equals(a.Type, actionType, StringComparison.OrdinalIgnoreCase)));

            if (def == null) { DebugUtils.Log(config, $"COP/TA skipped: no configured ActionDef type {actionType}."); return 0; }

            def = ResolveDefinition(interaction, def);

            var processed = new HashSet<int>();
            int formed = 0;

            // Both claims share processed, so helperB can never be the ped just taken as helperA.
            // If one eligible ped stands near both leaders, only LeaderA gets it and formed is at
            // most 1.
            var helperA = ClaimNearbyPed(interaction.LeaderA, processed);
            var helperB = ClaimNearbyPed(interaction.LeaderB, processed);

            // TryPairPeds releases the reservation that ClaimNearbyPed made, so the claims must
            // come first. A null helper simply makes the pairing fail.
            bool copApplied = TryPairPeds(interaction.LeaderA, helperA, processed, def, out var copInteraction);
            bool taApplied = TryPairPeds(interaction.LeaderB, helperB, processed, def, out var taInteraction);

            // For the two names in IsExcludedInteractionName, pairs are still formed and counted,
            // but their members get no follow order.
            bool useOutInteraction = !IsExcludedInteractionName(interaction.InteractionName);
            if (copApplied) { formed++; if (useOutInteraction) OrderAlliesToFollow(copInteraction, interaction.LeaderA); }
            if (taApplied) { formed++; if (useOutInteraction) OrderAlliesToFollow(taInteraction, interaction.LeaderB); }

            // FindClosestPed may return null. OrderPedToFollow then skips only the look-at and
            // still freezes the leader and plays speech.
            OrderPedToFollow(interaction.LeaderA, FindClosestPed(interaction.LeaderA));
            OrderPedToFollow(interaction.LeaderB, FindClosestPed(interaction.LeaderB));

            DebugUtils.Log(config, $"COP/TA counter: {formed}x");
            DebugUtils.Log(config, $"COP/TA extra action applied: {def.Name}");

            return formed;
        }

        private static bool IsExcludedInteractionName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return string.Equals(name, "NormalCop_Cop", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "OpCop_Cop", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans 140 m around origin, nearest first, and returns the first ped that passes every
        /// check below. That ped is added to processedGang and reserved for 12000 before it is
        /// returned. The result is null when origin is missing or dead, or when no ped qualifies.
        /// </summary>
        private Ped ClaimNearbyPed(Ped origin, HashSet<int> processedGang)
        {
            // The filter is built before origin is validated. It reads Ped.Handle only when the
            // query runs, which is after the check below.
            var nearby = new NearbyPedFilter { Ped = origin };
            if (origin == null || !origin.Exists() || origin.IsDead) return null;

            var peds = PedQuery.GetNearbyPeds(origin.Position, 140f)
                .Where(nearby.IsOtherFreePed)
                .OrderBy(p => origin.Position.DistanceTo(p.Position))
                .ToList();

            foreach (var gang in peds)
            {
                if (!IsFriendlyPed(gang)) continue;
                if (processedGang.Contains(gang.Handle)) continue;
                if (PedQuery.IsHandleReserved(gang.Handle)) continue;

                // pedCooldowns holds a GameTime deadline. A ped paired at 100000 gets 160000 from
                // TryPairPeds and is skipped until then.
                if (pedCooldowns.TryGetValue(gang.Handle, out var until))
                {
                    if (Game.GameTime < until) continue;
                }

                // Passengers are skipped. Peds on foot and drivers get past this line.
                if (gang.IsInVehicle() && gang.SeatIndex != VehicleSeat.Driver) continue;
                if (IsInSuitableVehicle(gang)) continue;

                // The filter above tested PedQuery.ActiveInteractions, while this tests
                // PedQuery.gyi. A ped must be free in both.
                if (PedQuery.IsInInteraction(gang, PedQuery.gyi))
                {
                    DebugUtils.Log(config, string.Format(StringTable.kB(), gang.Handle));
                    continue;
                }

                processedGang.Add(gang.Handle);
                PedQuery.Reserve(gang.Handle, 12000);
                DebugUtils.Log(config, $"COP/TA counter {gang.Handle} engaging while original NPC handles the player");
                return gang;
            }

            return null;
        }

        /// <summary>
        /// Rejects a leader that is missing, dead, the player or IsHostilePed, and a counterPed
        /// that is missing or dead. Success is judged by finding the started interaction, not by
        /// TryStartInteraction's return value. Once both peds are valid, the leader is always
        /// dropped from pedBehaviors and counterPed's reservation released, whether pairing worked
        /// or not.
        /// </summary>
        private bool TryPairPeds(Ped leader, Ped counterPed, HashSet<int> processedGang, InteractionDefinition def, out Interaction copInteraction)
        {
            copInteraction = null;
            if (leader == null || !leader.Exists() || leader.IsDead) return false;
            if (leader.IsPlayer) return false;
            if (IsHostilePed(leader)) return false;

            if (counterPed == null || !counterPed.Exists() || counterPed.IsDead) return false;

            // Both peds lose their current tasks and have events blocked through both the property
            // and the native. This keeps ambient reactions from overriding the interaction about
            // to start.
            counterPed.Task.ClearAll();
            counterPed.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, counterPed.Handle, true);
            leader.Task.ClearAll();
            leader.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leader.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, leader.Handle, 0);
            var groupA = PedQuery.GetGangId(config, counterPed);
            var groupB = PedQuery.GetGangId(config, leader);

            TryStartInteraction(counterPed, leader, groupA, groupB, def);

            // counterPed is passed first and leader second, matching the LeaderA/LeaderB order
            // that FindActiveInteraction requires.
            copInteraction = FindActiveInteraction(counterPed, leader, def?.Name ?? StringTable.kC());
            if (copInteraction != null)
            {
                copInteraction.InitialLeaderDistance = -1f;
                // The 60000 deadline is what ClaimNearbyPed checks against Game.GameTime.
                pedCooldowns[counterPed.Handle] = Game.GameTime + 60000;
            }

            pedBehaviors.Remove(leader.Handle);
            PedQuery.ReleaseHandle(counterPed.Handle);
            DebugUtils.Log(config, $"COP/TA counter issued for ped={leader.Handle}, counterPed={counterPed.Handle}");
            return copInteraction != null;
        }

        /// <summary>
        /// Walks PedQuery.gyi from the end, so the most recently added match wins when there are
        /// duplicates. The name is compared without regard to case. Both leaders must still exist
        /// and be in the exact copPed→targetPed order, so a swapped pair is not matched.
        /// </summary>
        private Interaction FindActiveInteraction(Ped copPed, Ped targetPed, string actionName)
        {
            if (copPed == null || !copPed.Exists() || targetPed == null || !targetPed.Exists()) return null;

            for (int i = PedQuery.gyi.Count - 1; i >= 0; i--)
            {
                var existing = PedQuery.gyi[i];
                if (existing == null) continue;
                if (!string.Equals(existing.InteractionName, actionName, StringComparison.OrdinalIgnoreCase)) continue;
                if (existing.LeaderA == null || !existing.LeaderA.Exists()) continue;
                if (existing.LeaderB == null || !existing.LeaderB.Exists()) continue;

                var samePair = existing.LeaderA.Handle == copPed.Handle && existing.LeaderB.Handle == targetPed.Handle;
                if (!samePair) continue;

                return existing;
            }
            return null;
        }

        /// <summary>
        /// Returns the nearest ped within 80 m that passes IsFriendlyPed, keeping the earlier ped
        /// on ties. The result is null when none qualifies.
        /// </summary>
        private Ped FindClosestPed(Ped origin)
        {
            if (origin == null || !origin.Exists()) return null;
            Ped best = null;
            float bestDist = float.MaxValue;
            foreach (var m in PedQuery.GetNearbyPeds(origin.Position, 80f))
            {
                if (!IsFriendlyPed(m)) continue;
                float d = origin.Position.DistanceTo(m.Position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = m;
                }
            }
            return best;
        }

        /// <summary>
        /// Does not make the ped follow anyone. It clears tasks, blocks events, holds the ped still
        /// for 7000 and plays one random line. A missing, dead or IsHostilePed ped is left alone.
        /// </summary>
        private void OrderPedToFollow(Ped gangMember, Ped cop)
        {
            if (gangMember == null || !gangMember.Exists() || gangMember.IsDead) return;
            if (IsHostilePed(gangMember)) return;
            gangMember.Task.ClearAll();
            gangMember.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, gangMember.Handle, true);

            if (cop != null && cop.Exists() && !cop.IsDead)
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, gangMember.Handle, cop.Handle, 7000, 2048, 3);

            gangMember.Task.StandStill(7000);
            string[] lines = { "FIGHT_FIGHT", "INTIMIDATE_GENERIC", "GENERIC_INSULT_HIGH", "BLOCKED_GENERIC" };
            // random.Next(4) gives an index from 0 to 3, so each of the four lines is equally
            // likely.
            PedSpeech.PlaySpeech(gangMember, lines[random.Next(lines.Length)], StringTable.kF());
        }

        /// <summary>
        /// Collects the living leaders and both ally lists, skips players, and gives each ped a
        /// look target. The target is a random choice among up to three nearby friendly peds, or
        /// fallbackCop when none is within 45 m. A ped listed twice is ordered twice, and the
        /// second order replaces the first because each order clears tasks.
        /// </summary>
        private void OrderAlliesToFollow(Interaction interaction, Ped fallbackCop)
        {
            if (interaction == null) return;

            var peds = new List<Ped>();
            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && !interaction.LeaderA.IsDead) peds.Add(interaction.LeaderA);
            if (interaction.LeaderB != null && interaction.LeaderB.Exists() && !interaction.LeaderB.IsDead) peds.Add(interaction.LeaderB);
            peds.AddRange(interaction.AlliesA.Where(a => a != null && a.Ped != null && a.Ped.Exists() && !a.Ped.IsDead).Select(a => a.Ped));
            peds.AddRange(interaction.AlliesB.Where(a => a != null && a.Ped != null && a.Ped.Exists() && !a.Ped.IsDead).Select(a => a.Ped));

            foreach (var ped in peds.Where(ped => ped != null && ped.Exists() && !ped.IsPlayer))
            {
                var cover = PickRandomNearbyPed(ped, 45f) ?? fallbackCop;
                OrderPedToFollow(ped, cover);
            }
        }

        /// <summary>
        /// Takes the up to three closest matching peds and picks one uniformly. With two candidates
        /// the index is 0 or 1. The result is null when none is in radius.
        /// </summary>
        private Ped PickRandomNearbyPed(Ped origin, float radius)
        {
            var filter = new LivePedDistance { Owner = this, Ped = origin };
            if (origin == null || !origin.Exists()) return null;
            var candidates = PedQuery.GetNearbyPeds(origin.Position, radius)
                .Where(filter.IsLiveNearbyPed)
                .OrderBy(p => origin.Position.DistanceTo(p.Position))
                .Take(3)
                .ToList();

            if (candidates.Count == 0) return null;
            return candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Busy means either leader passes IsArmed, or phase is Menace, Aiming or Combat. It also
        /// means a running XML scenario whose current step is one of the six listed types.
        /// </summary>
        private bool IsInteractionBusy(Interaction interaction)
        {
            if (interaction == null) return false;
            if (IsArmed(interaction.LeaderA) || IsArmed(interaction.LeaderB)) return true;

            var scenarioStep = "NONE";
            if (interaction.UseXmlScenario && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
            {
                var ctx = interaction.SceneExecutor.Context;
                // The bounds check keeps an index at or past Steps.Count from throwing once a
                // scenario has moved beyond its last step.
                if (ctx != null && ctx.Definition != null && ctx.CurrentStepIndex >= 0 && ctx.CurrentStepIndex < ctx.Definition.Steps.Count)
                    scenarioStep = (ctx.Definition.Steps[ctx.CurrentStepIndex]?.Type ?? "NONE").ToUpperInvariant();
            }
            if (scenarioStep == "CONFRONT" || scenarioStep == "AIM" || scenarioStep == "STRUGGLE" || scenarioStep == "WRESTLE" || scenarioStep == "COVER" || scenarioStep == "SHOOT")
                return true;

            if (interaction.Phase == Phase.Menace ||
                interaction.Phase == Phase.Aiming ||
                interaction.Phase == Phase.Combat)
                return true;

            return false;
        }

        private static bool IsValidInteraction(Interaction interaction)
        {
            return PedQuery.AreAnyNPCsInActiveCombat(interaction);
        }

        private static bool IsSpecialInteractionName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return string.Equals(name, "Cop", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, ExcludedName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "NormalCop_Cop", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "OpCop_Cop", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for any name IsSpecialInteractionName accepts. Otherwise it is true when the rule's
        /// scenario file is named cop_patrol, ignoring folder and extension, so
        /// "Scenarios/cop_patrol.xml" matches.
        /// </summary>
        private static bool IsScenarioInteraction(Interaction interaction)
        {
            if (interaction == null) return false;
            if (IsSpecialInteractionName(interaction.InteractionName)) return true;
            var scenarioFile = interaction.RuleDef?.ScenarioFile;
            return !string.IsNullOrWhiteSpace(scenarioFile)
                && string.Equals(Path.GetFileNameWithoutExtension(scenarioFile), "cop_patrol", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value from cancelDef wins when non-empty. Otherwise the first non-empty value among
        /// cancel conditions of conditionType is used. The result is null when neither gives one,
        /// or when conditionType is empty.
        /// </summary>
        private string GetConditionString(Interaction interaction, string conditionType, ConditionDef cancelDef = null)
        {
            string raw = cancelDef?.GetString(StringTable.kj(), StringTable.IQ());
            if (!string.IsNullOrEmpty(raw)) return raw;
            if (interaction?.RuleDef?.CancelConditions == null || string.IsNullOrEmpty(conditionType)) return null;
            foreach (var c in interaction.RuleDef.CancelConditions)
            {
                if (c == null || !string.Equals(c.Type, conditionType, StringComparison.OrdinalIgnoreCase)) continue;
                var r = c.GetString(StringTable.kj(), StringTable.IQ());
                if (!string.IsNullOrEmpty(r)) return r;
            }
            return null;
        }

        /// <summary>
        /// Finds the first definition with this action type. If cancelDef names a SourceRef or
        /// SourcePos, the whole job passes to StartPairedInteraction. Otherwise it picks a leader
        /// and pairs it with the nearest armed outsider within 30 m. The result is true only when
        /// that pairing returns an interaction.
        /// </summary>
        private bool TryStartInteraction(Interaction interaction, string actionType, ConditionDef cancelDef = null)
        {
            if (interaction == null || string.IsNullOrWhiteSpace(actionType)) return false;

            var def = config.Interactions.FirstOrDefault(d =>
                d.ActionDefs != null && d.ActionDefs.Any(a => string.Equals(a.Type, actionType, StringComparison.OrdinalIgnoreCase)));
            if (def == null) { DebugUtils.Log(config, $"ActionDef skipped: no configured ActionDef type {actionType}."); return false; }
            var sourceRef = cancelDef?.GetString("SourceRef", StringTable.IQ());
            var sourcePos = cancelDef?.GetString("SourcePos", StringTable.IQ());
            if (!string.IsNullOrWhiteSpace(sourceRef) || !string.IsNullOrWhiteSpace(sourcePos))
                return StartPairedInteraction(interaction, def, cancelDef, sourceRef, sourcePos);

            // Leader is LeaderA when friendly, else LeaderB, else the first AlliesA ped that
            // passes IsFriendlyPed.
            var leader = IsFriendlyPed(interaction.LeaderA) ? interaction.LeaderA
                : (IsFriendlyPed(interaction.LeaderB) ? interaction.LeaderB
                    : interaction.AlliesA.Select(a => a.Ped).FirstOrDefault(IsFriendlyPed));
            if (leader == null || !leader.Exists() || leader.IsDead) return false;

            // Every current member is excluded so the leader is never paired with a ped from its
            // own interaction.
            var processed = new HashSet<int>();
            if (interaction.LeaderA != null && interaction.LeaderA.Exists()) processed.Add(interaction.LeaderA.Handle);
            if (interaction.LeaderB != null && interaction.LeaderB.Exists()) processed.Add(interaction.LeaderB.Handle);
            foreach (var a in interaction.AlliesA) if (a.Ped != null && a.Ped.Exists()) processed.Add(a.Ped.Handle);
            foreach (var a in interaction.AlliesB) if (a.Ped != null && a.Ped.Exists()) processed.Add(a.Ped.Handle);

            Ped best = null;
            float bestD = float.MaxValue;
            foreach (var p in PedQuery.GetNearbyPeds(leader.Position, 30f))
            {
                if (p == null || !p.Exists() || p.IsDead || p.IsPlayer) continue;
                if (processed.Contains(p.Handle)) continue;
                if (IsFriendlyPed(p)) continue;
                // Peds holding nothing or only a stun gun do not count as armed targets.
                if (p.Weapons.Current.Hash == WeaponHash.Unarmed || p.Weapons.Current.Hash == WeaponHash.StunGun) continue;
                float d = leader.Position.DistanceTo(p.Position);
                if (d < bestD) { bestD = d; best = p; }
            }

            if (best == null) return false;

            var groupLeader = PedQuery.GetGangId(config, leader);
            var groupTarget = PedQuery.GetGangId(config, best);
            var pair = TryStartInteraction(leader, best, groupLeader, groupTarget, def);
            DebugUtils.Log(config, $"ActionDef {actionType} applied {leader.Handle}->{best.Handle} applied={pair != null}");
            return pair != null;
        }

        private void TickGangWeaponSwap()
        {
            // With the feature off, or no config, all tasks are cancelled on every tick, not just
            // once.
            if (config == null || !config.GangWeaponSwap)
            {
                CancelAllTasks();
                return;
            }

            // Task updates run every tick. Only the ped sweep below is throttled.
            UpdateActiveTasks();
            var now = Game.GameTime;
            // nextWeaponSwapTime holds the next due time, throttling the sweep to once per 700 ms.
            if (now < nextWeaponSwapTime) return;
            nextWeaponSwapTime = now + 700;
            SwapGangWeapons();
        }

        /// <summary>
        /// After pruning, each hostile gang ped on foot moves between three states. Standing clears
        /// its marks. Down and in a reactive AI state flags it once. Down otherwise runs
        /// HandleDeadPedWeapon once per fall. For example, a ped that ragdolls is handled once,
        /// ignored while still down, and cleared on standing, so its next fall is handled again.
        /// </summary>
        private void SwapGangWeapons()
        {
            PruneTrackedPeds();
            var peds = World.GetAllPeds();
            if (peds == null) return;

            foreach (var ped in peds)
            {
                if (ped == null || !ped.Exists() || !IsHostileGangPed2(ped)) continue;
                // Peds in vehicles are skipped before any cleanup, so their marks stay until they
                // get out or PruneTrackedPeds finds them gone.
                if (ped.IsInVehicle()) continue;

                if (!IsPedIncapacitated(ped))
                {
                    if (fallMarkers.Remove(ped.Handle)) DebugUtils.Log(config, $"minigun {ped.Handle}");
                    flaggedPeds.Remove(ped.Handle);
                    continue;
                }

                // A dead ped never counts as reactive, so it always goes on to fall handling.
                if (!ped.IsDead && PedStateRegistry.MatchesState(ped, PredicateCache.Instance.IsReactiveAIState))
                {
                    // HashSet.Add is false when the handle is already flagged, so the log appears
                    // once per flagged spell.
                    if (!flaggedPeds.Add(ped.Handle)) continue;
                    DebugUtils.Log(config, string.Format(StringTable.km(), ped.Handle));
                    continue;
                }

                flaggedPeds.Remove(ped.Handle);
                // fallMarkers is a once-per-fall marker; the stored 1 carries no
                // value. HandleDeadPedWeapon runs once until the ped is seen standing again.
                if (!fallMarkers.ContainsKey(ped.Handle))
                {
                    fallMarkers[ped.Handle] = 1;
                    HandleDeadPedWeapon(ped);
                }
            }
        }

        /// <summary>
        /// Returns at once when all four collections are empty. Marker and flag entries are dropped
        /// once their ped no longer exists. A cooldown entry is kept only while its deadline is
        /// ahead and its ped exists. With a deadline of 5000 and now at 6000, the entry goes even
        /// if the ped is alive. Each loop walks a copied key list so entries can be removed during
        /// the loop.
        /// </summary>
        private void PruneTrackedPeds()
        {
            if (fallMarkers.Count == 0 && disarmCooldowns.Count == 0 &&
                claimCooldowns.Count == 0 && flaggedPeds.Count == 0) return;
            int now = Game.GameTime;
            foreach (var h in fallMarkers.Keys.ToList())
            {
                var p = Entity.FromHandle(h) as Ped;
                if (p == null || !p.Exists())
                    fallMarkers.Remove(h);
            }
            foreach (var h in disarmCooldowns.Keys.ToList())
            {
                if (now < disarmCooldowns[h])
                {
                    var p = Entity.FromHandle(h) as Ped;
                    if (p != null && p.Exists()) continue;
                }
                disarmCooldowns.Remove(h);
            }
            foreach (var h in claimCooldowns.Keys.ToList())
            {
                if (now < claimCooldowns[h])
                {
                    var p = Entity.FromHandle(h) as Ped;
                    if (p != null && p.Exists()) continue;
                }
                claimCooldowns.Remove(h);
            }
            foreach (var h in flaggedPeds.ToList())
            {
                var p = Entity.FromHandle(h) as Ped;
                if (p == null || !p.Exists())
                    flaggedPeds.Remove(h);
            }
        }

        /// <summary>
        /// A ragdolling ped counts as down, so a stumble that has not killed the ped still triggers
        /// fall handling.
        /// </summary>
        private static bool IsPedIncapacitated(Ped ped)
        {
            return ped.IsDead || Function.Call<bool>(Hash.IS_PED_RAGDOLL, ped.Handle);
        }

        /// <summary>
        /// Finds the running scene nearest to an ending interaction's leaders and hands that
        /// interaction's side-A peds to it, each on the side of its own gang.
        /// </summary>
        private sealed class CandidateSelector
        {
            /// <summary>
            /// Owner gives access to config for the range limit and the gang lookup.
            /// </summary>
            public InteractVScript Owner;

            /// <summary>The interaction being ended; it is never its own partner.</summary>
            public Interaction Exclude;

            /// <summary>Where the ended interaction's leaders stood.</summary>
            public Vector3 Center;

            /// <summary>The chosen partner scene.</summary>
            public Interaction Target;

            /// <summary>Handles of the peds handed to Target.</summary>
            public HashSet<int> Handles;

            /// <summary>
            /// Rises only together with Handles.Add, so after enrolment it equals Handles.Count.
            /// </summary>
            public int Count;

            /// <summary>Another interaction whose scene is running.</summary>
            internal bool IsRunningScenePartner(Interaction interaction)
            {
                return interaction != null && interaction != Exclude && interaction.UseXmlScenario
                    && interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning;
            }

            /// <summary>Distance from Center to the nearer living leader; MaxValue with neither.</summary>
            internal float GetLeaderDistance(Interaction interaction)
            {
                float distanceA = IsLive(interaction.LeaderA) ? interaction.LeaderA.Position.DistanceTo(Center) : float.MaxValue;
                float distanceB = IsLive(interaction.LeaderB) ? interaction.LeaderB.Position.DistanceTo(Center) : float.MaxValue;
                return Math.Min(distanceA, distanceB);
            }

            /// <summary>Within the ped scan radius, and never under 30 m.</summary>
            internal bool IsWithinRange(Interaction interaction)
            {
                // A PedScanRadius of 50 gives a 50 m limit. A radius of 10, or a null config,
                // gives 30 m.
                return GetLeaderDistance(interaction) <= Math.Max(Owner.config?.PedScanRadius ?? 0f, 30f);
            }

            /// <summary>
            /// Enlists the ped with Target's scene on the side of the ped's gang. A ped already
            /// handed on, or one the scene refuses, is not counted.
            /// </summary>
            internal bool TryAddAlly(Ped ped)
            {
                if (!IsLive(ped) || Handles.Contains(ped.Handle) || Target?.SceneExecutor == null)
                {
                    return false;
                }
                // The gang comes from PedQuery.GetPedGangId, not the GetGangId used for pairings.
                GangId gang = PedQuery.GetPedGangId(Owner.config, ped);
                if (!Target.SceneExecutor.EnrollFormerPlayerAsAlly(ped, gang))
                {
                    return false;
                }
                // The handle is recorded only on acceptance, so a ped the scene refused can be
                // tried again.
                Handles.Add(ped.Handle);
                Count++;
                return true;
            }

            private static bool IsLive(Ped ped)
            {
                return ped != null && ped.Exists() && !ped.IsDead;
            }
        }

        /// <summary>Keeps living peds other than Ped that no active interaction holds.</summary>
        private sealed class NearbyPedFilter
        {
            public Ped Ped;

            internal bool IsOtherFreePed(Ped ped)
            {
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && ped.Handle != Ped.Handle
                    && !PedQuery.IsInInteraction(ped, PedQuery.ActiveInteractions);
            }
        }

        /// <summary>Keeps the living law peds other than Ped.</summary>
        private sealed class LivePedDistance
        {
            public InteractVScript Owner;

            public Ped Ped;

            internal bool IsLiveNearbyPed(Ped ped)
            {
                // IsFriendlyPed is an instance method of the script, which is why Owner must be
                // set.
                return ped != null && ped.Exists() && !ped.IsDead && ped.Handle != Ped.Handle && Owner.IsFriendlyPed(ped);
            }
        }
    }
}
