/*
 * Holds the small context classes that ConvoyController fills with a ped, a reference ped, a
 * position or a few flags and then hands out as callbacks, LINQ predicates or key selectors.
 * Action classes pass their stored fields to ConvoyController methods, and some close its menu
 * afterward. Matcher and filter classes compare handles, gangs, owners or distances so queries can
 * pick peds, props, shops or spots. Every constructor is empty, so a caller must set each public
 * field a method reads before handing that method out. Several classes read or write controller
 * state directly, such as nearbyPeds, lastSeenTimes, assignedPropHandles, activeInteractions and
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Support;
namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        private sealed partial class DistanceCollector
        {
            /// <summary>
            /// Builds a fresh matcher for each call and returns true when no record in activeBuyers
            /// has a ped with this handle. An empty activeBuyers makes every ped count as outside.
            /// </summary>
            internal bool IsOutsideGroup(Ped ped)
            {
                var matcher = new GroupMemberMatcher();
                matcher.Candidate = ped;
                return !Controller.activeBuyers.Any(matcher.MatchesCandidate);
            }
            
            /// <summary>
            /// Membership is tested by integer handle, not by Ped object identity.
            /// </summary>
            internal bool IsNotTracked(Ped ped)
            {
                return !Controller.completedHandles2.Contains(ped.Handle);
            }
            
            /// <summary>
            /// Returns true only when ClassifyPed gives ControlMode.Off. Any other mode filters the
            /// ped out.
            /// </summary>
            internal bool HasOwnershipState(Ped ped)
            {
                return Controller.ClassifyPed(ped) == ControlMode.Off;
            }
            
            /// <summary>
            /// Straight-line distance from the ped to Target, fit for use as an ordering key.
            /// Target must be set first.
            /// </summary>
            internal float DistanceToTarget(Ped ped)
            {
                return ped.Position.DistanceTo(Target.Position);
            }
            
            /// <summary>
            /// The heading runs from Target's position to the ped. The result is true when
            /// IsHeadingTaken reports that heading as not taken against Distances.
            /// </summary>
            internal bool IsOutsideHeadingCone(Ped ped)
            {
                return !ConvoyController.IsHeadingTaken(ConvoyController.HeadingBetween(Target.Position, ped.Position), Distances);
            }
        }
        
        /// <summary>
        /// Carries the ped for IsOutsideGroup. Candidate must be set before MatchesCandidate runs,
        /// because it is dereferenced without a null check.
        /// </summary>
        private sealed class GroupMemberMatcher
        {
            public Ped Candidate;
            
            public GroupMemberMatcher()
            {
            }
            
            /// <summary>
            /// A record whose Ped is null never matches. Otherwise equality is by handle.
            /// </summary>
            internal bool MatchesCandidate(PedRecord record)
            {
                return record.Ped != null && record.Ped.Handle == Candidate.Handle;
            }
        }
        
        /// <summary>
        /// Holds the shared fields for one interaction. Each parameterless method passes Ped, and
        /// where needed Partner or Gang, to one ConvoyController method, so each fits as an Action
        /// callback. DelayedDispatchAction, BribeContext and ControlContext keep a reference to an
        /// instance and read its fields when they run.
        /// </summary>
        private sealed class InteractionActions
        {
            public ConvoyController Manager;
            public Ped Ped;
            public Ped Partner;
            public GangId Gang;
            public ControlMode State;
            /// <summary>
            /// GiveWeaponToPlayerWithCallback fills this with AttachPlayerToPed only when it is
            /// still null, then reuses it on later calls.
            /// </summary>
            public Action OnComplete;
            
            public InteractionActions()
            {
            }
            
            internal void ApplyPedStateChange()
            {
                Manager.ShowCommandMenu(Ped, true);
            }
            
            internal void ReleasePed()
            {
                Manager.TryRecruit(Ped);
            }
            
            /// <summary>
            /// Partner goes first and Ped second.
            /// </summary>
            internal void NotifyPartnerChanged()
            {
                Manager.PedPairCheck(Partner, Ped);
            }
            
            internal void ApplyPedOrder()
            {
                Manager.TryNegotiateWithPlayer(Ped);
            }
            
            internal void AssignPedTask()
            {
                Manager.Greet(Ped);
            }
            
            /// <summary>
            /// Makes the same TryNegotiateWithPlayer call as ApplyPedOrder, so the two callbacks
            /// act the same way.
            /// </summary>
            internal void ApplyPedOrderOnRetry()
            {
                Manager.TryNegotiateWithPlayer(Ped);
            }
            
            internal void TryInvokeAndPrompt()
            {
                // The menu closes only when CanFlee allows it. Otherwise the callback does
                // nothing at all.
                if (!Manager.CanFlee(Ped))
                    return;
                Manager.menu?.Hide();
            }
            
            internal void ChargeAndSpawnGroup()
            {
                // The distance is measured from the player's character to Ped when the callback
                // runs, not when it was built. The last flag is false.
                bool accepted = Manager.TryIssueOrder(Ped, Localization.StringTable.Cwp(), Game.Player.Character.Position.DistanceTo(Ped.Position), false);
                // The menu closes whether or not the request was accepted, and before the ticker
                // is shown. Only the ticker depends on the result.
                Manager.menu?.Hide();
                // The ticker gets the acceptance flag plus four localized strings.
                Manager.ShowTicker(accepted, Localization.StringTable.CwQ(), Localization.StringTable.Cwq(), Localization.StringTable.CwR(), Localization.StringTable.Cwr());
            }
            
            internal void GiveWeaponToPlayerWithCallback()
            {
                // The callback defaults to AttachPlayerToPed. The ?? assignment stores it in
                // OnComplete, so a value the caller set beforehand takes precedence, and each
                // later call passes the same delegate again.
                Manager.OfferWeaponTrade(Game.Player.Character, Ped, WeaponHash.Unarmed, OnComplete ?? (OnComplete = AttachPlayerToPed), false);
            }
            
            /// <summary>
            /// Offers the interaction from the player's character to Ped with false as the flag.
            /// PedCommandAction and FactionOfferContext make the same call.
            /// </summary>
            internal void AttachPlayerToPed()
            {
                Manager.OfferInteraction(Game.Player.Character, Ped, false);
            }
            
            internal void SetGangStateFromPed()
            {
                // Passes Gang.Ref, not the GangId itself.
                Manager.ShowInteractionMenu(Ped, Gang.Ref);
            }
            
            internal void NotifyPedRemoved()
            {
                Manager.CanHide(Ped);
            }
            
            internal void CancelPedOrder()
            {
                // PedMenuActions.ReleaseOwnership makes the same ClearPendingState call.
                Manager.ClearPendingState(Ped);
            }
        }
        
        /// <summary>
        /// Pairs a flag with a shared InteractionActions so that EndEncounter can run later for
        /// that Ped. Actions must be set. Its Manager and Ped are read when RunDispatchWithFlag
        /// runs, not when this object is built.
        /// </summary>
        private sealed class DelayedDispatchAction
        {
            public bool UseFlag;
            public ConvoyController.InteractionActions Actions;
            
            public DelayedDispatchAction()
            {
            }
            
            internal void RunDispatchWithFlag()
            {
                Actions.Manager.EndEncounter(Actions.Ped, UseFlag);
            }
        }
        
        /// <summary>
        /// Wraps a shared InteractionActions with a Silent flag that AttachWhenEligible reads.
        /// </summary>
        private sealed class BribeContext
        {
            public bool Silent;
            public ConvoyController.InteractionActions Actions;
            
            public BribeContext()
            {
            }
            
            internal void AttachWhenEligible()
            {
                // Nothing happens unless Partner may command Ped. The menu closes only after the
                // call to AddFollower.
                if (!Actions.Manager.CanCommandPed(Actions.Partner, Actions.Ped))
                    return;
                // When Silent is true, the last two flags passed to AddFollower are false.
                Actions.Manager.AddFollower(Actions.Ped, Game.Player.Character, true, !Silent, !Silent);
                Actions.Manager.menu?.Hide();
            }
        }
        
        /// <summary>
        /// Chooses among three controller calls for the shared Ped, depending on two flags.
        /// </summary>
        private sealed class ControlContext
        {
            public bool IsDirect;
            public bool IsAlternate;
            public ConvoyController.InteractionActions Actions;
            
            public ControlContext()
            {
            }
            
            /// <summary>
            /// IsDirect is checked first, so when both flags are true only ApplyRole runs. When
            /// both are false the call falls through to StartFactionTrade. Example: with IsDirect
            /// false and IsAlternate true, SendGreeting runs with Gang.Ref.
            /// </summary>
            internal void DispatchByMode()
            {
                if (IsDirect)
                {
                    // Only this branch reads Actions.State. The other two branches read
                    // Actions.Gang.Ref.
                    Actions.Manager.ApplyRole(Actions.Ped, Actions.State);
                    return;
                }

                if (IsAlternate)
                {
                    Actions.Manager.SendGreeting(Actions.Ped, Actions.Gang.Ref);
                    return;
                }

                Actions.Manager.StartFactionTrade(Actions.Ped, Actions.Gang.Ref);
            }
        }
        
        /// <summary>
        /// Gates ordering actions on ReactionState. A false result shows its reason text and stops
        /// there.
        /// </summary>
        private sealed class ConfirmedOrderAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            public Ped Partner;
            
            public ConfirmedOrderAction()
            {
            }
            
            internal void ConfirmThenPromptOrder()
            {
                Ped player = Game.Player.Character;
                string reason;
                // ReactionState fills reason. The message is shown only when it fails, and in that
                // case TargetCheck is never reached.
                if (!Manager.ReactionState(player, Ped, out reason))
                {
                    ConvoyController.ShowNotification(reason);
                    return;
                }
                // The menu closes only when TargetCheck succeeds. A failed check leaves the menu
                // open.
                if (Manager.TargetCheck(player, Ped, App.MilitaryPatrols.Step.A))
                    Manager.menu?.Hide();
            }
            
            /// <summary>
            /// Follows the same flow as ConfirmThenPromptOrder, but passes Step.LowAlt instead of
            /// Step.A.
            /// </summary>
            internal void ConfirmThenPromptAlternate()
            {
                Ped player = Game.Player.Character;
                string reason;
                if (!Manager.ReactionState(player, Ped, out reason))
                {
                    ConvoyController.ShowNotification(reason);
                    return;
                }
                if (Manager.TargetCheck(player, Ped, App.MilitaryPatrols.Step.LowAlt))
                    Manager.menu?.Hide();
            }
            
            internal void ReleaseOrderedPed()
            {
                // Partner goes first in the OfferWeaponDrop call and Ped second.
                Manager.OfferWeaponDrop(Partner, Ped);
            }
            
            internal void ResetOrderedPed()
            {
                // Reads neither Ped nor Partner. The request is made for the player's character
                // only.
                Manager.HandleInteractionRequest(Game.Player.Character);
            }
        }
        
        /// <summary>
        /// Has the same two confirm methods as ConfirmedOrderAction, without a Partner field. Both
        /// flows match step for step.
        /// </summary>
        private sealed class PedOrderAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            
            public PedOrderAction()
            {
            }
            
            internal void ConfirmAndPrompt()
            {
                Ped player = Game.Player.Character;
                string reason;
                if (!Manager.ReactionState(player, Ped, out reason))
                {
                    ConvoyController.ShowNotification(reason);
                    return;
                }
                if (Manager.TargetCheck(player, Ped, App.MilitaryPatrols.Step.A))
                    Manager.menu?.Hide();
            }
            
            internal void ConfirmAndPromptAlternate()
            {
                Ped player = Game.Player.Character;
                string reason;
                if (!Manager.ReactionState(player, Ped, out reason))
                {
                    ConvoyController.ShowNotification(reason);
                    return;
                }
                if (Manager.TargetCheck(player, Ped, App.MilitaryPatrols.Step.LowAlt))
                    Manager.menu?.Hide();
            }
            
            internal void ResetPed()
            {
                // Like ResetOrderedPed, this reads only the player's character, not Ped.
                Manager.HandleInteractionRequest(Game.Player.Character);
            }
        }
        
        private sealed class CrowdContext
        {
            public Ped Reference;
            
            public CrowdContext()
            {
            }
            
            internal bool IsHostileOther(Ped ped)
            {
                // Rejects null, missing, dead and player peds and the Reference ped itself, and
                // only then makes a native call on the ped's handle for the final answer, so the
                // native sees only existing peds. Reference must be non-null.
                return ped != null && ped.Exists() && ped.Handle != Reference.Handle && !ped.IsDead && !ped.IsPlayer && Function.Call<bool>(unchecked((Hash)(-5080053655205152867L)), ped.Handle);
            }
        }
        
        private sealed class HostileSearchContext
        {
            public Ped Reference;
            
            public HostileSearchContext()
            {
            }
            
            internal bool IsValidOther(Ped ped)
            {
                // Applies the same exclusions as CrowdContext.IsHostileOther, without the native
                // call.
                return ped != null && ped.Exists() && ped.Handle != Reference.Handle && !ped.IsDead && !ped.IsPlayer;
            }
            
            internal bool IsRelatedToReference(Ped ped)
            {
                // Passes Reference as the first argument to IsFacingTarget and the candidate as
                // the second.
                return ConvoyController.IsFacingTarget(Reference, ped);
            }
            
            internal float DistanceFromReference(Ped ped)
            {
                // Ordering key for picking the nearest qualifying ped. Reference must be set.
                return ped.Position.DistanceTo(Reference.Position);
            }
        }
        
        /// <summary>
        /// Offers the same relation and distance helpers as HostileSearchContext but has no
        /// validity filter. DistanceToReference reads ped.Position without a null check, so a null
        /// ped throws.
        /// </summary>
        private sealed class CivilianSearchContext
        {
            public Ped Reference;
            
            public CivilianSearchContext()
            {
            }
            
            internal bool IsRelatedToReferenceGang(Ped ped)
            {
                return ConvoyController.IsFacingTarget(Reference, ped);
            }
            
            internal float DistanceToReference(Ped ped)
            {
                return ped.Position.DistanceTo(Reference.Position);
            }
        }
        
        private sealed class AllyPedMatcher
        {
            public Ped Reference;
            
            public AllyPedMatcher()
            {
            }
            
            /// <summary>
            /// Both methods are identical. A null ally or an ally without a ped never matches, and
            /// otherwise the handles are compared.
            /// </summary>
            internal bool MatchesAllyPed(Ally ally)
            {
                return ally?.Ped != null && ally.Ped.Handle == Reference.Handle;
            }
            
            internal bool MatchesAllyPedAlternate(Ally ally)
            {
                return ally?.Ped != null && ally.Ped.Handle == Reference.Handle;
            }
        }
        
        private sealed class SetPedNameAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            public string Name;
            
            public SetPedNameAction()
            {
            }
            
            /// <summary>
            /// Passes the stored Name string unchanged to OfferFactionDeal for Ped.
            /// </summary>
            internal void ApplyPedName()
            {
                Manager.OfferFactionDeal(Ped, Name);
            }
        }
        
        private sealed class GreetingContext
        {
            public ConvoyController Manager;
            public Ped Ped;
            public string Value;
            
            public GreetingContext()
            {
            }
            
            internal void ApplyPedValue()
            {
                // Passes the stored Value unchanged to OfferNegotiation for Ped.
                Manager.OfferNegotiation(Ped, Value);
            }
        }
        
        private sealed class PedCommandAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            public string Value;
            
            public PedCommandAction()
            {
            }
            
            internal void ApplyDefaultTerms()
            {
                // Ignores Value and passes the fixed localized string CwS() to HandleEncounter.
                // FactionOfferContext.ApplyDefaultPrices does the same.
                Manager.HandleEncounter(Ped, Localization.StringTable.CwS());
            }
            
            internal void ApplyPedValueChange()
            {
                // Value goes unchanged to ProcessApproach.
                Manager.ProcessApproach(Ped, Value);
            }
            
            internal void ToggleAttachment()
            {
                Manager.OfferInteraction(Game.Player.Character, Ped, false);
            }
        }
        
        /// <summary>
        /// Holds a ped and a value for three callbacks. Only ApplyStringProperty reads Value.
        /// </summary>
        private sealed class FactionOfferContext
        {
            public ConvoyController Manager;
            public Ped Ped;
            public string Value;
            
            public FactionOfferContext()
            {
            }
            
            internal void ApplyStringProperty()
            {
                Manager.ShowWeaponInventory(Ped, Value);
            }
            
            internal void ApplyDefaultPrices()
            {
                Manager.HandleEncounter(Ped, Localization.StringTable.CwS());
            }
            
            internal void ToggleAttachmentAlternate()
            {
                Manager.OfferInteraction(Game.Player.Character, Ped, false);
            }
        }
        
        private sealed class WeaponListContext
        {
            public ConvoyController Manager;
            public Ped Ped;
            public string Value;
            
            public WeaponListContext()
            {
            }
            
            internal string LookupWeaponLabel(WeaponHash weapon)
            {
                // Fits as a projection from WeaponHash to display text. The same Ped is passed for
                // every weapon.
                return Manager.GetWeaponName(Ped, weapon);
            }
            
            internal void ApplyWeaponSelection()
            {
                // Value goes unchanged to RouteInteraction.
                Manager.RouteInteraction(Ped, Value);
            }
        }
        
        private sealed class DialogueLookupContext
        {
            public string ExpectedRefName;
            
            public DialogueLookupContext()
            {
            }
            
            internal bool MatchesRefName(GangProfile profile)
            {
                // A null profile never matches. RefName is compared with ordinal rules that ignore
                // case, so names differing only in letter case match. When ExpectedRefName is
                // null, only a profile whose RefName is also null matches.
                return profile != null && string.Equals(profile.RefName, ExpectedRefName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class AnimatedActionSequence
        {
            public ConvoyController Manager;
            public Ped Ped;
            public Ped OwnerPed;
            public bool IsComplete;
            public Action Callback;
            
            public AnimatedActionSequence()
            {
            }
            
            /// <summary>
            /// While IsComplete is false, Callback runs at once and nothing else happens, so
            /// Callback must be non-null in that case. Once IsComplete is true, SpeakDialogue gets
            /// OwnerPed, its gang ref and three localized strings. Callback then goes to
            /// SetPendingAction instead of running now.
            /// </summary>
            internal void RunSequenceStep()
            {
                if (!IsComplete)
                {
                    Callback();
                    return;
                }
                Manager.SpeakDialogue(OwnerPed, Manager.GetGangRef(OwnerPed), Localization.StringTable.Cws(), Localization.StringTable.CwT(), Localization.StringTable.Cwt(), Array.Empty<String>());
                Manager.SetPendingAction(Callback);
            }
        }
        
        private sealed class WeaponOptionContext
        {
            public WeaponHash Weapon;
            public ConvoyController.AnimatedActionSequence Sequence;
            
            public WeaponOptionContext()
            {
            }
            
            internal void ApplyWeaponStep()
            {
                // Reads Manager, Ped and OwnerPed from the shared Sequence at run time, so
                // Sequence must be set. Ped is passed first, OwnerPed second and the weapon last.
                Sequence.Manager.QueueWeaponShare(Sequence.Ped, Sequence.OwnerPed, Weapon);
            }
        }
        
        private sealed class ShotContext
        {
            public Ped Target;
            public Ped Recipient;
            public WeaponHash Weapon;
            public int Ammo;
            public ConvoyController Manager;
            
            public ShotContext()
            {
            }
            
            /// <summary>
            /// Moves Weapon from Target to Recipient. If either ped is null or gone, nothing
            /// changes, so no weapon is removed unless a recipient is present. The weapon is
            /// removed from Target first, then Recipient receives it with Ammo rounds and both
            /// flags set to true.
            /// </summary>
            internal void GrantWeaponToPed()
            {
                if (Target == null || !Target.Exists() || Recipient == null || !Recipient.Exists())
                    return;

                Target.Weapons.Remove(Weapon);
                Recipient.Weapons.Give(Weapon, Ammo, true, true);
                // Only for followers, the recipient's entry in lastSeenTimes is overwritten with
                // the weapon hash cast to uint. For non-followers the dictionary stays as it was.
                if (Manager.IsFollower(Recipient))
                    Manager.lastSeenTimes[Recipient.Handle] = (uint)Weapon;
                // Two candidate texts are built around the weapon name, and LocalizationUtils.Pick
                // chooses between them using config?.Language. That language is null when config
                // is null.
                Notification.PostTicker(LocalizationUtils.Pick(Localization.StringTable.CwU() + Manager.GetWeaponName(Recipient, Weapon) + Localization.StringTable.hS(), Localization.StringTable.BiV() + Manager.GetWeaponName(Recipient, Weapon) + Localization.StringTable.Cwu(), Manager.config?.Language), false, true);
            }
        }
        
        private sealed class InteractionAssignAction
        {
            public Interaction Interaction;
            public List<Ped> Peds;
            public ConvoyController Manager;
            
            public InteractionAssignAction()
            {
            }
            
            internal void AssignInteractionToPeds()
            {
                // Returns early unless PedQuery.gyi contains Interaction, so an interaction
                // missing from that collection recruits no one.
                if (!PedQuery.gyi.Contains(Interaction))
                    return;
                // Each ped that exists, is alive and is not already allied is recruited with false
                // and null. A skipped ped does not stop the loop. Peds must be non-null.
                foreach (Ped ped in Peds)
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || Manager.IsAlreadyAllied(ped))
                        continue;
                    Manager.RecruitAlly(ped, Interaction, false, null);
                }
            }
            
            internal void RegisterInteraction()
            {
                // This is separate from AssignInteractionToPeds, so registering an interaction
                // recruits no one.
                Manager.activeInteractions.Add(Interaction);
            }
        }
        
        private sealed class AllyMatchContext
        {
            public Ped Reference;
            public Func<Ally, bool> Predicate;
            public Func<Ally, bool> AlternatePredicate;
            
            public AllyMatchContext()
            {
            }
            
            /// <summary>
            /// Both methods compare the ally's ped handle with Reference, and a null ally or null
            /// ped never matches.
            /// </summary>
            internal bool MatchesReferenceAlly(Ally ally)
            {
                return ally?.Ped != null && ally.Ped.Handle == Reference.Handle;
            }
            
            internal bool MatchesReferenceAllyAlternate(Ally ally)
            {
                return ally?.Ped != null && ally.Ped.Handle == Reference.Handle;
            }
        }
        
        private sealed class VehicleSeatAction
        {
            public Ped Ped;
            public ConvoyController Manager;
            public Vehicle Vehicle;
            public VehicleSeat Seat;
            /// <summary>
            /// Passed as the second argument to AddFollower. Other callers pass the player's
            /// character in that position.
            /// </summary>
            public Ped Driver;
            
            public VehicleSeatAction()
            {
            }
            
            internal void EnterVehicleIfFree()
            {
                // Once nearbyPeds holds 4 or more, or when the ped is gone or dead, the vehicle
                // and seat go to PedQuery.ReleaseSeat and no boarding state is set.
                if (Ped == null || !Ped.Exists() || Ped.IsDead || Manager.nearbyPeds.Count >= 4)
                {
                    PedQuery.ReleaseSeat(Vehicle, Seat);
                    return;
                }
                // A recruitable ped gets false for the last two flags of AddFollower. A non-recruitable ped
                // gets true.
                bool recruitable = Manager.IsFeatureEnabled() && Manager.HasRecruitableGroupType(Ped);
                Manager.AddFollower(Ped, Driver, true, !recruitable, !recruitable);
                // AddFollower runs before the state machine switches to EnterVehicleState.
                // GetOrCreateStateMachine supplies the machine if the ped has none yet.
                Manager.GetOrCreateStateMachine(Ped).SetState(new EnterVehicleState(Ped, Vehicle, Seat));
            }
        }
        
        private sealed class PlayerPedOrderAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            
            public PlayerPedOrderAction()
            {
            }
            
            internal void ApplyPlayerOrder()
            {
                // In both StartRecruitment and StartPersuasion, the player's character is the
                // first argument and Ped the second.
                Manager.StartRecruitment(Game.Player.Character, Ped);
            }
            
            internal void RemovePlayerOrder()
            {
                Manager.StartPersuasion(Game.Player.Character, Ped);
            }
            
            internal void LogDisplayOne()
            {
                // The message is logged before the menu closes. A null menu skips only the
                // closing.
                Manager.log(Ped, Localization.StringTable.TextSlot330());
                Manager.menu?.Hide();
            }
            
            internal void LogDisplayTwo()
            {
                // Same order as LogDisplayOne, with TextSlot334 as the message.
                Manager.log(Ped, Localization.StringTable.TextSlot334());
                Manager.menu?.Hide();
            }
        }
        
        private sealed class HandleMatcher
        {
            public int Handle;
            
            public HandleMatcher()
            {
            }
            
            internal bool HasHandle(Ped ped)
            {
                // Compares against a stored integer handle instead of a Ped reference. A null ped
                // never matches.
                return ped != null && ped.Handle == Handle;
            }
        }
        
        private sealed class ChoiceMenuAction
        {
            public ConvoyController Manager;
            public Ped Ped;
            public Ped Partner;
            public int Count;
            public Action<int> OnCount;
            public Action OnFirst;
            public Action OnSecond;
            public List<ValueTuple<string, string, Ped, Action>> Choices;
            
            public ChoiceMenuAction()
            {
            }
            
            internal void RunChoiceMenu()
            {
                // Passes every stored field except Choices to ShowBribeAmountMenu, in the order
                // Ped, Partner, Count, OnCount, OnFirst, OnSecond.
                Manager.ShowBribeAmountMenu(Ped, Partner, Count, OnCount, OnFirst, OnSecond);
            }
            
            internal void ShowFirstChoice()
            {
                // The ped speaks first and OnFirst runs after. A null OnFirst leaves only the
                // spoken line.
                Manager.SayLine(Ped, Localization.StringTable.CwV(), Localization.StringTable.Cwv(), Localization.StringTable.CwW(), Localization.StringTable.aSv());
                OnFirst?.Invoke();
            }
            
            internal void ShowSecondChoice()
            {
                // Same order as ShowFirstChoice, with a different set of lines, followed by
                // OnSecond.
                Manager.SayLine(Ped, Localization.StringTable.Cww(), Localization.StringTable.CwX(), Localization.StringTable.Cwx(), Localization.StringTable.aSv());
                OnSecond?.Invoke();
            }
            
            internal void ShowChoiceList()
            {
                // menu is dereferenced here without ?., so this method needs a non-null menu.
                Manager.menu.ShowOptions(Choices, null, null);
            }
        }
        
        private sealed class CountPromptAction
        {
            public int Count;
            public ConvoyController Manager;
            public Ped Ped;
            public Action<int> OnValue;
            public Ped Partner;
            public int Amount;
            public Action OnA;
            public Action OnB;
            
            public CountPromptAction()
            {
            }
            
            internal string FormatCount(int value)
            {
                // The number shown is ComputeBribeAmount(value, Count), and ShowCountMessage hands
                // the same amount to OnValue, so the shown and applied numbers match.
                return string.Format(Localization.StringTable.CwY(), ConvoyController.ComputeBribeAmount(value, Count));
            }
            
            internal void ShowCountMessage(int value)
            {
                Manager.SayLine(Ped, Localization.StringTable.Cwy(), Localization.StringTable.CwZ(), Localization.StringTable.Cwz(), Localization.StringTable.aSv());
                // OnValue receives the computed amount, not the raw value. A null OnValue skips
                // only that call, and the line is still spoken.
                OnValue?.Invoke(ConvoyController.ComputeBribeAmount(value, Count));
            }
            
            internal void RunCountPrompt()
            {
                // Passes Amount, not Count, to OfferServiceChoice along with OnValue, OnA and OnB.
                Manager.OfferServiceChoice(Ped, Partner, Amount, OnValue, OnA, OnB);
            }
        }
        
        private sealed class PedHandleMatcher
        {
            public Ped Reference;
            
            public PedHandleMatcher()
            {
            }
            
            internal bool MatchesReferenceHandle(Ped ped)
            {
                // Neither side is null-checked, so a null ped or a null Reference throws.
                return ped.Handle == Reference.Handle;
            }
        }
        
        private sealed class PedHandlePair
        {
            public Ped Reference;
            public Ped Other;
            
            public PedHandlePair()
            {
            }
            
            internal bool HandleEquals(Ped ped)
            {
                return ped.Handle == Reference.Handle;
            }
            
            internal bool HandleNotEquals(Ped ped)
            {
                // Compares with Other, not Reference, so one instance can serve as an equality
                // test against one ped and as an exclusion test against another.
                return ped.Handle != Other.Handle;
            }
        }
        
        private sealed class IntHandleMatcher
        {
            public int Handle;
            
            public IntHandleMatcher()
            {
            }
            
            internal bool HandleMatches(Ped ped)
            {
                // Works like HandleMatcher but without its null check.
                return ped.Handle == Handle;
            }
        }
        
        private sealed class ExistingPedMatcher
        {
            public Ped Reference;
            
            public ExistingPedMatcher()
            {
            }
            
            internal bool IsExistingMatch(Ped ped)
            {
                // Also requires the ped to exist, so a ped object that no longer exists is
                // rejected even when its handle matches.
                return ped != null && ped.Exists() && ped.Handle == Reference.Handle;
            }
        }
        
        private sealed class RobberyShopFilter
        {
            public ConvoyController Manager;
            public Vector3 Position;
            
            public RobberyShopFilter()
            {
            }
            
            internal bool IsDifferentShop(RobberyShop shop)
            {
                // Excludes any shop whose Name equals Manager.CommandLabel, ignoring case. If
                // CommandLabel is null, only a shop with a null Name is excluded.
                return !string.Equals(shop.Name, Manager.CommandLabel, StringComparison.OrdinalIgnoreCase);
            }
            
            internal float ShopDistanceFromPosition(RobberyShop shop)
            {
                // Distance from Position, used to order the shops that remain.
                return shop.Position.DistanceTo(Position);
            }
        }
        
        private sealed class NotReferencePedMatcher
        {
            public Ped Reference;
            
            public NotReferencePedMatcher()
            {
            }
            
            internal bool IsNotReferenceHandle(Ped ped)
            {
                // Keeps every ped except Reference. Neither side is null-checked.
                return ped.Handle != Reference.Handle;
            }
        }
        
        private sealed class VehicleEnterAction
        {
            public Ped Ped;
            public ConvoyController Manager;
            public Vehicle Vehicle;
            public VehicleSeat Seat;
            public Ped Driver;
            
            public VehicleEnterAction()
            {
            }
            
            internal void TryEnterVehicle()
            {
                // Uses the same nearby-peds cap of 4 and the same fallback to PedQuery.ReleaseSeat as
                // VehicleSeatAction.
                if (Ped == null || !Ped.Exists() || Ped.IsDead || Manager.nearbyPeds.Count >= 4)
                {
                    PedQuery.ReleaseSeat(Vehicle, Seat);
                    return;
                }
                // Unlike VehicleSeatAction, this always attaches the follower to the player's
                // character with the fixed flags true, true, false, and never reads Driver.
                Manager.AddFollower(Ped, Game.Player.Character, true, true, false);
                Manager.GetOrCreateStateMachine(Ped).SetState(new EnterVehicleState(Ped, Vehicle, Seat));
            }
            
            internal void SwapDriver()
            {
                // Passes Driver and Vehicle to ApplyDrivingTask. Ped and Seat are not read.
                Manager.ApplyDrivingTask(Driver, Vehicle);
            }
            
            internal bool IsManagerReady()
            {
                // Reports Manager.IsDriving and reads none of this object's own fields except
                // Manager.
                return Manager.IsDriving;
            }
        }
        
        private sealed class PedEqualityMatcher
        {
            public Ped Reference;
            
            public PedEqualityMatcher()
            {
            }
            
            internal bool MatchesReferenceAlive(Ped ped)
            {
                // Both methods are the same. They null-check the ped and compare handles, and
                // check neither Exists nor IsDead.
                return ped != null && ped.Handle == Reference.Handle;
            }
            
            internal bool MatchesReferenceAliveAlternate(Ped ped)
            {
                return ped != null && ped.Handle == Reference.Handle;
            }
        }
        
        private sealed class GangSpotFilter
        {
            public TerritoryEngine Territory;
            public GangId Gang;
            
            public GangSpotFilter()
            {
            }
            
            internal bool IsRivalSpot(GangSpot spot)
            {
                // A spot qualifies when it has an owner other than GangId.None, that owner is not
                // Gang, and Territory does not report Gang and the owner as allied. Example: an
                // unowned spot fails the first test and a spot owned by Gang fails the second.
                // GetSpotOwner can be called up to three times per spot.
                return spot != null && Territory.GetSpotOwner(spot.SpotId) != GangId.None && Territory.GetSpotOwner(spot.SpotId) != Gang && !Territory.AreAllied(Gang, Territory.GetSpotOwner(spot.SpotId));
            }
        }
        
        private sealed class NotReferencePedMatcherAlternate
        {
            public Ped Reference;
            
            public NotReferencePedMatcherAlternate()
            {
            }
            
            internal bool IsNotReferenceAlternate(Ped ped)
            {
                // Applies the same test as NotReferencePedMatcher.
                return ped.Handle != Reference.Handle;
            }
        }
        
        private sealed class CommercialGangFilter
        {
            public ConvoyController Manager;
            public Ped Reference;
            
            public CommercialGangFilter()
            {
            }
            
            internal bool IsCommercialGangMember(Ped ped)
            {
                // Keeps only live, non-player, on-foot peds whose PedQuery.GetGangId result is
                // GangId.Commercial. The checks before it keep missing peds away from that call.
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle() && PedQuery.GetGangId(Manager.config, ped) == GangId.Commercial;
            }
            
            internal float DistanceFromReferenceAlternate(Ped ped)
            {
                // Reference must be set before this is used for ordering.
                return ped.Position.DistanceTo(Reference.Position);
            }
        }
        
        private sealed class BusyPedFilter
        {
            public ConvoyController Manager;
            public Ped Ped;
            
            public BusyPedFilter()
            {
            }
            
            internal bool PassesBcCheck(Ped ped)
            {
                // A ped passes only when Manager.CanRecruit accepts it.
                return Manager.CanRecruit(ped);
            }
            
            internal float DistanceToPed(Ped ped)
            {
                // Measures the distance to the stored Ped, which makes it fit as a nearest-first
                // ordering key.
                return ped.Position.DistanceTo(Ped.Position);
            }
        }
        
        private sealed class NearPointMatcher
        {
            public Vector3 Point;
            
            public NearPointMatcher()
            {
            }
            
            internal bool IsWithinPickupRange(Vector3 point)
            {
                // The bound is strictly less than 2.5, so a point exactly 2.5 units away is out of
                // range and one 2.4 away is in.
                return point.DistanceTo(Point) < 2.5f;
            }
        }
        
        private sealed class NegotiationContext
        {
            public ConvoyController Manager;
            public Ped Ped;
            
            public NegotiationContext()
            {
            }
            
            internal void RefreshPedState()
            {
                // Looks up the product for Ped when the callback runs, so a change made before
                // then is picked up.
                Manager.OfferProductToBuyer(Ped, Manager.GetProductFor(Ped));
            }
        }
        
        private sealed class PedMenuActions
        {
            public ConvoyController Manager;
            public Ped Ped;
            
            public PedMenuActions()
            {
            }
            
            internal void MoveToMenuPoint()
            {
                // FindPlayerTarget is evaluated when the callback runs, and its result goes to
                // HandleDealResult along with Ped.
                Manager.HandleDealResult(Ped, Manager.FindPlayerTarget());
            }
            
            internal void ClearPed()
            {
                Manager.AbortNegotiation(Ped);
            }
            
            internal void ResetPedGroup()
            {
                Manager.TryTrackNearbyDealer(Ped);
            }
            
            internal void ReleaseOwnership()
            {
                Manager.ClearPendingState(Ped);
            }
        }
        
        private sealed class GangAreaFilter
        {
            public ConvoyController Manager;
            public GangId Gang;
            public Vector3 Point;
            
            public GangAreaFilter()
            {
            }
            
            internal bool IsGangMember(Ped ped)
            {
                // Compares the result of PedQuery.GetGangId, using the controller's config, with
                // the stored Gang.
                return PedQuery.GetGangId(Manager.config, ped) == Gang;
            }
            
            internal float DistanceToPoint(Ped ped)
            {
                return ped.Position.DistanceTo(Point);
            }
            
            internal float DistanceToPointAlternate(Ped ped)
            {
                // Gives the same result as DistanceToPoint.
                return ped.Position.DistanceTo(Point);
            }
        }
        
        private sealed class GangAreaMatcher
        {
            public ConvoyController Manager;
            public Vector3 Point;
            
            public GangAreaMatcher()
            {
            }
            
            internal bool IsInGangArea(Ped ped)
            {
                // Tests general gang membership through PedQuery.IsGangMember, not a specific
                // gang. Point is used only for distance.
                return PedQuery.IsGangMember(Manager.config, ped);
            }
            
            internal float DistanceToArea(Ped ped)
            {
                return ped.Position.DistanceTo(Point);
            }
        }
        
        private sealed class NearestTargetClosure
        {
            public ConvoyController Manager;
            public Ped Ped;
            public float Radius;
            
            public NearestTargetClosure()
            {
            }
            
            internal bool IsWithinRadius(Ped ped)
            {
                // IsRecruitable is tested first, so distance is measured only for recruitable
                // peds. The bound is inclusive: with Radius 10, a recruitable ped 10.0 away passes
                // and one 10.1 away fails.
                return Manager.IsRecruitable(ped) && ped.Position.DistanceTo(Ped.Position) <= Radius;
            }
            
            internal float DistanceToPedAlternate(Ped ped)
            {
                return ped.Position.DistanceTo(Ped.Position);
            }
        }
        
        private sealed class ConvoyCommandScope
        {
            public Ped Player;
            public HashSet<int> Handles;
            public ConquestVehicleConvoyContext Context;
            
            public ConvoyCommandScope()
            {
            }
            
            internal bool IsCurrentVehicleSlot(ConquestConvoyVehicleSlot slot)
            {
                // True only when both the slot's vehicle and the player's current vehicle exist
                // and have the same handle. A player on foot matches no slot.
                return slot?.Vehicle != null && slot.Vehicle.Exists() && Player.CurrentVehicle != null && Player.CurrentVehicle.Exists() && slot.Vehicle.Handle == Player.CurrentVehicle.Handle;
            }
            
            internal bool IsConvoyOccupant(Ped ped)
            {
                var matcher = new ConvoySlotMatcher();
                matcher.Ped = ped;
                // A ped counts when it exists, its handle is not in Handles, and some slot in
                // Context.Slots has it as driver or occupant. A new matcher for each call keeps
                // that matcher's cached predicate tied to this ped.
                return matcher.Ped != null && matcher.Ped.Exists() && !Handles.Contains(matcher.Ped.Handle) && Context.Slots.Any(matcher.IsSlotOccupiedBy);
            }
        }
        
        private sealed class ConvoySlotMatcher
        {
            public Ped Ped;
            /// <summary>
            /// Set on first use, so every later slot reuses one delegate bound to IsSamePed.
            /// </summary>
            public Func<Ped, bool> OccupantPredicate;
            
            public ConvoySlotMatcher()
            {
            }
            
            internal bool IsSlotOccupiedBy(ConquestConvoyVehicleSlot slot)
            {
                // The driver is tested first. Occupants are scanned only when the driver is
                // missing, gone or a different ped. A null slot never matches, and Occupants must
                // be non-null.
                return slot != null && ((slot.Driver != null && slot.Driver.Exists() && slot.Driver.Handle == Ped.Handle) || slot.Occupants.Any(OccupantPredicate ?? (OccupantPredicate = IsSamePed)));
            }
            
            internal bool IsSamePed(Ped ped)
            {
                // Ped must be set. A null or missing candidate never matches.
                return ped != null && ped.Exists() && ped.Handle == Ped.Handle;
            }
        }
        
        private sealed class NearbyPropCollector
        {
            public Ped Ped;
            public ConvoyController Manager;
            public Dictionary<int, List<PropAttachment>> PedProps;
            public Func<Prop, float> DistanceSelector;
            
            public NearbyPropCollector()
            {
            }
            
            internal bool IsNearbyOnFoot(Ped ped)
            {
                // An alive, existing ped on foot passes when it is within FollowDistance of Ped.
                // The bound is inclusive.
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle() && ped.Position.DistanceTo(Ped.Position) <= Manager.FollowDistance;
            }
            
            internal List<PropAttachment> GetPedProps(Ped ped)
            {
                List<PropAttachment> attachments;
                // A ped with no entry in queuedAssignments gets a new empty list rather than null,
                // so callers can read Count without a null check. For a ped with an entry, the
                // dictionary's own list is returned.
                if (!Manager.queuedAssignments.TryGetValue(ped.Handle, out attachments))
                    return new List<PropAttachment>();
                return attachments;
            }
            
            internal bool IsNotExcludedProp(Prop prop)
            {
                // Rejects any prop whose handle is already in assignedPropHandles.
                return !Manager.assignedPropHandles.Contains(prop.Handle);
            }
            
            internal float DistanceToProp(Prop prop)
            {
                return prop.Position.DistanceTo(Ped.Position);
            }
            
            internal bool HasProps(Ped ped)
            {
                // PedProps is read through its indexer, so a handle with no entry throws
                // KeyNotFoundException instead of returning false. PedProps must hold an entry for
                // every ped tested.
                return PedProps[ped.Handle].Count > 0;
            }
        }
        
        private sealed class PropNativeFilter
        {
            public Ped Ped;
            public ConvoyController.NearbyPropCollector Collector;
            public Func<Prop, bool> Predicate;
            public Func<Prop, float> Distance;
            
            public PropNativeFilter()
            {
            }
            
            internal bool IsPropVisible(Prop prop)
            {
                // Props already in assignedPropHandles are rejected before the native call, which
                // receives Ped's handle, the prop's handle and 17. Assigned props therefore never
                // reach the native.
                return !Collector.Manager.assignedPropHandles.Contains(prop.Handle) && Function.Call<bool>(unchecked((Hash)(-225189090236849748L)), Ped.Handle, prop.Handle, 17);
            }
            
            internal float PropDistance(Prop prop)
            {
                return prop.Position.DistanceTo(Ped.Position);
            }
        }
        
        private sealed class AttachedPropMatcher
        {
            public Prop Prop;
            
            public AttachedPropMatcher()
            {
            }
            
            internal bool IsAttachedToProp(PropAttachment attachment)
            {
                // Compares the result of GetSlotIndex with the prop's handle, so whether it
                // matches depends on what GetSlotIndex returns.
                return attachment.GetSlotIndex() == Prop.Handle;
            }
        }
        
        private sealed class ConvoyPedScope
        {
            public Ped Reference;
            
            public ConvoyPedScope()
            {
            }
            
            internal bool IsSamePedReference(Ped ped)
            {
                // Null-checks the candidate but not Reference.
                return ped != null && ped.Handle == Reference.Handle;
            }
        }
        
        private sealed partial class AssignmentContext
        {
            public List<Ped> Peds;
            public ConvoyController Manager;
            public Ped Driver;
            
            public AssignmentContext()
            {
            }
            
            internal void ResetNearbyPeds()
            {
                // Peds must be non-null as a list. Null, missing and dead entries are skipped, and
                // HoldFollower runs only for the rest.
                foreach (Ped ped in Peds)
                {
                    if (ped != null && ped.Exists() && !ped.IsDead)
                        Manager.HoldFollower(ped);
                }
                // IsDropped is set to true after the loop even when Peds is empty or every entry
                // was skipped.
                Manager.IsDropped = true;
            }
        }
    }
}
