/*
 * Builds the state object a ped will run, either for an ally reaction type or for a scripted actor
 * action, and remembers the most recent state per ped. CreateReactionState works out which side
 * the ped is on, picks a target (usually the opposing leader) and, for some types, a nearest or
 * random member in range, then maps the reaction type to a concrete state with defaults that
 * reaction parameters can override. CreateStateForAction tries a plugin first and then a chain of
 * four factories, falling back to a countdown state. Both record their result in a handle-keyed
 * map, which GetAllyCop reads back when the RUSH reaction needs a ped's current combat focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Plugin;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Enums;
using Interactions;
using Interactions2;
using AnimationStates;
using Taunts;
using AmbulanceStates;
using ActionDispatch;
using App.PhoneSettings;
using App.Hostage;
using Localization;
using StateBase = InteractEngine.GTA.Fsm.StateBase;

namespace Support
{
    /// <summary>
    /// 共通状態ファクトリ
    /// AllyReactionType および ActorAction のタイプに対応する State を生成・取得する
    /// </summary>
    internal static class ReactionStateFactory
    {
        /// <summary>
        /// Latest state built for each ped, keyed by ped handle. A new registration for the same
        /// handle replaces the old one. GetAllyCop reads it, and ClearStates empties it.
        /// </summary>
        private static readonly Dictionary<int, StateBase> _managedStates = new Dictionary<int, StateBase>();

        /// <summary>
        /// 同じ陣営の生存メンバーから、6m 以内で最も近い個体を返す
        /// </summary>
        private static Ped GetAllyLocationTarget(Ped ped, SceneContext context, bool isActorA)
        {
            // Searches the ped's own side, not the opposing one. The isActorA flag picks the list.
            var allies = isActorA ? context.Interaction.AlliesA : context.Interaction.AlliesB;
            Ped nearest = null;
            // Starts the best distance at 6 so only allies strictly closer than 6 are taken. With
            // allies at 4.5 and 7.0, the one at 4.5 wins. With allies only at 6.0 or farther, the
            // result is null.
            float nearestDist = 6f;
            foreach (var ally in allies)
            {
                // Skips null entries, despawned or dead peds, and the ped itself (compared by
                // handle).
                if (ally?.Ped == null || !ally.Ped.Exists() || ally.Ped.IsDead || ally.Ped.Handle == ped.Handle) continue;
                float d = ped.Position.DistanceTo(ally.Ped.Position);
                if (d < nearestDist)
                {
                    nearestDist = d;
                    nearest = ally.Ped;
                }
            }
            // Null when no living ally is within range. Callers fall back to the leader.
            return nearest;
        }

        /// <summary>
        /// AllyReactionType に応じた状態を生成し、登録する
        /// </summary>
        public static StateBase CreateReactionState(AllyReactionType type, Ped actor, SceneContext context, Config config, AllyReactionOption reactionDef = null)
        {
            var ped = actor;
            // Returns null without building or registering anything when the ped is gone or there
            // is no interaction. Callers must handle a null state.
            if (ped == null || !ped.Exists() || context == null || context.Interaction == null) return null;

            try
            {
                // Side membership is decided only by AlliesA. Any ped not found there is treated
                // as side B, including one that is in neither list.
                bool isActorA = context.Interaction.AlliesA.Any(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                var leader = isActorA ? context.Interaction.LeaderA : context.Interaction.LeaderB;
                // The opponent is the other side's leader. If it is missing or despawned, the
                // ped's own leader is used instead, so reactions that target the enemy may end up
                // aimed at a teammate or at null.
                var enemy = isActorA ? context.Interaction.LeaderB : context.Interaction.LeaderA;
                if (enemy == null || !enemy.Exists()) enemy = leader;
                // Lifetime passed to almost every state here. AUTO_REACT uses 100000 instead, and
                // the catch block uses 2000.
                const int duration = 10000;

                StateBase _st = null;

                switch (type)
                {
                    case AllyReactionType.AUTO_REACT:
                        {
                            // Uses the opposing leader directly, without the own-leader fallback
                            // that enemy gets, so the target can be null or despawned here.
                            var target = isActorA ? context.Interaction.LeaderB : context.Interaction.LeaderA;
                            InteractAI.Models.BehaviorProfile _dlgProfile = null;
                            string _dlgPhase = null;
                            if (reactionDef != null)
                            {
                                // Both the profile name and the phase default to the same
                                // StringTable value when the definition lacks them. The profile is
                                // only loaded when the name is non-empty.
                                string _dlgProfileName = reactionDef.GetParam(StringTable.BEU(), StringTable.IQ());
                                _dlgPhase = reactionDef.GetParam(StringTable.BEu(), StringTable.IQ());
                                if (!string.IsNullOrEmpty(_dlgProfileName))
                                {
                                    _dlgProfile = BehaviorProfileLoader.GetCached(_dlgProfileName);
                                }
                            }
                            // For a player-started encounter, the phase is replaced by the
                            // StringTable.BEV() phase, but only if a profile was loaded and it
                            // actually defines that phase. Otherwise the configured phase is kept.
                            if (context.Interaction.PlayerInitiatedBeef)
                            {
                                if (_dlgProfile?.GetPhase(StringTable.BEV()) != null)
                                {
                                    _dlgPhase = StringTable.BEV();
                                }
                            }
                            _st = new StateReactiveAI(ped, 100000, target, config, context.Interaction, _dlgProfile, _dlgPhase, null, 0);
                        }
                        break;

                    case AllyReactionType.SHOVE:
                        {
                            Ped shoveTarget = null;
                            // Without a definition, the comparison is null == "Opposed", which is
                            // false, so the target defaults to the enemy leader.
                            bool _isOpposed = reactionDef?.GetParam("ShoveTargetType", StringTable.IQ()) == "Opposed";
                            float _detectRange = reactionDef?.GetFloat("ShoveDetectRange", 5.0f) ?? 5.0f;
                            if (_isOpposed)
                            {
                                // 対立陣営の生存メンバーから検知範囲内の個体をランダムに選択
                                var isAllyA = context.Interaction.AlliesA.Any(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                                // Draws candidates from the opposing side's member list, not only
                                // its leader.
                                var opposedAllies = isAllyA ? context.Interaction.AlliesB : context.Interaction.AlliesA;
                                var candidates = new List<Ped>();
                                foreach (var oa in opposedAllies)
                                {
                                    if (oa.Ped != null && oa.Ped.Exists() && oa.Ped.IsAlive)
                                    {
                                        float d = oa.Ped.Position.DistanceTo(ped.Position);
                                        // Inclusive range check. A member exactly at the detect
                                        // range (default 5.0) still counts.
                                        if (d <= _detectRange) candidates.Add(oa.Ped);
                                    }
                                }
                                if (candidates.Count > 0)
                                {
                                    var guid = Guid.NewGuid();
                                    // Seeding from a fresh Guid gives a different pick on each
                                    // call, unlike the handle-seeded randoms elsewhere in this
                                    // method.
                                    var rnd = new System.Random(guid.GetHashCode());
                                    shoveTarget = candidates[rnd.Next(candidates.Count)];
                                }
                            }
                            else
                            {
                                shoveTarget = enemy;
                            }

                            // A target that is missing, despawned or outside the detect range
                            // leaves the ped in a plain countdown instead of the shove reaction.
                            if (shoveTarget != null && shoveTarget.Exists())
                            {
                                var tDist = shoveTarget.Position.DistanceTo(ped.Position);
                                if (tDist <= _detectRange)
                                {
                                    _st = new BystanderReaction(ped, duration, shoveTarget, config, false);
                                }
                                else
                                {
                                    _st = new CountdownState(ped, duration, false);
                                }
                            }
                            else
                            {
                                _st = new CountdownState(ped, duration, false);
                            }
                        }
                        break;

                    case AllyReactionType.HEADBUTT:
                        {
                            Ped headbuttTarget = null;
                            // Reads the same ShoveTargetType and ShoveDetectRange keys as SHOVE,
                            // so one definition drives both selection rules.
                            bool _isOpposed = reactionDef?.GetParam("ShoveTargetType", StringTable.IQ()) == "Opposed";
                            float _bfDetectRange = reactionDef?.GetFloat("ShoveDetectRange", 5.0f) ?? 5.0f;
                            if (_isOpposed)
                            {
                                var _isAllyA = context.Interaction.AlliesA.Any(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                                var _opposedAllies = _isAllyA ? context.Interaction.AlliesB : context.Interaction.AlliesA;
                                var _candidates = new List<Ped>();
                                foreach (var _oa in _opposedAllies)
                                {
                                    if (_oa.Ped != null && _oa.Ped.Exists() && _oa.Ped.IsAlive)
                                    {
                                        float _d = _oa.Ped.Position.DistanceTo(ped.Position);
                                        // Candidate list, inclusive range test and random pick
                                        // follow the same steps as SHOVE.
                                        if (_d <= _bfDetectRange) _candidates.Add(_oa.Ped);
                                    }
                                }
                                if (_candidates.Count > 0)
                                {
                                    var guid = Guid.NewGuid();
                                    var rnd = new System.Random(guid.GetHashCode());
                                    headbuttTarget = _candidates[rnd.Next(_candidates.Count)];
                                }
                            }
                            else
                            {
                                headbuttTarget = enemy;
                            }

                            if (headbuttTarget != null && headbuttTarget.Exists())
                            {
                                var hDist = headbuttTarget.Position.DistanceTo(ped.Position);
                                // The takedown state is only built when the chosen target is
                                // within range. Otherwise the ped idles for the duration.
                                if (hDist <= _bfDetectRange)
                                {
                                    _st = new HeadbuttTakedownState(ped, duration, headbuttTarget, config);
                                }
                                else
                                {
                                    _st = new CountdownState(ped, duration, false);
                                }
                            }
                            else
                            {
                                _st = new CountdownState(ped, duration, false);
                            }
                        }
                        break;

                    case AllyReactionType.APPROACH:
                        {
                            // Default follow distance is 5 plus the handle mod 4, which spreads
                            // peds out. For example, handle 1234 gives 1234 % 4 = 2, so 7.0. A
                            // definition without DistanceWalk falls back to the same handle-based
                            // value.
                            float distance = reactionDef != null ? reactionDef.GetFloat("DistanceWalk", 5.0f + (ped.Handle % 4)) : (5.0f + (ped.Handle % 4));
                            float approachSpeed = reactionDef != null ? reactionDef.GetFloat("ApproachSpeed", 1.0f) : 1.0f;
                            int scheduledDelay = -1;
                            if (reactionDef != null)
                            {
                                string schedStr = reactionDef.GetParam("DelayScheduledMs", StringTable.IQ());
                                // int.TryParse writes 0 on failure, so a non-blank value that is
                                // not a number becomes a fixed delay of 0. A blank value keeps -1,
                                // which means no schedule.
                                if (!string.IsNullOrWhiteSpace(schedStr)) int.TryParse(schedStr, out scheduledDelay);
                            }
                            var entryAll = isActorA ? context.Interaction.AlliesA : context.Interaction.AlliesB;
                            // Rank is the ped's index in its own side's list. A ped not in that
                            // list is treated as rank 0.
                            int myRank = entryAll.FindIndex(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                            if (myRank < 0) myRank = 0;
                            // Staggers departures 800 per rank plus jitter in [0, 600) that is
                            // fixed per handle, because the Random is seeded with the handle. Rank
                            // 2 therefore starts between 1600 and 2199. A parsed scheduled delay
                            // of 0 or more replaces this entirely.
                            int myDelay = (myRank * 800) + new System.Random(ped.Handle).Next(0, 600);
                            if (scheduledDelay >= 0) myDelay = scheduledDelay;

                            Ped approachTarget = enemy;
                            
                            // 対峙相手の中から最も近い敵を選択する
                            var enemies = isActorA ? context.Interaction.AlliesB : context.Interaction.AlliesA;
                            // The leader's distance is the starting best, so a side member
                            // replaces the leader only when strictly closer. When the enemy is
                            // missing, the best starts at MaxValue and any living opposing member
                            // will be chosen.
                            float closestDist = (enemy != null && enemy.Exists()) ? ped.Position.DistanceTo(enemy.Position) : float.MaxValue;
                            foreach(var e in enemies) {
                                if (e.Ped == null || !e.Ped.Exists() || e.Ped.IsDead) continue;
                                var d = ped.Position.DistanceTo(e.Ped.Position);
                                if (d < closestDist) {
                                    closestDist = d;
                                    approachTarget = e.Ped;
                                }
                            }
                            
                            // True only when the interaction's rule definition exists and requires
                            // line of sight. A null anywhere in the chain gives false.
                            bool dReq = context?.Interaction?.RuleDef?.RequireLos == true;
                            // Set from either of two definition flags, or from an approach speed
                            // above 1.4. Without a definition it is false regardless of speed,
                            // since speed is then 1.0.
                            bool ha = reactionDef != null && (reactionDef.GetBool("ApproachImmediateIfSameCell", false) || reactionDef.GetBool("ApproachImmediateIfSameInterior", false) || approachSpeed > 1.4f);
                            _st = new Interactions.FollowState(ped, duration, approachTarget, distance, approachSpeed, myDelay, dReq, ha, config);
                        }
                        break;

                    case AllyReactionType.COP_DRIVE_APPROACH:
                        {
                            float stopDistance = reactionDef != null ? reactionDef.GetFloat("StopDistance", 12.0f) : 12.0f;
                            // Stop distance defaults to 12.0 and can be overridden by
                            // StopDistance.
                            _st = new VehiclePursuitState(ped, duration, enemy, config, stopDistance);
                        }
                        break;

                    case AllyReactionType.PURSUE:
                        {
                            bool _enemyExited = context?.Interaction != null
                                && enemy != null && enemy.Exists()
                                && context.Interaction.ExitedActors.Contains(enemy.Handle);
                            // Follow mode is used only when the enemy still exists and its handle
                            // is listed in ExitedActors. Otherwise the ped fights the enemy in
                            // place.
                            if (_enemyExited)
                            {
                                // 相手が退場済みのため、追跡モードに移行して接近する
                                context.Interaction.IsPursuit = true;
                                var distancePursue = reactionDef != null ? reactionDef.GetFloat("DistanceWalk", 2.0f) : 2.0f;
                                var speedPursue = reactionDef != null ? reactionDef.GetFloat("ApproachSpeed", 1.0f) : 1.0f;
                                var pursueEntry = isActorA ? context.Interaction.AlliesA : context.Interaction.AlliesB;
                                int pursueRank = pursueEntry.FindIndex(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                                if (pursueRank < 0) pursueRank = 0;
                                // Tighter stagger than APPROACH: 400 per rank plus handle-seeded
                                // jitter in [0, 400). Rank 1 starts between 400 and 799.
                                int pursueDelay = (pursueRank * 400) + new System.Random(ped.Handle).Next(0, 400);
                                _st = new Interactions.FollowState(ped, duration, enemy, distancePursue, speedPursue, pursueDelay, false, true, config);
                            }
                            else
                            {
                                // Builds an action inline with one fixed parameter. The reaction
                                // definition's own parameters are not copied into it.
                                var pursueAction = new ActorAction { Type = StringTable.adx() };
                                pursueAction.Parameters[StringTable.wy()] = "Opposed";
                                _st = new ArmedCombatState(ped, duration, enemy, pursueAction, config, context?.Interaction);
                            }
                        }
                        break;

                    case AllyReactionType.IDLE:
                        _st = new CountdownState(ped, duration, false);
                        break;

                    case AllyReactionType.HOLD:
                        _st = new Interactions2.FollowTargetState(ped, duration, leader, enemy, config);
                        break;

                    case AllyReactionType.AIM:
                        // エイム用アクション（パラメータで上書き可能）
                        var aimActionDef = new ActorAction { Type = StringTable.kg() };
                        if (reactionDef != null && reactionDef.Parameters != null)
                        {
                            // Copies every reaction parameter into the aim action, overwriting
                            // keys of the same name.
                            foreach (var kv in reactionDef.Parameters) aimActionDef.Parameters[kv.Key] = kv.Value;
                        }
                        _st = new CombatTask(ped, duration, enemy, config, aimActionDef, context.Interaction);
                        break;

                    case AllyReactionType.VANDALISM:
                        {
                            // 器物を発見した場合は毀損する（それ以外はエイム）
                            var enemy2 = enemy;
                            var scanLength = reactionDef != null ? reactionDef.GetFloat("ScanLength", 12.0f) : 12.0f;
                            // Seeded with the handle, so the prop list order for a given ped
                            // repeats between calls.
                            var rnd = new System.Random(ped.Handle);
                            var vTargets = PropSearch.BuildTargetList(ped, enemy2, scanLength, rnd);
                            // A null or empty prop list makes the ped aim at the enemy instead,
                            // using a bare action without the definition's parameters.
                            if (vTargets != null && vTargets.Count > 0)
                            {
                                var gangId1 = PedQuery.ResolveGangId(config, ped);
                                var vCtx = new SpawnState();
                                vCtx.SetHasTarget(true);
                                vCtx.SetAttempts(ped.Handle);
                                vCtx.SetLastIndex(Game.GameTime);
                                // The handle mod 3 gives a phase offset of 0 to 2 for non-negative
                                // handles. The last two arguments of SetAttempts and SetLastIndex
                                // receive the handle and the current game time.
                                _st = new GangInteractState(ped, vTargets, gangId1, config, enemy2, false, false, vCtx, ped.Handle % 3); // 位相ジッタ設定
                            }
                            else
                            {
                                var aimActionDef2 = new ActorAction { Type = StringTable.kg() };
                                _st = new CombatTask(ped, duration, enemy2, config, aimActionDef2, context.Interaction);
                            }
                        }
                        break;

                    case AllyReactionType.COP_TACTICAL:
                        {
                            string[] phases = null;
                            if (reactionDef != null)
                            {
                                string strPhases = reactionDef.GetParam("Phases", StringTable.IQ());
                                if (!string.IsNullOrEmpty(strPhases))
                                {
                                    // The Phases value is only passed to PedSpeech.GetSpeeches
                                    // when it is non-empty. Otherwise phases stays null.
                                    phases = PedSpeech.GetSpeeches(config, strPhases);
                                }
                            }
                            string fillerClip = reactionDef != null ? reactionDef.GetParam("FillerClip", StringTable.IQ()) : null;
                            // Empty strings are turned into null so the state sees a single "no
                            // clip" value.
                            if (string.IsNullOrEmpty(fillerClip)) fillerClip = null;
                            
                            _st = new PursueTargetState(ped, duration, enemy, config, phases, fillerClip, null, false);
                        }
                        break;

                    case AllyReactionType.COP_ENTER_TRANSPORT:
                        {
                            // The transport vehicle may be null. It is passed through unchecked,
                            // with the enemy as driver.
                            GTA.Vehicle car = context.Interaction?.TransportVehicle;
                            Ped _driver = enemy;
                            _st = new VehicleTransportState2(ped, duration, car, _driver, context.Interaction, config);
                        }
                        break;

                    case AllyReactionType.COP_PREPARE_TRANSPORT:
                        {
                            // The wait value is read from the ApproachSpeed key, defaulting to
                            // 1.5.
                            float waitAfter = reactionDef != null ? reactionDef.GetFloat("ApproachSpeed", 1.5f) : 1.5f;
                            _st = new PrepareTransportState(ped, duration, enemy, context.Interaction, config, waitAfter);
                        }
                        break;

                    case AllyReactionType.COP_CROWD_CONTROL:
                        _st = new AllyFollowState(ped, duration, context.Interaction, config, false);
                        break;

                    case AllyReactionType.GANG_CROWD_CONTROL:
                        {
                            string _legalTemplates = reactionDef?.GetParam(StringTable.BEZ(), StringTable.IQ());
                            // Splits the list on comma, semicolon or pipe, trims each item and
                            // drops empties. For example, "a, b;;c|" gives ["a", "b", "c"]. A
                            // missing or blank value gives an empty array, not null.
                            string[] _names = string.IsNullOrWhiteSpace(_legalTemplates) ? new string[0]
                                : _legalTemplates.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                            _st = new TauntState(ped, duration, context.Interaction, config, _names);
                        }
                        break;

                    case AllyReactionType.COP_TASER:
                        {
                            // Fixed arguments 0 and 25; nothing here is read from the definition.
                            _st = new SuspectCombatState(ped, duration, enemy, config, 0, 25f);
                        }
                        break;

                    case AllyReactionType.SUSPECT_KNEEL:
                        {
                            string kneelActionType = reactionDef != null
                                ? reactionDef.GetParam(StringTable.adp(), StringTable.BEz())
                                : StringTable.BEz();
                            _st = new HandsUpState(ped, duration, kneelActionType, StringTable.BeA(), null);
                        }
                        break;

                    case AllyReactionType.SUSPECT_PRONE:
                        _st = new PassiveAnimationState(ped, duration);
                        break;

                    case AllyReactionType.SUSPECT_KNEEL_LOOP:
                        {
                            var _transport     = context.Interaction?.TransportVehicle;
                            // Nearby range defaults to 50 when the definition or the key is
                            // missing.
                            var _nearbyRange   = reactionDef?.GetFloat("NearbyRange", 50f) ?? 50f;
                            var _idleAnim      = reactionDef != null ? reactionDef.GetParam(StringTable.ado(), StringTable.qE()) : StringTable.qE();
                            var _suspectAction = reactionDef != null ? reactionDef.GetParam(StringTable.adp(), StringTable.BeB()) : StringTable.BeB();
                            _st = new ArrestTransportState2(ped, duration, _transport, _nearbyRange, _idleAnim, _suspectAction, null, true, false, false, null);
                        }
                        break;

                    case AllyReactionType.SUSPECT_STANDUP:
                        {
                            string sf_anim = reactionDef != null ? reactionDef.GetParam("Anim", StringTable.IQ()) : StringTable.IQ();
                            // Each of the three strings falls back to its own StringTable default,
                            // both when the definition is absent and when the key is missing.
                            string resumeAction = reactionDef != null ? reactionDef.GetParam(StringTable.ado(), StringTable.BeA()) : StringTable.BeA();
                            string kneelAction = reactionDef != null ? reactionDef.GetParam(StringTable.adp(), StringTable.Beb()) : StringTable.Beb();
                            _st = new HandsUpState2(ped, duration, sf_anim, resumeAction, kneelAction, null);
                        }
                        break;

                    case AllyReactionType.RUSH:
                        {
                            // Prefers the focus of this ped's current combat state, whether it was
                            // registered here or sits on its ally entry. Only when that is absent
                            // or dead does it go for the enemy leader.
                            Ped threatTarget = GetAllyCop(ped, context);
                            if (threatTarget == null || !threatTarget.Exists() || threatTarget.IsDead) threatTarget = enemy;

                            _st = new ArmedCombatState(ped, duration, threatTarget, new ActorAction { Type = StringTable.kh() }, config, context?.Interaction);
                        }
                        break;

                    case AllyReactionType.MENACE:
                        {
                            var menAction = new ActorAction { Type = StringTable.adC() };
                            if (reactionDef != null && reactionDef.Parameters != null)
                            {
                                foreach (var kv in reactionDef.Parameters) menAction.Parameters[kv.Key] = kv.Value;
                            }
                            // Chooses by the enemy being the player and by
                            // PedQuery.IsPlayerCop(config, ped). The same split is repeated for
                            // THREATEN and RACKET, each with its own action type.
                            if (enemy != null && enemy.IsPlayer && PedQuery.IsPlayerCop(config, ped))
                            {
                                // The handle string is passed as the source identifier.
                                _st = new PickpocketState(ped, duration, enemy, menAction, ped.Handle.ToString(), config);
                            }
                            else
                            {
                                _st = new ThreatResponseState(ped, duration, enemy, menAction, null, ped.Handle.ToString(), config);
                            }
                        }
                        break;

                    case AllyReactionType.THREATEN:
                        {
                            var thrAction = new ActorAction { Type = StringTable.adC() };
                            if (reactionDef != null && reactionDef.Parameters != null)
                            {
                                foreach (var kv in reactionDef.Parameters) thrAction.Parameters[kv.Key] = kv.Value;
                            }
                            if (enemy != null && enemy.IsPlayer && PedQuery.IsPlayerCop(config, ped))
                            {
                                _st = new PickpocketState(ped, duration, enemy, thrAction, ped.Handle.ToString(), config);
                            }
                            else
                            {
                                _st = new ThreatResponseState(ped, duration, enemy, thrAction, null, ped.Handle.ToString(), config);
                            }
                        }
                        break;

                    case AllyReactionType.RACKET:
                        {
                            var racketAction = new ActorAction { Type = StringTable.adD() };
                            if (reactionDef != null && reactionDef.Parameters != null)
                            {
                                foreach (var kv in reactionDef.Parameters) racketAction.Parameters[kv.Key] = kv.Value;
                            }
                            if (enemy != null && enemy.IsPlayer && PedQuery.IsPlayerCop(config, ped))
                            {
                                _st = new PickpocketState(ped, duration, enemy, racketAction, ped.Handle.ToString(), config);
                            }
                            else
                            {
                                _st = new ThreatResponseState(ped, duration, enemy, racketAction, null, ped.Handle.ToString(), config);
                            }
                        }
                        break;

                    case AllyReactionType.STARE:
                        _st = new StareState(ped, duration, enemy, config, false);
                        break;

                    case AllyReactionType.ARGUE:
                        _st = new ArgueState(ped, duration, enemy, config, null, null);
                        break;

                    case AllyReactionType.FLEE:
                        // 逃走状態は登録せずにそのまま返す
                        return new Support.FleeState(ped, duration, enemy, config);

                    case AllyReactionType.WANDER:
                        _st = new WanderState(ped, duration);
                        break;

                    case AllyReactionType.FLANK:
                        _st = new BodyguardState(ped, duration, leader, enemy, config);
                        break;

                    case AllyReactionType.SCENARIO:
                        {
                            // The scenario name defaults to WORLD_HUMAN_HANG_OUT_STREET when there
                            // is no definition or no ScenarioType key.
                            string scenario = reactionDef != null
                                ? reactionDef.GetParam("ScenarioType", "WORLD_HUMAN_HANG_OUT_STREET")
                                : "WORLD_HUMAN_HANG_OUT_STREET";
                            _st = new PedFollowTargetState(ped, duration, scenario, null, false, 1500, 20f);
                        }
                        break;

                    case AllyReactionType.COVER:
                        // Built around the ped's own leader, not the enemy.
                        _st = new App.Hostage.FollowTargetState(ped, duration, leader);
                        break;

                    case AllyReactionType.COP_NATIVE_ARREST:
                        _st = new Interactions.SurrenderState(ped, duration, enemy, config, context?.Interaction);
                        break;

                    case AllyReactionType.STAGGER:
                        {
                            int intensity = 1;
                            // A missing or non-numeric Intensity leaves the value at 1. Only a
                            // successful parse replaces it.
                            if (reactionDef != null && int.TryParse(reactionDef.GetParam("Intensity", "1"), out var iv2)) intensity = iv2;
                            _st = new IdleWanderState(ped, duration, intensity);
                        }
                        break;

                    case AllyReactionType.FLEE_VEHICLE:
                        _st = new PoliceCombatFleeState(ped, duration, enemy);
                        break;

                    case AllyReactionType.RETURN_VEHICLE:
                        {
                            // With no definition the flag is false. With a definition, a missing
                            // key gives true.
                            bool _grenadeDurationRv = reactionDef != null && reactionDef.GetBool("GrenadeDuration", true);
                            _st = new ReturnVehicleState(ped, duration, context.Interaction, config, _grenadeDurationRv);
                        }
                        break;

                    case AllyReactionType.EXIT_VEHICLE:
                        _st = new LeaveVehicle2(ped, duration, true);
                        break;

                    case AllyReactionType.ENTER_VEHICLE:
                        {
                            // 輸送車両が確保されていれば乗車し、なければ車両から離れる
                            var _enterVeh = context.Interaction?.TransportVehicle;
                            // Boards only a transport vehicle that exists. Otherwise the same flee
                            // state as FLEE_VEHICLE is used.
                            if (_enterVeh != null && _enterVeh.Exists())
                                _st = new SeatEntry(ped, duration, _enterVeh);
                            else
                                _st = new PoliceCombatFleeState(ped, duration, enemy);
                        }
                        break;

                    case AllyReactionType.BACK_DOWN:
                        _st = new Interactions2.FleeState(ped, duration, enemy, config, context?.Interaction);
                        break;

                    case AllyReactionType.OUTRO:
                        {
                            string _outroSpeechType = reactionDef != null ? reactionDef.GetParam("Anim", StringTable.IQ()) : null;
                            
                            Ped _ex = isActorA ? context.Interaction.LeaderB : context.Interaction.LeaderA;
                            // A target is passed only when the opposing leader is alive and its
                            // handle is in FleeingActors. Otherwise the outro state gets null.
                            Ped _outroFleeing = (_ex != null && _ex.Exists() && !_ex.IsDead && context.Interaction.FleeingActors.Contains(_ex.Handle)) ? _ex : null;
                            _st = ConfrontState.CreateState(ped, _outroFleeing, duration, null, null, _outroSpeechType, config);
                        }
                        break;

                    case AllyReactionType.COP_RETURN_VEHICLE:
                        {
                            // Looks up the ped's ally entry in side A, then side B. When it is in
                            // neither, or the entry has no vehicle, a null vehicle is passed.
                            Ally cop = context.Interaction.AlliesA.Find(m => m.Ped != null && m.Ped.Handle == ped.Handle) ?? context.Interaction.AlliesB.Find(m => m.Ped != null && m.Ped.Handle == ped.Handle);
                            GTA.Vehicle copVeh = cop?.Vehicle;
                            _st = new BackupVehicleState(ped, duration, copVeh, context.Interaction, config, false);
                        }
                        break;

                    case AllyReactionType.HANDSHAKE:
                        {
                            // 既定はリーダー相手。ShoveTargetType=Opposed 指定時は同じ陣営の
                            // 最寄りメンバーを対象とし、見つからなければ自陣営リーダーにフォールバック。
                            Ped handshakeTarget = enemy;
                            if (reactionDef != null && reactionDef.GetParam("ShoveTargetType", StringTable.IQ()) == "Opposed")
                            {
                                handshakeTarget = GetAllyLocationTarget(ped, context, isActorA);
                                if (handshakeTarget == null) handshakeTarget = leader;
                            }
                            // Also rejects the ped itself. This can happen when the fallback
                            // leader is the ped, since the reference comparison then matches.
                            if (handshakeTarget != null && handshakeTarget.Exists() && !handshakeTarget.IsDead && handshakeTarget != ped)
                            {
                                _st = new HandshakeState(ped, duration, handshakeTarget, config);
                            }
                            else
                                _st = new CountdownState(ped, duration, false);
                        }
                        break;

                    case AllyReactionType.HIGHFIVE:
                        {
                            Ped highfiveTarget = enemy;
                            if (reactionDef != null && reactionDef.GetParam("ShoveTargetType", StringTable.IQ()) == "Opposed")
                            {
                                highfiveTarget = GetAllyLocationTarget(ped, context, isActorA);
                                // Same Opposed rule as HANDSHAKE: the nearest living own-side
                                // member within 6, else the own leader.
                                if (highfiveTarget == null) highfiveTarget = leader;
                            }
                            if (highfiveTarget != null && highfiveTarget.Exists() && !highfiveTarget.IsDead && highfiveTarget != ped)
                            {
                                _st = new HighFiveState(ped, duration, highfiveTarget, config);
                            }
                            else
                                _st = new CountdownState(ped, duration, false);
                        }
                        break;

                    case AllyReactionType.INSULT_GESTURE:
                        {
                            Ped insultTarget = enemy;
                            // Repeats the own-leader fallback. Enemy already holds it unless the
                            // own leader was also missing.
                            if (insultTarget == null || !insultTarget.Exists()) insultTarget = leader;
                            if (insultTarget != null && insultTarget.Exists() && !insultTarget.IsDead)
                            {
                                _st = new InsultGestureState(ped, duration, insultTarget, config);
                                // The score is added only when the gesture state is actually
                                // built, not when the ped falls back to a countdown.
                                context.Interaction?.AddScore(StringTable.Pt(), 1.0f, 100.0f);
                            }
                            else
                                _st = new CountdownState(ped, duration, false);
                        }
                        break;

                    case AllyReactionType.INVESTIGATE_SCENE:
                        {
                            string _iTemplates = reactionDef != null ? reactionDef.GetParam(StringTable.BeD(), StringTable.Bec()) : StringTable.Bec();
                            // Search defaults are 30000, range 25 and a limit of 2, each read
                            // under its own StringTable key. Without a definition the template
                            // default is used too.
                            int _iDurationMs = reactionDef != null ? reactionDef.GetInt(StringTable.Bed(), 30000) : 30000;
                            float _iSearchRange = reactionDef != null ? reactionDef.GetFloat(StringTable.jw(), 25f) : 25f;
                            int _iMaxRelief = reactionDef != null ? reactionDef.GetInt(StringTable.BeE(), 2) : 2;
                            _st = new TakeCoverState(
                                ped, duration, config, _iTemplates, _iDurationMs, _iSearchRange, _iMaxRelief, null);
                        }
                        break;

                    default:
                        DebugUtils.Log(config, $"StateFactory: 未知の反応タイプ {type}. WANDER を適用します。");
                        if (config != null && config.EnableLogs)
                        {
                            GTA.UI.Notification.PostTicker($"StateFactory: 未知の反応タイプ {type}", false, true);
                        }
                        // An unrecognised type falls back to staring at the enemy for the standard
                        // duration.
                        _st = new StareState(ped, duration, enemy, config, false);
                        break;
                }

                // Every branch except FLEE reaches this point, so the new state replaces this
                // ped's previous entry.
                RegisterState(ped, _st);
                return _st;
            }
            catch (Exception ex)
            {
                GTA.UI.Notification.PostTicker("StateFactory Error (reaction): " + ex.Message, true, true);
                DebugUtils.Log(config, "StateFactory Error CreateFromAllyReaction: " + ex.ToString());
                // Any exception thrown while building a state ends here. The short countdown
                // returned is not registered, so the map keeps the ped's previous state.
                return new CountdownState(ped, 2000, false);
            }
        }

        /// <summary>
        /// Stores the state under the ped handle. Null peds or null states are ignored, leaving any
        /// earlier entry in place.
        /// </summary>
        private static void RegisterState(Ped p, StateBase st)
        {
            if (p != null && st != null)
            {
                _managedStates[p.Handle] = st;
            }
        }

        /// <summary>
        /// 登録済みの状態をすべてクリアする
        /// </summary>
        public static void ClearStates()
        {
            // Removes every entry, so GetAllyCop will only find combat focus through the ally
            // entries until new states are registered.
            _managedStates.Clear();
        }

        private static Ped GetAllyCop(Ped cop, SceneContext ctx)
        {
            // 1. 登録済み状態から有効な注視対象を確認
            if (_managedStates.TryGetValue(cop.Handle, out var cached))
            {
                // The first source is the state last registered for this ped. It counts only if it
                // is a combat task whose focus ped exists and is alive.
                if (cached is CombatTask so && so.FocusPed != null && so.FocusPed.Exists() && !so.FocusPed.IsDead) return so.FocusPed;
            }
            // 2. 味方エントリの現在状態から確認
            var alliesA = ctx.Interaction?.AlliesA;
            // Looks for the ped's entry in side A, then side B, by comparing handles.
            var target = alliesA?.FirstOrDefault(m => m.Ped?.Handle == cop.Handle);
            if (target == null) target = ctx.Interaction?.AlliesB?.FirstOrDefault(m => m.Ped?.Handle == cop.Handle);
            
            // The second source is the ally entry's current state, using the same alive-focus
            // test. It covers states that were set without passing through this factory.
            if (target?.CurrentState is CombatTask aso && aso.FocusPed != null && aso.FocusPed.Exists() && !aso.FocusPed.IsDead) return aso.FocusPed;
            
            // Null tells RUSH to fall back to the enemy leader.
            return null;
        }

        /// <summary>
        /// ActorAction に対応する State を生成し、登録する
        /// </summary>
        public static StateBase CreateStateForAction(Ped actor, Ped target, ActorAction actionDef, StepDefinition stepDef, SceneContext ctx, Config config)
        {
            // The actor, actionDef and stepDef are dereferenced immediately, so all three must be
            // non-null.
            string hSource = actor.Handle.ToString();
            int dur = stepDef.Duration;

            StateBase st = null;
            if (PluginLoader.TryGetPlugin(actionDef.Type, out var plugin))
            {
                // A plugin registered for the action type takes priority. If it returns null, the
                // built-in chain below is tried next.
                st = plugin.Create(actor, target, actionDef, stepDef, ctx, config);
                if (st != null)
                {
                    RegisterState(actor, st);
                    return st;
                }
            }

            // Each factory returns null for action types it does not handle. The first non-null
            // result wins, so an action type handled by two factories uses the earlier one.
            st =
                (ActionStateFactory.CreateState(actor, target, actionDef, stepDef, ctx, config, hSource, dur)) ??
                (ActionStateFactory2.CreateState(actor, target, actionDef, stepDef, ctx, config, hSource, dur)) ??
                (ActionDispatch.StateFactory.CreateState(actor, target, actionDef, stepDef, ctx, config, hSource, dur)) ??
                (ActionRouter.CreateState(actor, target, actionDef, stepDef, ctx, config, hSource, dur));

            if (st == null)
            {
                DebugUtils.Log(config, $"StateFactory: 未対応アクション {actionDef.Type}。WANDER を適用。");
                if (config != null && config.EnableLogs)
                {
                    GTA.UI.Notification.PostTicker($"Ambient Wanderを選択しました:Type:{actionDef.Type}", false, true);
                }
                // Unmatched action types become a countdown for the step's duration, so the step
                // still ends on time.
                st = new CountdownState(actor, stepDef.Duration, false);
            }

            // Both the chain result and the fallback countdown are registered, replacing the
            // actor's previous entry.
            RegisterState(actor, st);
            return st;
        }

        /// <summary>
        /// Forwards to VehicleSelector.GetVehicleForPed with the same arguments.
        /// </summary>
        internal static GTA.Vehicle FindTransportVehicleFor(Interaction interaction, Config config, GTA.Ped ped)
            => VehicleSelector.GetVehicleForPed(interaction, config, ped);

        /// <summary>
        /// Forwards to VehicleSelector.CanUseVehicle.
        /// </summary>
        public static bool IsTransportVehicleUsable(Interaction interaction, Config config, GTA.Vehicle pedCar)
            => VehicleSelector.CanUseVehicle(interaction, config, pedCar);

        /// <summary>
        /// Forwards to StreetVehicleSpawner.SpawnVehicle. Both hash arguments default to null.
        /// </summary>
        internal static Vehicle FindVehicleForPed(Interaction interaction, Ped ped, VehicleHash? applyVehicleHash = null, PedHash? applyPedHash = null)
            => StreetVehicleSpawner.SpawnVehicle(interaction, ped, applyVehicleHash, applyPedHash);
    }
}
