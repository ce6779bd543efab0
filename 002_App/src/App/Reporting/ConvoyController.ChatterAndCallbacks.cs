using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        /// <summary>
        /// Shown once at startup, in English or French according to config.Language.
        /// </summary>
        private void ShowStartupNotice()
        {
            DebugUtils.Log(config, "[GangBribe] Pay-on-stop only. HireMenu disabled.");
            GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Pay the gang member to stop them before engaging the system.", "Machez le membre du gang pour l'arrêter avant d'actionner le système.", config?.Language), false, true);
        }

        /// <summary>
        /// Runs each tick. Detects a teleport from the player's jump since the last tick, and
        /// dismisses followers who stay more than 600 m away for 10 s.
        /// </summary>
        private void TrackPedestrians(Ped ba)
        {
            int bb = Game.GameTime;
            Vector3 bc = ba.Position;
            // A negative lastAttackerHandle means there is no earlier sample, so no jump can be
            // measured on the first call.
            if (lastAttackerHandle >= 0)
            {
                int bd = bb - lastAttackerHandle;
                float be = bc.DistanceTo(ChatterPosition);
                // A jump counts as a teleport only if the samples are at most 1500 ms apart and
                // the player moved at least 75 m. A slow tick or ordinary driving therefore does
                // not trigger recovery.
                if (bd >= 0 && bd <= 1500 && be >= 75f)
                {
                    this.RecoverFollowersAfterTeleport(ba, be);
                }
            }
            // The sample is stored after the check so that the next tick compares against this
            // one.
            ChatterPosition = bc;
            lastAttackerHandle = bb;

            // Iterates backwards because DismissPed ends in RemoveFollower, which removes the ped
            // from nearbyPeds during the loop.
            for (int bf = nearbyPeds.Count - 1; bf >= 0; bf--)
            {
                Ped bg = nearbyPeds[bf];
                if (bg == null || !bg.Exists() || bg.IsDead)
                {
                    continue;
                }
                float bh = bg.Position.DistanceTo(bc);
                // Coming back within 600 m clears the timer, so the 10 s must be spent
                // continuously out of range.
                if (bh <= 600f)
                {
                    distantSince.Remove(bg.Handle);
                    continue;
                }
                // The first tick out of range only starts the timer. Dismissal happens on a later
                // tick once 10000 ms have passed.
                if (!distantSince.TryGetValue(bg.Handle, out int bi))
                {
                    distantSince[bg.Handle] = bb;
                }
                else if (bb - bi >= 10000)
                {
                    this.DismissPed(bg, bh);
                }
            }
        }

        /// <summary>
        /// Moves every live follower who is not already in the player's vehicle next to the player.
        /// bb is the jump distance and is used only for the log.
        /// </summary>
        private void RecoverFollowersAfterTeleport(Ped ba, float bb)
        {
            // Holds vehicle handles that have already been moved. A car shared by several
            // followers is teleported once, to the slot of the first of them reached.
            HashSet<int> bc = new HashSet<int>();
            int bd = 0;
            for (int be = 0; be < nearbyPeds.Count; be++)
            {
                Ped bf = nearbyPeds[be];
                if (bf == null || !bf.Exists() || bf.IsDead)
                {
                    continue;
                }
                Vehicle bg = bf.CurrentVehicle;
                Vehicle bh = ba.CurrentVehicle;
                // A follower riding with the player came along in the teleport, so only the
                // distance timer is cleared.
                if (bg != null && bg.Exists() && bh != null && bh.Exists() && bg.Handle == bh.Handle)
                {
                    distantSince.Remove(bf.Handle);
                    continue;
                }
                // Slots alternate left and right and widen every two followers. Index 0 gets -2.5,
                // 1 gets +2.5, 2 gets -4.0, 3 gets +4.0.
                float bi = ((be % 2 == 0) ? (-1f) : 1f) * (2.5f + (float)(be / 2) * 1.5f);
                // The offsets are in world X/Y, not relative to the player's heading. Each index
                // sits 1 m further back, so index 3 lands at (+4.0, -3 - 3 = -6, +1).
                Vector3 bj = ba.Position + new Vector3(bi, -3f - (float)be, 1f);
                if (bg != null && bg.Exists())
                {
                    if (bc.Add(bg.Handle))
                    {
                        Vector3 bk = World.GetNextPositionOnStreet(bj, true);
                        // A zero vector means no street position was found, and the raw slot is
                        // kept. A found street point is lifted 0.5 m so the car does not spawn
                        // into the road.
                        if (bk != Vector3.Zero)
                        {
                            bj = bk + new Vector3(0f, 0f, 0.5f);
                        }
                        Function.Call(Hash.SET_ENTITY_COORDS, bg.Handle, bj.X, bj.Y, bj.Z, false, false, false, false);
                        bg.Heading = ba.Heading;
                    }
                }
                else
                {
                    // A running state would re-task the ped after teleport, so it is ended before
                    // the tasks are cleared.
                    if (stateMachines.TryGetValue(bf.Handle, out PedStateMachine bl) && bl.CurrentState != null)
                    {
                        bl.CurrentState.IsDone = true;
                        bl.SetState(null);
                    }
                    bf.Task.ClearAll();
                    Function.Call(Hash.SET_ENTITY_COORDS, bf.Handle, bj.X, bj.Y, bj.Z, false, false, false, false);
                    bf.Heading = ba.Heading;
                    // Tracking is cleared and the follower marked inactive before
                    // ReattachFollower, so the reattach starts from a not-following state.
                    TrackedHandles.Remove(bf.Handle);
                    FollowerActive[bf.Handle] = false;
                    this.StartFollowing(bf, ba);
                }
                distantSince.Remove(bf.Handle);
                // Counts every follower handled, including passengers whose car had already been
                // moved by an earlier follower.
                bd++;
            }
            DebugUtils.Log(config, string.Format("[GangBribe] POST-SYNC RESYNC at {0}: forcibly recovered {1} missing/dropped bribed NPCs.", bb, bd));
        }

        private void DismissPed(Ped ba, float bb)
        {
            this.RemoveFollower(ba, "Player fired on bribed NPC", bb, true);
        }

        /// <summary>
        /// Returns false when the ped is null or not a follower, and then changes nothing. bc is
        /// logged only, and bd posts the "disbanded" notice.
        /// </summary>
        private bool RemoveFollower(Ped ba, string bb, float bc = 0f, bool bd = false)
        {
            HandleMatcher be = new HandleMatcher();
            if (ba == null || !this.IsFollower(ba))
            {
                return false;
            }
            // The handle is captured in the matcher so that RemoveAll and the dictionary removals
            // work by handle rather than by Ped instance.
            be.Handle = ba.Handle;
            if (convoyDriver != null && convoyDriver.Exists() && convoyDriver.Handle == be.Handle)
            {
                // Removing the convoy driver ends the convoy first, so it cannot keep steering
                // with a ped that is no longer tracked.
                this.EndConvoy(false);
            }
            if (stateMachines.TryGetValue(be.Handle, out PedStateMachine bf) && bf.CurrentState != null)
            {
                bf.CurrentState.IsDone = true;
                bf.SetState(null);
            }
            GroupFormationUtils.SetNeverLeavesGroup(ba, false);
            GroupFormationUtils.RemoveMember(Group, ba);
            this.KeepPedTask(ba);
            nearbyPeds.RemoveAll(be.HasHandle);
            stateMachines.Remove(be.Handle);
            FollowerActive.Remove(be.Handle);
            followerData.Remove(be.Handle);
            lastSeenTimes.Remove(be.Handle);
            lastHitTimes.Remove(be.Handle);
            combatPedHandles.Remove(be.Handle);
            distantSince.Remove(be.Handle);

            RemovePlayerBlip(be.Handle);
            this.ClearHandleState(be.Handle);

            // A ped held by an active interaction is left to that interaction and is not released
            // to the game here.
            bool bg = ba.Exists() && PedQuery.GetActiveInteraction(ba) != null;
            // Only an existing, living ped is given back to the game. Dead or deleted peds get
            // bookkeeping cleanup only.
            if (ba.Exists() && !ba.IsDead && !bg)
            {
                ba.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, be.Handle, false);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, be.Handle, 128, true);
                ba.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                ba.IsPersistent = false;
                ba.MarkAsNoLongerNeeded();
                PedQuery.ReleasePed(ba);
            }
            if (bd)
            {
                Notification.PostTicker(LocalizationUtils.Pick("A member of the gang has been disbanded.", "Un membre du gang a été disbanded.", config?.Language), false, true);
            }
            DebugUtils.Log(config, $"[GangBribeRuntime] Soft yeet: handle={be.Handle} | reason={bb ?? "Unknown"}, dist={bc:F1}");
            return true;
        }

        /// <summary>
        /// Shows the service menu for ba with bb as partner. With no menu, or if either ped is
        /// missing, it falls straight back to the first callback (be) and shows nothing.
        /// </summary>
        public void OfferServiceChoice(Ped ba, Ped bb, int bc, Action<int> bd, Action be, Action bf)
        {
            ChoiceMenuAction bg = new ChoiceMenuAction();
            bg.Manager = this;
            bg.Ped = ba;
            bg.Partner = bb;
            bg.Count = bc;
            bg.OnCount = bd;
            bg.OnFirst = be;
            bg.OnSecond = bf;
            if (menu == null || bg.Ped == null || !bg.Ped.Exists() || bg.Partner == null || !bg.Partner.Exists())
            {
                bg.OnFirst?.Invoke();
                return;
            }
            string bh = GetGangName(bg.Ped);
            // Count at or below 1 picks the first title and spoken line. Any higher count picks
            // the second.
            menu.SetPendingTitle((bg.Count <= 1) ? LocalizationUtils.Pick(bh + " is only willing to act as a hitman, but they don't have enough blood on their hands to guy anyone else. They won't travel to any associates.", bh + " ne peut s'occuper que d'éliminations, mais ne veut pas se risquer à trouver et interroger les témoins d'un meurtre, de peur des représailles.", config?.Language) : LocalizationUtils.Pick(bh + " is willing to act as a bodyguard, but they don't have enough blood on their hands to take out a hitman. They won't travel to eliminate targets.", bh + " peut s'occuper de protection rapprochée, mais ne veut pas se risquer à trouver et éliminer des cibles.", config?.Language));
            if (bg.Count <= 1)
            {
                this.SayLine(bg.Ped, "Babysit the (wannabe) Bodyguard", "Like an idiot, you invite them to do whatever their mind comes up with inside your own current vehicle.", "Call them a lunatic.", "Maybe I'm on a TV show.");
            }
            else
            {
                this.SayLine(bg.Ped, "Babysit the (wannabe) Hitman", "Like an idiot, you invite them to do whatever their mind comes up with inside your own current vehicle.", "Call them a lunatic.", "Maybe I'm on a TV show.");
            }
            bg.Choices = new List<(string, string, Ped, Action)> { (LocalizationUtils.Pick("Let them roam your car", "Laisser fouiller votre voiture", config?.Language), LocalizationUtils.Pick("No paintjob but functional hot wheels makes me sleep better.", "On ne repeint pas la caisse mais à l'intérieur ça roule toujours siv", config?.Language), bg.Ped, new Action(bg.RunChoiceMenu)), (LocalizationUtils.Pick("Do some drive bys", "Aller faire des drive by", config?.Language), LocalizationUtils.Pick("Swinging your lunatic actions from a rolling vehicle.", "Envoyer les lunettes à l'asile d'alien depuis la banquette passager", config?.Language), bg.Ped, new Action(bg.ShowFirstChoice)), (LocalizationUtils.Pick("Send the babysitter to work", "Les engager pour du travail", config?.Language), LocalizationUtils.Pick("You'll only accompany them there while they work, and then they're all yours for a while.", "Vous les accompagnerez là où sont les contrats, et ensuite ils sont à vous quelques temps.", config?.Language), bg.Ped, new Action(bg.ShowSecondChoice)) };
            // The list is not shown here. It is queued as the pending action and runs when the
            // menu calls it.
            this.SetPendingAction(new Action(bg.ShowChoiceList));
        }

        /// <summary>
        /// A null ba resets whatever ped the menu holds. A different ped than the one on the menu
        /// is left untouched.
        /// </summary>
        public void ResetInteraction(Ped ba)
        {
            if (menu == null)
            {
                return;
            }
            Ped bb = menu.GetCurrentPed;
            if (ba != null && bb != null && bb.Exists() && bb.Handle != ba.Handle)
            {
                return;
            }
            PendingAction = null;
            IsDisposed = false;
            if (!menu.IsMenuVisible)
            {
                return;
            }
            menu.Hide();
        }

        private void ShowBribeAmountMenu(Ped ba, Ped bb, int bc, Action<int> bd, Action be, Action bf)
        {
            CountPromptAction bg = new CountPromptAction();
            bg.Manager = this;
            bg.Ped = ba;
            bg.OnValue = bd;
            bg.Partner = bb;
            bg.Amount = bc;
            bg.OnA = be;
            bg.OnB = bf;
            bg.Count = PlayerWalletUtils.GetMoney();
            List<PedActionMenu.MenuOption> bh = new List<PedActionMenu.MenuOption>();
            // Below 20 in the wallet, only a zero-value notice is offered. 20 is also the smallest
            // amount ComputeBribeAmount returns.
            if (bg.Count < 20)
            {
                List<PedActionMenu.MenuOption> bi = bh;
                PedActionMenu.MenuOption bj = new PedActionMenu.MenuOption();
                bj.Text = LocalizationUtils.Pick("You don't have enough money to run this bribe menu.", "Vous n'avez pas assez d'argent pour accéder à ce menu de pot-de-vin.", config?.Language);
                bj.ValueCount = 0;
                bj.Description = LocalizationUtils.Pick("Too broke for this...", "Trop fauché pour ça...", config?.Language);
                bi.Add(bj);
            }
            else
            {
                List<PedActionMenu.MenuOption> bu = bh;
                PedActionMenu.MenuOption bv = new PedActionMenu.MenuOption();
                bv.Text = LocalizationUtils.Pick("Adjust bribe amount (5% to 20%):", "Ajuster le montant du pot-de-vin (5% à 20%):", config?.Language);
                bv.ValueCount = priceSteps.Length;
                // The slider opens on the third price step.
                bv.StartIndex = 2;
                bv.Target = bg.Ped;
                bv.GetDescription = new Func<int, string>(bg.FormatCount);
                bv.OnValueChanged = new Action<int>(bg.ShowCountMessage);
                bu.Add(bv);
            }
            menu.SetPendingTitle(LocalizationUtils.Pick("Pay me your way or leave me out of it", "Arrangez-vous ou ne me mêlez pas à ça", config?.Language));
            menu.ShowOptionsWithLists(LocalizationUtils.Pick("As you wish.", "Comme vous le désirez", config?.Language), bh, new Action(bg.RunCountPrompt));
        }

        /// <summary>
        /// ba is a 1-based step index clamped to the priceSteps range, and bb is the wallet. The
        /// result is rounded down to tens and kept between 20 and bb.
        /// </summary>
        private static int ComputeBribeAmount(int ba, int bb)
        {
            int bc = Math.Max(1, Math.Min(priceSteps.Length, ba)) - 1;
            int bd = bb * priceSteps[bc] / 100;
            // For a step of 10 and a wallet of 1234, 1234 * 10 / 100 = 123, which rounds down to
            // 120. With a wallet under 20 the result is still 20, which the menu avoids by not
            // offering steps.
            return Math.Max(20, Math.Min(bb, bd / 10 * 10));
        }

        private string GetGangName(Ped ba)
        {
            GangId bb = PedQuery.GetGangId(config, ba);
            // Gang-less and civilian peds get a generic label rather than an enum name.
            if (bb == GangId.None || bb == GangId.Civil)
            {
                return LocalizationUtils.Pick("This pedestrian", "Ce piéton", config?.Language);
            }
            // With no loadout or a blank RefName, the enum name is used as the display name.
            if (config?.GangLoadouts == null || !config.GangLoadouts.TryGetValue(bb, out GangProfile bc) || string.IsNullOrWhiteSpace(bc.RefName))
            {
                return bb.ToString();
            }
            return bc.RefName;
        }

        /// <summary>
        /// Drives the passenger conversation in bb. Any invalid state resets the sequence and
        /// starts a cooldown.
        /// </summary>
        private void UpdateVehicleChatter(Ped ba, Vehicle bb)
        {
            // A ped on foot passes this check, but CollectChatterParticipants then leaves them
            // out.
            if (ba == null || !ba.Exists() || ba.IsDead || bb == null || !bb.Exists()
                || (ba.IsInVehicle() && ba.CurrentVehicle?.Handle != bb.Handle)
                || ba.SeatIndex == VehicleSeat.Driver)
            {
                ResetSeatSequence();
                return;
            }
            List<Ped> bc = this.CollectChatterParticipants(ba, bb);
            // A conversation needs at least two occupants, and any combat or shooting cancels it.
            if (bc.Count < 2 || ba.IsInCombat || ba.IsShooting || bc.Any(PredicateCache.Instance.IsInCombatOrShooting))
            {
                ResetSeatSequence();
                return;
            }
            // A sequence already in progress continues even if the cooldown in ChatterTurn has not
            // passed.
            if (releaseOrder.Count > 0)
            {
                this.AdvanceChatter(bc);
                return;
            }
            if (Game.GameTime < ChatterTurn || bc.Any(PredicateCache.Instance.IsNativeHashTrue))
            {
                return;
            }
            this.StartChatter(bc, ba);
        }

        /// <summary>
        /// ba comes first if seated in bb. Followers are added at most once each, matched by
        /// handle.
        /// </summary>
        private List<Ped> CollectChatterParticipants(Ped ba, Vehicle bb)
        {
            List<Ped> bc = new List<Ped>();
            if (ba.IsInVehicle(bb))
            {
                bc.Add(ba);
            }
            using (List<Ped>.Enumerator bd = nearbyPeds.GetEnumerator())
            {
                while (bd.MoveNext())
                {
                    PedHandleMatcher be = new PedHandleMatcher();
                    be.Reference = bd.Current;
                    if (be.Reference != null && be.Reference.Exists() && !be.Reference.IsDead && be.Reference.IsInVehicle(bb) && !bc.Any(be.MatchesReferenceHandle))
                    {
                        bc.Add(be.Reference);
                    }
                }
            }
            return bc;
        }

        /// <summary>
        /// Picks a random speaker, with a 35% chance of using bb instead when bb is one of the
        /// participants.
        /// </summary>
        private void StartChatter(IReadOnlyList<Ped> ba, Ped bb)
        {
            PedHandlePair bc = new PedHandlePair();
            bc.Reference = bb;
            bc.Other = ba[random.Next(ba.Count)];
            if (random.NextDouble() < 0.35 && bc.Reference != null && bc.Reference.Exists() && ba.Any(bc.HandleEquals))
            {
                bc.Other = bc.Reference;
            }
            // The partner is the first participant with a different handle. With no such
            // participant, nothing starts.
            Ped bd = ba.FirstOrDefault(bc.HandleNotEquals);
            if (bd == null)
            {
                return;
            }
            // The order is A, B, B, A: four lines, each alternating exchange answered by the other
            // ped.
            releaseOrder.Clear();
            releaseOrder.Add(bc.Other.Handle);
            releaseOrder.Add(bd.Handle);
            releaseOrder.Add(bd.Handle);
            releaseOrder.Add(bc.Other.Handle);
            ChatterCount = 0;
            ChatterTurn = 0;
            ChatterIndex = 0;
            IsChattering = false;
            this.SpeakNextChatterLine(ba);
        }

        /// <summary>
        /// Advances only after speech has been seen playing and then stopped. A line that has not
        /// started yet is not skipped.
        /// </summary>
        private void AdvanceChatter(IReadOnlyList<Ped> ba)
        {
            Ped bb = ba.FirstOrDefault(IsFocusPed);
            if (bb == null)
            {
                ResetSeatSequence();
                return;
            }
            if (Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, bb.Handle))
            {
                IsChattering = true;
                return;
            }
            if (!IsChattering)
            {
                return;
            }
            ChatterCount++;
            // After the last of the four lines, the next conversation waits 10 to 22 s.
            if (ChatterCount >= releaseOrder.Count)
            {
                releaseOrder.Clear();
                ChatterIndex = 0;
                ChatterTurn = Game.GameTime + random.Next(10000, 22000);
                return;
            }
            this.SpeakNextChatterLine(ba);
        }

        private void SpeakNextChatterLine(IReadOnlyList<Ped> ba)
        {
            IntHandleMatcher bb = new IntHandleMatcher();
            bb.Handle = releaseOrder[ChatterCount];
            Ped bc = ba.FirstOrDefault(bb.HandleMatches);
            if (bc == null)
            {
                ResetSeatSequence();
                return;
            }
            ChatterIndex = bb.Handle;
            IsChattering = false;
            // The speech key cycles through messageKeysPrimary by step number.
            string bd = messageKeysPrimary[ChatterCount % messageKeysPrimary.Length];
            PedSpeech.PlaySpeech(bc, bd, StringTable.SpeechParams());
            DebugUtils.LogDetailed(config, $"[GangBribe] Executing bribe-induced duel between {bc.Handle} and {bd} (Step {ChatterCount + 1})");
        }

        private void ResetSeatSequence()
        {
            releaseOrder.Clear();
            ChatterCount = 0;
            ChatterIndex = 0;
            IsChattering = false;
            // An interrupted sequence waits a shorter 6 to 14 s before retrying.
            ChatterTurn = Game.GameTime + random.Next(6000, 14000);
        }

        public bool IsSessionActive()
        {
            return ChatterSource != null && ChatterSource.IsActive();
        }

        public void EndSession()
        {
            if (ChatterSource != null)
            {
                ChatterSource.End();
            }
        }

        /// <summary>
        /// True when the session is idle and the player rides in a vehicle driven by a follower.
        /// </summary>
        public bool HasSessionTarget()
        {
            return ChatterSource != null && !ChatterSource.IsActive() && GetPlayerDriverVehicle() != null;
        }

        public Vehicle GetPlayerDriverVehicle()
        {
            ExistingPedMatcher ba = new ExistingPedMatcher();
            Ped bb = Game.Player?.Character;
            if (bb == null || !bb.Exists() || bb.IsDead || !bb.IsInVehicle())
            {
                return null;
            }
            Vehicle bc = bb.CurrentVehicle;
            if (bc == null || !bc.Exists())
            {
                return null;
            }
            ba.Reference = bc.Driver;
            // The vehicle counts only if its driver exists, is not the player, and is one of
            // nearbyPeds.
            if (!(ba.Reference != null && ba.Reference.Exists() && ba.Reference.Handle != bb.Handle && nearbyPeds.Any(ba.IsExistingMatch)))
            {
                return null;
            }
            return bc;
        }

        public void CancelSession()
        {
            if (!HasSessionTarget() || ChatterSource == null)
            {
                return;
            }
            ChatterSource.Start();
            DebugUtils.Log(config, "[GangBribeRuntime] Vehicle Financial buy-out option invoked.");
        }

        public void AttachPhoneHandler(PhoneHandler ba, Func<string> bb)
        {
            ChatterSource = ba;
            GetLine = bb;
            // The options are listed in this order. Two is added only when both the target and
            // group callbacks are registered.
            List<ApproachMode> bc = new List<ApproachMode> { ApproachMode.Zero, ApproachMode.TwoAlt, ApproachMode.ZeroAlt, ApproachMode.One, ApproachMode.Three, ApproachMode.ThreeAlt, ApproachMode.OneAlt };
            if (HasRegisteredAssets())
            {
                bc.Add(ApproachMode.Two);
            }
            List<(int Id, string En, string Fr, string SubEn, string SubFr)> bd = new List<(int Id, string En, string Fr, string SubEn, string SubFr)>();
            foreach (ApproachMode bf in bc)
            {
                bd.Add(((int)bf, GetModeTitle(bf, true), GetModeTitle(bf, false), GetModeDescription(bf, true), GetModeDescription(bf, false)));
            }
            ChatterSource.SetOptions(bd, new Action<int>(this.OnModeSelected));
        }

        private string GetTitle()
        {
            return GetLine?.Invoke() ?? "Details:";
        }

        public void SetAvailabilityCheck(Func<bool> ba, Func<string> bb)
        {
            CanChatter = ba;
            GetFallbackLine = bb;
        }

        public bool IsAvailable()
        {
            return CanChatter == null || CanChatter();
        }

        private string GetStatusText()
        {
            return GetFallbackLine?.Invoke() ?? "Unknown";
        }

        private void OnModeSelected(int ba)
        {
            Ped bb = Game.Player.Character;
            Vehicle bc = convoyVehicle;
            Ped bd = convoyDriver;
            this.StartMode((ApproachMode)ba, bb, bc, bd);
        }

        public bool IsThreatActive()
        {
            return IsExtendedMode(PendingCommand);
        }

        /// <summary>
        /// Zero and TwoAlt are the only modes not treated as extended.
        /// </summary>
        private static bool IsExtendedMode(ApproachMode ba)
        {
            return ba == ApproachMode.ZeroAlt || ba == ApproachMode.One || ba == ApproachMode.OneAlt || ba == ApproachMode.Two || ba == ApproachMode.Three || ba == ApproachMode.ThreeAlt;
        }

        private bool HasRegisteredAssets()
        {
            return Observer != null && SelectionPolicy != null;
        }

        public void SetGangSearchCallback(GangSearchCallback ba)
        {
            Sequencer = ba;
        }

        public void SetVehicleSeatCallback(VehicleSeatCallback ba)
        {
            Tracker = ba;
        }

        public void SetPedGangCallback(PedGangCallback ba)
        {
            Pathing = ba;
        }

        public void SetPedCheckCallback(PedCheckCallback ba)
        {
            Roster = ba;
        }

        public void SetPedGroupCallback(PedGroupCallback ba)
        {
            SelectionPolicy = ba;
        }

        public void SetTargetCallbacks(PedTargetCallback ba, GangSearchCallback bb)
        {
            Observer = ba;
            Dispatcher = bb;
        }

        public void ExtendDeadline()
        {
            if (!HasRegisteredAssets())
            {
                return;
            }
            // Sets the deadline to 90 s from now, and only when the callbacks are registered.
            BoardCount = Game.GameTime + 90000;
        }

        private void StartMode(ApproachMode ba, Ped bb, Vehicle bc, Ped bd)
        {
            if (bd == null || !bd.Exists() || bc == null || !bc.Exists())
            {
                return;
            }
            // ThreeAlt is refused outside the night hours given by config, and also whenever
            // config is null.
            if (ba == ApproachMode.ThreeAlt && (config == null || !config.IsNightHour(Function.Call<int>(Hash.GET_CLOCK_HOURS))))
            {
                Notification.PostTicker(LocalizationUtils.Pick("You can only stage a stealth car hit at night between 21:00 and 04:59. Wait for the cover of darkness.", "Vous ne pouvez organiser une opération de l’ombre qu’entre 21h00 et 4h59. Attendez la nuit tombée.", config?.Language), false, true);
                return;
            }
            // Capability level by mode: TwoAlt 1, ZeroAlt 2, One and Two 3, all others 0, which
            // means no standing check.
            int bn;
            switch (ba)
            {
            case ApproachMode.TwoAlt:
                bn = 1;
                break;
            case ApproachMode.ZeroAlt:
                bn = 2;
                break;
            case ApproachMode.One:
            case ApproachMode.Two:
                bn = 3;
                break;
            default:
                bn = 0;
                break;
            }
            int be = bn;
            GangId bf = PedQuery.GetPlayerGang(config);
            // The check is skipped when the player has no gang or there is no economy.
            if (be > 0 && bf != GangId.None && economy != null && !economy.CanUsePlayerCapability(bf.Ref, be))
            {
                int bh = (int)Math.Round(economy.GetCurrentPlayerStanding(bf.Ref));
                int bo;
                switch (be)
                {
                // The level shown (10, 25 or 45) is fixed per capability level here and is not
                // read from economy.
                case 2:
                    bo = 25;
                    break;
                case 1:
                    bo = 10;
                    break;
                default:
                    bo = 45;
                    break;
                }
                int bi = bo;
                Notification.PostTicker(LocalizationUtils.Pick($"Your standing ({bh}) is below the required level ({bi}). Work for the gang to unlock this capability.", $"Votre réputation ({bh}) est inférieure au niveau requis ({bi}). Travaillez pour le gang pour débloquer cette capacité.", config?.Language), false, true);
                return;
            }
            if (ba == ApproachMode.TwoAlt && !TrySetWaypointFromMarker())
            {
                Notification.PostTicker(LocalizationUtils.Pick("The Gang Sprint operation is currently on cooldown. Please wait.", "Le lancement de sprint de gang est en recharge. Veuillez patienter.", config?.Language), false, true);
                return;
            }
            // A mission state still running on the driver is ended before a new mode starts.
            StateBase bg = this.GetOrCreateStateMachine(bd).CurrentState;
            if (bg is DriveByState || bg is DismountAssaultState || bg is BoardAndCruiseState || bg is ShopRobbery)
            {
                bg.IsDone = true;
                this.GetOrCreateStateMachine(bd).SetState(null);
            }
            // Ambush and encounter cleanup use the previous PendingCommand, so it must run before
            // PendingCommand is overwritten.
            if (PendingCommand == ApproachMode.Two)
            {
                ResetAmbush();
            }
            if (PendingCommand == ApproachMode.ThreeAlt)
            {
                this.ResetState(true);
            }
            this.Stop(bb, true);
            PendingCommand = ba;
            CommandIndex = 0;
            CommandCount = 0;
            // If no target vehicle is found, ThreeAlt falls back to Zero after the old state was
            // already stopped.
            if (ba == ApproachMode.ThreeAlt && !this.StartEncounter(bc))
            {
                PendingCommand = ApproachMode.Zero;
                Notification.PostTicker(LocalizationUtils.Pick("There are no gang or civil vehicles nearby to hit and impound. Stand ready at an intersection to catch one coming.", "Aucun véhicule de gang ou civil à proximité à heurter et saisir. Restez à un carrefour pour en intercepter un.", config?.Language), false, true);
                return;
            }
            if (ba == ApproachMode.Zero)
            {
                IsWaitingDriver = false;
            }
            if (ba == ApproachMode.Zero || ba == ApproachMode.TwoAlt)
            {
                IsDriving = false;
            }
            this.ApplyDrivingTask(bd, bc);
            Notification.PostTicker(LocalizationUtils.Pick("Initiating Action : " + GetModeTitle(ba, true), "Initiation de l'Action : " + GetModeTitle(ba, false), config?.Language), false, true);
        }

        /// <summary>
        /// Per-tick progress of the current mode. A missing driver or vehicle ends the convoy.
        /// </summary>
        private void UpdateModeProgress(Ped ba, Vehicle bb, Ped bc)
        {
            if (bc == null || !bc.Exists() || bc.IsDead || bb == null || !bb.Exists())
            {
                DebugUtils.Log(config, string.Format("[GangBribe] Mega-sync completion timeout at Stage {0} (Step {1})", PendingCommand, convoyPhase) + " | Subject exists: " + ((bc == null) ? "Null" : (!bc.Exists() ? string.Format("missing (handle {0})", bc.Handle) : (bc.IsDead ? string.Format("dead (handle {0})", bc.Handle) : "True"))) + ", Driver exists: " + ((bb == null) ? "Null" : (!bb.Exists() ? "missing" : "True")));
                this.EndConvoy(false);
                return;
            }
            if (PendingCommand == ApproachMode.Two)
            {
                this.UpdateAmbush(ba, bb, bc);
                return;
            }
            if (PendingCommand == ApproachMode.ThreeAlt)
            {
                this.UpdateEncounter(ba, bb, bc);
                return;
            }
            StateBase bg = this.GetOrCreateStateMachine(bc).CurrentState;
            bool bh = bg is DriveByState || bg is DismountAssaultState || bg is BoardAndCruiseState || bg is ShopRobbery;
            ShopRobbery bi = bg as ShopRobbery;
            // After a successful robbery, its target and radii go to Start, and the convoy returns
            // to Zero with IsDriving set.
            if (bi != null && bi.IsDone && bi.IsSucceeded)
            {
                this.GetOrCreateStateMachine(bc).SetState(null);
                this.Start(bi.GetShopPosition, bi.GetSearchRadius, bi.GetEntryRadius, bi.GetDefenseChance);
                PendingCommand = ApproachMode.Zero;
                IsDriving = true;
                this.ApplyDrivingTask(bc, bb);
                GTA.UI.Screen.ShowSubtitle(LocalizationUtils.Pick("Action success. Resuming standard menu...", "Succès de l'action. Reprise du menu standard...", config?.Language), 3500);
                DebugUtils.Log(config, $"[GangBribe] Sprint successfully completed and state queued for Now={bi.GetTargetPed}. Resuming main bribe loop.");
            }
            else if (bi != null && bi.IsReadyToFinish)
            {
                if (!this.TryExecuteRobbery(bi, bc))
                {
                    bi.AbandonWithReason("Sync failed in completion loop.");
                    // The crew is captured before EndConvoy so they can be reattached to the
                    // player afterwards.
                    List<Ped> bz = bi.GetCrewPeds.Where(PredicateCache.Instance.IsAliveNonPlayerPlain).ToList();
                    this.EndConvoy(false);
                    foreach (Ped bj in bz)
                    {
                        this.StartFollowing(bj, ba);
                    }
                    GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Co-driver sync failed during completion phase. Bribe aborted.", "Échec de la synchronisation du copilote lors de la phase de finition. Pot-de-vin abandonné.", config?.Language), false, true);
                }
            }
            else if (bh)
            {
                // A mission state still running is left alone this tick.
                if (!bg.IsDone)
                {
                    return;
                }
                this.GetOrCreateStateMachine(bc).SetState(null);
                ShopRobbery bk = bg as ShopRobbery;
                if (bk != null && !bk.IsCancelled)
                {
                    // An escape during Three keeps the mode, and the next attempt waits 2.5 s.
                    if (bk.IsEscaped && PendingCommand == ApproachMode.Three)
                    {
                        this.ApplyDrivingTask(bc, bb);
                        CommandIndex = Game.GameTime + 2500;
                    }
                    else
                    {
                        PendingCommand = ApproachMode.Zero;
                        this.ApplyDrivingTask(bc, bb);
                        GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Return Trip finished. Resuming standard menu...", "Trajet de Retour terminé. Reprise du menu standard...", config?.Language), false, true);
                    }
                }
                else if (PendingCommand != ApproachMode.OneAlt || PendingCommand != ApproachMode.OneAlt)
                {
                    PendingCommand = ApproachMode.Zero;
                    this.ApplyDrivingTask(bc, bb);
                    GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Stealth Car Hit finished. Resuming standard menu...", "Collision de l’Ombre terminée. Reprise du menu standard...", config?.Language), false, true);
                }
                else
                {
                    CommandIndex = Game.GameTime + 2500;
                }
            }
            else
            {
                // With no mission state running, new attempts are polled every 2.5 s and only
                // while not driving.
                if (IsDriving)
                {
                    return;
                }
                if (Game.GameTime < CommandIndex)
                {
                    return;
                }
                if (this.TryStartAmbush(ba, bb, bc))
                {
                    return;
                }
                // The Three log is throttled to once every 10 s by CommandCount.
                if (PendingCommand == ApproachMode.Three && Game.GameTime >= CommandCount)
                {
                    CommandCount = Game.GameTime + 10000;
                    DebugUtils.Log(config, "[GangBribe] Airport transit sync failed (armed waypoint vehicle not in radius). Retrying every 10s.");
                }
                CommandIndex = Game.GameTime + 2500;
            }
        }
    }
}
