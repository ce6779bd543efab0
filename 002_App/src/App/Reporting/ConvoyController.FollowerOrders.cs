using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Set when the encounter leader agreed to cooperate (rolled against CooperationChance);
        /// cleared when the encounter resets.
        /// </summary>
        private bool lib;

        /// <summary>
        /// Cached result of CanInteractWith for the current Bystander, refreshed with it every
        /// 250 ms.
        /// </summary>
        private bool lng;

        /// <summary>
        /// Log sink handed to Initialize; the extra menu entries appear only while it is set.
        /// </summary>
        private Action<Ped, string> log;

        /// <summary>
        /// Game time at which each follower was first seen more than 600 m from the player.
        /// </summary>
        private readonly Dictionary<int, int> distantSince = new Dictionary<int, int>();

        /// <summary>
        /// Forgets the group-attack bookkeeping kept for a handle: alert and attack membership,
        /// finished marks, the running assault task, queued work items and any temporary vehicle
        /// lock.
        /// </summary>
        private void ClearHandleState(int handle)
        {
            alertedPedHandles.Remove(handle);
            followingHandles.Remove(handle);
            completedHandles.Remove(handle);
            assaultTasks.Remove(handle);
            queuedAssignments.Remove(handle);
            temporaryVehicleLocks.Remove(handle);
        }

        /// <summary>
        /// Gives a follower a spoken order. The ped must be alive, on foot, not busy and, unless
        /// distance is 0, within MaxSpeakRange of the player. It answers with the order's line;
        /// silent orders are not logged.
        /// </summary>
        private bool TryIssueOrder(Ped ped, string order, float distance, bool silent)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || string.IsNullOrEmpty(order))
            {
                return false;
            }

            if (IsPedBusy(ped) || IsAlreadyAllied(ped) || IsPedInvolvedInAmbush(ped))
            {
                return false;
            }

            if (distance > MaxSpeakRange)
            {
                return false;
            }

            PedSpeech.PlaySpeech(ped, order, StringTable.kF());
            if (!silent)
            {
                DebugUtils.Log(config, $"[PlayerCommand] Order to ped {ped.Handle} at {distance:F1} m accepted");
            }

            return true;
        }

        /// <summary>
        /// The talk menu of an allied gang member: negotiate, ask about weapons, trade, ask for
        /// the spot or say goodbye. Backing out returns to the ped's main menu.
        /// </summary>
        private void ShowGangTalkMenu(Ped ped, string title = null)
        {
            if (menu == null || ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            string gangRef = GetGangRef(ped);
            GreetingContext greeting = new GreetingContext { Manager = this, Ped = ped, Value = title };
            FactionOfferContext offer = new FactionOfferContext { Manager = this, Ped = ped, Value = gangRef };
            WeaponListContext trade = new WeaponListContext { Manager = this, Ped = ped, Value = gangRef };
            PedCommandAction command = new PedCommandAction { Manager = this, Ped = ped, Value = title };
            List<(string, string, Ped, Action)> options = new List<(string, string, Ped, Action)>
            {
                ("Negotiate", StringTable.IQ(), ped, greeting.ApplyPedValue),
                ("Ask about weapons", StringTable.IQ(), ped, offer.ApplyStringProperty),
                ("Trade", StringTable.IQ(), ped, trade.ApplyWeaponSelection),
                ("Ask for the spot", StringTable.IQ(), ped, command.ApplyPedValueChange),
                ("Goodbye", StringTable.IQ(), ped, command.ApplyDefaultTerms)
            };
            if (!string.IsNullOrEmpty(title))
            {
                menu.SetPendingTitle(title);
            }

            menu.ShowOptions(options, null, command.ToggleAttachment);
        }

        /// <summary>
        /// Outcome of the negotiation menu: the plain choice asks the ped to join, the firm one
        /// demands the territory. A refused request gets the ped's answer line.
        /// </summary>
        private void ResolveNegotiation(Ped ped, bool demandTerritory)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (demandTerritory)
            {
                ProcessApproach(ped, "negotiation");
                return;
            }

            if (!TryRecruitPed(player, ped, PedQuery.GetGangId(config, ped)))
            {
                PedSpeech.PlaySpeech(ped, StringTable.aSv(), StringTable.kF());
            }
        }

        /// <summary>
        /// Outcome of the faction deal menu: the first choice opens trade (escort or deal menu),
        /// the second lists the ped's weapons.
        /// </summary>
        private void ResolveFactionDeal(Ped ped, bool showWeapons)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            string gangRef = GetGangRef(ped);
            if (showWeapons)
            {
                ShowWeaponInventory(ped, gangRef);
            }
            else
            {
                RouteInteraction(ped, gangRef);
            }
        }

        /// <summary>
        /// Ends the current ambush or hand-off mode. The convoy goes back to plain driving, or
        /// ends altogether when endConvoy is set.
        /// </summary>
        private void FinishAmbush(bool endConvoy)
        {
            if (endConvoy)
            {
                EndConvoy(false);
                return;
            }

            PendingCommand = ApproachMode.Zero;
            ResetAmbush();
            Ped driver = convoyDriver;
            Vehicle vehicle = convoyVehicle;
            if (driver != null && driver.Exists() && !driver.IsDead && vehicle != null && vehicle.Exists() && driver.IsInVehicle(vehicle))
            {
                ApplyDrivingTask(driver, vehicle);
            }
        }

        /// <summary>
        /// Lets the ambush crew go: their reservations end and they leave the player's group.
        /// keepTasks keeps the task they are running.
        /// </summary>
        private void ReleaseAmbushCrew(bool keepTasks)
        {
            ReleaseProtection();
            foreach (Ped member in ambushCrew)
            {
                if (member == null || !member.Exists())
                {
                    continue;
                }

                GroupFormationUtils.SetNeverLeavesGroup(member, false);
                GroupFormationUtils.RemoveMember(Group, member);
                if (keepTasks)
                {
                    KeepPedTask(member);
                }
            }

            DebugUtils.Log(config, $"[Ambush] Crew of {ambushCrew.Count} released");
            ambushCrew.Clear();
        }

        /// <summary>
        /// Puts every live follower back into the player's group. With restartFollowing, followers
        /// on foot also get their formation follow state again.
        /// </summary>
        private void RefreshFollowerGroup(bool restartFollowing)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return;
            }

            PedGroup group = EnsureGroup(player);
            foreach (Ped ped in nearbyPeds.ToList())
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                GroupFormationUtils.TryAddMember(group, ped, false);
                GroupFormationUtils.SetNeverLeavesGroup(ped, true);
                if (restartFollowing && !ped.IsInVehicle() && !TrackedHandles.Contains(ped.Handle))
                {
                    StartFollowing(ped, player);
                }
            }
        }

        /// <summary>
        /// Followers whose order or task has ended go back to formation following. Held,
        /// seated, busy and fighting followers are left alone.
        /// </summary>
        private void UpdateFollowers(Ped player)
        {
            foreach (Ped ped in nearbyPeds.ToList())
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || TrackedHandles.Contains(ped.Handle))
                {
                    continue;
                }

                if (IsPedBusy(ped) || IsAlreadyAllied(ped) || IsEngaged(ped) || IsPedInvolvedInAmbush(ped) || HasActiveCommand(ped) || IsTrackedAttacker(ped))
                {
                    continue;
                }

                if (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting)
                {
                    continue;
                }

                // Only a machine whose last state has finished is given a new follow state; a
                // running state, or a follower that never had one, keeps what it has.
                if (stateMachines.TryGetValue(ped.Handle, out PedStateMachine machine) && machine.CurrentState != null && machine.IsStateDone())
                {
                    FollowerActive[ped.Handle] = false;
                    StartFollowing(ped, player);
                }
            }
        }

        /// <summary>Same as TryFindSeatInVehicles: the first of the vehicles with a free passenger seat, in list order.</summary>
        private static bool TryFindFreeSeat(List<Vehicle> vehicles, out Vehicle vehicle, out VehicleSeat seat) => TryFindSeatInVehicles(vehicles, out vehicle, out seat);

        /// <summary>Same as SetAvailabilityCheck.</summary>
        public void SetFlowCallbacks(Func<bool> isAvailable, Func<string> getStatus) => SetAvailabilityCheck(isAvailable, getStatus);

        /// <summary>Same as SetTrackedPeds: the peds get overlays so their portraits can be shown.</summary>
        public void TrackCandidates(IEnumerable<Ped> peds) => SetTrackedPeds(peds);

        /// <summary>Same as SetTrackedPeds, for the peds a radial menu is about to list.</summary>
        public void ApplyAttributesToPeds(IEnumerable<Ped> peds) => SetTrackedPeds(peds);

        /// <summary>Same as TryGetOverlayLabel: the ped's portrait texture once it is ready.</summary>
        public bool TryGetPedIcon(Ped ped, out string icon) => TryGetOverlayLabel(ped, out icon);

        /// <summary>Same as TryGetOverlayLabel, for the ped the menu is centred on.</summary>
        public bool TryResolveCurrentIcon(Ped ped, out string icon) => TryGetOverlayLabel(ped, out icon);

        /// <summary>Same as SetCommandHudVisible.</summary>
        public void SetCommandMode(bool visible) => SetCommandHudVisible(visible);

        /// <summary>Drops followers that died or vanished.</summary>
        public void CleanupFollowers() => PruneDeadFollowers();

        /// <summary>
        /// After a protagonist switch, the old player's followers, and the old player ped itself,
        /// follow the new player.
        /// </summary>
        public void ReassignFollowers(IEnumerable<Ped> followers, Ped oldPlayer, Ped newPlayer) => AdoptFollowers(followers, oldPlayer, newPlayer);
    }
}
