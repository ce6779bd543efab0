/*
 * Assigns reactions from a team directive to that team's allied peds and drives each ped's state
 * machine, reaction choice, start delay, speech and weapon display. Apply walks the allies nearest
 * the leader first: it either reacts them at once through the private ApplyDirectiveToAlly or
 * parks them in the scene's PendingAllyRecruitments list. ProcessPendingRecruitments is meant to
 * be called repeatedly; it retries that list at most once per second and reacts the entries whose
 * native check now passes. Per-ped state machines, reaction usage counts and the team
 * heavy-reaction locks all live on the SceneContext, so repeated calls share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Native;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Configuration;
using GTA;
using InteractV.Helpers;
using InteractEngine.GTA.Fsm;
using Localization;
using Support;

namespace InteractV.Runtime
{
    public static class AllyDirector
    {
        /// <summary>
        /// One shared generator feeds the weighted reaction pick, the start-delay jitter and the
        /// speech rolls.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Applies a directive to the allies of the directive's team, nearest to the leader first.
        /// Allies that are not yet heading towards a living leader are queued for later recruitment.
        /// </summary>
        /// <param name="directive">Team and reaction options for this call.</param>
        /// <param name="context">Runtime scene object; used to locate leaders and the allied ped pool.</param>
        /// <param name="config">Loaded config for banks and gang loadouts.</param>
        /// <param name="interactions">Not used.</param>
        public static void Apply(AllyDirective directive, SceneContext context, Config config,  List<Interaction> interactions)
        {
            if (context?.Interaction == null) return;
            // Any team value other than TeamA selects the B-side allies and leader.
            var allies =
                directive.Team == StringTable.TeamA()
                    ? context.Interaction.AlliesA
                    : context.Interaction.AlliesB;

            if (allies == null) return;

            var leader =
                directive.Team == StringTable.TeamA()
                    ? context.Interaction.LeaderA
                    : context.Interaction.LeaderB;
            // When the leader is missing or dead, allies keep their list order and none are
            // queued.
            var leaderAlive = leader != null && leader.Exists() && !leader.IsDead;
            var orderedAllies = allies.ToList();
            if (leaderAlive)
            {
                // A null ally or ped sorts last through float.MaxValue, so the nearest allies get
                // the smallest spacing index and start first.
                orderedAllies.Sort((a, b) =>
                {
                    var aDist = a?.Ped != null ? a.Ped.Position.DistanceTo(leader.Position) : float.MaxValue;
                    var bDist = b?.Ped != null ? b.Ped.Position.DistanceTo(leader.Position) : float.MaxValue;
                    return aDist.CompareTo(bDist);
                });
            }
            // This only increments when a reaction was actually assigned, so skipped or rejected
            // allies do not widen the gaps between the others.
            int assignedCount = 0;
            // These counts are fetched once and passed to every ally in this call, so a max-uses
            // cap is shared across the whole team pass.
            var usageCounts = context.GetAllyReactionUsageCounts(directive);
            foreach (var ally in orderedAllies)
            {
                if (ally?.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead) continue;

                // Leaders of both teams are never treated as allies, even if they appear in an
                // ally list.
                if (ally.Ped.Handle == context.Interaction.LeaderA?.Handle) continue;
                if (ally.Ped.Handle == context.Interaction.LeaderB?.Handle) continue;
                if (ally.Ped.IsInVehicle()) continue;
                // A ped listed in both ally lists is handled only by team A directives.
                if (directive.Team == StringTable.TeamB()
                    && context.Interaction.AlliesA.Any(a => a.Ped != null && a.Ped.Handle == ally.Ped.Handle)) continue;
                // Allies flagged ImmediateActor skip this check. Others for which the native check
                // against the leader fails are queued rather than reacted now.
                if (leaderAlive && !ally.ImmediateActor
                    && !Function.Call<bool>((Hash)0xFCDFF7B72D23A1AC, ally.Ped.Handle, leader.Handle, 17))
                {
                    // This avoids a second queue entry for the same ped in the same step. An entry
                    // from an earlier step may still exist until the next pruning pass.
                    if (!context.PendingAllyRecruitments.Any(entry => entry.Ally?.Ped?.Handle == ally.Ped.Handle && entry.StepIndex == context.CurrentStepIndex))
                    {
                        context.PendingAllyRecruitments.Add(new PendingAllyRecruitment
                        {
                            Ally = ally,
                            Directive = directive,
                            Leader = leader,
                            StepIndex = context.CurrentStepIndex
                        });
                    }
                    continue;
                }

                if (ApplyDirectiveToAlly(ally, directive, context, config, assignedCount, usageCounts))
                    assignedCount++;
            }
        }

        public static void ProcessPendingRecruitments(SceneContext context, Config config)
        {
            if (context?.PendingAllyRecruitments == null || context.PendingAllyRecruitments.Count == 0) return;
            // Throttled by game time. For example, a check at 20000 ms pushes the next allowed
            // check to 21000 ms.
            if (Game.GameTime < context.PendingRecruitNextCheck) return;
            context.PendingRecruitNextCheck = Game.GameTime + 1000;

            var pending = context.PendingAllyRecruitments;
            // This drops entries whose ally or leader is gone or dead, or whose step has passed,
            // so the loop below can dereference both peds without null checks.
            pending.RemoveAll(entry =>
                entry.Ally?.Ped == null
                || !entry.Ally.Ped.Exists()
                || entry.Ally.Ped.IsDead
                || entry.Leader == null
                || !entry.Leader.Exists()
                || entry.Leader.IsDead
                || entry.StepIndex != context.CurrentStepIndex);
            if (pending.Count == 0) return;

            pending.Sort((a, b) =>
            {
                var aDist = a.Ally.Ped.Position.DistanceTo(a.Leader.Position);
                var bDist = b.Ally.Ped.Position.DistanceTo(b.Leader.Position);
                return aDist.CompareTo(bDist);
            });

            var readyEntries = new List<PendingAllyRecruitment>();
            // The loop walks backwards so RemoveAt keeps the remaining indices valid. Ready
            // entries are therefore collected farthest first.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var entry = pending[i];
                if (Function.Call<bool>((Hash)0xFCDFF7B72D23A1AC, entry.Ally.Ped.Handle, entry.Leader.Handle, 17))
                {
                    readyEntries.Add(entry);
                    pending.RemoveAt(i);
                }
            }

            // The reversal restores nearest-first order, so the closest ready ally gets spacing
            // index 0.
            readyEntries.Reverse();

            int index = 0;
            foreach (var entry in readyEntries)
            {
                // Counts are fetched per entry because entries can carry different directives.
                var usageCounts = context.GetAllyReactionUsageCounts(entry.Directive);
                if (ApplyDirectiveToAlly(entry.Ally, entry.Directive, context, config, index, usageCounts))
                    index++;
            }
        }

        /// <summary>Same as ApplyDirectiveToAlly(Ally, AllyDirective, SceneContext, Config).</summary>
        internal static bool TryReact(Ally ally, AllyDirective directive, SceneContext context, Config config)
        {
            return ApplyDirectiveToAlly(ally, directive, context, config);
        }

        internal static bool ApplyDirectiveToAlly(Ally ally, AllyDirective directive, SceneContext context, Config config)
        {
            // Public entry point for a single ped. Spacing index 0 means any delay comes from
            // random jitter alone, unless the ped acts immediately.
            if (ally?.Ped == null || !ally.Ped.Exists() || directive == null || context == null) return false;

            var usageCounts = context.GetAllyReactionUsageCounts(directive);
            return ApplyDirectiveToAlly(ally, directive, context, config, 0, usageCounts);
        }

        private static bool ApplyDirectiveToAlly(Ally ally, AllyDirective directive, SceneContext context, Config config, int spacingIndex,
            Dictionary<AllyReactionType, int> usageCounts)
        {
            // Machines are keyed by the ped handle as a string, created lazily and reused on later
            // directives for the same ped.
            var machineKey = ally.Ped.Handle.ToString();
            if (!context.StateMachines.ContainsKey(machineKey))
                context.StateMachines[machineKey] = new PedStateMachine(ally.Ped, context, StringTable.AllyMachineTag());

            var machine = context.StateMachines[machineKey];
            Function.Call(Hash.SET_PED_CONFIG_FLAG, ally.Ped.Handle, 128, false);
            var options = directive.Options;
            // While team A's machine is in AmbulanceStates.FollowState, COP_PREPARE_TRANSPORT
            // options (and null options) are removed. If nothing remains, PickWeighted returns
            // null and the call fails.
            if (context.GetMachine(StringTable.TeamA())?.CurrentState is global::AmbulanceStates.FollowState)
                options = directive.Options?.Where(o => o != null && o.Type != AllyReactionType.COP_PREPARE_TRANSPORT).ToList();
            var option = PickWeighted(options, usageCounts);
            if (option == null) return false;

            // The weapon is drawn before the state checks below, so it happens even when this
            // method later returns false.
            var target = option.GetParam(StringTable.DrawWeaponParamKey(), StringTable.DrawWeaponParamDefault());
            if (string.Equals(target, StringTable.DrawWeaponParamValue(), StringComparison.OrdinalIgnoreCase))
                GiveVisibleWeapon(ally.Ped, directive.Team, context, config);

            // A COP_TACTICAL option aimed at a ped already in SuspectCombatState bypasses both
            // busy checks and is applied with no delay.
            var isTacticalCover = machine.CurrentState is global::Interactions.SuspectCombatState
                                  && option.Type == AllyReactionType.COP_TACTICAL;
            // While the current state is unfinished, a blocking state or one that already matches
            // the chosen reaction rejects the new one.
            if (!machine.IsStateDone())
            {
                if (!isTacticalCover && machine.CurrentState != null && machine.CurrentState.IsBlocking)
                    return false;

                if (!isTacticalCover && IsSameReaction(machine.CurrentState, option.Type))
                    return false;
            }

            var resolvedType = option.Type;
            // THREATEN and MENACE share a per-team lock. The first ped to get one sets a 5000 ms
            // lock, and others on that side fall back to STARE until it expires. For example, a
            // lock set at 10000 ms turns a threat at 12000 ms into a stare.
            if (option.Type == AllyReactionType.THREATEN || option.Type == AllyReactionType.MENACE)
            {
                // The ped's own membership in AlliesA decides the side only when the team is
                // neither TeamA nor TeamB.
                var isTeamA = directive.Team == StringTable.TeamA()
                              || (directive.Team != StringTable.TeamB()
                                  && context.Interaction.AlliesA.Any(a =>
                                      a.Ped != null && a.Ped.Handle == ally.Ped.Handle));
                var lockUntil = isTeamA
                    ? context.Interaction.HeavyLockA
                    : context.Interaction.HeavyLockB;
                if (lockUntil > Game.GameTime)
                {
                    resolvedType = AllyReactionType.STARE;
                }
                else if (isTeamA)
                {
                    context.Interaction.HeavyLockA = Game.GameTime + 5000;
                }
                else
                {
                    context.Interaction.HeavyLockB = Game.GameTime + 5000;
                }
            }

            // The downgraded option is bare and carries none of the original parameters.
            var resolvedOption = resolvedType != option.Type
                ? new AllyReactionOption { Type = resolvedType }
                : option;
            var newState = ReactionStateFactory.CreateReactionState(resolvedOption.Type, ally.Ped, context, config, resolvedOption);
            if (newState == null) return false;
            var prepareState = newState as global::AmbulanceStates.PrepareTransportState;
            if (prepareState != null)
            {
                // The directive's own COP_TACTICAL option is preferred, so its parameters carry
                // into the follow-up state.
                var tacticalOption = directive.Options?.FirstOrDefault(o => o != null && o.Type == AllyReactionType.COP_TACTICAL)
                                     ?? new AllyReactionOption { Type = AllyReactionType.COP_TACTICAL };

                prepareState.SetOnComplete(() =>
                {
                    if (ally.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead) return;
                    // This guard ensures that once another state has replaced the transport
                    // preparation, its completion does not overwrite it.
                    if (machine.CurrentState != prepareState) return;

                    var tactical = ReactionStateFactory.CreateReactionState(
                        AllyReactionType.COP_TACTICAL,
                        ally.Ped,
                        context,
                        config,
                        tacticalOption);
                    if (tactical == null) return;

                    machine.SetState(tactical);
                    DebugUtils.Log(config, string.Format(StringTable.TacticalSwitchLogFormat(), ally.Ped.Handle));
                });
            }

            // Only capped options are counted. The count goes to the picked type even when it was
            // downgraded to STARE.
            if (option.GetInt(StringTable.MaxUsesParamKey(), 0) > 0 && usageCounts != null)
            {
                int existing = usageCounts.TryGetValue(option.Type, out var value) ? value : 0;
                usageCounts[option.Type] = existing + 1;
            }

            // For example, spacing index 2 with a jitter of 700 gives 1000 + 700 = 1700 ms before
            // the state starts.
            var delayMs = spacingIndex * 500;
            var jitterMs = rng.Next(0, 1500);
            var initialDelayMs = (isTacticalCover || ally.ImmediateActor) ? 0 : (delayMs + jitterMs);
            machine.SetStateDelayed(newState, initialDelayMs);
            GangBlips.UpdateAllyBlip(ally, directive.Team == StringTable.TeamA(), config);

            // Lines queued for an earlier reaction are cleared so they do not play over the new
            // one.
            machine.ClearSpeechQueue();
            if (option.SpeechSchedule != null)
            {
                foreach (var entry in option.SpeechSchedule)
                {
                    // A roll from 0 to 99 is compared with Chance. With Chance 30, the entry plays
                    // on rolls 0 through 30.
                    if (rng.Next(0, 100) > entry.Chance) continue;
                    var lines = PedSpeech.GetSpeeches(config, entry.BankName);
                    if (lines == null || lines.Length == 0) continue;

                    var line = lines[rng.Next(lines.Length)];
                    // The speech delay includes the state's start delay, so lines are timed from
                    // when the reaction actually begins, plus up to 499 ms of extra spread.
                    var totalDelay = entry.Delay + initialDelayMs + rng.Next(0, 500);
                    machine.AddSpeech(totalDelay, line);
                }
            }

            return true;
        }

        private static void GiveVisibleWeapon(GTA.Ped ped, string team, SceneContext context, Config config)
        {
            if (ped == null || !ped.Exists() || context?.Interaction == null) return;

            // If the ped is unarmed, the loadout of the team's gang is applied first. A team not
            // equal to TeamB (ignoring case) uses GangA.
            var currentWeapon = ped.Weapons.Current.Hash;
            if (currentWeapon == WeaponHash.Unarmed)
            {
                var gang = string.Equals(team, StringTable.TeamB(), StringComparison.OrdinalIgnoreCase)
                    ? context.Interaction.GangB
                    : context.Interaction.GangA;

                if (config?.GangLoadouts != null && config.GangLoadouts.TryGetValue(gang, out var profile))
                {
                    PedUtils.ApplyLoadout(ped, profile, false, null);
                }

                currentWeapon = ped.Weapons.Current.Hash;
            }

            // A ped that is still unarmed after the loadout is left as is.
            if (currentWeapon == WeaponHash.Unarmed) return;

            Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, (uint)currentWeapon, true);
            Function.Call(Hash.SET_PED_CURRENT_WEAPON_VISIBLE, ped.Handle, true, false, false, false);
        }

        private static AllyReactionOption PickWeighted(List<AllyReactionOption> options, Dictionary<AllyReactionType, int> usageCounts)
        {
            if (options == null || options.Count == 0) return null;

            // Options with a positive max-uses value take priority. The first such option with
            // uses left is returned outright, ignoring Chance weights.
            if (usageCounts != null)
            {
                foreach (var option in options)
                {
                    int maxUsage = option.GetInt(StringTable.MaxUsesParamKey(), 0);
                    if (maxUsage <= 0) continue;

                    int used = usageCounts.TryGetValue(option.Type, out var count) ? count : 0;
                    if (used < maxUsage)
                        return option;
                }
            }

            // Uncapped options always stay in the pool. Capped ones stay only while their count is
            // below the cap.
            var pool = options.Where(o =>
            {
                int maxUsage = o.GetInt(StringTable.MaxUsesParamKey(), 0);
                if (maxUsage <= 0 || usageCounts == null) return true;

                int used = usageCounts.TryGetValue(o.Type, out var count) ? count : 0;
                return used < maxUsage;
            }).ToList();

            if (pool.Count == 0) return null;

            var total = pool.Sum(o => o.Chance);
            if (total <= 0) return null;

            // This is a weighted pick on the cumulative Chance sum. With Chances 30 and 70 the
            // total is 100, and a roll of 45 passes 30 but falls below 100, so the second option
            // wins.
            var weightedRoll = rng.Next(0, total);
            var accum = 0;
            foreach (var option in pool)
            {
                accum += option.Chance;
                if (weightedRoll < accum)
                    return option;
            }

            // This is reached only if no cumulative sum exceeded the roll, which can happen when
            // some Chance values are negative.
            return pool.LastOrDefault();
        }

        private static bool IsSameReaction(InteractEngine.GTA.Fsm.StateBase state, AllyReactionType type)
        {
            // Maps each running state type to the reaction that would create it. A FollowState
            // counts as both APPROACH and PURSUE, and a TauntState never counts as
            // COP_CROWD_CONTROL.
            if (state == null) return false;

            if (state is global::Interactions2.FollowTargetState && type == AllyReactionType.HOLD) return true;
            if (state is global::Interactions.CountdownState && type == AllyReactionType.SPEAK) return true;
            if (state is global::Interactions2.WanderState && type == AllyReactionType.WANDER) return true;
            if (state is global::Interactions.FollowState && type == AllyReactionType.APPROACH) return true;
            if (state is global::Interactions.FollowState && type == AllyReactionType.PURSUE) return true;
            if (state is global::Interactions2.BystanderReaction && type == AllyReactionType.SHOVE) return true;
            if (state is global::Interactions2.HeadbuttTakedownState && type == AllyReactionType.HEADBUTT) return true;
            if (state is global::Interactions.PursueTargetState && type == AllyReactionType.COP_TACTICAL) return true;
            if (state is global::Interactions.VehicleTransportState2 && type == AllyReactionType.COP_ENTER_TRANSPORT) return true;
            if (state is global::AmbulanceStates.PrepareTransportState && type == AllyReactionType.COP_PREPARE_TRANSPORT) return true;
            if (state is global::Taunts.TauntState && type == AllyReactionType.GANG_CROWD_CONTROL) return true;
            if (state is global::Interactions.AllyFollowState && !(state is global::Taunts.TauntState) && type == AllyReactionType.COP_CROWD_CONTROL) return true;

            return false;
        }
    }
}
