/*
 * Builds the context menus the player gets when interacting with another ped, and holds the
 * relation and eligibility checks those menus rely on. OfferInteraction sends the target to a
 * dead-body menu, an incapacitated menu, a product offer or the general menu. Each menu entry is a
 * (label, description, ped, callback) tuple handed to ShowOptions. Callbacks run later on small
 * context objects that capture the actor and target when the menu is built. Gang relations come
 * from the configured gang profiles, whose GroupType "gang" marks a gang as active, and from
 * TerritoryEngine rivalry compared against two territory thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Content;
using InteractV.Enums;
using g = InteractV.Helpers.LocalizationUtils;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using b = InteractV.Helpers.DebugUtils;

namespace App.Reporting
{
	internal sealed partial class ConvoyController
	{
		/// <summary>
		/// Cases are tried in a fixed order, and the first match wins: invalid pair, dead target,
		/// incapacitated target, blocked-but-not-completed target, then the general menu. One
		/// InteractionActions instance backs most general entries, so every field it exposes (Gang,
		/// State) must be set before ShowOptions is called.
		/// </summary>
		private void OfferInteraction(Ped actor, Ped target, bool immediate = false)
		{
			InteractionActions actions = new InteractionActions();
			actions.Manager = this;
			actions.Ped = target;
			actions.Partner = actor;
			// A player target counts as invalid. After the ticker, control falls back to
			// HandleInteractionRequest for the player character instead of showing a menu.
			bool invalid = actor == null || !actor.Exists() || target == null || !target.Exists() || target.IsPlayer;
			if (invalid)
			{
				Notification.PostTicker(g.Pick(NativeMenuText.DeliveryTargetInvalid, "交易对象无效。", this.config?.Language), false, true);
				this.HandleInteractionRequest(Game.Player.Character);
			}
			else if (target.IsDead)
			{
				this.OfferEscapeOptions(actor, target);
			}
			else if (global::App.MilitaryPatrols.PedDragController.IsIncapacitated(target))
			{
				this.OfferSurrenderOptions(actor, target);
			}
			else if (this.blockedHandles.Contains(target.Handle) && !this.completedHandles2.Contains(target.Handle))
			{
				// Only handles in blockedHandles that are not yet in completedHandles2 reach the
				// product offer, so a completed handle falls through to the general menu.
				this.OfferProductToBuyer(target, this.GetProductFor(target));
			}
			else
			{
				// Each tuple holds the label, description, target ped and callback for one entry,
				// in display order.
				List<ValueTuple<string, string, Ped, Action>> list = new List<ValueTuple<string, string, Ped, Action>>();
				Interaction interaction = global::Support.PedQuery.FindInteraction(target);
				bool inInteraction = interaction != null;
				actions.Gang = global::Support.PedQuery.GetGangId(this.config, target);
				GangId playerGang = global::Support.PedQuery.GetPlayerGang(this.config);
				bool gangActive = this.IsGangActive(actions.Gang);
				PedRelation relation = this.GetRelation(target);
				// GetRelation returns UnsetAlt both for the player's own gang and for rivalry at
				// or below the business threshold. Both count as friendly here.
				bool friendly = relation == PedRelation.UnsetAlt;
				bool playerAffiliated = this.IsPlayerAffiliated(actor, interaction);
				// True only when the actor belongs to a player-involved interaction and the target
				// sits on the side opposite the player, as decided by IsLeaderOrAlly.
				bool onOpposingSide = playerAffiliated && IsLeaderOrAlly(interaction, target);
				// Only for peds outside an interaction whose rivalry is above the hostile
				// threshold (SetAlt). A successful recruit ends the method with no menu.
				if (!inInteraction && relation == PedRelation.SetAlt && this.TryRecruitPed(actor, target, actions.Gang))
				{
					return;
				}
				if (!inInteraction)
				{
					DelayedDispatchAction dispatch = new DelayedDispatchAction();
					dispatch.Actions = actions;
					// The flag is set only when the target's gang is an active gang, is not None,
					// and equals the player's gang.
					dispatch.UseFlag = gangActive && actions.Gang != GangId.None && actions.Gang == playerGang;
					// Negotiate and Dismiss are always added for a ped outside an interaction, so
					// in that branch the list is never empty.
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.NegotiateQualiaEntry, "交涉", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(dispatch.RunDispatchWithFlag)));
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.DismissEntry, "解散", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.ApplyPedStateChange)));
					if (this.IsHostileToPlayer(actor, target))
					{
						list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.GiveUpTerritoryEntry, "交出地盘", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.ReleasePed)));
					}
					if (this.PedPairCheck != null && this.AreEligiblePair(actor, target))
					{
						list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.GiftCargoMenu, "赠予缴获货物", this.config?.Language), g.Pick(NativeMenuText.GiftCargoHint, "把当前缴获货物送给该通缉犯。", this.config?.Language), target, new Action(actions.NotifyPartnerChanged)));
					}
					if (this.CanAccessPed(Game.Player.Character, target))
					{
						list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.AddToGroupQualiaEntry, "拉入队伍", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.ApplyPedOrder)));
					}
				}
				else if (onOpposingSide)
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.GiveUpTerritoryEntry, "交出地盘", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.AssignPedTask)));
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.AddToGroupQualiaEntry, "拉入队伍", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.ApplyPedOrderOnRetry)));
				}
				if (onOpposingSide && this.CanFlee != null)
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.OrderHoldPositionEntry, "就地待命", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.TryInvokeAndPrompt)));
				}
				// The capture entry and the follower "mark target" entry are exclusive. The
				// follower entry appears only when CanCommandPed fails for a follower, and
				// CanCommandPed always rejects followers.
				if (!inInteraction && this.CanCommandPed(actor, target))
				{
					BribeContext command = new BribeContext();
					command.Actions = actions;
					command.Silent = this.IsFeatureEnabled() && this.HasRecruitableGroupType(target);
					// A silent capture has no cost. Otherwise, with a recruit cost of 500, the
					// description is formatted with 500. A cost of 0 or less falls back to
					// NotAvailable.
					int commandCapacity = command.Silent ? 0 : this.GetRecruitCost();
					string value = commandCapacity > 0 ? g.Pick(string.Format(NativeMenuText.AnswerCommanderFullDesc, commandCapacity), string.Format(NativeMenuText.AnswerCommanderFullDescChinese, commandCapacity), this.config?.Language) : NativeMenuText.NotAvailable;
					// In the silent case this description replaces the cost text, and the entry
					// label switches to the capture-and-transfer variant.
					if (command.Silent)
					{
						value = g.Pick(NativeMenuText.AssignHoldCommanderHint, "把该犯押送到临近区域动态关押，并由你控制放人或继续关押。", this.config?.Language);
					}
					list.Add(new ValueTuple<string, string, Ped, Action>(command.Silent ? g.Pick(NativeMenuText.ApprehendTransferCsvEntry, "收押并押送", this.config?.Language) : g.Pick(NativeMenuText.AnswerCommanderFullEntry, "收押", this.config?.Language), value, target, new Action(command.AttachWhenEligible)));
				}
				else if (this.IsFollower(target))
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.MarkAsTargetQualiaMenu, "锁定目标", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.ChargeAndSpawnGroup)));
				}
				this.AddRecruitOptions(actor, target, list);
				if (!inInteraction && this.IsEligibleTarget(target))
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.YugeClothingMenu, "Yuge服装定制", this.config?.Language), this.BuildWeaponLabel(target), target, new Action(actions.GiveWeaponToPlayerWithCallback)));
				}
				if (!inInteraction && this.CanEscort(target))
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.AidFiInteractionMenu, "智慧InteractAi交互", this.config?.Language), NativeMenuText.NotAvailable, target, new Action(actions.SetGangStateFromPed)));
				}
				// State is read right below to choose the economy entry, and it stays on actions
				// for the callbacks to use.
				actions.State = this.GetEligibleRole(target);
				// Deals need an active gang and a relation of friendly (UnsetAlt) or mid-rivalry
				// (Set). Hostile (SetAlt) and Unset never qualify.
				bool canDeal = gangActive && (friendly || relation == PedRelation.Set);
				if (!inInteraction && this.economy != null && this.economy.IsEnabled)
				{
					// The economy entry shows when a deal is possible or when the role is anything
					// other than OnAlt, even without a deal.
					if (canDeal || actions.State != ControlMode.OnAlt)
					{
						ControlContext control = new ControlContext();
						control.Actions = actions;
						control.IsAlternate = relation == PedRelation.Set;
						control.IsDirect = actions.State != ControlMode.OnAlt;
						// The native query runs only for direct mode, because && stops evaluation
						// when IsDirect is false. Its result switches the texts between hire and
						// dismiss.
						bool isHired = control.IsDirect && Function.Call<bool>((Hash)7899137457135336006UL, target.Handle);
						// Label: hire or dismiss when direct, otherwise the local-work text.
						// Description: hire or dismiss when direct, the rival text when the
						// relation is Set, otherwise the local-work text.
						list.Add(new ValueTuple<string, string, Ped, Action>(control.IsDirect ? g.Pick(isHired ? NativeMenuText.DismissGangMemberEntry : NativeMenuText.RecruitGangMemberEntry, isHired ? NativeMenuText.DismissGangMemberHint : NativeMenuText.RecruitGangMemberHint, this.config?.Language) : g.Pick(NativeMenuText.LocalWorkSoonEntry, NativeMenuText.CommunityIdleSoonEntry, this.config?.Language), control.IsDirect ? g.Pick(isHired ? NativeMenuText.DismissHiredProDesc : NativeMenuText.HireGangMemberProDesc, isHired ? NativeMenuText.DismissHiredChnDesc : NativeMenuText.HireGangMemberChnDesc, this.config?.Language) : control.IsAlternate ? g.Pick(NativeMenuText.RivalEconomyProDesc, NativeMenuText.RivalEconomyChnDesc, this.config?.Language) : g.Pick(NativeMenuText.LocalWorkSoonDesc, NativeMenuText.CommunityIdleSoonDesc, this.config?.Language), target, new Action(control.DispatchByMode)));
					}
				}
				// Broadcast needs CanHide to be set and a gang-affiliated target without a
				// recruitable group type.
				if (this.CanHide != null && !this.HasRecruitableGroupType(target) && this.IsGangAffiliated(target))
				{
					list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.BroadcastBusiness, "广播", this.config?.Language), g.Pick(NativeMenuText.CalledHelpText, "任何存活同阵营 NPC 都能收到。", this.config?.Language), target, new Action(actions.NotifyPedRemoved)));
				}
				// Inside an interaction, with the target not on the opposing side, the list can
				// stay empty. In that case no menu opens and nothing is logged.
				if (list.Count != 0)
				{
					if (this.ShotLog == null)
					{
						// Detailed logging of the built menu happens only when ShotLog is null.
						b.LogDetailed(this.config, string.Format(NativeMenuText.InteractionMenuBuilt, target.Handle, actions.Gang, inInteraction) + string.Format(NativeMenuText.InteractionMenuAssignability, playerAffiliated, friendly) + NativeMenuText.InteractionMenuEntries + string.Join(NativeMenuText.Metas, list.Select(new Func<ValueTuple<string, string, Ped, Action>, string>(PredicateCache.Instance.GetMessageText))) + NativeMenuText.Closed);
					}
					// CancelPedOrder is passed to ShowOptions alongside the entries. The dead and
					// incapacitated menus pass null in that place.
					this.ShowOptions(target, list, null, new Action(actions.CancelPedOrder));
				}
			}
		}

		/// <summary>
		/// Menu for a dead target. The first two entries need both TargetCheck and ReactionState to
		/// be non-null; the last two are always present, so the menu is never empty.
		/// </summary>
		private void OfferEscapeOptions(Ped actor, Ped target)
		{
			ConfirmedOrderAction order = new ConfirmedOrderAction();
			order.Manager = this;
			order.Ped = target;
			order.Partner = actor;
			List<ValueTuple<string, string, Ped, Action>> list = new List<ValueTuple<string, string, Ped, Action>>();
			bool canReact = this.TargetCheck != null && this.ReactionState != null;
			if (canReact)
			{
				list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.SimpleMenuAttackPed, "攻击此Ped", this.config?.Language), g.Pick(NativeMenuText.AttackPedDesc, "让这个死亡载体的Ped发动攻击。", this.config?.Language), target, new Action(order.ConfirmThenPromptOrder)));
				list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.AidFiDeadMenu, "让智慧InteractAi开螺丝", this.config?.Language), g.Pick(NativeMenuText.AidFiDeadDesc, "让智慧InteractAi将负载手动挂在该死亡Ped上。", this.config?.Language), target, new Action(order.ConfirmThenPromptAlternate)));
			}
			list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.BreatheDeadAsAppMenu, "呼吸这个死亡Ped做人", this.config?.Language), g.Pick(NativeMenuText.BreatheDeadProDesc, "让这个死亡载体的Ped重新呼吸服务。", this.config?.Language), target, new Action(order.ReleaseOrderedPed)));
			list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.FireChainMassacreMenu, "死亡螺母沉论法胡萝卜素聚合物触炸触分", this.config?.Language), g.Pick(NativeMenuText.FireChainMassacreDesc, "对尸体进行不可预测的压实坍缩简单。", this.config?.Language), target, new Action(order.ResetOrderedPed)));
			this.ShowOptions(target, list, null, null);
		}

		/// <summary>
		/// Menu for an incapacitated target. It mirrors the dead-body menu but uses PedOrderAction,
		/// which gets no Partner, and has only one unconditional entry.
		/// </summary>
		private void OfferSurrenderOptions(Ped actor, Ped target)
		{
			PedOrderAction order = new PedOrderAction();
			order.Manager = this;
			order.Ped = target;
			List<ValueTuple<string, string, Ped, Action>> list = new List<ValueTuple<string, string, Ped, Action>>();
			bool canReact = this.TargetCheck != null && this.ReactionState != null;
			if (canReact)
			{
				list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.SimpleMenuAttackPed, "攻击此Ped", this.config?.Language), g.Pick(NativeMenuText.AttackPedDesc, "让这个死亡载体的Ped发动攻击。", this.config?.Language), target, new Action(order.ConfirmAndPrompt)));
				list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.AidFiDeadMenu, "让智慧InteractAi开螺丝", this.config?.Language), g.Pick(NativeMenuText.AidFiDeadDesc, "让智慧InteractAi将负载手动挂在该死亡Ped上。", this.config?.Language), target, new Action(order.ConfirmAndPromptAlternate)));
			}
			list.Add(new ValueTuple<string, string, Ped, Action>(g.Pick(NativeMenuText.FireChainMassacreMenu, "死亡螺母沉论法胡萝卜素聚合物触炸触分", this.config?.Language), g.Pick(NativeMenuText.FireChainMassacreDesc, "对尸体进行不可预测的压实坍缩简单。", this.config?.Language), target, new Action(order.ResetPed)));
			this.ShowOptions(target, list, null, null);
		}

		/// <summary>
		/// Chooses between two tickers, depending on whether any ped within 5 units matches the
		/// hostile-other test of a context that references this ped. There is no null check here,
		/// so ped must exist.
		/// </summary>
		private void ShowCrowdTicker(Ped ped)
		{
			CrowdContext context = new CrowdContext();
			context.Reference = ped;
			// Any stops at the first match.
			bool anyHostile = global::Support.PedQuery.GetNearbyPeds(ped.Position, 5f).Any(new Func<Ped, bool>(context.IsHostileOther));
			if (anyHostile)
			{
				Notification.PostTicker(g.Pick(NativeMenuText.CommanderSearchLimitReached, "当前1:1上限内无可用警犬。", this.config?.Language), false, true);
			}
			else
			{
				Notification.PostTicker(g.Pick(NativeMenuText.CommanderSearchNoTarget, "6米内无可用警犬。", this.config?.Language), false, true);
			}
		}

		/// <summary>
		/// Returns up to three peds within 5 units that pass all four filters, nearest first. A
		/// null or missing reference yields an empty list rather than an exception.
		/// </summary>
		private List<Ped> GetNearestRivals(Ped ped)
		{
			HostileSearchContext context = new HostileSearchContext();
			context.Reference = ped;
			bool invalid = ped == null || !ped.Exists();
			List<Ped> result;
			if (invalid)
			{
				result = new List<Ped>();
			}
			else
			{
				// Filters run before OrderBy, so only qualifying peds are sorted. Take(3) keeps at
				// most the three closest.
				result = global::Support.PedQuery.GetNearbyPeds(ped.Position, 5f).Where(new Func<Ped, bool>(context.IsValidOther)).Where(new Func<Ped, bool>(PredicateCache.Instance.IsNativeFlagSet)).Where(new Func<Ped, bool>(PredicateCache.Instance.IsOnFootSimple)).Where(new Func<Ped, bool>(context.IsRelatedToReference)).OrderBy(new Func<Ped, float>(context.DistanceFromReference)).Take(3).ToList<Ped>();
			}
			return result;
		}

		/// <summary>
		/// Same pattern as GetNearestRivals with a different filter set, returning at most one ped:
		/// the nearest match. A null or missing reference returns an empty list.
		/// </summary>
		private List<Ped> GetNearestCivilians(Ped ped)
		{
			CivilianSearchContext context = new CivilianSearchContext();
			context.Reference = ped;
			bool invalid = ped == null || !ped.Exists();
			List<Ped> result;
			if (invalid)
			{
				result = new List<Ped>();
			}
			else
			{
				result = global::Support.PedQuery.GetNearbyPeds(ped.Position, 5f).Where(new Func<Ped, bool>(PredicateCache.Instance.IsDeadWithoutRevive)).Where(new Func<Ped, bool>(PredicateCache.Instance.IsNativeFlagSetAlt)).Where(new Func<Ped, bool>(PredicateCache.Instance.IsNotInVehicleCheck)).Where(new Func<Ped, bool>(context.IsRelatedToReferenceGang)).OrderBy(new Func<Ped, float>(context.DistanceToReference)).Take(1).ToList<Ped>();
			}
			return result;
		}

		/// <summary>
		/// Compares the observer's heading with the direction to the target on the horizontal plane
		/// only. Both peds must be non-null, because nothing here checks them.
		/// </summary>
		internal static bool IsFacingTarget(Ped observer, Ped target)
		{
			Vector3 vector = target.Position - observer.Position;
			vector.Z = 0f;
			// A squared length under 0.01 means under 0.1 units apart. Direction is then
			// meaningless, so this counts as facing.
			bool tooClose = vector.LengthSquared() < 0.01f;
			bool result;
			if (tooClose)
			{
				result = true;
			}
			else
			{
				Vector3 forwardVector = observer.ForwardVector;
				forwardVector.Z = 0f;
				// A heading that is nearly vertical has no usable flat direction and is also
				// treated as facing.
				bool noHeading = forwardVector.LengthSquared() < 0.01f;
				if (noHeading)
				{
					result = true;
				}
				else
				{
					// A dot product of at least 0.55 means the target lies within about 56.6
					// degrees of the heading. Dead ahead gives 1 (true); directly to the side
					// gives 0 (false).
					result = (Vector3.Dot(forwardVector.Normalized, vector.Normalized) >= 0.55f);
				}
			}
			return result;
		}

		/// <summary>
		/// Decides whether the capture entry is offered. Every gate must pass: the feature is
		/// enabled in config, both peds exist, and the target is alive, not the player, not a
		/// follower, and there is room in nearbyPeds.
		/// </summary>
		private bool CanCommandPed(Ped actor, Ped target)
		{
			bool disabled = this.config == null || !this.config.PlayerCommandEnabled;
			bool result;
			if (disabled)
			{
				result = false;
			}
			else
			{
				bool invalid = actor == null || !actor.Exists() || target == null || !target.Exists();
				if (invalid)
				{
					result = false;
				}
				else
				{
					// With 4 or more peds already in nearbyPeds no new command is offered; at 3 it
					// still can be.
					bool unavailable = target.IsDead || target.IsPlayer || this.IsFollower(target) || this.nearbyPeds.Count >= 4;
					if (unavailable)
					{
						result = false;
					}
					else
					{
						// When the feature is on, the target's group type decides. Otherwise the
						// target's gang must appear in PlayerGangAffiliations, and a null list
						// means false.
						bool featureEnabled = this.IsFeatureEnabled();
						if (featureEnabled)
						{
							result = this.HasRecruitableGroupType(target);
						}
						else
						{
							GangId gangId = global::Support.PedQuery.GetGangId(this.config, target);
							result = this.config.PlayerGangAffiliations != null && this.config.PlayerGangAffiliations.Contains(gangId);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// True only when a territory engine is active and PairFilter is set, the target is alive,
		/// on foot and not a follower, and its gang can own territory, is not one of the player's
		/// affiliations, and is not allied with the player's gang.
		/// </summary>
		private bool CanClaimTerritory(Ped actor, Ped target)
		{
			TerritoryEngine active = TerritoryEngine.Active;
			bool unavailable = this.PairFilter == null || active == null;
			bool result;
			if (unavailable)
			{
				result = false;
			}
			else
			{
				bool invalid = actor == null || !actor.Exists() || target == null || !target.Exists();
				if (invalid)
				{
					result = false;
				}
				else
				{
					bool ineligible = target.IsDead || target.IsPlayer || target.IsInVehicle() || this.IsFollower(target);
					if (ineligible)
					{
						result = false;
					}
					else
					{
						GangId gangId = global::Support.PedQuery.GetGangId(this.config, target);
						bool cannotOwn = gangId == GangId.None || !active.CanOwnTerritory(gangId);
						if (cannotOwn)
						{
							result = false;
						}
						else
						{
							bool playerAffiliated = this.config?.PlayerGangAffiliations != null && this.config.PlayerGangAffiliations.Contains(gangId);
							if (playerAffiliated)
							{
								result = false;
							}
							else
							{
								GangId gangId2 = global::Support.PedQuery.GetPlayerGang(this.config);
								// A player with no gang can claim from any owning gang. Otherwise
								// alliance with the player's gang blocks the claim.
								result = gangId2 == GangId.None || !active.AreAllied(gangId2, gangId);
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Despite its name, this returns true only when the ped and the player are on opposite
		/// sides of the interaction. An unknown side for either one gives false.
		/// </summary>
		private static bool IsLeaderOrAlly(Interaction interaction, Ped ped)
		{
			AllyPedMatcher matcher = new AllyPedMatcher();
			matcher.Reference = ped;
			bool invalid = interaction == null || ped == null || !ped.Exists();
			bool result;
			if (invalid)
			{
				result = false;
			}
			else
			{
				// The player's side is chosen by precedence: a player leader on A, then on B, then
				// the virtual-ally flag for A, then for B. If none apply the side is null.
				bool? playerOnSideA = (interaction.LeaderA != null && interaction.LeaderA.IsPlayer) ? new bool?(true) : ((interaction.LeaderB != null && interaction.LeaderB.IsPlayer) ? new bool?(false) : (interaction.PlayerVirtualAllyA ? new bool?(true) : (interaction.PlayerVirtualAllyB ? new bool?(false) : null)));
				if (playerOnSideA == null)
				{
					result = false;
				}
				else
				{
					// The ped's side is checked in the same order: leader handles first, then the
					// A allies, then the B allies. A ped listed on both sides counts as A.
					bool? pedOnSideA = (interaction.LeaderA != null && interaction.LeaderA.Handle == ped.Handle) ? new bool?(true) : ((interaction.LeaderB != null && interaction.LeaderB.Handle == ped.Handle) ? new bool?(false) : (interaction.AlliesA.Any(new Func<Ally, bool>(matcher.MatchesAllyPed)) ? new bool?(true) : (interaction.AlliesB.Any(new Func<Ally, bool>(matcher.MatchesAllyPedAlternate)) ? new bool?(false) : null)));
					if (pedOnSideA == null)
					{
						result = false;
					}
					else
					{
						result = (pedOnSideA.Value != playerOnSideA.Value);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A null PairFilter, an invalid pair, a dead target or a player target gives false.
		/// </summary>
		private bool IsHostileToPlayer(Ped actor, Ped target)
		{
			bool invalid = this.PairFilter == null || actor == null || !actor.Exists() || target == null || !target.Exists() || target.IsDead || target.IsPlayer;
			bool result;
			if (invalid)
			{
				result = false;
			}
			else
			{
				GangId gangId = global::Support.PedQuery.GetGangId(this.config, target);
				// Civilian-type gangs (None, Civil or "confidant" profiles) always count as
				// hostile, before the active-gang check is reached.
				if (this.IsCivilianGang(gangId))
				{
					result = true;
				}
				else if (!this.IsGangActive(gangId))
				{
					result = false;
				}
				else if (actor.IsPlayer)
				{
					result = !global::Support.PedQuery.GetPlayerGangs(this.config).Contains(gangId);
				}
				else
				{
					result = (global::Support.PedQuery.GetGangId(this.config, actor) != gangId);
				}
			}
			return result;
		}

		/// <summary>
		/// True for None and Civil with no lookup. Otherwise true only when a profile exists and
		/// its GroupType equals "confidant" ignoring case; a missing config or profile gives false.
		/// </summary>
		private bool IsCivilianGang(GangId gangId)
		{
			bool noGang = gangId == GangId.None || gangId == GangId.Civil;
			bool result;
			if (noGang)
			{
				result = true;
			}
			else
			{
				GangProfile gangProfile;
				result = (this.config?.GangLoadouts != null && this.config.GangLoadouts.TryGetValue(gangId, out gangProfile) && gangProfile != null && string.Equals(gangProfile.GroupType, "confidant", StringComparison.OrdinalIgnoreCase));
			}
			return result;
		}

		/// <summary>
		/// A gang is active only when its profile exists and GroupType equals "gang" ignoring case.
		/// None, a missing config or a missing profile all give false.
		/// </summary>
		private bool IsGangActive(GangId gangId)
		{
			if (gangId != GangId.None)
			{
				GangProfile gangProfile = null;
				bool found = this.config?.GangLoadouts != null && this.config.GangLoadouts.TryGetValue(gangId, out gangProfile) && gangProfile != null;
				if (found)
				{
					return string.Equals(gangProfile.GroupType, "gang", StringComparison.OrdinalIgnoreCase);
				}
			}
			return false;
		}

		/// <summary>
		/// Peds inside an interaction are excluded here, so GetRelation returns Unset for them, and
		/// OfferInteraction never treats an interacting target as friendly.
		/// </summary>
		private bool IsEligibleGangMember(Ped ped)
		{
			bool invalid = ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer;
			bool result;
			if (invalid)
			{
				result = false;
			}
			else if (global::Support.PedQuery.FindInteraction(ped) != null)
			{
				result = false;
			}
			else
			{
				result = this.IsGangActive(global::Support.PedQuery.GetGangId(this.config, ped));
			}
			return result;
		}

		/// <summary>
		/// Maps a ped to a relation band. For example, with a business threshold of 20 and a
		/// hostile threshold of 60: rivalry 10 gives UnsetAlt, 40 gives Set, 70 gives SetAlt. The
		/// same gang always gives UnsetAlt, and any missing prerequisite gives Unset.
		/// </summary>
		private PedRelation GetRelation(Ped ped)
		{
			if (!this.IsEligibleGangMember(ped))
			{
				return PedRelation.Unset;
			}
			GangId gangId = global::Support.PedQuery.GetGangId(this.config, ped);
			GangId gangId2 = global::Support.PedQuery.GetPlayerGang(this.config);
			if (!this.IsGangActive(gangId2))
			{
				return PedRelation.Unset;
			}
			if (gangId == gangId2)
			{
				return PedRelation.UnsetAlt;
			}
			TerritoryEngine active = TerritoryEngine.Active;
			if (active == null)
			{
				return PedRelation.Unset;
			}
			int rivalry = active.GetRivalry(gangId2, gangId);
			TerritoryConfig territoryConfig = this.config?.Territory;
			if (territoryConfig == null)
			{
				return PedRelation.Unset;
			}
			// The business band is checked first, so a configuration whose thresholds overlap
			// still resolves to UnsetAlt at the lower bound.
			if (rivalry <= territoryConfig.RivalryBusinessThreshold)
			{
				return PedRelation.UnsetAlt;
			}
			if (rivalry > territoryConfig.RivalryBusinessHostileThreshold)
			{
				return PedRelation.SetAlt;
			}
			return PedRelation.Set;
		}

		private bool IsAllied(Ped ped)
		{
			return this.GetRelation(ped) == PedRelation.UnsetAlt;
		}

		/// <summary>
		/// Requires two distinct active gangs in the interaction. Then the ped must be a live
		/// leader on either side, or the configured player involvement side must be non-zero; that
		/// last test does not look at the ped.
		/// </summary>
		private bool IsPlayerAffiliated(Ped ped, Interaction interaction)
		{
			bool invalid = interaction == null || ped == null || !ped.Exists();
			bool result;
			if (invalid)
			{
				result = false;
			}
			else
			{
				result = (this.IsGangActive(interaction.GangA) && this.IsGangActive(interaction.GangB) && interaction.GangA != interaction.GangB && ((interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == ped.Handle) || (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Handle == ped.Handle) || global::Support.PedQuery.GetInvolvementSide(this.config, interaction) != 0));
			}
			return result;
		}

		/// <summary>
		/// Silent talks get no greeting line. The final argument is true when the ped has no gang.
		/// </summary>
		private void BeginTalk(Ped ped, Ped partner, bool silent)
		{
			bool invalid = ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || partner == null || !partner.Exists() || partner.IsDead;
			if (!invalid)
			{
				string greeting = silent ? null : global::Support.PedSpeech.PickGreeting(this.config, ped);
				// AssignState2 drops any watched-ped tracking and replaces whatever state the ped
				// already had.
				this.AssignState2(ped, new global::Interactions2.PedTurnTakingState(ped, partner, silent, greeting, !HasGang(ped)));
			}
		}

		/// <summary>
		/// Peds already in an interaction are ignored; otherwise a talk starts with the player
		/// character as the partner.
		/// </summary>
		private void ShowCommandMenu(Ped ped, bool silent)
		{
			bool inInteraction = global::Support.PedQuery.FindInteraction(ped) != null;
			if (!inInteraction)
			{
				this.BeginTalk(ped, Game.Player.Character, silent);
			}
		}

		/// <summary>
		/// Greet runs only when the ped is outside an interaction and hostile to the player.
		/// </summary>
		private void TryRecruit(Ped ped)
		{
			bool inInteraction = global::Support.PedQuery.FindInteraction(ped) != null;
			if (!inInteraction)
			{
				bool notHostile = !this.IsHostileToPlayer(Game.Player.Character, ped);
				if (!notHostile)
				{
					this.Greet(ped);
				}
			}
		}

		/// <summary>
		/// A ped in an interaction gets a recorded player speech event and 1 added to an
		/// interaction score. A hostile free ped is put into a wait-for-trigger state. Otherwise
		/// nothing happens.
		/// </summary>
		private void Greet(Ped ped)
		{
			Ped character = Game.Player.Character;
			bool invalid = ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer || character == null || !character.Exists() || character.IsDead;
			if (!invalid)
			{
				Interaction interaction = global::Support.PedQuery.FindInteraction(ped);
				if (interaction != null)
				{
					string value = global::Support.PedSpeech.PlaySpeech(character, global::Localization.StringTable.aSl(), global::Localization.StringTable.kF());
					// The event stores both handles, the player's position and the current game
					// time, so it reflects the moment of the greeting.
					interaction.RecordSpeechEvent(character.Handle, ped.Handle, character.Position, value, Game.GameTime);
					interaction.AddScore(global::Localization.StringTable.Pt(), 1f, 100f);
					b.Log(this.config, string.Format(NativeMenuText.SpeechEventRecorded, interaction.InteractionName, ped.Handle, interaction.GetScore(global::Localization.StringTable.Pt())));
				}
				else if (this.IsHostileToPlayer(character, ped))
				{
					this.AssignState2(ped, new global::Interactions2.PedWaitForTriggerState(ped, character, this.PairFilter, this.config));
				}
			}
		}

		/// <summary>
		/// Followers switch state inside their existing machine. Every other ped gets a fresh
		/// PedStateMachine held in an AttackTask keyed by handle, reusing the task if one exists.
		/// </summary>
		private void AssignState2(Ped ped, StateBase state)
		{
			// Tracking is dropped first, so the ped is never both watched and driven by the new
			// state.
			this.ForgetWatchedPed(ped);
			if (this.IsFollower(ped))
			{
				this.GetOrCreateStateMachine(ped).SetState(state);
			}
			else
			{
				AttackTask task;
				if (this.attackTasks.TryGetValue(ped.Handle, out task))
				{
					// The old machine's state is cleared before that machine is replaced below, so
					// it does not keep running alongside the new one.
					task.StateMachine.SetState(null);
				}
				else
				{
					// A new task records where the ped stood and any vehicle and seat, which it
					// captures only while the ped is in a vehicle. The ped is tagged only on this
					// first creation.
					task = new AttackTask
					{
						Passenger = ped,
						Destination = ped.Position,
						IsDriving = Function.Call<bool>((Hash)6317224474499895619UL, ped.Handle),
						Vehicle = (ped.IsInVehicle() ? ped.CurrentVehicle : null),
						Seat = (ped.IsInVehicle() ? ped.SeatIndex : VehicleSeat.None)
					};
					global::Support.PedQuery.TagPed(ped, NativeMenuText.InteractionDefaultReaction);
				}
				PedStateMachine pedStateMachine = new PedStateMachine(ped, null, NativeMenuText.InteractionDefaultOwner);
				pedStateMachine.SetState(state);
				task.StateMachine = pedStateMachine;
				// The indexer adds or overwrites the entry, so there is one task per handle.
				this.attackTasks[ped.Handle] = task;
			}
		}

		/// <summary>
		/// Escort needs an enabled economy, the ped's handle in blockedPeds, a friendly relation,
		/// and active gangs for both the ped and the player.
		/// </summary>
		private bool CanEscort(Ped ped)
		{
			bool invalid = ped == null || !ped.Exists();
			bool result;
			if (invalid)
			{
				result = false;
			}
			else if (this.economy == null || !this.economy.IsEnabled)
			{
				result = false;
			}
			else if (!this.blockedPeds.Contains(ped.Handle))
			{
				result = false;
			}
			else if (this.GetRelation(ped) != PedRelation.UnsetAlt)
			{
				result = false;
			}
			else
			{
				result = (this.IsGangActive(global::Support.PedQuery.GetGangId(this.config, ped)) && this.IsGangActive(global::Support.PedQuery.GetPlayerGang(this.config)));
			}
			return result;
		}

		/// <summary>
		/// Peds that qualify for escort get the interaction menu for the item; all others get the
		/// faction deal.
		/// </summary>
		private void RouteInteraction(Ped ped, string item)
		{
			bool canEscort = this.CanEscort(ped);
			if (canEscort)
			{
				this.ShowInteractionMenu(ped, item);
			}
			else
			{
				this.OfferFactionDeal(ped, item);
			}
		}

		/// <summary>
		/// Does nothing unless a menu and an economy exist and the ped is allied. The dialogue is
		/// spoken first, and applying the name is left as the pending action.
		/// </summary>
		private void StartFactionTrade(Ped ped, string item)
		{
			SetPedNameAction action = new SetPedNameAction();
			action.Manager = this;
			action.Ped = ped;
			action.Name = item;
			bool unavailable = this.menu == null || this.economy == null || !this.IsAllied(ped);
			if (!unavailable)
			{
				this.SpeakDialogue(ped, item, NativeMenuText.GoAidInfoCall, NativeMenuText.GoAidInfoResponse, NativeMenuText.CloseMenu, new string[0]);
				this.SetPendingAction(new Action(action.ApplyPedName));
			}
		}
	}
}
