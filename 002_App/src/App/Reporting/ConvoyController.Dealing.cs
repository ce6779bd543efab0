/*
 * Handles street deals with peds and the convoy of follower peds that rides with the player. Peds
 * are sorted by gang and economy group. An eligible ped either starts a negotiation, which records
 * its product in handleToName and its handle in blockedHandles, or gets a refusal reaction.
 * OfferProductToBuyer shows a menu and starts a timer in Carrier/CarrierCount, which
 * TryCompleteDeal checks against the game time. Finished peds move from blockedHandles to
 * completedHandles2 and are walked to a nearby gang member. UpdateCombatState runs once per call
 * for the player ped, with IsCarrying holding the last call's in-vehicle result to spot entering
 * and leaving. It uses DropCount, IsDropped, IsParking, convoyVehicle and convoyDriver to seat the
 * convoy and hand control to a driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions2;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Localization;
using Support;
using TrunkReactions;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Returns up to count ground points on rings of radius 10, 14 and 18 around center, with
        /// 12 angles per ring, so at most 36 candidates. Inner rings are filled first. A candidate
        /// is skipped if no ground height is found, if a 1.5 m sphere one metre above it is
        /// visible, if it is in range of a point already chosen, or if a live ped stands within 2
        /// m. The result may hold fewer than count points, or none.
        /// </summary>
        private static List<Vector3> FindRingSpawnPoints(Ped center, int count)
        {
            List<Vector3> result = new List<Vector3>();
            float[] radii = new float[3] { 10f, 14f, 18f };
            for (int i = 0; i < radii.Length && result.Count < count; i++)
            {
                for (int j = 0; j < 12 && result.Count < count; j++)
                {
                    NearPointMatcher matcher = new NearPointMatcher();
                    // Steps of 30 degrees: j = 3 gives π/2, so the point lies radius units along
                    // +Y from the center.
                    double angle = j * 3.1415926535897931 * 2.0 / 12.0;
                    matcher.Point = center.Position + new Vector3((float)Math.Cos(angle) * radii[i], (float)Math.Sin(angle) * radii[i], 0f);
                    if (!World.GetGroundHeight(matcher.Point, out var groundZ))
                    {
                        continue;
                    }
                    // Snapping to the ground first means the visibility, spacing and ped checks
                    // below all test the real ground point.
                    matcher.Point.Z = groundZ;
                    if (Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, matcher.Point.X, matcher.Point.Y, matcher.Point.Z + 1f, 1.5f) || Enumerable.Any<Vector3>(result, matcher.IsWithinPickupRange) || Enumerable.Any<Ped>(PedQuery.GetPedsNear(matcher.Point, 2f), PredicateCache.Instance.IsAliveNotDeadOnly))
                    {
                        continue;
                    }
                    result.Add(matcher.Point);
                }
            }
            return result;
        }

        /// <summary>
        /// Tries the name as a WeaponHash member, ignoring case, and otherwise hashes it with
        /// GET_HASH_KEY. A null name is replaced by StringTable.IQ() first. Only a nonzero hash
        /// that the game accepts as a valid weapon replaces the loadout, so an unknown name leaves
        /// the ped's weapons as they were.
        /// </summary>
        private void GiveWeapon(Ped ped, string weaponName)
        {
            WeaponHash weaponHash;
            uint num = (Enum.TryParse<WeaponHash>(weaponName, ignoreCase: true, out weaponHash) ? ((uint)weaponHash) : (uint)Function.Call<int>(Hash.GET_HASH_KEY, weaponName ?? StringTable.IQ()));
            if (num != 0 && Function.Call<bool>(Hash.IS_WEAPON_VALID, num))
            {
                ped.Weapons.RemoveAll();
                // The ped gets 180 rounds and holds the weapon at once, and the hash is then
                // stored in lastSeenTimes under the ped's handle.
                _ = ped.Weapons.Give((WeaponHash)num, 180, true, true);
                lastSeenTimes[ped.Handle] = num;
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. A missing, dead or player ped, or a
        /// disabled economy, gives OnAlt. After that: a gang profile whose GroupType matches Ij()
        /// gives OnAlt, the player's own gang gives OnAlt, and a GroupType matching gr() gives On.
        /// A profile the economy lists as a customer group gives Off. Everything else gives OffAlt,
        /// including peds with no gang, whose profile stays null because TryGetValue is skipped.
        /// </summary>
        private ControlMode ClassifyPed(Ped ped)
        {
            if ((ped == null) || !ped.Exists() || ped.IsDead || ped.IsPlayer || economy == null || !economy.IsEnabled)
            {
                return ControlMode.OnAlt;
            }
            GangId member = PedQuery.GetGangOf(config, ped);
            GangId leader = PedQuery.GetPlayerGang(config);
            GangProfile profile = null;
            if ((member != GangId.None) && config.GangLoadouts.TryGetValue(member, out profile) && profile != null && string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
            {
                return ControlMode.OnAlt;
            }
            if ((member != GangId.None) && (member == leader))
            {
                return ControlMode.OnAlt;
            }
            if ((profile != null) && string.Equals(profile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
            {
                return ControlMode.On;
            }
            if ((profile != null) && economy.IsCustomerGroup(profile.RefName))
            {
                return ControlMode.Off;
            }
            return ControlMode.OffAlt;
        }

        /// <summary>
        /// Turns On into OnAlt, so only Off or OffAlt get through. Peds already in
        /// completedHandles2 get OnAlt, and so does every ped while the player has no gang. A null
        /// ped never reaches ped.Handle, because ClassifyPed already returned OnAlt for it.
        /// </summary>
        private ControlMode GetEligibleRole(Ped ped)
        {
            if (economy == null || !economy.IsEnabled)
            {
                return ControlMode.OnAlt;
            }
            ControlMode mode = ClassifyPed(ped);
            if (mode == ControlMode.OnAlt || mode == ControlMode.On)
            {
                return ControlMode.OnAlt;
            }
            if (completedHandles2.Contains(ped.Handle))
            {
                return ControlMode.OnAlt;
            }
            if (PedQuery.GetPlayerGang(config) == GangId.None)
            {
                return ControlMode.OnAlt;
            }
            return mode;
        }

        /// <summary>
        /// The enum's zero value starts a negotiation; any other value starts the buyer approach.
        /// </summary>
        private void ApplyRole(Ped ped, ControlMode mode)
        {
            if (mode == default(ControlMode))
            {
                TryStartNegotiation(ped);
            }
            else
            {
                BeginBuyerApproach(ped);
            }
        }

        /// <summary>
        /// Any pending negotiation action is cancelled before the refusal reaction is assigned, so
        /// the old callback cannot run alongside the new state.
        /// </summary>
        private void BeginBuyerApproach(Ped ped)
        {
            SayLine(ped,
                StringTable.BLO(),
                StringTable.BLP(),
                StringTable.BLQ(),
                null);
            CancelPendingAction();

            AssignState2(ped, new RefuseTrunkReaction(ped, 10000, Game.Player.Character, 48, config));
        }

        /// <summary>
        /// The context object is built before the null and completed checks, which return false
        /// without side effects. On success the ped's handle enters blockedHandles. TryCompleteDeal
        /// and TryTrackNearbyDealer later require that membership. The context's RefreshPedState
        /// then becomes the pending action until CancelPendingAction clears it.
        /// </summary>
        private bool TryStartNegotiation(Ped ped)
        {
            NegotiationContext negotiation = new NegotiationContext();
            negotiation.Manager = this;
            negotiation.Ped = ped;
            if (ped == null || !ped.Exists() || completedHandles2.Contains(ped.Handle))
            {
                return false;
            }

            string productName = ResolveProductName(ped);
            handleToName[ped.Handle] = productName;
            blockedHandles.Add(ped.Handle);

            string priceText = economy.DescribeUnit(productName, false);
            SayLine(ped,
                StringTable.BLS() + productName + StringTable.BLs() + priceText + StringTable.BLT(),
                StringTable.BLt() + productName + StringTable.BLU() + priceText + StringTable.BLu(),
                StringTable.BLV(),
                StringTable.aSv());

            SetPendingAction(negotiation.RefreshPedState);
            return true;
        }

        /// <summary>
        /// Prefers the name cached by TryStartNegotiation. A missing or blank entry is resolved
        /// again, but the new value is not stored.
        /// </summary>
        private string GetProductFor(Ped ped)
        {
            if (!handleToName.TryGetValue(ped.Handle, out var value) || string.IsNullOrWhiteSpace(value))
            {
                return ResolveProductName(ped);
            }
            return value;
        }

        /// <summary>
        /// The ped's gang ref, or null when it has no gang, picks the product through the economy.
        /// If that comes back blank, the product sold near the ped's position is described instead,
        /// with a fallback text chosen by config language.
        /// </summary>
        private string ResolveProductName(Ped ped)
        {
            GangId gangId = PedQuery.GetGangOf(config, ped);
            string sellerProductRef = ((gangId == GangId.None) ? null : gangId.Ref);
            string text = economy.ResolveProductForCustomerGroup(sellerProductRef);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            return economy.DescribeProductNear(ped.Position, LocalizationUtils.Pick(StringTable.BLv(), StringTable.BLW(), config?.Language));
        }

        /// <summary>
        /// Builds the menu rows. If the player has a gang, the first row depends on whether the
        /// product the player's gang sells at the ped's position equals product, ignoring case: a
        /// match offers MoveToMenuPoint, otherwise ClearPed. The ResetPedGroup row is always added.
        /// A missing menu or ped returns early and leaves Carrier unchanged.
        /// </summary>
        private void OfferProductToBuyer(Ped ped, string product)
        {
            PedMenuActions actions = new PedMenuActions();
            actions.Manager = this;
            actions.Ped = ped;
            if (menu == null || ped == null || !ped.Exists())
            {
                return;
            }
            List<(string, string, Ped, Action)> list = new List<(string, string, Ped, Action)>();
            GangId gangId = PedQuery.GetPlayerGang(config);
            if (gangId != GangId.None)
            {
                if (string.Equals(economy.ResolveProductForSeller(gangId.Ref, ped.Position), product, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add((LocalizationUtils.Pick(StringTable.BLw(), StringTable.BLX(), config?.Language), LocalizationUtils.Pick(StringTable.BLx(), StringTable.BLY(), config?.Language), ped, actions.MoveToMenuPoint));
                }
                else
                {
                    list.Add((LocalizationUtils.Pick(StringTable.BLy(), StringTable.BLZ(), config?.Language), StringTable.IQ(), ped, actions.ClearPed));
                }
            }
            list.Add((LocalizationUtils.Pick(StringTable.BLz(), StringTable.BiB(), config?.Language), StringTable.IQ(), ped, actions.ResetPedGroup));
            ShowOptions(ped, list, LocalizationUtils.Pick(StringTable.BlA() + product, StringTable.Bla() + product, config?.Language), actions.ReleaseOwnership);
            // Storing the ped and the current game time starts the 8000 ms window that
            // TryCompleteDeal waits out.
            Carrier = ped;
            CarrierCount = Game.GameTime;
        }

        /// <summary>
        /// Returns true once, after at least 8000 ms, if the menu is still visible on the same ped,
        /// the ped is alive and its handle is still in blockedHandles. Example: with CarrierCount
        /// 120000, gameTime 127999 returns false and keeps Carrier, while 128000 goes on to the
        /// other checks. An early call keeps Carrier so a later call can retry. Any other failed
        /// check clears Carrier and drops the deal.
        /// </summary>
        internal bool TryCompleteDeal(int gameTime)
        {
            if (Carrier == null)
            {
                return false;
            }

            Ped selectedBuyer = Carrier;

            if (gameTime - CarrierCount < 8000)
            {
                return false;
            }

            if (menu == null || !menu.IsMenuVisible)
            {
                Carrier = null;
                return false;
            }

            if (menu.GetCurrentPed == null || menu.GetCurrentPed.Handle != selectedBuyer.Handle)
            {
                Carrier = null;
                return false;
            }

            if (selectedBuyer == null ||
                !selectedBuyer.Exists() ||
                selectedBuyer.IsDead)
            {
                Carrier = null;
                return false;
            }

            if (!blockedHandles.Contains(selectedBuyer.Handle))
            {
                Carrier = null;
                return false;
            }

            // Carrier is cleared before the side effects, so a second call cannot finish the same
            // deal again.
            Carrier = null;

            DebugUtils.Log(config, string.Format(StringTable.BlB(), selectedBuyer.Handle) + string.Format(StringTable.Blb(), 8000));

            CancelPendingAction();
            StopWatching();
            menu.Hide();
            NotificationHelper.ShowLocalizedMessage(config, StringTable.BlC(), StringTable.Blc(), 5000);
            PedSpeech.PlaySpeech(selectedBuyer, StringTable.BlD(), StringTable.kF());

            HandOffToNearbyDealer(selectedBuyer);
            // Moving the handle to completedHandles2 makes GetEligibleRole and TryStartNegotiation
            // reject this ped from now on.
            MarkHandled(selectedBuyer);

            return true;
        }

        /// <summary>
        /// Moves the handle from blockedHandles to completedHandles2; peds that no longer exist are
        /// left as they are.
        /// </summary>
        private void MarkHandled(Ped ped)
        {
            if (!(ped == null) && ped.Exists())
            {
                blockedHandles.Remove(ped.Handle);
                completedHandles2.Add(ped.Handle);
            }
        }

        /// <summary>
        /// Only peds still in blockedHandles are handed on. It returns true even when no gang
        /// member is found, because HandleDealResult deals with a null dealer itself.
        /// </summary>
        private bool TryTrackNearbyDealer(Ped ped)
        {
            if ((ped == null) || !ped.Exists())
            {
                return false;
            }
            if (!blockedHandles.Contains(ped.Handle))
            {
                return false;
            }
            HandleDealResult(ped, FindClosestGangMember(ped.Position));
            return true;
        }

        /// <summary>
        /// Follows the same wind-down as a finished deal, with its own message, but leaves the menu
        /// as it is.
        /// </summary>
        private void AbortNegotiation(Ped ped)
        {
            if (!(ped == null) && ped.Exists())
            {
                CancelPendingAction();
                StopWatching();
                NotificationHelper.ShowLocalizedMessage(config, StringTable.Bld(), StringTable.BlE(), 5000);
                PedSpeech.PlaySpeech(ped, StringTable.BlD(), StringTable.kF());
                HandOffToNearbyDealer(ped);
                MarkHandled(ped);
            }
        }

        private Ped FindPlayerTarget()
        {
            Ped character = Game.Player.Character;
            if (!(character == null) && character.Exists())
            {
                return FindGangMemberNear(character.Position, true);
            }
            return null;
        }

        /// <summary>
        /// Returns null while the player has no gang. Candidates are peds within 70 m that pass the
        /// alive-on-foot check and belong to the gang. With preferPlayer, peds passing
        /// IsNativeCheckPed sort first, because OrderByDescending on a bool puts true first, and
        /// distance breaks ties. Otherwise the order is by the alternate distance only.
        /// </summary>
        private Ped FindGangMemberNear(Vector3 position, bool preferPlayer)
        {
            GangAreaFilter filter = new GangAreaFilter();
            filter.Manager = this;
            filter.Point = position;
            filter.Gang = PedQuery.GetPlayerGang(config);
            if (filter.Gang == GangId.None)
            {
                return null;
            }
            IEnumerable<Ped> enumerable = Enumerable.Where<Ped>(Enumerable.Where<Ped>(PedQuery.GetPedsNear(filter.Point, 70f), PredicateCache.Instance.IsAliveOnFootOnlyCheck), filter.IsGangMember);
            if (!preferPlayer)
            {
                return enumerable.OrderBy(filter.DistanceToPointAlternate).FirstOrDefault();
            }
            return enumerable.OrderByDescending(PredicateCache.Instance.IsNativeCheckPed).ThenBy(filter.DistanceToPoint).FirstOrDefault();
        }

        /// <summary>
        /// Unlike FindGangMemberNear, this search needs no player gang. It keeps peds within 70 m
        /// that pass the matcher's gang-area test and returns the one nearest by its area distance,
        /// or null.
        /// </summary>
        private Ped FindClosestGangMember(Vector3 position)
        {
            GangAreaMatcher matcher = new GangAreaMatcher();
            matcher.Manager = this;
            matcher.Point = position;
            return Enumerable.Where<Ped>(Enumerable.Where<Ped>(PedQuery.GetPedsNear(matcher.Point, 70f), PredicateCache.Instance.IsAliveOnFootPlain), matcher.IsInGangArea).OrderBy(matcher.DistanceToArea).FirstOrDefault();
        }

        /// <summary>
        /// The buyer walks to the nearest gang-area ped with the same go-to-entity arguments
        /// HandleDealResult uses. With no live dealer, the buyer is sent back to wandering instead.
        /// </summary>
        private void HandOffToNearbyDealer(Ped ped)
        {
            if ((ped == null) || !ped.Exists())
            {
                return;
            }
            Ped dealer = FindClosestGangMember(ped.Position);
            if (!(dealer == null) && dealer.Exists() && !dealer.IsDead)
            {
                GangId gangId = PedQuery.GetGangOf(config, dealer);
                DebugUtils.Log(config, string.Format(StringTable.Ble(), ped.Handle, dealer.Handle) + string.Format(StringTable.BlF(), gangId.Ref, ped.Position.DistanceTo(dealer.Position)));
                Function.Call(Hash.TASK_GO_TO_ENTITY, ped, dealer, -1, 2.5f, 0.8f, 0, 0);
                crowdTracker?.TrackToutBuyer(ped, dealer);
                return;
            }
            ResetPedTask(ped, StringTable.Blf());
        }

        /// <summary>
        /// Tasks are cleared at once before the wander task, so the wander task replaces whatever
        /// the ped was doing.
        /// </summary>
        private void ResetPedTask(Ped ped, string reason)
        {
            if ((ped == null) || !ped.Exists())
            {
                return;
            }
            ped.Task.ClearAllImmediately();
            Function.Call(Hash.TASK_WANDER_STANDARD, ped, 10f, 10);
            DebugUtils.Log(config, string.Format(StringTable.BlG(), ped.Handle, reason));
        }

        /// <summary>
        /// With no live dealer, the negotiation is cancelled, the player is told, the buyer wanders
        /// off and is marked handled. A dealer whose gang is None leaves everything unchanged, with
        /// the buyer still in blockedHandles. Otherwise the buyer walks to the dealer. When the
        /// dealer is in the player's gang, other lines play and the player's standing with that
        /// gang changes by economy.Tuning.ReferralStanding.
        /// </summary>
        private void HandleDealResult(Ped buyer, Ped dealer)
        {
            if ((buyer == null) || !buyer.Exists())
            {
                return;
            }
            if ((dealer == null) || !dealer.Exists() || dealer.IsDead)
            {
                CancelPendingAction();
                StopWatching();
                NotificationHelper.ShowLocalizedMessage(config, StringTable.Blg(), StringTable.BlH(), 5000);
                PedSpeech.PlaySpeech(buyer, StringTable.Blh(), StringTable.kF());
                ResetPedTask(buyer, StringTable.BlI());
                MarkHandled(buyer);
                return;
            }
            GangId gangId = PedQuery.GetGangOf(config, dealer);
            if (gangId != GangId.None)
            {
                bool isOwnGang = gangId == PedQuery.GetPlayerGang(config);
                SayLine(buyer, isOwnGang ? StringTable.BlJ() : StringTable.Bli(), isOwnGang ? StringTable.BlK() : StringTable.Blj(), isOwnGang ? StringTable.BlL() : StringTable.Blk(), StringTable.aSv());
                CancelPendingAction();
                StopWatching();
                DebugUtils.Log(config, string.Format(StringTable.Ble(), buyer.Handle, dealer.Handle) + string.Format(StringTable.BlF(), gangId.Ref, buyer.Position.DistanceTo(dealer.Position)));
                Function.Call(Hash.TASK_GO_TO_ENTITY, buyer, dealer, -1, 2.5f, 0.8f, 0, 0);
                PedSpeech.PlaySpeech(buyer, StringTable.Blh(), StringTable.kF());
                if (isOwnGang)
                {
                    string groupRef = gangId.Ref;
                    float referralStanding = economy.Tuning.ReferralStanding;
                    economy.AdjustCurrentPlayerStanding(groupRef, referralStanding, StringTable.Bll());
                }
                MarkHandled(buyer);
                crowdTracker?.TrackToutBuyer(buyer, dealer);
            }
        }

        private void ShowSellerMenu(Vector3 position)
        {
            notifier.ShowPointDestination(position, config, StringTable.BlM(), StringTable.Blm());
        }

        private void HideSellerMenu()
        {
            notifier.ClearDestination();
        }

        public void SetStateListener(AmbientScene listener)
        {
            DriveSource = listener;
        }

        /// <summary>
        /// IsCarrying holds whether the ped was in a vehicle at the end of the previous call, and
        /// it is reassigned at the end. The branches compare it with inVehicle to tell entering,
        /// staying in and leaving apart. Early returns set IsCarrying to false directly.
        /// </summary>
        private void UpdateCombatState(Ped ped)
        {
            ReleaseExpiredLocks(ped);
            CheckConvoyValidity(ped);
            UpdateConvoySlots(ped);
            bool inVehicle = ped.IsInVehicle();
            // Each flag belongs to one ApproachMode: Two needs the convoy phase to be Busy; Three
            // needs the live driver's current state to be an engaged ShopRobbery; ThreeAlt needs
            // ConfigState to be neither zero nor DefaultAlt.
            bool isBackingOut = PendingCommand == ApproachMode.Two && convoyPhase == ConvoyPhase.Busy;
            bool isRobbing = PendingCommand == ApproachMode.Three && (convoyDriver != null && convoyDriver.Exists())
                && (GetOrCreateStateMachine(convoyDriver).CurrentState as ShopRobbery)?.IsEngaged == true;
            bool isHolding = PendingCommand == ApproachMode.ThreeAlt && ConfigState != default(PedRole) && ConfigState != PedRole.DefaultAlt;
            if (!inVehicle && (isBackingOut || isRobbing || isHolding))
            {
                if (IsCarrying)
                {
                    DebugUtils.Log(config, string.Format(StringTable.BlN(), PendingCommand));
                }
                // If UpdateModeProgress changes PendingCommand, the tick ends here with IsCarrying
                // cleared, so the vehicle branches below wait for the next tick.
                ApproachMode previousMode = PendingCommand;
                UpdateModeProgress(ped, convoyVehicle, convoyDriver);
                if (PendingCommand != previousMode)
                {
                    IsCarrying = false;
                    return;
                }
            }
            // On foot in both calls, the three attempts run in order, and the first that returns
            // true ends the tick. TryStealVehicle returns true while its prompt is up, so
            // recruiting is not tried while a suitable vehicle is close.
            if (!inVehicle && !IsCarrying && (TryEnterPlayerVehicle(ped) || TryStealVehicle(ped) || TryRecruitNearbyDriver(ped)))
            {
                IsCarrying = false;
                return;
            }
            // Any vehicle that is not the convoy's gets a takeover with the largest int as its
            // argument.
            if (inVehicle && !IsConvoyVehicle(ped.CurrentVehicle))
            {
                TakeOverVehicleDriver(ped, int.MaxValue);
            }
            UpdateConvoyPedCombatState(ped, inVehicle);
            // Just entered a vehicle. As driver of the convoy vehicle after TryAbortPursuit set
            // IsParking, the old slots are freed and seats are reassigned. Otherwise, in the
            // convoy vehicle, driving control starts. In any other vehicle, seats are assigned
            // with IsDropped false, so the retry branch below can run.
            if (inVehicle && !IsCarrying)
            {
                if (IsConvoyVehicle(ped.CurrentVehicle))
                {
                    if (IsParking && ped.SeatIndex == VehicleSeat.Driver)
                    {
                        ReleaseConvoySlots(false);
                        AssignNearbyPedsToSeats(ped);
                    }
                    else
                    {
                        IsDropped = true;
                        ProcessDriverTick(ped);
                        KeepDriverDriving(ped);
                        OrderConvoyPedsToVehicle(ped.CurrentVehicle, convoyDriver);
                    }
                }
                else
                {
                    if (IsParking)
                    {
                        ReleaseConvoySlots(false);
                    }
                    IsDropped = false;
                    AssignNearbyPedsToSeats(ped);
                }
                // The seat retry comes 2000 ms later, for example at 52000 for an entry at 50000.
                DropCount = Game.GameTime + 2000;
            }
            else if (inVehicle && !IsDropped && Game.GameTime >= DropCount && HasPedsToAssign(ped))
            {
                AssignNearbyPedsToSeats(ped);
                DropCount = Game.GameTime + 2000;
            }
            else if (!inVehicle && IsCarrying)
            {
                if (isBackingOut || isRobbing || isHolding)
                {
                    DebugUtils.Log(config, string.Format(StringTable.Bln(), PendingCommand));
                }
                else if (TryAbortPursuit(ped))
                {
                    DebugUtils.Log(config, string.Format(StringTable.BlO(), PendingCommand));
                }
                else
                {
                    ReleaseConvoySlots(false);
                    NotifyAllPeds(ped);
                }
                DropCount = 0;
            }
            else if (inVehicle && IsConvoyVehicle(ped.CurrentVehicle))
            {
                ProcessDriverTick(ped);
                KeepDriverDriving(ped);
            }
            IsCarrying = inVehicle;
        }

        /// <summary>
        /// Applies only to extended modes other than Two, and only with a live convoy driver. The
        /// driver's current state is marked done and cleared. IsParking makes the next driver-seat
        /// entry into the convoy vehicle free the slots and reseat the peds. Every non-player
        /// nearby ped is tagged.
        /// </summary>
        private bool TryAbortPursuit(Ped ped)
        {
            if (!IsExtendedMode(PendingCommand) || PendingCommand == ApproachMode.Two)
            {
                return false;
            }
            if (convoyDriver == null || !convoyDriver.Exists())
            {
                return false;
            }
            IsParking = true;
            PedStateMachine pedStateMachine = GetOrCreateStateMachine(convoyDriver);
            if (pedStateMachine.CurrentState != null)
            {
                pedStateMachine.CurrentState.IsDone = true;
                pedStateMachine.SetState(null);
            }
            IsDropped = false;
            NotifyAllPeds(ped);
            if (convoyVehicle != null && convoyVehicle.Exists())
            {
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, convoyVehicle, true, true, true);
            }
            foreach (Ped member in nearbyPeds)
            {
                if (member != null && member.Exists() && !member.IsPlayer)
                {
                    PedQuery.TagPed(member, StringTable.Blo());
                }
            }
            return true;
        }

        /// <summary>
        /// Needs player commands enabled, at least one nearby ped, a close vehicle with free seats
        /// and an idle ped within 12 m of it. It returns false when the player is nearest the
        /// driver seat. While conditions hold it returns true every call, shows the prompt and
        /// disables control 23 in groups 0 and 2. Only a press of that control sends the ped.
        /// </summary>
        private bool TryStealVehicle(Ped player)
        {
            if (config == null || !config.PlayerCommandEnabled || nearbyPeds.Count == 0)
            {
                return false;
            }
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }
            Vehicle vehicle = FindNearbyDrivableVehicle(player);
            if (vehicle == null)
            {
                return false;
            }
            if (IsDriverSeatClosest(vehicle, player))
            {
                return false;
            }
            Ped member = FindPassengerFor(vehicle);
            if (member == null)
            {
                return false;
            }
            ShowNotification(LocalizationUtils.Pick(StringTable.BlP(), StringTable.Blp(), config?.Language));
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 23, true);
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 23, true);
            if (!Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, 23) && !Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 2, 23))
            {
                return true;
            }
            SendPedToVehicle(player, member, vehicle);
            return true;
        }

        /// <summary>
        /// Picks the closest driveable vehicle with free seats strictly within 4.5 m; a vehicle
        /// exactly 4.5 m away is never chosen.
        /// </summary>
        private Vehicle FindNearbyDrivableVehicle(Ped ped)
        {
            Vehicle result = null;
            float closestDistance = 4.5f;
            Vehicle[] array = PedQuery.GetVehiclesNear(ped.Position, 4.5f);
            if (array == null)
            {
                return null;
            }
            foreach (Vehicle vehicle in array)
            {
                if (!(vehicle == null) && vehicle.Exists() && vehicle.IsDriveable && HasFreeSeats(vehicle))
                {
                    float distance = vehicle.Position.DistanceTo(ped.Position);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        result = vehicle;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The model's seat count includes the driver, so one-seat vehicles are rejected. True only
        /// when the driver seat and every passenger seat are free. Example: a four-seat model
        /// checks the driver seat, then seats 0, 1 and 2.
        /// </summary>
        private static bool HasFreeSeats(Vehicle vehicle)
        {
            if ((vehicle == null) || !vehicle.Exists())
            {
                return false;
            }
            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            if (seatCount <= 1)
            {
                return false;
            }
            if (!PedQuery.IsSeatFree(vehicle, VehicleSeat.Driver))
            {
                return false;
            }
            for (int i = 0; i < seatCount - 1; i++)
            {
                VehicleSeat seat = (VehicleSeat)i;
                if (!PedQuery.IsSeatFree(vehicle, seat))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the nearby ped closest to the vehicle within 12 m that is alive, on foot and not
        /// busy, allied, engaged or in an ambush, or null.
        /// </summary>
        private Ped FindPassengerFor(Vehicle vehicle)
        {
            Ped result = null;
            float closestDistance = 12f;
            foreach (Ped member in nearbyPeds)
            {
                if (!(member == null) && member.Exists() && !member.IsDead && !member.IsInVehicle() && !IsPedBusy(member) && !IsAlreadyAllied(member) && !IsEngaged(member) && !IsPedInvolvedInAmbush(member))
                {
                    float distance = member.Position.DistanceTo(vehicle.Position);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        result = member;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The driver seat is claimed first. If no seat is left for the player, the claim is
        /// released and nothing else changes. The ped is told to enter as driver, seat -1, the
        /// value of VehicleSeat.Driver, and the player enters the chosen seat. Both tasks have an
        /// 8000 ms limit, which matches the DriverSeat deadline set below.
        /// </summary>
        private void SendPedToVehicle(Ped player, Ped member, Vehicle vehicle)
        {
            if (!PedQuery.TryClaimSeat(vehicle, VehicleSeat.Driver))
            {
                return;
            }
            VehicleSeat vehicleSeat = FindBestFreeSeat(vehicle, player);
            if (vehicleSeat == VehicleSeat.None)
            {
                PedQuery.ReleaseSeat(vehicle, VehicleSeat.Driver);
                return;
            }
            PedQuery.TagVehicle(vehicle, config, StringTable.BlQ());
            FollowerActive[member.Handle] = false;
            JoinPlayerGroup(member);
            Function.Call(Hash.TASK_ENTER_VEHICLE, member, vehicle, 8000, -1, 2f, 1, 0);
            GetOrCreateStateMachine(member).SetState(new EnterVehicleState(member, vehicle, VehicleSeat.Driver));
            DebugUtils.Log(config, string.Format(StringTable.Blq(), member.Handle));
            Function.Call(Hash.TASK_ENTER_VEHICLE, player, vehicle, 8000, (int)vehicleSeat, 2f, 1, 0);
            // The vehicle and ped become the convoy's, so UpdateCombatState treats this vehicle as
            // the convoy vehicle once the player is inside.
            convoyVehicle = vehicle;
            convoyDriver = member;
            DriverSeat = Game.GameTime + 8000;
            IsDropped = true;
            OrderConvoyPedsToVehicle(vehicle, member);
            DropCount = Game.GameTime + 2000;
        }
    }
}
