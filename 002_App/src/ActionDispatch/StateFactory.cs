/*
 * Turns one scripted actor action into a state object for the actor's state machine. CreateState
 * upper-cases the action type and tests it against a chain of string-table keys. The first match
 * builds a state from the action's parameters, the step duration or the caller's timeout, the
 * target ped, the scene interaction and the config. Many branches fall back to a countdown or
 * face-target state when the target is missing or unusable. The two nested classes carry the actor
 * and an ally search radius into LINQ predicates that pick a ped from the opposing side.
 * ResolveAimTarget and GetOptionalFloat exist to feed the hostage branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractAI.Models;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractEngine.GTA.States;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

using InteractV.Runtime;
using Localization;
using Support;
using AnimationStates;
using Interactions;
using Interactions2;
using App.Hostage;

namespace ActionDispatch
{
	internal static class StateFactory
	{
		/// <summary>
		/// Thin wrapper that returns a nullable vector, so the prop handoff branch can pass a
		/// missing offset as null.
		/// </summary>
		private static Vector3? ParseVector3(string text)
		{
			return ExtractionHelpers.ParseVector3(text);
		}

		/// <summary>
		/// Thin wrapper used by the follow branch to find the entity to move toward.
		/// </summary>
		private static Entity ResolveExtractionTarget(Ped actor, Ped target, ActorAction action, SceneContext scene)
		{
			return ExtractionHelpers.ResolveExtractionTarget(actor, target, action, scene);
		}

		/// <summary>
		/// Returns null when the upper-cased action type matches none of the keys below. Some
		/// branches pass step.Duration and others pass timeoutMs, so the two timings are not
		/// interchangeable.
		/// </summary>
		public static StateBase CreateState(Ped actor, Ped target, ActorAction action, StepDefinition step, SceneContext scene, Config config, string sceneName, int timeoutMs)
		{
			// The actor is kept in a holder object so the predicate methods handed to Any and
			// Where can read it.
			StateFactory.ActorCapture capture = new StateFactory.ActorCapture();
			capture.Actor = actor;
			StateBase stateBase = null;
			// The filter shares the same holder, so its distance checks measure from this actor's
			// current position.
			StateFactory.AllyFilter allyFilter = new StateFactory.AllyFilter();
			allyFilter.ActorHolder = capture;
			if (action.Type.ToUpperInvariant() == StringTable.aVA() || action.Type.ToUpperInvariant() == StringTable.bcS())
			{
				Interaction interaction = ((scene == null) ? null : scene.Interaction);
				string profileName = action.GetParam(StringTable.BEU(), StringTable.IQ());
				string phase = action.GetParam(StringTable.BEu(), StringTable.IQ());
				// A profile is only looked up when a name was given; otherwise the reactive state
				// gets a null profile.
				BehaviorProfile behaviorProfile = (string.IsNullOrEmpty(profileName) ? null : BehaviorProfileLoader.GetCached(profileName));
				// A player-initiated interaction overrides the phase parameter, but only if the
				// profile actually defines that phase.
				if (interaction != null && interaction.PlayerInitiatedBeef && behaviorProfile?.GetPhase(StringTable.BEV()) != null)
				{
					phase = StringTable.BEV();
				}
				string forcedSpec = action.GetParam(StringTable.bcV(), StringTable.IQ());
				string forcedIntent = null;
				int forcedDurationMs = 0;
				// The forced spec is split at its last colon into an intent and a duration, e.g.
				// "Name:2500" gives intent "Name" and 2500 ms. With no colon, a leading colon or a
				// non-numeric tail, forcedIntent stays null and the duration stays 0.
				if (!string.IsNullOrEmpty(forcedSpec))
				{
					int separatorIndex = forcedSpec.LastIndexOf(':');
					int parsedDuration;
					if (separatorIndex > 0 && int.TryParse(forcedSpec.Substring(separatorIndex + 1), out parsedDuration))
					{
						forcedIntent = forcedSpec.Substring(0, separatorIndex).Trim();
						forcedDurationMs = parsedDuration;
					}
				}
				// An empty phase string is passed on as null rather than as "".
				stateBase = new StateReactiveAI(capture.Actor, step.Duration, target, config, interaction, behaviorProfile, (!string.IsNullOrEmpty(phase)) ? phase : null, forcedIntent, forcedDurationMs);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aFT())
			{
				stateBase = new StareState(capture.Actor, step.Duration, target, config, false);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aDp())
			{
				Entity followTarget = StateFactory.ResolveExtractionTarget(capture.Actor, target, action, scene);
				// With no live follow target, the step still runs for its full duration as a
				// countdown instead of returning null.
				if (followTarget == null || !followTarget.Exists())
				{
					DebugUtils.Log(config, string.Format(StringTable.bcv(), capture.Actor.Handle, action.GetParam(StringTable.bcR(), StringTable.TextSlot104())));
					stateBase = new CountdownState(capture.Actor, step.Duration, false);
				}
				else
				{
					float approachFraction = action.GetFloat(StringTable.bcW(), 0f);
					float stopDistance;
					// A fraction strictly between 0 and 1 sets the stop distance to the remaining
					// share of the current gap: a 10 m gap with fraction 0.3 gives 7 m.
					if (approachFraction > 0f && approachFraction < 1f)
					{
						stopDistance = capture.Actor.Position.DistanceTo(followTarget.Position) * (1f - approachFraction);
					}
					else
					{
						float baseDistance = action.GetFloat(StringTable.aDQ(), 2f);
						// Handle modulo 5 adds 0 to 2 m, which staggers the stop points of several
						// actors. Handle 13 gives 3 * 0.5 = 1.5, so the default base of 2 becomes
						// 3.5 m.
						float spread = (float)(capture.Actor.Handle % 5) * 0.5f;
						stopDistance = baseDistance + spread;
					}
					// Line of sight is required only when the interaction's rule definition says
					// so. It is false if the scene, the interaction or the rule is absent.
					bool? requireLosSetting = ((scene == null || scene.Interaction == null || scene.Interaction.RuleDef == null) ? null : new bool?(scene.Interaction.RuleDef.RequireLos));
					bool requireLos = (requireLosSetting ?? false);
					bool optionFlag = action.GetBool(StringTable.BEx(), false);
					stateBase = new FollowState(capture.Actor, step.Duration, followTarget, stopDistance, action.GetFloat(StringTable.BEw(), 1f), 0, requireLos, optionFlag, config);
				}
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aDy())
			{
				// This branch calls scene.GetActor directly, so it expects a non-null scene.
				Ped walkTarget = scene.GetActor(action.Target);
				stateBase = new WalkToPointState(capture.Actor, step.Duration, walkTarget, config);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aDr())
			{
				Ped leader = scene.GetActor(action.Target);
				float spacing = action.GetFloat(StringTable.agj(), 3f);
				stateBase = new GroupFollowState(capture.Actor, step.Duration, leader, spacing);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aEm())
			{
				stateBase = new ReviveTargetState(capture.Actor, step.Duration, target, action.GetInt(StringTable.aEN(), 100));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adK())
			{
				stateBase = new HugGuyInteraction(capture.Actor, step.Duration, target, config);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adL())
			{
				// The handshake, high-five and insult branches use timeoutMs, and they face a null
				// target when there is no partner.
				Ped partner = target;
				stateBase = ((partner != null) ? (StateBase)new HandshakeState(capture.Actor, timeoutMs, partner, config) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adM())
			{
				Ped partner = target;
				stateBase = ((partner != null) ? (StateBase)new HighFiveState(capture.Actor, timeoutMs, partner, config) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adN())
			{
				Ped partner = target;
				stateBase = ((partner != null) ? (StateBase)new InsultGestureState(capture.Actor, timeoutMs, partner, config) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adE())
			{
				Ped reactionTarget = null;
				// When the parameter matches the key, a random opposing ally near the actor
				// becomes the reaction target; otherwise the given target is used.
				bool pickAlly = action.GetParam(StringTable.BEv(), StringTable.IQ()) == StringTable.adV();
				// Radius A defaults to 5 m and is read by IsWithinAllyRange.
				allyFilter.AllyRadiusA = action.GetFloat(StringTable.BEW(), 5f);
				if (pickAlly && scene != null && scene.Interaction != null)
				{
					// The actor counts as side A if it is one of the AlliesA or is LeaderA by
					// handle; candidates then come from the other side's allies.
					bool actorOnSideA = scene.Interaction.AlliesA.Any(new Func<Ally, bool>(capture.MatchesLeaderPed)) || ((scene.Interaction.LeaderA == null) ? null : new int?(scene.Interaction.LeaderA.Handle)) == capture.Actor.Handle;
					List<Ally> candidates = (actorOnSideA ? scene.Interaction.AlliesB : scene.Interaction.AlliesA).Where(new Func<Ally, bool>(allyFilter.IsWithinAllyRange)).ToList();
					if (candidates.Count > 0)
					{
						Random random = new Random();
						reactionTarget = candidates[random.Next(candidates.Count)].Ped;
					}
				}
				// The explicit target is the fallback when no ally was picked or none was in
				// range.
				if (reactionTarget == null && target != null)
				{
					reactionTarget = target;
				}
				// If both the ally pick and the target are null, a face-target state with a null
				// target is built.
				stateBase = ((reactionTarget != null) ? (StateBase)new BystanderReaction(capture.Actor, timeoutMs, reactionTarget, config, false) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adf())
			{
				Ped victim = target;
				stateBase = ((victim != null) ? (StateBase)new RearTakedownState(capture.Actor, timeoutMs, victim, config) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.Jy())
			{
				Ped opponent = target;
				if (opponent != null)
				{
					string kindName = action.GetParam(StringTable.we(), StringTable.IQ());
					// An explicit kind name wins. Otherwise, if tuning is enabled and has knobs
					// for this section, the kind comes from a tuning int; failing both, Kind00 is
					// used.
					stateBase = ((!string.IsNullOrEmpty(kindName)) ? new MeleeApproachState(capture.Actor, timeoutMs, opponent, config, kindName) : ((!(InteractV.Runtime.StateTuning.Enabled && InteractV.Runtime.StateTuning.KnobsIn(StringTable.Jy()).Any<TuningKnob>())) ? new MeleeApproachState(capture.Actor, timeoutMs, opponent, config, MeleeApproachState.InteractionKind.Kind00) : new MeleeApproachState(capture.Actor, timeoutMs, opponent, config, InteractV.Runtime.StateTuning.GetInt(StringTable.Wy()))));
				}
				else
				{
					stateBase = new FaceTargetState(capture.Actor, timeoutMs, target, config, null);
				}
			}
			else if (action.Type.ToUpperInvariant() == StringTable.ade())
			{
				// Mirrors the bystander branch above, but uses radius B and its own predicate
				// pair.
				Ped victim = null;
				bool pickAlly = action.GetParam(StringTable.BEv(), StringTable.IQ()) == StringTable.adV();
				allyFilter.AllyRadiusB = action.GetFloat(StringTable.BEW(), 5f);
				if (pickAlly && scene != null && scene.Interaction != null)
				{
					bool actorOnSideA = scene.Interaction.AlliesA.Any(new Func<Ally, bool>(capture.MatchesActorPed)) || ((scene.Interaction.LeaderA == null) ? null : new int?(scene.Interaction.LeaderA.Handle)) == capture.Actor.Handle;
					List<Ally> candidates = (actorOnSideA ? scene.Interaction.AlliesB : scene.Interaction.AlliesA).Where(new Func<Ally, bool>(allyFilter.IsWithinAllyRangeB)).ToList();
					if (candidates.Count > 0)
					{
						Random random = new Random();
						victim = candidates[random.Next(candidates.Count)].Ped;
					}
				}
				if (victim == null && target != null)
				{
					victim = target;
				}
				stateBase = ((victim != null) ? (StateBase)new HeadbuttTakedownState(capture.Actor, timeoutMs, victim, config) : new FaceTargetState(capture.Actor, timeoutMs, target, config, null));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aEA())
			{
				stateBase = new WeaponSwitch(capture.Actor, step.Duration);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adC() || action.Type.ToUpperInvariant() == StringTable.kG())
			{
				StateBase threatState;
				// Only a gang-member actor facing the player gets a pickpocket state. A null
				// target or a non-player target gives a threat response.
				if (!(target != null) || !target.IsPlayer || !PedQuery.IsGangMember(config, capture.Actor))
				{
					threatState = new ThreatResponseState(capture.Actor, timeoutMs, target, action, step, sceneName, config);
				}
				else
				{
					threatState = new PickpocketState(capture.Actor, timeoutMs, target, action, sceneName, config);
				}
				stateBase = threatState;
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adD())
			{
				// Same choice as the branch above, made for a further action key.
				StateBase threatState;
				if (!(target != null) || !target.IsPlayer || !PedQuery.IsGangMember(config, capture.Actor))
				{
					threatState = new ThreatResponseState(capture.Actor, timeoutMs, target, action, step, sceneName, config);
				}
				else
				{
					threatState = new PickpocketState(capture.Actor, timeoutMs, target, action, sceneName, config);
				}
				stateBase = threatState;
			}
			else if (action.Type.ToUpperInvariant() == StringTable.kg())
			{
				stateBase = new CombatTask(capture.Actor, step.Duration, target, config, action, (scene != null) ? scene.Interaction : null);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aEC())
			{
				Interaction interaction = ((scene == null) ? null : scene.Interaction);
				// When the interaction already names a shooter other than this actor, this actor
				// only counts down, so a single ped performs the shot. A null actor is treated as
				// handle 0.
				if (interaction != null && interaction.ExecutionShooterHandle != 0 && interaction.ExecutionShooterHandle != (capture.Actor?.Handle ?? 0))
				{
					DebugUtils.Log(config, string.Format(StringTable.bcw(), capture.Actor?.Handle ?? 0, interaction.ExecutionShooterHandle));
					stateBase = new CountdownState(capture.Actor, step.Duration, false);
				}
				else if (target != null)
				{
					Ped victim = target;
					// The float parameters default to current StateTuning values, so a scripted
					// value overrides tuning only when present. The int defaults to 1000 and the
					// last float defaults to 0.
					stateBase = new ExecutionShotState(capture.Actor, step.Duration, victim, config, action.GetParam(StringTable.ado(), StringTable.bcX()), action.GetParam(StringTable.adp(), StringTable.bcx()), action.GetParam(StringTable.wt(), StringTable.BfJ()), action.GetInt(StringTable.bcY(), 1000), action.GetFloat(StringTable.bcy(), InteractV.Runtime.StateTuning.Get(StringTable.Uu())), action.GetFloat(StringTable.bcZ(), InteractV.Runtime.StateTuning.Get(StringTable.aXc())), action.GetFloat(StringTable.bcz(), InteractV.Runtime.StateTuning.Get(StringTable.Uv())), action.GetFloat(StringTable.bDA(), InteractV.Runtime.StateTuning.Get(StringTable.Uw())), action.GetFloat(StringTable.bDa(), InteractV.Runtime.StateTuning.Get(StringTable.aXH())), action.GetFloat(StringTable.bDB(), 0f), (scene == null) ? null : scene.Interaction);
				}
				else
				{
					DebugUtils.Log(config, string.Format(StringTable.bDb(), capture.Actor?.Handle ?? 0));
					stateBase = new CountdownState(capture.Actor, step.Duration, false);
				}
			}
			else if (action.Type.ToUpperInvariant() == StringTable.bcU())
			{
				if (target != null)
				{
					Ped rival = target;
					System.Random random = new Random();
					// Candidate props are gathered around actor and rival within a radius that
					// defaults to 15 m.
					List<PropAttachment> props = PropSearch.BuildTargetList(capture.Actor, rival, action.GetFloat(StringTable.bDC(), 15f), random);
					GangId gangId = PedQuery.GetGangId(config, capture.Actor);
					// The spawn state is seeded as having a target, with zero attempts and the
					// current game time stored through SetLastIndex.
					SpawnState spawnState = new SpawnState();
					spawnState.SetHasTarget(true);
					spawnState.SetAttempts(0);
					spawnState.SetLastIndex(Game.GameTime);
					stateBase = new GangInteractState(capture.Actor, props, gangId, config, rival, true, false, spawnState, 0);
				}
				else
				{
					DebugUtils.Log(config, string.Format(StringTable.bDc(), capture.Actor?.Handle ?? 0));
					stateBase = new CountdownState(capture.Actor, step.Duration, false);
				}
			}
			else if (action.Type.ToUpperInvariant() == StringTable.JZ())
			{
				if (target != null)
				{
					Ped hostage = target;
					// Each optional float is null when its key is absent, so HostageState can tell
					// an unset value from an explicit zero.
					stateBase = new HostageState(capture.Actor, step.Duration, hostage, ResolveAimTarget(action, scene, hostage), config, (scene != null) ? scene.Interaction : null, HostageState.ParseResolution(action.GetParam(StringTable.wl(), StringTable.aDv())), action.GetParam(StringTable.wt(), StringTable.BfJ()), action.GetInt(StringTable.bcY(), 1000), GetOptionalFloat(action, StringTable.bDD()), GetOptionalFloat(action, StringTable.bDd()), GetOptionalFloat(action, StringTable.bDE()), GetOptionalFloat(action, StringTable.bDe()), GetOptionalFloat(action, StringTable.bDF()), GetOptionalFloat(action, StringTable.bDf()), GetOptionalFloat(action, StringTable.bDG()), GetOptionalFloat(action, StringTable.bDg()), GetOptionalFloat(action, StringTable.bDH()), GetOptionalFloat(action, StringTable.bDh()), GetOptionalFloat(action, StringTable.bDI()), GetOptionalFloat(action, StringTable.bDi()), GetOptionalFloat(action, StringTable.bDJ()), GetOptionalFloat(action, StringTable.bDj()), GetOptionalFloat(action, StringTable.bDK()), GetOptionalFloat(action, StringTable.bDk()), GetOptionalFloat(action, StringTable.bDL()), GetOptionalFloat(action, StringTable.bDl()), action.GetBool(StringTable.bDM(), false), GetOptionalFloat(action, StringTable.bDm()), true);
				}
				else
				{
					DebugUtils.Log(config, string.Format(StringTable.bDN(), capture.Actor?.Handle ?? 0));
					stateBase = new CountdownState(capture.Actor, step.Duration, false);
				}
			}
			else if (action.Type.ToUpperInvariant() == StringTable.bct() || action.Type.ToUpperInvariant() == StringTable.adA())
			{
				stateBase = new ArgueState(capture.Actor, step.Duration, target, config, action.GetParam(StringTable.aGU(), StringTable.bDn()), action);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adB())
			{
				// The threat is simply the target, which may be null.
				Ped fleer = capture.Actor;
				int durationMs = step.Duration;
				Ped threat;
				if (target == null)
				{
					threat = null;
				}
				else
				{
					threat = target;
				}
				stateBase = new Interactions2.FleeState(fleer, durationMs, threat, config, (scene != null) ? scene.Interaction : null);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.Kw())
			{
				// The stare flag is true only when the parameter equals the key, ignoring case.
				stateBase = new StareState(capture.Actor, step.Duration, target, config, string.Equals(action.GetParam(StringTable.bDO(), StringTable.aGT()), StringTable.adV(), StringComparison.OrdinalIgnoreCase));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aDw())
			{
				// The int parameter defaults to 1.
				stateBase = new IdleWanderState(capture.Actor, step.Duration, action.GetInt(StringTable.aDX(), 1));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aEB())
			{
				// Writhe ignores the step duration and always runs for a fixed 600000 ms.
				stateBase = new WritheState(capture.Actor, config, 600000);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adJ())
			{
				stateBase = ConfrontState.CreateState(capture.Actor, target, step.Duration, action.GetParam(StringTable.ado(), StringTable.bDo()), action.GetParam(StringTable.adp(), StringTable.bDP()), action.GetParam(StringTable.aGV(), StringTable.IQ()), config);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.bcs())
			{
				Ped opponent = target;
				if (opponent == null || !opponent.Exists() || opponent.IsDead)
				{
					// A missing or dead target is replaced by the opposing leader, chosen by the
					// same side test as above. This path dereferences scene.Interaction without a
					// null check.
					opponent = ((scene.Interaction.AlliesA.Any(new Func<Ally, bool>(capture.MatchesAllyPed)) || ((scene.Interaction.LeaderA == null) ? null : new int?(scene.Interaction.LeaderA.Handle)) == capture.Actor.Handle) ? scene.Interaction.LeaderB : scene.Interaction.LeaderA);
				}
				// The confront state gets int.MaxValue as its duration instead of the step's. With
				// no live opponent at all, a countdown is used.
				stateBase = ((opponent != null && opponent.Exists() && !opponent.IsDead) ? (StateBase)new ConfrontState(capture.Actor, int.MaxValue, opponent, true) : new CountdownState(capture.Actor, step.Duration, false));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.kh() || action.Type.ToUpperInvariant() == StringTable.kI() || action.Type.ToUpperInvariant() == StringTable.adx())
			{
				Ped opponent = target;
				if (opponent == null || !opponent.Exists() || opponent.IsDead)
				{
					// Same opposing-leader fallback as the branch above.
					opponent = ((scene.Interaction.AlliesA.Any(new Func<Ally, bool>(capture.MatchesPedHandle)) || ((scene.Interaction.LeaderA == null) ? null : new int?(scene.Interaction.LeaderA.Handle)) == capture.Actor.Handle) ? scene.Interaction.LeaderB : scene.Interaction.LeaderA);
				}
				// For two of the three matching types, a flag parameter is written into the
				// action's own dictionary, so ArmedCombatState and anything else holding this
				// action see it.
				if (action.Type.Equals(StringTable.adx(), StringComparison.OrdinalIgnoreCase) || action.Type.Equals(StringTable.kI(), StringComparison.OrdinalIgnoreCase))
				{
					action.Parameters[StringTable.wy()] = StringTable.adV();
				}
				Ped combatant = capture.Actor;
				int durationMs = step.Duration;
				Ped leadTarget = opponent;
				ActorAction actionDef = action;
				Config combatConfig = config;
				Interaction interaction = ((scene != null) ? scene.Interaction : null);
				stateBase = new ArmedCombatState(combatant, durationMs, leadTarget, actionDef, combatConfig, interaction);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.Ku())
			{
				// The countdown flag is true only when the parameter equals the key, ignoring
				// case.
				bool countdownFlag = string.Equals(action.GetParam(StringTable.bDp(), StringTable.aGT()), StringTable.adV(), StringComparison.OrdinalIgnoreCase);
				stateBase = new CountdownState(capture.Actor, step.Duration, countdownFlag);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adO())
			{
				// The prop name is trimmed before use. The float parameters default to -1 and the
				// vectors may be null.
				string propName = action.GetParam(StringTable.bDQ(), StringTable.IQ()).Trim();
				stateBase = new PropHandoffState(capture.Actor, step.Duration, action.GetParam(StringTable.ado(), StringTable.IQ()), action.GetParam(StringTable.adp(), StringTable.IQ()), action.GetInt(StringTable.so(), 0), propName, ParseVector3(action.GetParam(StringTable.bDq(), StringTable.IQ())), ParseVector3(action.GetParam(StringTable.bDR(), StringTable.IQ())), config, target, action.GetFloat(StringTable.bDr(), -1f), (scene != null) ? scene.Interaction : null, action.GetParam(StringTable.bDS(), StringTable.IQ()), action.GetFloat(StringTable.bDs(), -1f), action.GetParam(StringTable.bDT(), StringTable.IQ()), action.GetFloat(StringTable.bDt(), -1f), action.GetParam(StringTable.bDU(), StringTable.IQ()));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.KV())
			{
				string fleeStyle = action.GetParam(StringTable.we(), StringTable.aDT());
				// Distances 150 and 80 are fixed here and cannot be set by the action.
				stateBase = new StateFlee(capture.Actor, step.Duration, target, fleeStyle, 150f, 80f, true);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.KW())
			{
				stateBase = new HandsUpState3(capture.Actor, step.Duration);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.kH())
			{
				stateBase = new PedFollowState(capture.Actor, step.Duration, target, action.GetParam(StringTable.aEj(), StringTable.aEK()));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aEL())
			{
				stateBase = new LookAtGestureState(capture.Actor, step.Duration, target, action.GetParam(StringTable.wt(), StringTable.aEl()));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aDv())
			{
				// Built with null for both of its references, so it does not use this call's
				// target.
				stateBase = new Interactions2.FollowTargetState(capture.Actor, step.Duration, null, null, config);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.Kv())
			{
				// The actor handle is added to ExitedActors at most once; the Contains check also
				// keeps the log from repeating when the step recurs.
				if (scene != null && scene.Interaction != null && capture.Actor != null && capture.Actor.Exists() && !scene.Interaction.ExitedActors.Contains(capture.Actor.Handle))
				{
					scene.Interaction.ExitedActors.Add(capture.Actor.Handle);
					DebugUtils.Log(config, string.Format(StringTable.bDu(), capture.Actor.Handle, sceneName) + StringTable.bDV());
				}
				stateBase = new WanderState(capture.Actor, step.Duration);
			}
			else if (action.Type.ToUpperInvariant() == StringTable.bcT() || action.Type.ToUpperInvariant() == StringTable.adt())
			{
				// The flag compares case-insensitively; the int defaults to 1500 and the float to
				// 20.
				stateBase = new PedFollowTargetState(capture.Actor, step.Duration, action.GetParam(StringTable.adU(), StringTable.qF()), target, string.Equals(action.GetParam(StringTable.adu(), StringTable.aGT()), StringTable.adV(), StringComparison.OrdinalIgnoreCase), action.GetInt(StringTable.bCc(), 1500), action.GetFloat(StringTable.bCD(), 20f));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.aFn())
			{
				stateBase = new RobberyGiveMoneyState(capture.Actor, step.Duration, target, action.GetParam(StringTable.ado(), StringTable.bDv()), action.GetParam(StringTable.adp(), StringTable.bDW()), action.GetParam(StringTable.bDQ(), StringTable.Bzm()), action.GetInt(StringTable.bDw(), 0), action.GetFloat(StringTable.bDX(), 9f), action.GetFloat(StringTable.bDx(), 1.2f), action.GetInt(StringTable.bDY(), 4500));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.bcu())
			{
				// A static factory builds this state, with a radius that defaults to 1.5.
				stateBase = StateSearchBody.ForRegisteredGroundPickup(capture.Actor, step.Duration, config, action.GetFloat(StringTable.bDy(), 1.5f));
			}
			else if (action.Type.ToUpperInvariant() == StringTable.adI())
			{
				stateBase = new DisarmState(capture.Actor, step.Duration, target);
			}
			// Null here means the action type matched no branch.
			return stateBase;
		}

		/// <summary>
		/// Returns null when Parameters is null or lacks the key. A present key is read through
		/// GetFloat with a default of 0.
		/// </summary>
		private static float? GetOptionalFloat(ActorAction action, string key)
		{
			if (action.Parameters != null && action.Parameters.ContainsKey(key))
			{
				return new float?(action.GetFloat(key, 0f));
			}
			return null;
		}

		/// <summary>
		/// Chooses what the hostage taker aims at. A reserved key value gives null outright.
		/// Otherwise the named scene actor is used if it exists and is not the hostage, then the
		/// player under the same conditions, and null when neither applies.
		/// </summary>
		private static Entity ResolveAimTarget(ActorAction action, SceneContext scene, Ped hostage)
		{
			string actorKey = action.GetParam(StringTable.Xv(), StringTable.Hk());
			bool noTarget = string.Equals(actorKey, StringTable.bDZ(), StringComparison.OrdinalIgnoreCase);
			if (noTarget)
			{
				return null;
			}
			Ped sceneActor = null;
			bool hasSceneActor = ((scene != null) ? scene.Actors : null) != null && scene.Actors.TryGetValue(actorKey, out sceneActor) && sceneActor != null && sceneActor.Exists() && sceneActor != hostage;
			Ped aimTarget;
			if (hasSceneActor)
			{
				aimTarget = sceneActor;
			}
			else
			{
				Ped player = Game.Player.Character;
				bool playerUsable = player != null && player.Exists() && player != hostage;
				if (playerUsable)
				{
					aimTarget = player;
				}
				else
				{
					aimTarget = null;
				}
			}
			return aimTarget;
		}

		/// <summary>
		/// Holds the actor for the predicate delegates. All four Matches methods compare an ally's
		/// ped handle with the actor's handle, and an ally with a null ped never matches.
		/// </summary>
		private sealed class ActorCapture
		{
			public ActorCapture()
			{
			}

			internal bool MatchesLeaderPed(Ally ally)
			{
				return ally.Ped != null && ally.Ped.Handle == this.Actor.Handle;
			}

			internal bool MatchesActorPed(Ally ally)
			{
				return ally.Ped != null && ally.Ped.Handle == this.Actor.Handle;
			}

			internal bool MatchesAllyPed(Ally ally)
			{
				return ally.Ped != null && ally.Ped.Handle == this.Actor.Handle;
			}

			internal bool MatchesPedHandle(Ally ally)
			{
				return ally.Ped != null && ally.Ped.Handle == this.Actor.Handle;
			}

			public Ped Actor;
		}

		/// <summary>
		/// Range predicates for the ally picks in the two ally-picking branches, each with its own
		/// radius field. Missing or dead peds are rejected before any distance is measured.
		/// </summary>
		private sealed class AllyFilter
		{
			public AllyFilter()
			{
			}

			internal bool IsWithinAllyRange(Ally ally)
			{
				if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive)
				{
					// Distance is measured to the actor's position at the moment of filtering,
					// inclusive of the radius.
					return ally.Ped.Position.DistanceTo(this.ActorHolder.Actor.Position) <= this.AllyRadiusA;
				}
				return false;
			}

			internal bool IsWithinAllyRangeB(Ally ally)
			{
				if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive)
				{
					return ally.Ped.Position.DistanceTo(this.ActorHolder.Actor.Position) <= this.AllyRadiusB;
				}
				return false;
			}

			public float AllyRadiusA;

			public float AllyRadiusB;

			/// <summary>
			/// The same holder that CreateState fills, so the actor is the one being dispatched.
			/// </summary>
			public StateFactory.ActorCapture ActorHolder;
		}
	}
}
