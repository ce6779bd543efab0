/*
 * Keeps bribed followers near the player, removes them, runs the bribe and service menus, plays
 * passenger chatter in a shared vehicle, and starts and advances the convoy driver's modes.
 * TrackPedestrians samples the player's position on each call, pulls followers back after a sudden
 * jump, and hands long-distant followers to RemoveFollower, which clears every per-handle
 * collection. The chatter methods share chatterSpeakers, ChatterCount, IsChattering and
 * ChatterTurn as a small state machine, and ResetSeatSequence is the single way back to idle with
 * a cooldown. A phone handler lists the modes and sends the chosen one to StartMode.
 * UpdateModeProgress then polls the driver's state machine and uses PendingCommand and the
 * CommandIndex and CommandCount timestamps to decide what to do next.
 */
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
        /// Logs the pay-on-stop setup and posts the localized hint; a null config gives Pick a null
        /// language.
        /// </summary>
        private void ShowStartupNotice()
        {
            DebugUtils.Log(config, "[GangBribe] Pay-on-stop only. HireMenu disabled.");
            GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Pay the gang member to stop them before engaging the system.", "Machez le membre du gang pour l'arrêter avant d'actionner le système.", config?.Language), false, true);
        }

        /// <summary>
        /// Call this repeatedly with the player ped: it first checks for a teleport-sized jump
        /// since the previous sample, then times how long each follower has been out of range.
        /// </summary>
        private void TrackPedestrians(Ped player)
        {
            int now = Game.GameTime;
            Vector3 playerPosition = player.Position;
            // A negative lastPlayerSampleTime means there is no earlier sample, so no jump can be
            // measured on the first call.
            if (lastPlayerSampleTime >= 0)
            {
                int sinceLastSample = now - lastPlayerSampleTime;
                float jumpDistance = playerPosition.DistanceTo(LastPlayerPosition);
                // A move of at least 75 m within 1.5 s counts as a teleport. For example, a sample
                // at 10000 ms and another at 10800 ms that are 120 m apart trigger recovery. A
                // negative interval is ignored.
                if (sinceLastSample >= 0 && sinceLastSample <= 1500 && jumpDistance >= 75f)
                {
                    this.RecoverFollowersAfterTeleport(player, jumpDistance);
                }
            }
            // The sample is stored after the check, so the next call measures against this
            // position and time.
            LastPlayerPosition = playerPosition;
            lastPlayerSampleTime = now;

            // The loop runs backwards because DismissPed reaches RemoveFollower, which removes the
            // ped from nearbyPeds during the loop.
            for (int i = nearbyPeds.Count - 1; i >= 0; i--)
            {
                Ped follower = nearbyPeds[i];
                // Missing or dead followers are skipped here and keep any distantSince entry they
                // already had.
                if (follower == null || !follower.Exists() || follower.IsDead)
                {
                    continue;
                }
                float distance = follower.Position.DistanceTo(playerPosition);
                // Coming back within 600 m clears the out-of-range timer, so the 10 s countdown
                // restarts from zero the next time the follower strays.
                if (distance <= 600f)
                {
                    distantSince.Remove(follower.Handle);
                    continue;
                }
                // The first call that finds the follower beyond 600 m only records the time. For
                // example, first seen far at 20000 ms, it is dismissed on the first call at or
                // after 30000 ms. RemoveFollower then clears the timer entry.
                if (!distantSince.TryGetValue(follower.Handle, out int outOfRangeSince))
                {
                    distantSince[follower.Handle] = now;
                }
                else if (now - outOfRangeSince >= 10000)
                {
                    this.DismissPed(follower, distance);
                }
            }
        }

        /// <summary>
        /// Moves every live follower who is not already in the player's vehicle next to the player.
        /// jumpDistance is the jump distance and is used only for the log.
        /// </summary>
        private void RecoverFollowersAfterTeleport(Ped player, float jumpDistance)
        {
            // Handles of vehicles already moved, so a car carrying several followers is teleported
            // only once.
            HashSet<int> movedVehicles = new HashSet<int>();
            int recovered = 0;
            for (int index = 0; index < nearbyPeds.Count; index++)
            {
                Ped follower = nearbyPeds[index];
                if (follower == null || !follower.Exists() || follower.IsDead)
                {
                    continue;
                }
                Vehicle followerVehicle = follower.CurrentVehicle;
                Vehicle playerVehicle = player.CurrentVehicle;
                // Followers already riding in the player's vehicle have travelled with the player,
                // so they only lose their distance timer.
                if (followerVehicle != null && followerVehicle.Exists() && playerVehicle != null && playerVehicle.Exists() && followerVehicle.Handle == playerVehicle.Handle)
                {
                    distantSince.Remove(follower.Handle);
                    continue;
                }
                // Slots alternate left and right and widen every two followers: index 0 gives
                // -2.5, 1 gives +2.5, 2 gives -4.0 and 3 gives +4.0.
                float sideOffset = ((index % 2 == 0) ? (-1f) : 1f) * (2.5f + (float)(index / 2) * 1.5f);
                // The offset is added in world axes, not turned by the player's heading: each
                // follower lands 3 m plus its index further back on Y and 1 m up.
                Vector3 slot = player.Position + new Vector3(sideOffset, -3f - (float)index, 1f);
                if (followerVehicle != null && followerVehicle.Exists())
                {
                    if (movedVehicles.Add(followerVehicle.Handle))
                    {
                        // A result of Vector3.Zero is treated as no street found, and the raw slot
                        // is kept. Otherwise the car is lifted 0.5 m above the street point.
                        Vector3 streetPoint = World.GetNextPositionOnStreet(slot, true);
                        if (streetPoint != Vector3.Zero)
                        {
                            slot = streetPoint + new Vector3(0f, 0f, 0.5f);
                        }
                        Function.Call(Hash.SET_ENTITY_COORDS, followerVehicle.Handle, slot.X, slot.Y, slot.Z, false, false, false, false);
                        followerVehicle.Heading = player.Heading;
                    }
                }
                else
                {
                    // A follower on foot first has its running state ended and its tasks cleared,
                    // so nothing drags it back toward the old spot after the teleport.
                    if (stateMachines.TryGetValue(follower.Handle, out PedStateMachine machine) && machine.CurrentState != null)
                    {
                        machine.CurrentState.IsDone = true;
                        machine.SetState(null);
                    }
                    follower.Task.ClearAll();
                    Function.Call(Hash.SET_ENTITY_COORDS, follower.Handle, slot.X, slot.Y, slot.Z, false, false, false, false);
                    follower.Heading = player.Heading;
                    // The tracked handle is removed and the follower marked inactive before
                    // StartFollowing, so following is set up again from scratch.
                    TrackedHandles.Remove(follower.Handle);
                    FollowerActive[follower.Handle] = false;
                    this.StartFollowing(follower, player);
                }
                // The count includes followers whose vehicle was already moved by an earlier
                // follower, so it counts people, not vehicles.
                distantSince.Remove(follower.Handle);
                recovered++;
            }
            DebugUtils.Log(config, string.Format("[GangBribe] POST-SYNC RESYNC at {0}: forcibly recovered {1} missing/dropped bribed NPCs.", jumpDistance, recovered));
        }

        private void DismissPed(Ped ped, float distance)
        {
            // Always passes notify as true, so every dismissal posts the disbanded ticker; the
            // reason string is fixed whatever caused the call.
            this.RemoveFollower(ped, "Player fired on bribed NPC", distance, true);
        }

        /// <summary>
        /// Returns false when the ped is null or not a follower, and then changes nothing. distance is
        /// logged only, and notify posts the "disbanded" notice.
        /// </summary>
        private bool RemoveFollower(Ped ped, string reason, float distance = 0f, bool notify = false)
        {
            // The matcher holds the handle for the RemoveAll predicate and for every per-handle
            // lookup below.
            HandleMatcher matcher = new HandleMatcher();
            if (ped == null || !this.IsFollower(ped))
            {
                return false;
            }
            matcher.Handle = ped.Handle;
            // If this follower drives the convoy, the convoy is ended first, while its state
            // machine and tracking are still in place.
            if (convoyDriver != null && convoyDriver.Exists() && convoyDriver.Handle == matcher.Handle)
            {
                this.EndConvoy(false);
            }
            if (stateMachines.TryGetValue(matcher.Handle, out PedStateMachine machine) && machine.CurrentState != null)
            {
                machine.CurrentState.IsDone = true;
                machine.SetState(null);
            }
            // The ped is detached from the player's group and allowed to leave it before the task
            // is kept and the handle is purged from every collection.
            GroupFormationUtils.SetNeverLeavesGroup(ped, false);
            GroupFormationUtils.RemoveMember(Group, ped);
            this.KeepPedTask(ped);
            // Each of these collections is keyed or filtered by the handle, and clearing them all
            // keeps a later ped with a reused handle from inheriting stale timers or state.
            nearbyPeds.RemoveAll(matcher.HasHandle);
            stateMachines.Remove(matcher.Handle);
            FollowerActive.Remove(matcher.Handle);
            followerData.Remove(matcher.Handle);
            lastSeenTimes.Remove(matcher.Handle);
            lastHitTimes.Remove(matcher.Handle);
            combatPedHandles.Remove(matcher.Handle);
            distantSince.Remove(matcher.Handle);

            RemovePlayerBlip(matcher.Handle);
            this.ClearHandleState(matcher.Handle);

            // A ped still held by an active interaction keeps its event blocking and persistence;
            // only the follower tracking above is dropped.
            bool heldByInteraction = ped.Exists() && PedQuery.GetActiveInteraction(ped) != null;
            if (ped.Exists() && !ped.IsDead && !heldByInteraction)
            {
                // Restores normal reactions to events and then hands the ped back to the game as
                // no longer needed, keeping its current task.
                ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, matcher.Handle, false);
                Function.Call(Hash.SET_PED_CONFIG_FLAG, matcher.Handle, 128, true);
                ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                ped.IsPersistent = false;
                ped.MarkAsNoLongerNeeded();
                PedQuery.ReleasePed(ped);
            }
            if (notify)
            {
                Notification.PostTicker(LocalizationUtils.Pick("A member of the gang has been disbanded.", "Un membre du gang a été disbanded.", config?.Language), false, true);
            }
            DebugUtils.Log(config, $"[GangBribeRuntime] Soft yeet: handle={matcher.Handle} | reason={reason ?? "Unknown"}, dist={distance:F1}");
            return true;
        }

        /// <summary>
        /// Shows the service menu for ped with partner as partner. With no menu, or if either ped is
        /// missing, it falls straight back to the first callback (onFirst) and shows nothing.
        /// </summary>
        public void OfferServiceChoice(Ped ped, Ped partner, int count, Action<int> onCount, Action onFirst, Action onSecond)
        {
            // The action object carries the peds, count and callbacks so that the menu entries
            // bound below can reach them later.
            ChoiceMenuAction action = new ChoiceMenuAction();
            action.Manager = this;
            action.Ped = ped;
            action.Partner = partner;
            action.Count = count;
            action.OnCount = onCount;
            action.OnFirst = onFirst;
            action.OnSecond = onSecond;
            // With no menu, or a missing ped or partner, onFirst runs at once and nothing is
            // shown.
            if (menu == null || action.Ped == null || !action.Ped.Exists() || action.Partner == null || !action.Partner.Exists())
            {
                action.OnFirst?.Invoke();
                return;
            }
            string gangName = GetGangName(action.Ped);
            // A count of 1 or less picks the first title text, and any higher count picks the
            // second; the same test chooses the spoken line below.
            menu.SetPendingTitle((action.Count <= 1) ? LocalizationUtils.Pick(gangName + " is only willing to act as a hitman, but they don't have enough blood on their hands to guy anyone else. They won't travel to any associates.", gangName + " ne peut s'occuper que d'éliminations, mais ne veut pas se risquer à trouver et interroger les témoins d'un meurtre, de peur des représailles.", config?.Language) : LocalizationUtils.Pick(gangName + " is willing to act as a bodyguard, but they don't have enough blood on their hands to take out a hitman. They won't travel to eliminate targets.", gangName + " peut s'occuper de protection rapprochée, mais ne veut pas se risquer à trouver et éliminer des cibles.", config?.Language));
            if (action.Count <= 1)
            {
                this.SayLine(action.Ped, "Babysit the (wannabe) Bodyguard", "Like an idiot, you invite them to do whatever their mind comes up with inside your own current vehicle.", "Call them a lunatic.", "Maybe I'm on a TV show.");
            }
            else
            {
                this.SayLine(action.Ped, "Babysit the (wannabe) Hitman", "Like an idiot, you invite them to do whatever their mind comes up with inside your own current vehicle.", "Call them a lunatic.", "Maybe I'm on a TV show.");
            }
            // Three entries, each bound to a different method on the same action object: roam the
            // car runs RunChoiceMenu, drive-bys runs ShowFirstChoice, and work runs
            // ShowSecondChoice.
            action.Choices = new List<(string, string, Ped, Action)> { (LocalizationUtils.Pick("Let them roam your car", "Laisser fouiller votre voiture", config?.Language), LocalizationUtils.Pick("No paintjob but functional hot wheels makes me sleep better.", "On ne repeint pas la caisse mais à l'intérieur ça roule toujours siv", config?.Language), action.Ped, new Action(action.RunChoiceMenu)), (LocalizationUtils.Pick("Do some drive bys", "Aller faire des drive by", config?.Language), LocalizationUtils.Pick("Swinging your lunatic actions from a rolling vehicle.", "Envoyer les lunettes à l'asile d'alien depuis la banquette passager", config?.Language), action.Ped, new Action(action.ShowFirstChoice)), (LocalizationUtils.Pick("Send the babysitter to work", "Les engager pour du travail", config?.Language), LocalizationUtils.Pick("You'll only accompany them there while they work, and then they're all yours for a while.", "Vous les accompagnerez là où sont les contrats, et ensuite ils sont à vous quelques temps.", config?.Language), action.Ped, new Action(action.ShowSecondChoice)) };
            // The list itself is not shown here; ShowChoiceList is queued through
            // SetPendingAction.
            this.SetPendingAction(new Action(action.ShowChoiceList));
        }

        /// <summary>
        /// A null ped resets whatever ped the menu holds. A different ped than the one on the menu
        /// is left untouched.
        /// </summary>
        public void ResetInteraction(Ped ped)
        {
            if (menu == null)
            {
                return;
            }
            // Only the ped currently on the menu, or any ped when null is passed, clears the
            // pending state.
            Ped menuPed = menu.GetCurrentPed;
            if (ped != null && menuPed != null && menuPed.Exists() && menuPed.Handle != ped.Handle)
            {
                return;
            }
            // The pending action and the IsDisposed flag are cleared even when the menu is already
            // hidden; only the Hide call depends on visibility.
            PendingAction = null;
            IsDisposed = false;
            if (!menu.IsMenuVisible)
            {
                return;
            }
            menu.Hide();
        }

        private void ShowBribeAmountMenu(Ped ped, Ped partner, int amount, Action<int> onValue, Action onA, Action onB)
        {
            CountPromptAction action = new CountPromptAction();
            action.Manager = this;
            action.Ped = ped;
            action.OnValue = onValue;
            action.Partner = partner;
            action.Amount = amount;
            action.OnA = onA;
            action.OnB = onB;
            // The wallet is read once when the menu opens; the slider's descriptions use this
            // snapshot.
            action.Count = PlayerWalletUtils.GetMoney();
            List<PedActionMenu.MenuOption> options = new List<PedActionMenu.MenuOption>();
            // Below 20 the menu shows only a notice with no values. 20 matches the minimum that
            // ComputeBribeAmount returns.
            if (action.Count < 20)
            {
                PedActionMenu.MenuOption notice = new PedActionMenu.MenuOption();
                notice.Text = LocalizationUtils.Pick("You don't have enough money to run this bribe menu.", "Vous n'avez pas assez d'argent pour accéder à ce menu de pot-de-vin.", config?.Language);
                notice.ValueCount = 0;
                notice.Description = LocalizationUtils.Pick("Too broke for this...", "Trop fauché pour ça...", config?.Language);
                options.Add(notice);
            }
            else
            {
                PedActionMenu.MenuOption slider = new PedActionMenu.MenuOption();
                slider.Text = LocalizationUtils.Pick("Adjust bribe amount (5% to 20%):", "Ajuster le montant du pot-de-vin (5% à 20%):", config?.Language);
                // One slider position per priceSteps entry, starting on the third. Moving the
                // slider updates the description and the shown message through the action object.
                slider.ValueCount = priceSteps.Length;
                slider.StartIndex = 2;
                slider.Target = action.Ped;
                slider.GetDescription = new Func<int, string>(action.FormatCount);
                slider.OnValueChanged = new Action<int>(action.ShowCountMessage);
                options.Add(slider);
            }
            menu.SetPendingTitle(LocalizationUtils.Pick("Pay me your way or leave me out of it", "Arrangez-vous ou ne me mêlez pas à ça", config?.Language));
            // Confirming runs RunCountPrompt on the same action object.
            menu.ShowOptionsWithLists(LocalizationUtils.Pick("As you wish.", "Comme vous le désirez", config?.Language), options, new Action(action.RunCountPrompt));
        }

        /// <summary>
        /// step is a 1-based step index clamped to the priceSteps range, and wallet is the wallet. The
        /// result is rounded down to tens and kept between 20 and wallet.
        /// </summary>
        private static int ComputeBribeAmount(int step, int wallet)
        {
            // Clamps step into 1 to priceSteps.Length and turns it into a 0-based index, so 0 or a
            // negative step uses the first entry and a too-large step uses the last.
            int stepIndex = Math.Max(1, Math.Min(priceSteps.Length, step)) - 1;
            // Integer math with the multiply first. For example, a wallet of 1234 with an entry of
            // 10 gives 123.
            int amount = wallet * priceSteps[stepIndex] / 100;
            // Truncates to tens (123 becomes 120) and then bounds the result. A wallet of 150 with
            // an entry of 5 gives 7, which becomes 0 and is raised to 20. For a wallet under 20
            // the result is still 20, but the menu offers the slider only from 20 up.
            return Math.Max(20, Math.Min(wallet, amount / 10 * 10));
        }

        private string GetGangName(Ped ped)
        {
            GangId gang = PedQuery.GetGangId(config, ped);
            // Unaffiliated and civil peds get a generic localized label instead of a gang name.
            if (gang == GangId.None || gang == GangId.Civil)
            {
                return LocalizationUtils.Pick("This pedestrian", "Ce piéton", config?.Language);
            }
            // With no config, no profile for the gang, or a blank RefName, the enum member's name
            // is used.
            if (config?.GangLoadouts == null || !config.GangLoadouts.TryGetValue(gang, out GangProfile profile) || string.IsNullOrWhiteSpace(profile.RefName))
            {
                return gang.ToString();
            }
            return profile.RefName;
        }

        /// <summary>
        /// Drives the passenger conversation in vehicle. Any invalid state resets the sequence and
        /// starts a cooldown.
        /// </summary>
        private void UpdateVehicleChatter(Ped player, Vehicle vehicle)
        {
            // Chatter runs only while the player is alive, is not the driver, and is not seated in
            // a different vehicle; anything else resets the sequence and starts the idle cooldown.
            if (player == null || !player.Exists() || player.IsDead || vehicle == null || !vehicle.Exists()
                || (player.IsInVehicle() && player.CurrentVehicle?.Handle != vehicle.Handle)
                || player.SeatIndex == VehicleSeat.Driver)
            {
                ResetSeatSequence();
                return;
            }
            List<Ped> participants = this.CollectChatterParticipants(player, vehicle);
            // At least two people must be in the car, and the player and every participant must be
            // out of combat and not shooting.
            if (participants.Count < 2 || player.IsInCombat || player.IsShooting || participants.Any(PredicateCache.Instance.IsInCombatOrShooting))
            {
                ResetSeatSequence();
                return;
            }
            // A sequence in progress is advanced on each call and never restarted over itself.
            if (chatterSpeakers.Count > 0)
            {
                this.AdvanceChatter(participants);
                return;
            }
            // A new sequence waits for the ChatterTurn cooldown, and no participant may match the
            // IsNativeHashTrue predicate.
            if (Game.GameTime < ChatterTurn || participants.Any(PredicateCache.Instance.IsNativeHashTrue))
            {
                return;
            }
            this.StartChatter(participants, player);
        }

        /// <summary>
        /// player comes first if seated in vehicle. Followers are added at most once each, matched by
        /// handle.
        /// </summary>
        private List<Ped> CollectChatterParticipants(Ped player, Vehicle vehicle)
        {
            List<Ped> participants = new List<Ped>();
            if (player.IsInVehicle(vehicle))
            {
                participants.Add(player);
            }
            using (List<Ped>.Enumerator enumerator = nearbyPeds.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // A fresh matcher for each ped, so the Any predicate compares against the
                    // current ped's handle and never a later one.
                    PedHandleMatcher matcher = new PedHandleMatcher();
                    matcher.Reference = enumerator.Current;
                    if (matcher.Reference != null && matcher.Reference.Exists() && !matcher.Reference.IsDead && matcher.Reference.IsInVehicle(vehicle) && !participants.Any(matcher.MatchesReferenceHandle))
                    {
                        participants.Add(matcher.Reference);
                    }
                }
            }
            return participants;
        }

        /// <summary>
        /// Picks a random speaker, with a 35% chance of using player instead when player is one of the
        /// participants.
        /// </summary>
        private void StartChatter(IReadOnlyList<Ped> participants, Ped player)
        {
            PedHandlePair pair = new PedHandlePair();
            pair.Reference = player;
            // The first speaker is drawn uniformly from all participants.
            pair.Other = participants[random.Next(participants.Count)];
            // With probability 0.35 the player replaces that draw, but only when the player is
            // seated among the participants.
            if (random.NextDouble() < 0.35 && pair.Reference != null && pair.Reference.Exists() && participants.Any(pair.HandleEquals))
            {
                pair.Other = pair.Reference;
            }
            // The partner is the first participant whose handle differs from the speaker's; it is
            // null only if no such ped exists, and then nothing starts.
            Ped partner = participants.FirstOrDefault(pair.HandleNotEquals);
            if (partner == null)
            {
                return;
            }
            // Four turns in the order A, B, B, A, so each of the two speaks twice.
            chatterSpeakers.Clear();
            chatterSpeakers.Add(pair.Other.Handle);
            chatterSpeakers.Add(partner.Handle);
            chatterSpeakers.Add(partner.Handle);
            chatterSpeakers.Add(pair.Other.Handle);
            ChatterCount = 0;
            // ChatterTurn is cleared because the cooldown does not apply while a sequence runs; it
            // is set again when the sequence ends or resets.
            ChatterTurn = 0;
            ChatterIndex = 0;
            IsChattering = false;
            // The first line is spoken at once; later lines wait for AdvanceChatter.
            this.SpeakNextChatterLine(participants);
        }

        private void AdvanceChatter(IReadOnlyList<Ped> participants)
        {
            // If the current speaker has left the car or died, the whole sequence resets.
            Ped speaker = participants.FirstOrDefault(IsFocusPed);
            if (speaker == null)
            {
                ResetSeatSequence();
                return;
            }
            // While the speaker's speech plays, IsChattering records that the line started.
            if (Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, speaker.Handle))
            {
                IsChattering = true;
                return;
            }
            // The sequence advances only once a line has been seen playing and has then stopped.
            if (!IsChattering)
            {
                return;
            }
            ChatterCount++;
            // After the fourth line the list is cleared and the next sequence waits 10 to 22 s.
            // For example, ending at 50000 ms gives a ChatterTurn between 60000 and 71999.
            if (ChatterCount >= chatterSpeakers.Count)
            {
                chatterSpeakers.Clear();
                ChatterIndex = 0;
                ChatterTurn = Game.GameTime + random.Next(10000, 22000);
                return;
            }
            this.SpeakNextChatterLine(participants);
        }

        private void SpeakNextChatterLine(IReadOnlyList<Ped> participants)
        {
            IntHandleMatcher speakerMatcher = new IntHandleMatcher();
            // ChatterCount indexes the four-entry speaker list, so it must stay below its count;
            // AdvanceChatter checks this before calling.
            speakerMatcher.Handle = chatterSpeakers[ChatterCount];
            Ped speaker = participants.FirstOrDefault(speakerMatcher.HandleMatches);
            if (speaker == null)
            {
                ResetSeatSequence();
                return;
            }
            // ChatterIndex holds the current speaker's handle.
            ChatterIndex = speakerMatcher.Handle;
            IsChattering = false;
            // The speech key cycles through messageKeysPrimary by turn number, wrapping when there
            // are fewer keys than turns.
            string speechKey = messageKeysPrimary[ChatterCount % messageKeysPrimary.Length];
            PedSpeech.PlaySpeech(speaker, speechKey, StringTable.SpeechParams());
            DebugUtils.LogDetailed(config, $"[GangBribe] Executing bribe-induced duel between {speaker.Handle} and {speechKey} (Step {ChatterCount + 1})");
        }

        private void ResetSeatSequence()
        {
            chatterSpeakers.Clear();
            ChatterCount = 0;
            ChatterIndex = 0;
            IsChattering = false;
            // Any reset waits 6 to 14 s before chatter may start again, shorter than the 10 to 22
            // s after a finished sequence.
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

        public bool HasSessionTarget()
        {
            // A target exists only while the handler is idle and the player rides in a vehicle
            // driven by one of the followers.
            return ChatterSource != null && !ChatterSource.IsActive() && GetPlayerDriverVehicle() != null;
        }

        public Vehicle GetPlayerDriverVehicle()
        {
            ExistingPedMatcher driverMatcher = new ExistingPedMatcher();
            Ped player = Game.Player?.Character;
            if (player == null || !player.Exists() || player.IsDead || !player.IsInVehicle())
            {
                return null;
            }
            Vehicle vehicle = player.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists())
            {
                return null;
            }
            driverMatcher.Reference = vehicle.Driver;
            // The driver must exist, must not be the player, and must match a ped in nearbyPeds;
            // otherwise no vehicle is returned.
            if (!(driverMatcher.Reference != null && driverMatcher.Reference.Exists() && driverMatcher.Reference.Handle != player.Handle && nearbyPeds.Any(driverMatcher.IsExistingMatch)))
            {
                return null;
            }
            return vehicle;
        }

        public void CancelSession()
        {
            // The handler is started only when HasSessionTarget holds.
            if (!HasSessionTarget() || ChatterSource == null)
            {
                return;
            }
            ChatterSource.Start();
            DebugUtils.Log(config, "[GangBribeRuntime] Vehicle Financial buy-out option invoked.");
        }

        public void AttachPhoneHandler(PhoneHandler handler, Func<string> getLine)
        {
            ChatterSource = handler;
            GetLine = getLine;
            // Seven modes are always offered; Two is added only when the observer and
            // selection-policy callbacks are both registered.
            List<ApproachMode> modes = new List<ApproachMode> { ApproachMode.Zero, ApproachMode.TwoAlt, ApproachMode.ZeroAlt, ApproachMode.One, ApproachMode.Three, ApproachMode.ThreeAlt, ApproachMode.OneAlt };
            if (HasRegisteredAssets())
            {
                modes.Add(ApproachMode.Two);
            }
            List<(int Id, string En, string Fr, string SubEn, string SubFr)> options = new List<(int Id, string En, string Fr, string SubEn, string SubFr)>();
            foreach (ApproachMode mode in modes)
            {
                // Each option carries the mode as an int id with English and French titles and
                // descriptions; OnModeSelected casts the id back.
                options.Add(((int)mode, GetModeTitle(mode, true), GetModeTitle(mode, false), GetModeDescription(mode, true), GetModeDescription(mode, false)));
            }
            ChatterSource.SetOptions(options, new Action<int>(this.OnModeSelected));
        }

        private string GetTitle()
        {
            return GetLine?.Invoke() ?? "Details:";
        }

        public void SetAvailabilityCheck(Func<bool> isAvailable, Func<string> getStatus)
        {
            CanChatter = isAvailable;
            GetFallbackLine = getStatus;
        }

        public bool IsAvailable()
        {
            // With no check registered, chatter counts as available.
            return CanChatter == null || CanChatter();
        }

        private string GetStatusText()
        {
            return GetFallbackLine?.Invoke() ?? "Unknown";
        }

        private void OnModeSelected(int modeId)
        {
            // The chosen mode is applied to the stored convoy vehicle and driver, not to whatever
            // the player is in now.
            this.StartMode((ApproachMode)modeId, Game.Player.Character, convoyVehicle, convoyDriver);
        }

        public bool IsThreatActive()
        {
            return IsExtendedMode(PendingCommand);
        }

        private static bool IsExtendedMode(ApproachMode mode)
        {
            // Every mode except Zero and TwoAlt counts as extended.
            return mode == ApproachMode.ZeroAlt || mode == ApproachMode.One || mode == ApproachMode.OneAlt || mode == ApproachMode.Two || mode == ApproachMode.Three || mode == ApproachMode.ThreeAlt;
        }

        private bool HasRegisteredAssets()
        {
            return Observer != null && SelectionPolicy != null;
        }

        public void SetGangSearchCallback(GangSearchCallback callback)
        {
            Sequencer = callback;
        }

        public void SetVehicleSeatCallback(VehicleSeatCallback callback)
        {
            Tracker = callback;
        }

        public void SetPedGangCallback(PedGangCallback callback)
        {
            Pathing = callback;
        }

        public void SetPedCheckCallback(PedCheckCallback callback)
        {
            Roster = callback;
        }

        public void SetPedGroupCallback(PedGroupCallback callback)
        {
            SelectionPolicy = callback;
        }

        public void SetTargetCallbacks(PedTargetCallback observer, GangSearchCallback dispatcher)
        {
            Observer = observer;
            Dispatcher = dispatcher;
        }

        public void ExtendDeadline()
        {
            if (!HasRegisteredAssets())
            {
                return;
            }
            // Sets BoardCount 90 s ahead, and only when the observer and selection-policy
            // callbacks are registered.
            BoardCount = Game.GameTime + 90000;
        }

        private void StartMode(ApproachMode mode, Ped player, Vehicle vehicle, Ped driver)
        {
            // Without a live driver and vehicle the selection is ignored silently, with no ticker.
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }
            // ThreeAlt needs a config whose IsNightHour accepts the current clock hour; with a
            // null config it is always refused.
            if (mode == ApproachMode.ThreeAlt && (config == null || !config.IsNightHour(Function.Call<int>(Hash.GET_CLOCK_HOURS))))
            {
                Notification.PostTicker(LocalizationUtils.Pick("You can only stage a stealth car hit at night between 21:00 and 04:59. Wait for the cover of darkness.", "Vous ne pouvez organiser une opération de l’ombre qu’entre 21h00 et 4h59. Attendez la nuit tombée.", config?.Language), false, true);
                return;
            }
            int capabilityLevel;
            // Maps the mode to the capability level it needs: TwoAlt 1, ZeroAlt 2, One and Two 3,
            // and 0 (no check) for the rest.
            switch (mode)
            {
            case ApproachMode.TwoAlt:
                capabilityLevel = 1;
                break;
            case ApproachMode.ZeroAlt:
                capabilityLevel = 2;
                break;
            case ApproachMode.One:
            case ApproachMode.Two:
                capabilityLevel = 3;
                break;
            default:
                capabilityLevel = 0;
                break;
            }
            int requiredCapability = capabilityLevel;
            GangId playerGang = PedQuery.GetPlayerGang(config);
            // The check runs only for a player in a gang and with an economy present. The shown
            // requirement maps level 1 to 10, 2 to 25 and 3 to 45; for example, mode One needs
            // level 3 and shows 45.
            if (requiredCapability > 0 && playerGang != GangId.None && economy != null && !economy.CanUsePlayerCapability(playerGang.Ref, requiredCapability))
            {
                int standing = (int)Math.Round(economy.GetCurrentPlayerStanding(playerGang.Ref));
                int requiredStanding;
                switch (requiredCapability)
                {
                case 2:
                    requiredStanding = 25;
                    break;
                case 1:
                    requiredStanding = 10;
                    break;
                default:
                    requiredStanding = 45;
                    break;
                }
                int shownRequiredStanding = requiredStanding;
                Notification.PostTicker(LocalizationUtils.Pick($"Your standing ({standing}) is below the required level ({shownRequiredStanding}). Work for the gang to unlock this capability.", $"Votre réputation ({standing}) est inférieure au niveau requis ({shownRequiredStanding}). Travaillez pour le gang pour débloquer cette capacité.", config?.Language), false, true);
                return;
            }
            // TwoAlt also needs a waypoint set from a marker, and the ticker shown when that fails
            // reports a cooldown.
            if (mode == ApproachMode.TwoAlt && !TrySetWaypointFromMarker())
            {
                Notification.PostTicker(LocalizationUtils.Pick("The Gang Sprint operation is currently on cooldown. Please wait.", "Le lancement de sprint de gang est en recharge. Veuillez patienter.", config?.Language), false, true);
                return;
            }
            StateBase currentState = this.GetOrCreateStateMachine(driver).CurrentState;
            // A running convoy state is ended before the new mode takes over, so the old state is
            // not left driving the same ped.
            if (currentState is DriveByState || currentState is DismountAssaultState || currentState is BoardAndCruiseState || currentState is ShopRobbery)
            {
                currentState.IsDone = true;
                this.GetOrCreateStateMachine(driver).SetState(null);
            }
            // Leaving Two resets the ambush, and leaving ThreeAlt resets the encounter state, both
            // before the new mode is stored.
            if (PendingCommand == ApproachMode.Two)
            {
                ResetAmbush();
            }
            if (PendingCommand == ApproachMode.ThreeAlt)
            {
                this.ResetState(true);
            }
            this.Stop(player, true);
            PendingCommand = mode;
            // Both timestamps are zeroed, so the first progress check after the switch is not
            // delayed by the old mode's timers.
            CommandIndex = 0;
            CommandCount = 0;
            // If no vehicle can be found to hit, the command falls back to Zero before any driving
            // task is applied.
            if (mode == ApproachMode.ThreeAlt && !this.StartEncounter(vehicle))
            {
                PendingCommand = ApproachMode.Zero;
                Notification.PostTicker(LocalizationUtils.Pick("There are no gang or civil vehicles nearby to hit and impound. Stand ready at an intersection to catch one coming.", "Aucun véhicule de gang ou civil à proximité à heurter et saisir. Restez à un carrefour pour en intercepter un.", config?.Language), false, true);
                return;
            }
            if (mode == ApproachMode.Zero)
            {
                IsWaitingDriver = false;
            }
            if (mode == ApproachMode.Zero || mode == ApproachMode.TwoAlt)
            {
                IsDriving = false;
            }
            // The driving task is applied after PendingCommand and the flags are set, so it sees
            // the new mode.
            this.ApplyDrivingTask(driver, vehicle);
            Notification.PostTicker(LocalizationUtils.Pick("Initiating Action : " + GetModeTitle(mode, true), "Initiation de l'Action : " + GetModeTitle(mode, false), config?.Language), false, true);
        }

        private void UpdateModeProgress(Ped player, Vehicle vehicle, Ped driver)
        {
            // A missing or dead driver, or a missing vehicle, logs which one failed and ends the
            // convoy.
            if (driver == null || !driver.Exists() || driver.IsDead || vehicle == null || !vehicle.Exists())
            {
                DebugUtils.Log(config, string.Format("[GangBribe] Mega-sync completion timeout at Stage {0} (Step {1})", PendingCommand, convoyPhase) + " | Subject exists: " + ((driver == null) ? "Null" : (!driver.Exists() ? string.Format("missing (handle {0})", driver.Handle) : (driver.IsDead ? string.Format("dead (handle {0})", driver.Handle) : "True"))) + ", Driver exists: " + ((vehicle == null) ? "Null" : (!vehicle.Exists() ? "missing" : "True")));
                this.EndConvoy(false);
                return;
            }
            // Two and ThreeAlt have their own update loops and skip the state checks below.
            if (PendingCommand == ApproachMode.Two)
            {
                this.UpdateAmbush(player, vehicle, driver);
                return;
            }
            if (PendingCommand == ApproachMode.ThreeAlt)
            {
                this.UpdateEncounter(player, vehicle, driver);
                return;
            }
            StateBase currentState = this.GetOrCreateStateMachine(driver).CurrentState;
            bool isConvoyTask = currentState is DriveByState || currentState is DismountAssaultState || currentState is BoardAndCruiseState || currentState is ShopRobbery;
            ShopRobbery robbery = currentState as ShopRobbery;
            // A finished, successful robbery restarts through Start with the robbery's position
            // and radii, returns to Zero, and resumes driving.
            if (robbery != null && robbery.IsDone && robbery.IsSucceeded)
            {
                this.GetOrCreateStateMachine(driver).SetState(null);
                this.Start(robbery.GetShopPosition, robbery.GetSearchRadius, robbery.GetEntryRadius, robbery.GetDefenseChance);
                PendingCommand = ApproachMode.Zero;
                IsDriving = true;
                this.ApplyDrivingTask(driver, vehicle);
                GTA.UI.Screen.ShowSubtitle(LocalizationUtils.Pick("Action success. Resuming standard menu...", "Succès de l'action. Reprise du menu standard...", config?.Language), 3500);
                DebugUtils.Log(config, $"[GangBribe] Sprint successfully completed and state queued for Now={robbery.GetTargetPed}. Resuming main bribe loop.");
            }
            else if (robbery != null && robbery.IsReadyToFinish)
            {
                // If finishing fails, the robbery is abandoned and its live non-player crew are
                // collected before EndConvoy, and then set to follow the player again.
                if (!this.TryExecuteRobbery(robbery, driver))
                {
                    robbery.AbandonWithReason("Sync failed in completion loop.");
                    List<Ped> crew = robbery.GetCrewPeds.Where(PredicateCache.Instance.IsAliveNonPlayerPlain).ToList();
                    this.EndConvoy(false);
                    foreach (Ped member in crew)
                    {
                        this.StartFollowing(member, player);
                    }
                    GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Co-driver sync failed during completion phase. Bribe aborted.", "Échec de la synchronisation du copilote lors de la phase de finition. Pot-de-vin abandonné.", config?.Language), false, true);
                }
            }
            else if (isConvoyTask)
            {
                // A running convoy state is left alone until it reports done.
                if (!currentState.IsDone)
                {
                    return;
                }
                this.GetOrCreateStateMachine(driver).SetState(null);
                ShopRobbery finishedRobbery = currentState as ShopRobbery;
                if (finishedRobbery != null && !finishedRobbery.IsCancelled)
                {
                    // A robbery that ended in escape during mode Three keeps the mode and retries
                    // 2.5 s later; any other uncancelled robbery returns to Zero.
                    if (finishedRobbery.IsEscaped && PendingCommand == ApproachMode.Three)
                    {
                        this.ApplyDrivingTask(driver, vehicle);
                        CommandIndex = Game.GameTime + 2500;
                    }
                    else
                    {
                        PendingCommand = ApproachMode.Zero;
                        this.ApplyDrivingTask(driver, vehicle);
                        GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Return Trip finished. Resuming standard menu...", "Trajet de Retour terminé. Reprise du menu standard...", config?.Language), false, true);
                    }
                }
                else if (PendingCommand != ApproachMode.OneAlt || PendingCommand != ApproachMode.OneAlt)
                {
                    PendingCommand = ApproachMode.Zero;
                    this.ApplyDrivingTask(driver, vehicle);
                    GTA.UI.Notification.PostTicker(LocalizationUtils.Pick("Stealth Car Hit finished. Resuming standard menu...", "Collision de l’Ombre terminée. Reprise du menu standard...", config?.Language), false, true);
                }
                else
                {
                    CommandIndex = Game.GameTime + 2500;
                }
            }
            else
            {
                // When no convoy state is running, nothing happens while IsDriving is set or
                // before the CommandIndex time.
                if (IsDriving)
                {
                    return;
                }
                if (Game.GameTime < CommandIndex)
                {
                    return;
                }
                if (this.TryStartAmbush(player, vehicle, driver))
                {
                    return;
                }
                // In mode Three the failure log is written at most once every 10 s via
                // CommandCount.
                if (PendingCommand == ApproachMode.Three && Game.GameTime >= CommandCount)
                {
                    CommandCount = Game.GameTime + 10000;
                    DebugUtils.Log(config, "[GangBribe] Airport transit sync failed (armed waypoint vehicle not in radius). Retrying every 10s.");
                }
                // The ambush start is retried every 2.5 s.
                CommandIndex = Game.GameTime + 2500;
            }
        }
    }
}
