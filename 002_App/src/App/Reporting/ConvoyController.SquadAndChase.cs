/*
 * Runs the convoy controller's player-facing side: a prompt over a nearby ped, moving roster peds
 * (nearbyPeds) into and out of two-gang fights listed in PedQuery.gyi, boarding a free ped into
 * the driver's vehicle on a double press, and a recruit or persuade session held in AimSettings.
 * Timers in game milliseconds (BystanderCount, ShotCount, WitnessCount, lastEntryAttempt) throttle
 * the recurring work. RecruitAlly and AddSquadMember move a ped in opposite directions between the
 * controller's group and a fight's ally lists. A session is created by StartRecruitment or
 * StartPersuasion, advanced by UpdateActiveChase and UpdateChasePhase, and torn down only through
 * EndChase, which also clears AimSettings so a new session can start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ActionDispatch;
using AmbulanceStates;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Draws a prompt over the resolved partner ped. Any exception is caught and logged at most
        /// once per 5000 ms, so a repeating failure does not flood the log.
        /// </summary>
        private void UpdateInteractionPrompt()
        {
            try
            {
                // A missing config, or either command flag being off, shows no prompt at all.
                if (this.config == null || !this.config.PlayerCommandEnabled || !this.config.PlayerCommandInteractIndicators)
                {
                    return;
                }

                // Nothing is drawn while the menu is open, so the prompt never overlaps it.
                if (this.menu != null && this.menu.IsMenuVisible)
                {
                    return;
                }

                Ped player = Game.Player.Character;
                if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
                {
                    return;
                }

                // BystanderCount is the next refresh deadline. At gameTime 10000 the partner is
                // looked up again and the next lookup waits until 10250. Calls in between reuse
                // Bystander and lng, so the prompt stays drawn between lookups.
                int gameTime = Game.GameTime;
                if (gameTime >= this.BystanderCount)
                {
                    this.BystanderCount = gameTime + 250;
                    this.Bystander = this.ResolvePartner(player);
                    // lng caches whether the partner currently offers any interaction. It is false
                    // when no partner was resolved.
                    this.lng = this.Bystander != null && this.CanInteractWith(player, this.Bystander);
                }

                Ped target = this.Bystander;
                // Liveness is checked again because the cached ped may have died or despawned
                // since the last lookup, up to 250 ms earlier.
                if (target != null && target.Exists() && !target.IsDead && this.lng)
                {
                    this.DrawInteractionPrompt(target);
                }
            }
            catch (Exception ex)
            {
                // The exception handler sets its own 5000 ms deadline in WitnessCount, separate
                // from the prompt's refresh timer.
                if (Game.GameTime >= this.WitnessCount)
                {
                    this.WitnessCount = Game.GameTime + 5000;
                    DebugUtils.Log(this.config, StringTable.BJK() + ex.Message);
                }
            }
        }

        private void DrawInteractionPrompt(Ped target)
        {
            // The prompt is anchored 2 units above the ped's position. A projection of exactly (0,
            // 0) is treated as not on screen, and nothing is drawn.
            PointF screen = Screen.WorldToScreen(target.Position + new Vector3(0f, 0f, 2f));
            if (screen.X == 0f && screen.Y == 0f)
            {
                return;
            }

            // The prompt is drawn at 0.45 scale in white with an outline, left-aligned at the
            // projected point.
            TextElement textElement = new TextElement(StringTable.hr(), screen, 0.45f, Color.White, GTA.UI.Font.ChaletComprimeCologne, Alignment.Left)
            {
                Outline = true
            };
            textElement.Draw();
        }

        /// <summary>
        /// Returns true only for a living, non-player ped that is neither fighting nor fleeing,
        /// whose registry state is absent or equal to StringTable.aLa(), and for whom
        /// BuildInteractionOptions yields at least one option.
        /// </summary>
        private bool CanInteractWith(Ped player, Ped target)
        {
            if (player == null || !player.Exists() || target == null || !target.Exists() || target.IsDead || target.IsPlayer)
            {
                return false;
            }

            if (target.IsInCombat || target.IsFleeing)
            {
                return false;
            }

            string state;
            // A ped with no registered state passes. A ped registered under any other state name
            // is rejected.
            if (PedStateRegistry.TryGetStateName(target, out state, null) && state != StringTable.aLa())
            {
                return false;
            }

            string debugReason;
            // The options list is built only to be counted and then discarded. Its reason text is
            // ignored.
            return this.BuildInteractionOptions(player, target, false, out debugReason).Count > 0;
        }

        /// <summary>
        /// The CombatDirector stored here lets UpdateSquadCommand pause while it holds the player,
        /// and lets StartSquadInteraction ask it before recruits join a fight.
        /// </summary>
        public void AssignTaskRunner(CombatDirector value)
        {
            this.ShotSource = value;
        }

        /// <summary>
        /// Sends free roster peds to the nearest fight of their gang. The cheap gates run first,
        /// and the 2000 ms ShotCount timer is armed only after they all pass.
        /// </summary>
        private void UpdateSquadCommand(Ped player)
        {
            if (!this.RecruitsJoinInteractions)
            {
                return;
            }

            if (this.engagementMode == Modes.Primary)
            {
                return;
            }

            if (this.nearbyPeds.Count == 0)
            {
                return;
            }

            if (this.ShotSource != null && this.ShotSource.IsHoldingPlayer())
            {
                return;
            }

            if (Game.GameTime < this.ShotCount)
            {
                return;
            }

            // The deadline is armed before the search, so a pass that finds no fight still waits 2
            // s before the next attempt.
            this.ShotCount = Game.GameTime + 2000;
            // Drops null entries and entries no longer listed as active, so finished interactions stop
            // excluding candidates in FindNearestInteraction.
            this.activeInteractions.RemoveWhere(delegate (Interaction candidate)
            {
                return candidate == null || PredicateCache.Instance.IsInteractionUnlisted(candidate);
            });

            Interaction interaction = null;
            List<Ped> list = new List<Ped>();

            // Peds that are in a vehicle, busy or already allied are never offered to a fight.
            foreach (Ped ped in this.nearbyPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || this.IsPedBusy(ped) || this.IsAlreadyAllied(ped))
                {
                    continue;
                }

                Interaction nearest = this.FindNearestInteraction(ped);
                if (nearest == null)
                {
                    continue;
                }

                // The first ped that has any nearest fight fixes the target fight for this pass.
                // Later peds are kept only if their own nearest fight is that same object. For
                // example, P1 near F1, P2 near F2 and P3 near F1 give the list [P1, P3], and P2 is
                // left out this pass.
                if (interaction == null)
                {
                    interaction = nearest;
                }

                if (nearest == interaction)
                {
                    list.Add(ped);
                }
            }

            if (interaction == null || list.Count == 0)
            {
                return;
            }

            // For a player-led fight, DispatchInteraction re-scans the whole roster with its own
            // filters and side rules, so the list gathered here is not used.
            if (this.IsPlayerLed(interaction))
            {
                this.DispatchInteraction(interaction);
                return;
            }

            // For any other fight, only the gathered peds join, and each one's side comes from its
            // gang.
            this.StartSquadInteraction(list, interaction);
        }

        /// <summary>
        /// Returns squad-origin allies that are more than 30 units from the player to the squad.
        /// Both sides of every fight in PedQuery.gyi are checked.
        /// </summary>
        private void RefreshAllies(Ped player)
        {
            if (this.nearbyPeds.Count == 0)
            {
                return;
            }

            foreach (Interaction interaction in PedQuery.gyi)
            {
                this.RemoveDistantAllies(player, interaction, interaction.AlliesA, true);
                this.RemoveDistantAllies(player, interaction, interaction.AlliesB, false);
            }
        }

        private void RemoveDistantAllies(Ped player, Interaction interaction, List<Ally> allies, bool isSideA)
        {
            if (allies == null || allies.Count == 0)
            {
                return;
            }

            // The loop walks backward so that RemoveAt(i) does not shift entries that have not
            // been visited yet.
            for (int i = allies.Count - 1; i >= 0; i--)
            {
                Ally ally = allies[i];
                // Only allies created by RecruitAlly, which sets IsSquadOrigin, are taken back.
                // Allies from other sources stay where they are.
                if (ally == null || !ally.IsSquadOrigin)
                {
                    continue;
                }

                Ped ped = ally.Ped;
                // Allies that are dead or missing, or whose ped has left nearbyPeds, stay in the
                // list, because AddSquadMember would refuse them anyway.
                if (ped == null || !ped.Exists() || ped.IsDead || !this.nearbyPeds.Contains(ped))
                {
                    continue;
                }

                // The limit is inclusive. An ally 30 units away stays, and one 31 units away is
                // removed.
                if (player.Position.DistanceTo(ped.Position) <= 30f)
                {
                    continue;
                }

                // Both the ally's own blip and any blip attached to the ped are deleted before the
                // ped returns to the squad.
                if (ally.Blip != null && ally.Blip.Exists())
                {
                    ally.Blip.Delete();
                }

                if (ped.AttachedBlip != null)
                {
                    ped.AttachedBlip.Delete();
                }

                allies.RemoveAt(i);
                // AddSquadMember puts the ped back in the player's group and restarts following,
                // or the vehicle handling if the ped is in the convoy vehicle.
                this.AddSquadMember(ped);
                DebugUtils.Log(this.config, string.Format(StringTable.BJk(), ped.Handle, interaction.InteractionName) + string.Format(StringTable.BJL(), isSideA ? StringTable.ip() : StringTable.iQ(), 30f));
            }
        }

        /// <summary>
        /// Returns true when either side's leader is the player or either side carries the player
        /// virtual-ally flag. It returns false whenever the player ped is missing, even if a flag
        /// is set.
        /// </summary>
        private bool IsPlayerLed(Interaction interaction)
        {
            if (interaction == null)
            {
                return false;
            }

            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }

            if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsPlayer)
            {
                return true;
            }

            if (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsPlayer)
            {
                return true;
            }

            return interaction.PlayerVirtualAllyA || interaction.PlayerVirtualAllyB;
        }

        /// <summary>
        /// Recruits every eligible roster ped into the given fight and logs how many joined and why
        /// the others were skipped. It does nothing when the roster is empty or engagementMode is
        /// Primary.
        /// </summary>
        public void DispatchInteraction(Interaction interaction)
        {
            if (interaction == null || this.nearbyPeds.Count == 0)
            {
                return;
            }

            if (this.engagementMode == Modes.Primary)
            {
                return;
            }

            // For a player-led fight with an active threat, the driver's state machine is cleared
            // and the convoy is ended before anyone is dispatched.
            bool playerVirtualBridge = this.IsPlayerLed(interaction);
            // Only for a player-led fight with an active threat: the convoy driver's state machine
            // is cleared and the convoy is ended before anyone is dispatched.
            if (playerVirtualBridge && this.IsThreatActive())
            {
                Ped driver = this.convoyDriver;
                if (driver != null && driver.Exists())
                {
                    this.GetOrCreateStateMachine(driver).SetState(null);
                }

                DebugUtils.Log(this.config, string.Format(StringTable.BJl(), this.PendingCommand));
                this.EndConvoy(false);
            }

            // playerSide is true for side A, false for side B, and null when the player is on
            // neither side. Leaders are checked before the virtual-ally flags, so a player leading
            // side A wins over a side-B flag.
            bool? playerSide;
            if (interaction.LeaderA != null && interaction.LeaderA.IsPlayer)
            {
                playerSide = new bool?(true);
            }
            else if (interaction.LeaderB != null && interaction.LeaderB.IsPlayer)
            {
                playerSide = new bool?(false);
            }
            else if (interaction.PlayerVirtualAllyA)
            {
                playerSide = new bool?(true);
            }
            else if (interaction.PlayerVirtualAllyB)
            {
                playerSide = new bool?(false);
            }
            else
            {
                playerSide = null;
            }

            int dispatched = 0;
            List<string> skipped = new List<string>();
            foreach (Ped ped in this.nearbyPeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    continue;
                }

                if (ped.IsInVehicle())
                {
                    skipped.Add(string.Format(StringTable.BJM(), ped.Handle));
                    continue;
                }

                if (this.IsPedBusy(ped))
                {
                    skipped.Add(string.Format(StringTable.BJm(), ped.Handle));
                    continue;
                }

                if (this.IsAlreadyAllied(ped))
                {
                    skipped.Add(string.Format(StringTable.BJN(), ped.Handle));
                    continue;
                }

                // The ambush filter applies only to fights the player does not lead. For a
                // player-led fight, peds involved in an ambush can still be sent.
                if (!playerVirtualBridge && this.IsPedInvolvedInAmbush(ped))
                {
                    skipped.Add(string.Format(StringTable.BJn(), ped.Handle));
                    continue;
                }

                bool isSideA;
                // When the player has a side, every eligible ped joins that side whatever its
                // gang. Otherwise the ped's gang decides. A gang matching neither side is skipped,
                // and a gang matching both picks side A.
                if (playerSide != null)
                {
                    isSideA = playerSide.Value;
                }
                else
                {
                    GangId gangId = PedQuery.GetGangId(this.config, ped);
                    bool matchesA = interaction.GangA == gangId;
                    bool matchesB = interaction.GangB == gangId;
                    if (!matchesA && !matchesB)
                    {
                        skipped.Add(string.Format(StringTable.BJO(), ped.Handle));
                        continue;
                    }

                    isSideA = matchesA;
                }

                Ped leader = isSideA ? interaction.LeaderA : interaction.LeaderB;
                if (leader == null || !leader.Exists() || leader.IsDead)
                {
                    skipped.Add(string.Format(StringTable.BJo(), ped.Handle));
                    continue;
                }

                // The leader of the chosen side must be within 40 units. A ped 42.5 units away is
                // skipped, and the distance is recorded in the skip reason.
                if (ped.Position.DistanceTo(leader.Position) > 40f)
                {
                    skipped.Add(string.Format(StringTable.BJP(), ped.Handle, ped.Position.DistanceTo(leader.Position)));
                    continue;
                }

                // The side is passed explicitly, so RecruitAlly does not recompute it from the
                // ped's gang.
                this.RecruitAlly(ped, interaction, false, isSideA);
                dispatched++;
            }

            // The log line gives the fight name, the dispatched count and the roster size,
            // followed by the joined skip reasons when there are any.
            string message = string.Format(StringTable.BJp(), interaction.InteractionName, dispatched, this.nearbyPeds.Count) + ((skipped.Count > 0) ? (StringTable.BJQ() + string.Join(StringTable.TextSlot137(), skipped)) : StringTable.IQ());
            DebugUtils.Log(this.config, message);
        }

        /// <summary>
        /// With no ShotSource the peds join at once. Otherwise joining happens only if and when
        /// ShotSource.AskToSendRecruits calls the first callback. The second callback does nothing.
        /// </summary>
        private void StartSquadInteraction(List<Ped> peds, Interaction interaction)
        {
            if (this.ShotSource == null)
            {
                foreach (Ped ped in peds)
                {
                    // A null side makes RecruitAlly pick side A only when the ped's gang equals
                    // GangA. Every other ped goes to side B.
                    this.RecruitAlly(ped, interaction, false, null);
                }

                return;
            }

            this.ShotSource.AskToSendRecruits(peds.Count, delegate ()
            {
                foreach (Ped member in peds)
                {
                    this.RecruitAlly(member, interaction, false, null);
                }
            }, delegate ()
            {
            });
        }

        /// <summary>
        /// Checks every fight in PedQuery.gyi. Leaders are compared by Handle and allies by Ped
        /// equality, so the cost grows with the total number of allies.
        /// </summary>
        private bool IsAlreadyAllied(Ped ped)
        {
            if (ped == null)
            {
                return false;
            }

            foreach (Interaction interaction in PedQuery.gyi)
            {
                if (interaction.LeaderA != null && interaction.LeaderA.Handle == ped.Handle)
                {
                    return true;
                }

                if (interaction.LeaderB != null && interaction.LeaderB.Handle == ped.Handle)
                {
                    return true;
                }

                if (interaction.AlliesA.Any(delegate (Ally ally)
                {
                    return ally.Ped == ped;
                }))
                {
                    return true;
                }

                if (interaction.AlliesB.Any(delegate (Ally ally)
                {
                    return ally.Ped == ped;
                }))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the fight whose leader on the ped's gang side is closest, or null when the ped
        /// has no gang or no fight qualifies. Fights already in activeInteractions and ineligible
        /// gang pairs are skipped.
        /// </summary>
        private Interaction FindNearestInteraction(Ped ped)
        {
            GangId gangId = PedQuery.GetGangId(this.config, ped);
            if (gangId == GangId.None)
            {
                return null;
            }

            Interaction result = null;
            // Seeding bestDistance with 40 makes 40 an exclusive cap. A leader exactly 40 units
            // away is rejected. With leaders at 25 and then 18 units, the fight at 18 wins.
            float bestDistance = 40f;
            foreach (Interaction interaction in PedQuery.gyi)
            {
                if (this.activeInteractions.Contains(interaction) || !this.IsEligibleGangPair(interaction))
                {
                    continue;
                }

                bool isGangA = interaction.GangA == gangId;
                bool isGangB = interaction.GangB == gangId;
                if (!isGangA && !isGangB)
                {
                    continue;
                }

                // In PrimaryAlt mode, a fight counts only when the ped's own side is player-led,
                // either through the virtual-ally flag or because that side's leader is the
                // player.
                if (this.engagementMode == Modes.PrimaryAlt)
                {
                    bool virtualAlly = (isGangA && interaction.PlayerVirtualAllyA) || (isGangB && interaction.PlayerVirtualAllyB);
                    bool playerLeader = (isGangA && interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.IsPlayer) || (isGangB && interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsPlayer);
                    if (!virtualAlly && !playerLeader)
                    {
                        continue;
                    }
                }

                Ped leader = isGangA ? interaction.LeaderA : interaction.LeaderB;
                if (leader == null || !leader.Exists() || leader.IsDead)
                {
                    continue;
                }

                float distance = ped.Position.DistanceTo(leader.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = interaction;
                }
            }

            return result;
        }

        /// <summary>
        /// A pair is eligible only with two different gangs, neither of them None, and with both
        /// leaders' profiles present and having a GroupType equal to StringTable.gr(), compared
        /// without regard to case.
        /// </summary>
        private bool IsEligibleGangPair(Interaction interaction)
        {
            if (interaction == null || interaction.GangA == GangId.None || interaction.GangB == GangId.None || interaction.GangA == interaction.GangB)
            {
                return false;
            }

            GangProfile gangProfile = PedQuery.GetGangProfile(this.config, interaction.LeaderA);
            GangProfile gangProfile2 = PedQuery.GetGangProfile(this.config, interaction.LeaderB);
            return gangProfile != null && gangProfile2 != null && string.Equals(gangProfile.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase) && string.Equals(gangProfile2.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a ped into a squad-origin ally of the fight. The ped is tagged, made responsive to
        /// events, removed from the controller's group and per-ped tracking, and appended to one
        /// side's ally list.
        /// </summary>
        private void RecruitAlly(Ped ped, Interaction interaction, bool immediate = false, bool? sideA = null)
        {
            GangId gangId = PedQuery.GetGangId(this.config, ped);
            // An explicit side always wins. Without one, only a ped whose gang equals GangA joins
            // side A, and any other gang, None included, lands on side B.
            bool joinSideA = sideA != null ? sideA.GetValueOrDefault() : interaction.GangA == gangId;
            Ally ally = new Ally(ped)
            {
                IsSquadOrigin = true,
                ImmediateActor = immediate
            };
            PedQuery.TagPed(ped, StringTable.BJq());
            // Both the property and the native call are set so that the ped reacts to events again
            // and can take part in the fight.
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            GroupFormationUtils.RemoveMember(this.Group, ped);
            if (!ped.IsInVehicle())
            {
                // Tasks are cleared only on foot. A ped in a vehicle keeps its current task.
                ped.Task.ClearAll();
            }

            // Removing the ped's state machine and follower entry stops the controller from
            // driving a ped that now belongs to the fight.
            this.stateMachines.Remove(ped.Handle);
            this.FollowerActive.Remove(ped.Handle);
            (joinSideA ? interaction.AlliesA : interaction.AlliesB).Add(ally);
        }

        /// <summary>
        /// Reverses RecruitAlly for roster peds. It returns false for dead or missing peds and for
        /// peds not in nearbyPeds. It returns true otherwise, even when the player ped is missing
        /// and the group steps are skipped.
        /// </summary>
        public bool AddSquadMember(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            if (!this.nearbyPeds.Contains(ped))
            {
                return false;
            }

            // The follower flag is reset to false before the ped rejoins, so it starts again as an
            // inactive follower.
            this.FollowerActive[ped.Handle] = false;
            this.JoinPlayerGroup(ped);
            Ped player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                GroupFormationUtils.TryAddMember(this.EnsureGroup(player), ped, true);
                GroupFormationUtils.SetNeverLeavesGroup(ped, true);
                // A ped already in the convoy vehicle is handled by HandleVehicleSeatChange, and StartFollowing
                // is skipped for it.
                if (!this.HandleVehicleSeatChange(ped))
                {
                    this.StartFollowing(ped, player);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the ped is not in the convoy vehicle. Passengers return true
        /// with no change. For the driver, ApplyDrivingTask is called either under ThreeAlt with DefaultAlt or
        /// when the driver is not in an ambush state.
        /// </summary>
        private bool HandleVehicleSeatChange(Ped ped)
        {
            Vehicle vehicle = this.convoyVehicle;
            Ped driver = this.convoyDriver;
            if (vehicle == null || !vehicle.Exists() || driver == null || !driver.Exists() || ped == null || !ped.Exists() || !ped.IsInVehicle(vehicle))
            {
                return false;
            }

            if (ped.Handle != driver.Handle)
            {
                return true;
            }

            // Under ThreeAlt with DefaultAlt, the driving task is reapplied even if the driver is
            // in an ambush state.
            if (this.PendingCommand == ApproachMode.ThreeAlt && this.ConfigState == PedRole.DefaultAlt)
            {
                this.ApplyDrivingTask(driver, vehicle);
            }
            else if (!this.IsInAmbushState(driver))
            {
                this.ApplyDrivingTask(driver, vehicle);
            }

            DebugUtils.Log(this.config, string.Format(StringTable.BJR(), ped.Handle, this.PendingCommand, this.convoyRole));
            return true;
        }

        /// <summary>
        /// A boarding state already in AimHandler is advanced first and dropped once it is done.
        /// This happens before the config check, so a boarding that has started still runs to
        /// completion.
        /// </summary>
        private void TryEnterNearbyVehicle(Ped driver)
        {
            if (this.AimHandler != null)
            {
                if (!this.AimHandler.IsDone)
                {
                    this.AimHandler.Process();
                }

                if (this.AimHandler.IsDone)
                {
                    this.AimHandler = null;
                }
            }

            if (this.config == null || !this.config.PlayerCommandEnabled)
            {
                return;
            }

            if (driver == null || !driver.Exists() || driver.IsDead)
            {
                return;
            }

            if (!driver.IsInVehicle() || driver.SeatIndex != VehicleSeat.Driver)
            {
                return;
            }

            // Only one boarding runs at a time. A new double press is ignored until AimHandler
            // clears.
            if (this.AimHandler != null)
            {
                return;
            }

            int gameTime = Game.GameTime;
            if (!Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, 86))
            {
                return;
            }

            // Two just-pressed frames at most 400 ms apart count as a double press. A press at
            // 5000 followed by one at 5300 passes. Every press updates the stamp, so a third press
            // at 5600 also passes.
            bool doubleTap = gameTime - this.lastEntryAttempt <= 400;
            this.lastEntryAttempt = gameTime;
            if (!doubleTap)
            {
                return;
            }

            Vehicle currentVehicle = driver.CurrentVehicle;
            // Boarding starts only while the roster has fewer than 4 peds and the vehicle still
            // exists.
            if (currentVehicle == null || !currentVehicle.Exists() || this.nearbyPeds.Count >= 4)
            {
                return;
            }

            VehicleSeat vehicleSeat = FindFreeSeat(currentVehicle);
            if (vehicleSeat == VehicleSeat.None)
            {
                return;
            }

            // The candidate is searched within 20 units of the driver.
            Ped candidate = this.FindNearestFreePed(driver, 20f);
            if (candidate == null)
            {
                // With a free seat but no candidate, PedQuery.ReleaseSeat is called with that seat instead.
                PedQuery.ReleaseSeat(currentVehicle, vehicleSeat);
                return;
            }

            // The boarding state gets the driver, candidate and vehicle, and OnEnter runs once
            // here. Later calls advance it through the Process step at the top of this method.
            this.AimHandler = new BoardAndCruiseState(driver, candidate, currentVehicle, delegate ()
            {
            }, null, null);
            this.AimHandler.OnEnter();
            DebugUtils.Log(this.config, string.Format(StringTable.BJr(), candidate.Handle));
        }

        /// <summary>
        /// Returns the nearest ped strictly inside the radius that is alive, not the player, on
        /// foot, not in the roster, not allied and not engaged. The gang filter depends on
        /// IsFeatureEnabled.
        /// </summary>
        private Ped FindNearestFreePed(Ped origin, float radius)
        {
            Ped nearest = null;
            float bestDistance = radius;
            foreach (Ped candidate in PedQuery.GetNearbyPeds(origin.Position, radius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle() || this.nearbyPeds.Contains(candidate) || this.IsAlreadyAllied(candidate) || this.IsEngaged(candidate))
                {
                    continue;
                }

                // When IsFeatureEnabled is true, a candidate needs the recruitable group type.
                // Otherwise it only needs gang affiliation.
                if (this.IsFeatureEnabled() ? !this.HasRecruitableGroupType(candidate) : !this.IsGangAffiliated(candidate))
                {
                    continue;
                }

                float distance = candidate.Position.DistanceTo(origin.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// The result simply forwards WitnessDetector.IsPlayerInGang for the current config.
        /// </summary>
        private bool IsFeatureEnabled()
        {
            return WitnessDetector.IsPlayerInGang(this.config);
        }

        /// <summary>
        /// True only when the ped's gang profile exists and its GroupType equals StringTable.Ij(),
        /// compared without regard to case.
        /// </summary>
        private bool HasRecruitableGroupType(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            GangProfile gangProfile = PedQuery.GetGangProfile(this.config, ped);
            return gangProfile != null && string.Equals(gangProfile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Allows a session only when the feature is on and no session exists in AimSettings. Both
        /// peds must be on foot and alive, and the target must not be a follower, must not be in a
        /// fight, must not have the recruitable group type, and must not have any registered state.
        /// </summary>
        private bool CanStartRecruit(Ped player, Ped target)
        {
            if (!this.IsFeatureEnabled() || this.AimSettings != null)
            {
                return false;
            }

            if (player == null || !player.Exists() || player.IsDead || player.IsInVehicle())
            {
                return false;
            }

            if (target == null || !target.Exists() || target.IsDead || target.IsInVehicle() || target.IsPlayer || this.IsFollower(target))
            {
                return false;
            }

            if (PedQuery.FindInteraction(target) != null)
            {
                return false;
            }

            if (this.HasRecruitableGroupType(target))
            {
                return false;
            }

            string state;
            return !PedStateRegistry.TryGetStateName(target, out state, null);
        }

        /// <summary>
        /// Adds recruit and persuade options whenever a session can start. Two more options are
        /// added only when log and CanFire are set and CanFire accepts the target. Each option's
        /// labels are picked by config.Language, with null used when there is no config.
        /// </summary>
        private void AddRecruitOptions(Ped player, Ped target, List<ValueTuple<string, string, Ped, Action>> options)
        {
            if (!this.CanStartRecruit(player, target))
            {
                return;
            }

            options.Add(new ValueTuple<string, string, Ped, Action>(LocalizationUtils.Pick(StringTable.BJS(), StringTable.BJs(), (this.config != null) ? this.config.Language : null), LocalizationUtils.Pick(StringTable.BJT(), StringTable.BJt(), (this.config != null) ? this.config.Language : null), target, delegate ()
            {
                // The action reads Game.Player.Character when it runs, not when the option was
                // built.
                this.StartRecruitment(Game.Player.Character, target);
            }));

            options.Add(new ValueTuple<string, string, Ped, Action>(LocalizationUtils.Pick(StringTable.BJU(), StringTable.BJu(), (this.config != null) ? this.config.Language : null), LocalizationUtils.Pick(StringTable.BJV(), StringTable.BJv(), (this.config != null) ? this.config.Language : null), target, delegate ()
            {
                this.StartPersuasion(Game.Player.Character, target);
            }));

            if (this.log != null && this.CanFire != null && this.CanFire(target))
            {
                options.Add(new ValueTuple<string, string, Ped, Action>(LocalizationUtils.Pick(StringTable.BJW(), StringTable.BJw(), (this.config != null) ? this.config.Language : null), LocalizationUtils.Pick(StringTable.BJX(), StringTable.BJx(), (this.config != null) ? this.config.Language : null), target, delegate ()
                {
                    // The two extra options differ only in the text slot passed to log, and both
                    // hide the menu afterward.
                    this.log(target, StringTable.TextSlot330());
                    this.menu?.Hide();
                }));

                options.Add(new ValueTuple<string, string, Ped, Action>(LocalizationUtils.Pick(StringTable.BJY(), StringTable.BJy(), (this.config != null) ? this.config.Language : null), LocalizationUtils.Pick(StringTable.BJZ(), StringTable.BJz(), (this.config != null) ? this.config.Language : null), target, delegate ()
                {
                    this.log(target, StringTable.TextSlot334());
                    this.menu?.Hide();
                }));
            }
        }

        /// <summary>
        /// Starts a session of kind Inactive. The target is held in a passive animation state while
        /// the player runs CopSearchSuspectState, and UpdateActiveChase drives both until that
        /// state is done.
        /// </summary>
        private void StartRecruitment(Ped player, Ped target)
        {
            // The check is repeated because the menu option may be stale. On failure, the startup
            // notice is shown instead.
            if (!this.CanStartRecruit(player, target))
            {
                this.ShowStartupNotice();
                return;
            }

            ConvoyDriveContext session = this.CreateChaseSession(ConvoyState.Inactive, player, target);
            session.Machine.SetState(new PassiveAnimationState2(target, int.MaxValue, null));
            session.CurrentState = new CopSearchSuspectState(player, int.MaxValue, target, this.config, null, true, false, false);
            session.CurrentState.OnEnter();
            // Storing the session in AimSettings also blocks any further session through
            // CanStartRecruit.
            this.AimSettings = session;
            this.menu?.Hide();
            DebugUtils.Log(this.config, string.Format(StringTable.BjA(), player.Handle, target.Handle));
        }

        /// <summary>
        /// Starts a session of kind InactiveAlt at plan First, with no CurrentState yet.
        /// UpdateChasePhase advances the plan by watching the target's animations.
        /// </summary>
        private void StartPersuasion(Ped player, Ped target)
        {
            if (!this.CanStartRecruit(player, target))
            {
                this.ShowStartupNotice();
                return;
            }

            ConvoyDriveContext session = this.CreateChaseSession(ConvoyState.InactiveAlt, player, target);
            session.Plan = ConvoyPlanner.First;
            session.Machine.SetState(new PassiveAnimationState2(target, int.MaxValue, null));
            this.AimSettings = session;
            this.menu?.Hide();
            PedSpeech.PlaySpeech(player, StringTable.alO(), StringTable.kF());
            NotificationHelper.ShowLocalizedMessage(this.config, StringTable.Bja(), StringTable.BjB(), 5000);
            DebugUtils.Log(this.config, string.Format(StringTable.Bjb(), player.Handle, target.Handle));
        }

        /// <summary>
        /// Goal records the target's position at the start, and IsArrived stores the native result
        /// for the target. EndChase later passes both to PedQuery.ReleasePed.
        /// </summary>
        private ConvoyDriveContext CreateChaseSession(ConvoyState kind, Ped player, Ped target)
        {
            ConvoyDriveContext result = new ConvoyDriveContext
            {
                Context = kind,
                Driver = player,
                Rider = target,
                Goal = target.Position
            };

            result.IsArrived = Function.Call<bool>((Hash)0x57AB4A3080F85143UL, target.Handle);
            result.Machine = new PedStateMachine(target, result, StringTable.BjC());
            return result;
        }

        /// <summary>
        /// Advances the session in AimSettings each call. A dead or missing participant ends the
        /// session.
        /// </summary>
        private void UpdateActiveChase()
        {
            ConvoyDriveContext session = this.AimSettings;
            if (session == null)
            {
                return;
            }

            if (!IsChaseParticipantsAlive(session))
            {
                // Restore is skipped only at plan Second, where the target's machine is already
                // gone and ArrestState2 controls the target.
                this.EndChase(session, false, session.Plan != ConvoyPlanner.Second, StringTable.Bjc());
                return;
            }

            // An Inactive session updates the target's machine, then processes the player's state,
            // and ends with restore once that state is done.
            if (session.Context == ConvoyState.Inactive)
            {
                session.Machine.Update(DebugUtils.IsActive);
                session.CurrentState.Process();
                if (DebugUtils.IsActive)
                {
                    DebugUtils.DrawDebugText(session.Driver, session.CurrentState.Status, session.CurrentState.DebugColor, 0f);
                }

                if (session.CurrentState.IsDone)
                {
                    this.EndChase(session, false, true, StringTable.BjD());
                }

                return;
            }

            this.UpdateChasePhase(session);
        }

        /// <summary>
        /// Persuasion runs First, then FirstAlt, then Second. Each stage waits on an animation or a
        /// state before moving on, and an unmatched plan value does nothing.
        /// </summary>
        private void UpdateChasePhase(ConvoyDriveContext session)
        {
            switch (session.Plan)
            {
                case ConvoyPlanner.First:
                    session.Machine.Update(DebugUtils.IsActive);
                    // First keeps updating the machine and returns until the target plays the
                    // first animation. It then swaps in PassiveAnimationState and moves to
                    // FirstAlt.
                    if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, new InputArgument[]
                    {
                        session.Rider.Handle,
                        StringTable.Bjd(),
                        StringTable.BjE(),
                        3
                    }))
                    {
                        return;
                    }

                    session.Machine.SetState(new PassiveAnimationState(session.Rider, int.MaxValue));
                    session.Plan = ConvoyPlanner.FirstAlt;
                    DebugUtils.Log(this.config, string.Format(StringTable.Bje(), session.Rider.Handle));
                    return;
                case ConvoyPlanner.FirstAlt:
                    {
                        session.Machine.Update(DebugUtils.IsActive);
                        bool playing = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, new InputArgument[]
                        {
                            session.Rider.Handle,
                            StringTable.qE(),
                            StringTable.BjF(),
                            3
                        });
                        if (playing)
                        {
                            // IsComplete latches once the second animation is seen playing, so a
                            // later "not playing" means the animation stopped rather than never
                            // started.
                            session.IsComplete = true;
                        }

                        float animTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, new InputArgument[]
                        {
                            session.Rider.Handle,
                            StringTable.qE(),
                            StringTable.BjF()
                        });
                        // Below 0.95 the stage keeps waiting. For example, 0.6 while the animation
                        // is playing keeps waiting, but a latched animation that stopped before
                        // 0.95 ends the session with restore.
                        if (animTime < 0.95f)
                        {
                            if (session.IsComplete && !playing)
                            {
                                this.EndChase(session, false, true, StringTable.Bjf());
                            }

                            return;
                        }

                        // The machine is cleared and unregistered before ArrestState2 starts, so
                        // EndChase later skips its machine teardown for this session.
                        session.Machine.SetState(null);
                        PedStateRegistry.UnregisterState(session.Rider, session.Machine);
                        session.Machine = null;
                        session.CurrentState = new ArrestState2(session.Driver, int.MaxValue, session.Rider, this.config, null, null, null, null);
                        session.CurrentState.OnEnter();
                        session.Plan = ConvoyPlanner.Second;
                        DebugUtils.Log(this.config, string.Format(StringTable.BjG(), session.Rider.Handle));
                        return;
                    }
                case ConvoyPlanner.Second:
                    session.CurrentState.Process();
                    if (DebugUtils.IsActive)
                    {
                        DebugUtils.DrawDebugText(session.Driver, session.CurrentState.Status, session.CurrentState.DebugColor, 0f);
                    }

                    if (session.CurrentState.IsDone)
                    {
                        // Finishing plan Second ends the session as completed without restore.
                        // EndChase still forces a restore if CanAim does not accept the target.
                        this.EndChase(session, true, false, StringTable.Bjg());
                    }

                    return;
                default:
                    return;
            }
        }

        private static bool IsChaseParticipantsAlive(ConvoyDriveContext session)
        {
            return session.Driver != null && session.Driver.Exists() && !session.Driver.IsDead && session.Rider != null && session.Rider.Exists() && !session.Rider.IsDead;
        }

        /// <summary>
        /// Tears down the given session only if it is still the one in AimSettings, so repeated or
        /// stale calls do nothing. The state is exited, the machine is cleared and unregistered,
        /// and AimSettings is emptied before the target's fate is decided.
        /// </summary>
        private void EndChase(ConvoyDriveContext session, bool completed, bool restore, string reason)
        {
            if (this.AimSettings != session)
            {
                return;
            }

            session.CurrentState?.ExitState();
            session.CurrentState = null;
            if (session.Machine != null)
            {
                session.Machine.SetState(null);
                PedStateRegistry.UnregisterState(session.Rider, session.Machine);
                session.Machine = null;
            }

            this.AimSettings = null;
            // If completed and CanAim accepts the target, the target is handed over and left as
            // is, unless restore was passed as true. If completed and CanAim is missing or
            // refuses, the target is released, restore is forced, and a notice is shown. If not
            // completed, the restore argument decides.
            bool handedOver = completed && this.CanAim != null && this.CanAim(session.Rider);
            bool released = completed && !handedOver;
            if (released)
            {
                restore = true;
            }

            if (restore && session.Rider != null && session.Rider.Exists())
            {
                // Restoring turns off handcuffs, releases the target through HandcuffService, and
                // hands it to ReleasePed using the recorded Goal and IsArrived.
                Function.Call(Hash.SET_PED_CONFIG_FLAG, new InputArgument[]
                {
                    session.Rider.Handle,
                    48,
                    false
                });
                Function.Call(Hash.SET_ENABLE_HANDCUFFS, session.Rider.Handle, false);
                HandcuffService.Release(session.Rider);
                PedQuery.ReleasePed(session.Rider, session.Goal, session.IsArrived, false, this.config, null, VehicleSeat.None, true, false, false, false, false, true, null, false);
                if (released)
                {
                    NotificationHelper.ShowLocalizedMessage(this.config, StringTable.BjH(), StringTable.Bjh(), 5000);
                    DebugUtils.Log(this.config, string.Format(StringTable.BjI(), session.Rider.Handle));
                }
            }

            if (!restore && released && session.Rider != null && session.Rider.Exists())
            {
                NotificationHelper.ShowLocalizedMessage(this.config, StringTable.Bji(), StringTable.BjJ(), 5000);
            }

            // The final log line reports the session kind, the target's handle (0 if it is gone),
            // the reason, and whether the target was handed over.
            DebugUtils.Log(this.config, string.Format(StringTable.Bjj(), session.Context) + string.Format(StringTable.BjK(), (session.Rider != null && session.Rider.Exists()) ? session.Rider.Handle : 0) + string.Format(StringTable.Bjk(), reason, handedOver));
        }

        /// <summary>
        /// Ends the current session, if any, as not completed and with restore.
        /// </summary>
        private void EndChaseWithMessage(string reason)
        {
            ConvoyDriveContext session = this.AimSettings;
            if (session == null)
            {
                return;
            }

            this.EndChase(session, false, true, reason);
        }
    }
}
