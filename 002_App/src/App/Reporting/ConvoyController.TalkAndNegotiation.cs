/*
 * Drives the conversation side of the controller: greetings, negotiation and faction-deal menus,
 * gang dialogue lines, weapon-inventory talk, farewells, weapon hand-overs, per-ped state
 * machines, vehicle attack tasks and a headshot preview for the interaction menu. Most entry
 * points first check `menu`, the ped's relation and existence, then either speak a line and defer
 * the next menu through `SetPendingAction`, or open a menu whose options call back into other
 * methods here. A weapon share is split across ticks: `QueueWeaponShare` requests an animation
 * dictionary and stores `PendingShot`, and `ProcessPendingShot` waits for the dictionary before
 * running the exchange. `UpdateFrame` owns the headshot fields (`TrackedCount`, `StepCounter`,
 * `StreakCount`, `CurrentLabel`, `MissCount`, `ScoreValue`, `formationIndex`), which only
 * `UpdateSessionState` and its helpers change outside the catch block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.UI;
using InteractV.Helpers;
using InteractV.Runtime;
using Interactions2;
using Support;
using App.MilitaryPatrols;
using Localization;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        private void SendGreeting(GTA.Ped ped, string gangRef)
        {
            // Acts only while a menu exists and the ped's relation is exactly
            // `PedRelation.UnsetAlt`; any other relation leaves everything untouched.
            if (menu == null || GetRelation(ped) != PedRelation.UnsetAlt)
                return;
            // A ped already in `lostHandles` counts as a repeat visit, and so does a ped that no
            // longer exists, because `TryRegisterRecent` returns false for both; each of the three
            // line arguments then switches to its repeat variant.
            bool repeated = !TryRegisterRecent(ped);
            SpeakDialogue(ped, gangRef, repeated ? StringTable.BIY() : StringTable.BIx(), repeated ? StringTable.BIZ() : StringTable.BIy(), repeated ? StringTable.BiA() : StringTable.BIz());
            // The gang talk menu is deferred rather than shown here, so it only opens after the
            // spoken line has been queued.
            SetPendingAction(() => ShowGangTalkMenu(ped, gangRef));
        }

        /// <summary>
        /// Returns true only on the first sighting of a live ped handle and records it, so later
        /// calls for the same handle return false.
        /// </summary>
        private bool TryRegisterRecent(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;
            if (lostHandles.Contains(ped.Handle))
                return false;
            // Once the set holds more than 48 handles, only negative handles are pruned before the
            // new one is added, so positive handles keep accumulating.
            if (lostHandles.Count > 48)
                lostHandles.RemoveWhere(handle => handle < 0);
            lostHandles.Add(ped.Handle);
            return true;
        }

        private void OfferNegotiation(GTA.Ped ped, string title)
        {
            if (menu == null || GetRelation(ped) != PedRelation.UnsetAlt)
                return;

            // Both options call `ResolveNegotiation` for the same ped and differ only in the
            // boolean, false for the first entry and true for the second.
            var options = new List<(string, string, GTA.Ped, Action)>
            {
                (LocalizationUtils.Pick(StringTable.Bia(), StringTable.BiB(), config?.Language), StringTable.IQ(), ped, () => ResolveNegotiation(ped, false)),
                (LocalizationUtils.Pick(StringTable.Bib(), StringTable.BiC(), config?.Language), LocalizationUtils.Pick(StringTable.Bic(), StringTable.BiD(), config?.Language), ped, () => ResolveNegotiation(ped, true))
            };
            menu.SetPendingTitle(title);
            // Backing out of this menu returns to the gang talk menu with a fixed gang reference
            // instead of the ped's own.
            menu.ShowOptions(options, () => ShowGangTalkMenu(ped, StringTable.BfL()), null);
        }

        private void ProcessApproach(GTA.Ped ped, string source)
        {
            var player = GTA.Game.Player.Character;
            if (ped == null || !ped.Exists() || player == null || !player.Exists()) return;
            // Repeats the relation gate from `SendGreeting`, so an approach from any other
            // relation does nothing, not even hide the menu.
            if (GetRelation(ped) != PedRelation.UnsetAlt) return;

            menu?.Hide();
            // A null `PairFilter` makes the comparison with true fail, so the approach is refused
            // unless a filter is set and returns true.
            bool accepted = CanClaimTerritory(player, ped) && PairFilter?.Invoke(ped, player) == true;
            // Rivalry is adjusted only on success; a refused approach still logs and posts a
            // ticker, just with the failure texts.
            if (accepted)
                AdjustTerritoryRivalry(PedQuery.GetGangId(config, ped), StringTable.Bid());
            DebugUtils.Log(config, string.Format(StringTable.BiE(), ped.Handle, source, accepted));
            ShowTicker(accepted, StringTable.Bie(), StringTable.BiF(), StringTable.Bif(), StringTable.BiG());
        }

        /// <summary>
        /// Uses the same territory and pair-filter gate as `ProcessApproach` and returns false with
        /// no side effects when it fails, so callers can fall back to something else.
        /// </summary>
        private bool TryRecruitPed(GTA.Ped player, GTA.Ped ped, InteractV.Enums.GangId gang)
        {
            if (!CanClaimTerritory(player, ped) || PairFilter?.Invoke(ped, player) != true)
                return false;
            menu?.Hide();
            PedSpeech.PlaySpeech(ped, StringTable.aSl(), StringTable.kF());
            NotificationHelper.ShowLocalizedMessage(config, StringTable.Big(), StringTable.BiH(), 5000);
            DebugUtils.Log(config, string.Format(StringTable.Bih(), ped.Handle, gang.Ref));
            return true;
        }

        /// <summary>
        /// The delta comes from `config.Territory.RivalryDeltaBusinessForced`; a missing config,
        /// section or value becomes 0 through `GetValueOrDefault`, which, like a missing active
        /// territory engine, skips the adjustment.
        /// </summary>
        private void AdjustTerritoryRivalry(InteractV.Enums.GangId gang, string reason)
        {
            var territory = InteractV.Runtime.TerritoryEngine.Active;
            int delta;
            var configured = config?.Territory?.RivalryDeltaBusinessForced;
            delta = configured.GetValueOrDefault();
            if (territory == null || delta == 0)
                return;
            // The adjustment is always applied between the player's own gang and the given gang,
            // with the reason string passed through for the engine to record.
            territory.AdjustRivalry(PedQuery.GetPlayerGang(config), gang, delta, null, reason);
        }

        private void OfferFactionDeal(GTA.Ped ped, string title)
        {
            // Requires an economy as well as a menu, and unlike the negotiation offer it gates on
            // `IsAllied` instead of the `UnsetAlt` relation.
            if (menu == null || economy == null || !IsAllied(ped))
                return;

            var options = new List<(string, string, GTA.Ped, Action)>
            {
                (LocalizationUtils.Pick(StringTable.BiI(), StringTable.Bii(), config?.Language), StringTable.IQ(), ped, () => ResolveFactionDeal(ped, false)),
                (LocalizationUtils.Pick(StringTable.BiJ(), StringTable.Bij(), config?.Language), StringTable.IQ(), ped, () => ResolveFactionDeal(ped, true))
            };
            menu.SetPendingTitle(title);
            menu.ShowOptions(options, () => ShowGangTalkMenu(ped, StringTable.BfM()), null);
        }

        /// <summary>
        /// Picks the line by weapon count: no weapons, one weapon, or several, with the joined
        /// weapon names spliced between fixed text pieces for the fallback texts.
        /// </summary>
        private void ShowWeaponInventory(GTA.Ped ped, string gangRef)
        {
            var weapons = GetPedWeapons(ped);
            // Each weapon hash is turned into a display name and joined with one separator, so two
            // weapons become a single string of the form name, separator, name.
            var names = string.Join(StringTable.TextSlot137(), weapons.ConvertAll(hash => GetWeaponName(ped, hash)).ToArray());
            string lineKey;
            string text;
            string altText;
            if (weapons.Count == 0)
            {
                lineKey = StringTable.BiK();
                text = StringTable.Bik();
                altText = StringTable.BiL();
            }
            else if (weapons.Count == 1)
            {
                lineKey = StringTable.Bil();
                text = StringTable.BiM() + names + StringTable.Bim();
                altText = StringTable.BiN() + names + StringTable.Bin();
            }
            else
            {
                lineKey = StringTable.BiO();
                text = StringTable.Bio() + names + StringTable.BiP();
                altText = StringTable.Bip() + names + StringTable.BiQ();
            }
            // `TryBlockPed` succeeds only the first time per ped handle, so the extra suffix is
            // appended on the first inventory talk and left off on later ones.
            var suffix = TryBlockPed(ped) ? LocalizationUtils.Pick(StringTable.Biq(), StringTable.BiR(), config?.Language) : null;
            // The trailing pair asks the gang dialogue lookup to replace the token from
            // `StringTable.Bir()` with the joined weapon names.
            SpeakDialogueWithTokens(ped, gangRef, lineKey, text, altText, suffix, suffix, StringTable.Bir(), names);
            SetPendingAction(() => ShowGangTalkMenu(ped));
        }

        /// <summary>
        /// Returns null for `GangId.None`, which makes `LookupDialogueLine` skip the gang profile
        /// and use the built-in texts.
        /// </summary>
        private string GetGangRef(GTA.Ped ped)
        {
            var gang = PedQuery.GetGangId(config, ped);
            return gang == InteractV.Enums.GangId.None ? null : gang.Ref;
        }

        private void RegisterBlockedPed(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;
            // Same bound as `lostHandles`: above 48 entries only negative handles are removed,
            // then the new handle is added.
            if (blockedPeds.Count > 48)
                blockedPeds.RemoveWhere(handle => handle < 0);
            blockedPeds.Add(ped.Handle);
        }

        /// <summary>
        /// Acts as a once-per-ped latch: false for a missing ped or a handle already recorded,
        /// otherwise it records the handle and returns true.
        /// </summary>
        private bool TryBlockPed(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
                return false;
            if (blockedPeds.Contains(ped.Handle))
                return false;
            RegisterBlockedPed(ped);
            return true;
        }

        /// <summary>
        /// The log line records the caller's source tag, the handle or a placeholder, whether the
        /// ped has an interaction, and whether its handle is in `blockedHandles`, a different set
        /// from `blockedPeds`.
        /// </summary>
        private void HandleEncounter(GTA.Ped ped, string source = "explicit-row")
        {
            DebugUtils.Log(config, string.Format(StringTable.BiS(), source, ped != null && ped.Exists() ? ped.Handle.ToString() : StringTable.TextSlot104(), ped != null && PedQuery.FindInteraction(ped) != null, ped != null && ped.Exists() && blockedHandles.Contains(ped.Handle) ? StringTable.BiT() : StringTable.Bis()));
            menu?.Hide();
            // If a nearby dealer starts being tracked the encounter ends there without any
            // farewell speech.
            if (TryTrackNearbyDealer(ped))
                return;
            SendFarewell(ped);
        }

        private void SendFarewell(GTA.Ped ped)
        {
            var player = GTA.Game.Player?.Character;
            if (player == null || !player.Exists() || !player.IsAlive) return;
            // `random.Next(100)` yields 0 to 99 and speech plays only when the roll is below
            // `FarewellChancePct`: 30 gives a 30 percent chance, 0 never plays and 100 or more
            // always plays; a null config never plays.
            if (config == null || random.Next(100) >= config.FarewellChancePct) return;
            PedSpeech.PlaySpeech(player, StringTable.BGK(), StringTable.kF());
            // The player speaks even when the ped is gone; the ped's reply needs it to exist and
            // be alive.
            if (ped != null && ped.Exists() && !ped.IsDead)
                PedSpeech.PlaySpeech(ped, StringTable.aSv(), StringTable.kF());
        }

        private void ClearPendingState(GTA.Ped ped)
        {
            // Drops any deferred action first so a queued menu cannot reopen after this reset,
            // then runs the same dealer-or-farewell step as `HandleEncounter`.
            PendingAction = null;
            if (!TryTrackNearbyDealer(ped))
                SendFarewell(ped);
            IsDisposed = false;
        }

        private void SpeakDialogue(GTA.Ped ped, string gangRef, string lineKey, string text, string altText, params string[] tokenPairs)
        {
            // Thin wrapper that passes no suffix, so only the token pairs reach the gang-specific
            // lookup.
            SpeakDialogueWithTokens(ped, gangRef, lineKey, text, altText, null, null, tokenPairs);
        }

        private void SpeakDialogueWithTokens(GTA.Ped ped, string gangRef, string lineKey, string text, string altText, string suffix, string altSuffix, params string[] tokenPairs)
        {
            // A gang-specific line wins when one exists; otherwise the caller's own text and
            // alternate text are used.
            var line = LookupDialogueLine(gangRef, lineKey, tokenPairs);
            if (line != null)
            {
                if (!string.IsNullOrWhiteSpace(suffix))
                    line = line + StringTable.TextSlot51() + LocalizationUtils.Pick(suffix, altSuffix, config?.Language);
                SayLine(ped, line, line, lineKey, StringTable.aSv());
                return;
            }

            if (!string.IsNullOrWhiteSpace(suffix))
            {
                text = text + StringTable.TextSlot51() + suffix;
                // On the fallback path each text gets its own suffix, and the alternate text
                // reuses the primary suffix when no alternate suffix is given.
                altText = altText + StringTable.TextSlot51() + (string.IsNullOrWhiteSpace(altSuffix) ? suffix : altSuffix);
            }
            SayLine(ped, text, altText, lineKey, StringTable.aSv());
        }

        private string LookupDialogueLine(string gangRef, string lineKey, params string[] tokenPairs)
        {
            if (string.IsNullOrWhiteSpace(gangRef) || config?.GangLoadouts == null)
                return null;
            // The profile is matched by `RefName` against the gang reference; the first match wins
            // if several profiles share a name.
            var profile = config.GangLoadouts.Values.FirstOrDefault(candidate => candidate?.RefName == gangRef);
            if (profile?.DialogueLines == null || profile.DialogueLines.Count == 0)
                return null;
            // The key is the normalized language, a separator and the line key; when that entry is
            // missing or empty, a second lookup uses the `StringTable.Bit()` prefix with the same
            // line key.
            var key = LocalizationUtils.Normalize(config.Language) + StringTable.TextSlot2() + lineKey;
            if (!profile.DialogueLines.TryGetValue(key, out var lines) || lines == null || lines.Count == 0)
            {
                if (!profile.DialogueLines.TryGetValue(StringTable.Bit() + lineKey, out lines) || lines == null || lines.Count == 0)
                    return null;
            }

            // The variant is picked with a seed string built from gang reference and line key, so
            // each gang and line pair is handled by `DialogueQueue` on its own.
            var line = DialogueQueue.PickVariant(lines, random, gangRef + StringTable.TextSlot2() + lineKey);
            if (string.IsNullOrWhiteSpace(line))
                return null;
            // Token pairs are read as search, replacement: with four entries, entry 0 is replaced
            // by entry 1 and entry 2 by entry 3; an odd trailing entry is ignored and a null
            // replacement becomes `StringTable.IQ()`.
            for (int index = 0; index + 1 < tokenPairs.Length; index += 2)
                line = line.Replace(tokenPairs[index], tokenPairs[index + 1] ?? StringTable.IQ());
            return line;
        }

        private void SayLine(GTA.Ped ped, string text, string altText, string lineKey, string speech = "CHAT_RESP")
        {
            // Dead or missing peds get no speech, no notification and no hold, so callers need not
            // check first.
            if (ped == null || !ped.Exists() || ped.IsDead)
                return;
            if (!string.IsNullOrWhiteSpace(speech))
                PedSpeech.PlaySpeech(ped, speech, StringTable.kF());
            var message = LocalizationUtils.Pick(text, altText, config?.Language);
            NotificationHelper.ShowMessage(message, 5000);
            // The hold is started with the message actually shown, after the language choice
            // between text and alternate text.
            BeginTimedHold(ped, message);
            DebugUtils.LogDetailed(config, string.Format(StringTable.BiU(), ped.Handle, lineKey));
        }

        private void ShowTicker(bool success, string successText, string successAltText, string failText, string failAltText)
        {
            // The success or failure prefix is added to both language variants before `Pick`
            // chooses one, so the ticker always carries the outcome prefix.
            Notification.PostTicker(LocalizationUtils.Pick(success ? StringTable.BiV() + successText : StringTable.Biu() + failText, success ? StringTable.BiV() + successAltText : StringTable.Biu() + failAltText, config?.Language), false, true);
        }

        /// <summary>
        /// Same as `IsValidTarget` except that it also excludes the player's own ped.
        /// </summary>
        private bool IsEligibleTarget(GTA.Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && PedQuery.IsInPlayerGang(config, ped);
        }

        /// <summary>
        /// Only checks whether `PedQuery` finds an interaction for the ped; it does not need the
        /// ped to exist.
        /// </summary>
        private static bool HasGang(GTA.Ped ped)
        {
            return ped != null && PedQuery.FindInteraction(ped) != null;
        }

        /// <summary>
        /// The menu lists the owner's weapons and hands the chosen one to `seller`; `excluded`
        /// removes one extra hash from the list, and `onDone` serves as back action, empty-list
        /// continuation and extra menu entry.
        /// </summary>
        private void OfferWeaponTrade(GTA.Ped owner, GTA.Ped seller, GTA.WeaponHash excluded = GTA.WeaponHash.Unarmed, System.Action onDone = null, bool inDialogue = false)
        {
            if (!IsValidTarget(seller))
                return;
            var label = BuildWeaponLabel(seller);
            var options = new List<(string, string, GTA.Ped, System.Action)>();
            foreach (GTA.Weapon weapon in owner.Weapons)
            {
                if (weapon.Hash != GTA.WeaponHash.Unarmed && weapon.Hash != excluded && weapon.IsPresent)
                {
                    // The hash is copied into a local so each option's lambda queues its own
                    // weapon.
                    var hash = weapon.Hash;
                    options.Add((GetWeaponName(owner, weapon.Hash), label, seller, () => QueueWeaponShare(owner, seller, hash)));
                }
            }

            if (options.Count == 0)
            {
                // Inside a dialogue the empty case is spoken and `onDone` is deferred until the
                // line has been queued; outside it a ticker is posted and `onDone` runs at once.
                if (inDialogue)
                {
                    SpeakDialogue(seller, GetGangRef(seller), StringTable.Biv(), StringTable.BiW(), StringTable.Biw());
                    SetPendingAction(onDone);
                }
                else
                {
                    GTA.UI.Notification.PostTicker(InteractV.Helpers.LocalizationUtils.Pick(StringTable.BiX(), StringTable.Bix(), config?.Language), false, true);
                    onDone?.Invoke();
                }
                return;
            }

            // The extra entry reuses `onDone` as its action, with one label pair for dialogue mode
            // and another otherwise.
            if (onDone != null)
                options.Add((inDialogue ? InteractV.Helpers.LocalizationUtils.Pick(StringTable.BiY(), StringTable.Biy(), config?.Language) : InteractV.Helpers.LocalizationUtils.Pick(StringTable.Rf(), StringTable.RG(), config?.Language), StringTable.IQ(), seller, onDone));
            menu.SetPendingTitle(InteractV.Helpers.LocalizationUtils.Pick(StringTable.Bhz(), StringTable.BIA(), config?.Language));
            menu.ShowOptions(options, onDone, null);
        }

        /// <summary>
        /// Every check is repeated here because the menu choice can come some time after the menu
        /// was built; any failed check drops the share silently.
        /// </summary>
        private void QueueWeaponShare(GTA.Ped owner, GTA.Ped seller, GTA.WeaponHash weapon)
        {
            if (owner == null || !owner.Exists())
                return;
            if (!IsValidTarget(seller))
                return;
            if (!owner.Weapons.HasWeapon(weapon))
                return;
            if (!IsWithinReach(seller))
                return;
            // Ammo is read now and carried in `PendingShot`, so the seller later receives the
            // count the owner had when the option was picked.
            var ammo = owner.Weapons[weapon].Ammo;
            menu?.Hide();
            Function.Call(Hash.REQUEST_ANIM_DICT, (InputArgument)PlayerAnimDict);
            // Overwrites any earlier pending share, so at most one hand-over waits for the
            // animation dictionary.
            PendingShot = (owner, seller, weapon, ammo);
        }

        /// <summary>
        /// The per-tick maintenance of state machines, vehicle tasks and the negotiator runs before
        /// the pending-share check, so it happens every tick whether or not a share is waiting.
        /// </summary>
        private void ProcessPendingShot()
        {
            UpdateStateMachines();
            UpdateVehicleTasks();
            TickNegotiator();

            if (!PendingShot.HasValue)
                return;

            var (owner, seller, weapon, ammo) = PendingShot.Value;
            // `PendingShot` stays set until the dictionary reports loaded, so the share is retried
            // on following ticks.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, (InputArgument)PlayerAnimDict))
                return;

            // Cleared before revalidation, so a seller who has become invalid or out of reach
            // cancels the share instead of being retried.
            PendingShot = null;
            if (owner == null || !owner.Exists())
                return;
            if (!IsValidTarget(seller))
            {
                GTA.UI.Notification.PostTicker(InteractV.Helpers.LocalizationUtils.Pick(StringTable.BiZ(), StringTable.Biz(), config?.Language), false, true);
                return;
            }
            if (!IsWithinReach(seller))
            {
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.BJA(), seller.Handle));
                return;
            }
            // The weapon is given only in the exchange state's completion callback, and only if
            // the seller still exists then.
            AssignPedState(owner, seller, () =>
            {
                if (seller.Exists())
                    seller.Weapons.Give(weapon, ammo, true, true);
            });
        }

        private void AssignPedState(GTA.Ped player, GTA.Ped ped, System.Action onDone = null)
        {
            // With either ped missing the exchange is skipped but `onDone` still runs, so the
            // caller's continuation is not lost.
            if (player == null || !player.Exists() || ped == null || !ped.Exists())
            {
                onDone?.Invoke();
                return;
            }
            var state = new ItemExchangeState(ped, player, PlayerAnimDict, ReactAnim, ApproachAnim, config, StateTuning.Get(StringTable.BAC()), onDone, StringTable.BAb());
            // Followers keep their state in their shared machine; other peds get a fresh machine
            // in `pedMachinePairs` that replaces any earlier entry for the same handle.
            if (IsFollower(ped))
            {
                GetOrCreateStateMachine(ped).SetState(state);
            }
            else
            {
                var machine = new PedStateMachine(ped, null, StringTable.BgA());
                machine.SetState(state);
                pedMachinePairs[ped.Handle] = (ped, machine);
            }
        }

        /// <summary>
        /// Stages 2 and 3 each have their own message, 4 and 5 share one that passes the same
        /// string for both languages, and every other stage, including 0, 1 and negatives, gets the
        /// default.
        /// </summary>
        private string GetStageMessage(int stage)
        {
            switch (stage)
            {
                case 2:
                    return InteractV.Helpers.LocalizationUtils.Pick(StringTable.BJa(), StringTable.BJB(), config?.Language);
                case 3:
                    return InteractV.Helpers.LocalizationUtils.Pick(StringTable.BJb(), StringTable.BJC(), config?.Language);
                case 4:
                case 5:
                    return InteractV.Helpers.LocalizationUtils.Pick(StringTable.BJc(), StringTable.BJc(), config?.Language);
                default:
                    return InteractV.Helpers.LocalizationUtils.Pick(StringTable.BJD(), StringTable.BJd(), config?.Language);
            }
        }

        private bool IsValidTarget(GTA.Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead && PedQuery.IsInPlayerGang(config, ped);
        }

        /// <summary>
        /// Keys are copied to a list first so entries can be removed while looping over them.
        /// </summary>
        private void UpdateStateMachines()
        {
            if (pedMachinePairs.Count == 0) return;
            var handles = new List<int>(pedMachinePairs.Keys);
            foreach (int handle in handles)
            {
                var (ped, machine) = pedMachinePairs[handle];
                // A ped that is gone, dead or now a follower has its machine cleared and dropped,
                // since followers are driven by their own machine.
                if (ped == null || !ped.Exists() || ped.IsDead || IsFollower(ped))
                {
                    DebugUtils.Log(config, string.Format(StringTable.BJE(), handle, ped == null || !ped.Exists()) + string.Format(StringTable.BJe(), ped != null && ped.Exists() && ped.IsDead) + string.Format(StringTable.BJF(), ped != null && ped.Exists() && IsFollower(ped)));
                    machine.SetState(null);
                    pedMachinePairs.Remove(handle);
                    continue;
                }

                // Finished states are cleared and removed right after the update that completes
                // them, and the log records the ped's distance from the player.
                machine.Update(DebugUtils.IsActive);
                if (!machine.IsStateDone())
                    continue;

                DebugUtils.Log(config, string.Format(StringTable.BJf(), handle, ped.Position.DistanceTo(GTA.Game.Player.Character.Position)));
                machine.SetState(null);
                pedMachinePairs.Remove(handle);
            }
        }

        /// <summary>
        /// The controller is created on first use and kept in `Reaction`, so every later call goes
        /// to the same instance.
        /// </summary>
        private App.MilitaryPatrols.InteractionController Negotiator => Reaction ?? (Reaction = new App.MilitaryPatrols.InteractionController(config, LogDebug));

        private bool CanAccessPed(GTA.Ped player, GTA.Ped ped)
        {
            return IsHostileToPlayer(player, ped);
        }

        /// <summary>
        /// The interaction starts only for peds `IsHostileToPlayer` accepts; the false flag is
        /// passed straight through to `StartInteraction`.
        /// </summary>
        private void TryNegotiateWithPlayer(GTA.Ped ped)
        {
            var player = GTA.Game.Player.Character;
            if (!CanAccessPed(player, ped))
                return;
            Negotiator.StartInteraction(player, ped, false);
        }

        /// <summary>
        /// Requires a live player and a living ped; the player speaks and talking starts before the
        /// optional companion interaction.
        /// </summary>
        private void EndEncounter(GTA.Ped ped, bool startCompanion)
        {
            var player = GTA.Game.Player.Character;
            if (player == null || !player.Exists() || ped == null || !ped.Exists() || ped.IsDead)
                return;
            PedSpeech.PlaySpeech(player, StringTable.aLG(), StringTable.kF());
            BeginTalk(ped, player, false);
            if (startCompanion)
                Negotiator.StartCompanionInteraction(player, ped);
        }

        private void TickNegotiator()
        {
            Negotiator.Tick();
        }

        /// <summary>
        /// Keys are copied first because each branch may remove the entry for the current handle.
        /// </summary>
        private void UpdateVehicleTasks()
        {
            if (attackTasks.Count == 0)
                return;
            var handles = new List<int>(attackTasks.Keys);
            foreach (int handle in handles)
            {
                var task = attackTasks[handle];
                // A passenger that no longer exists is dropped without release, while a dead one
                // still goes through `FinishVehicleTask`.
                if (task.Passenger == null || !task.Passenger.Exists())
                {
                    task.StateMachine.SetState(null);
                    attackTasks.Remove(handle);
                    continue;
                }
                if (task.Passenger.IsDead)
                {
                    FinishVehicleTask(handle, task);
                    continue;
                }
                // A passenger that became a follower or has an interaction is dropped without
                // being released back to `PedQuery`.
                if (IsFollower(task.Passenger) || PedQuery.FindInteraction(task.Passenger) != null)
                {
                    task.StateMachine.SetState(null);
                    attackTasks.Remove(handle);
                    continue;
                }
                task.StateMachine.Update(DebugUtils.IsActive);
                if (task.StateMachine.IsStateDone())
                    FinishVehicleTask(handle, task);
            }
        }

        /// <summary>
        /// Clears and removes the task first, then releases the passenger only if it still exists,
        /// is not a follower and has no interaction.
        /// </summary>
        private void FinishVehicleTask(int handle, AttackTask task)
        {
            task.StateMachine.SetState(null);
            attackTasks.Remove(handle);
            if (task.Passenger == null || !task.Passenger.Exists() || IsFollower(task.Passenger) || PedQuery.FindInteraction(task.Passenger) != null)
                return;
            // Tasks are cleared only for a passenger on foot, so one still in a vehicle keeps its
            // current task when released.
            if (!task.Passenger.IsInVehicle())
                task.Passenger.Task.ClearAll();
            PedQuery.ReleasePed(task.Passenger, task.Destination, task.IsDriving, false, config, task.Vehicle, task.Seat, true, false, false, false, false, false, null, false);
        }

        private string BuildWeaponLabel(GTA.Ped ped)
        {
            string label = GetPedWeaponLabel(ped);
            return InteractV.Helpers.LocalizationUtils.Pick(StringTable.BJG(), StringTable.BJg(), config?.Language) + label;
        }

        /// <summary>
        /// Tries the currently selected weapon, then a cached hash from `lastSeenTimes` for this
        /// handle, then `FindFallbackWeaponLabel`; a hash of 0 or unarmed counts as no weapon at
        /// each step.
        /// </summary>
        private string GetPedWeaponLabel(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
                return LocalizationUtils.Pick(StringTable.Ws(), StringTable.BJH(), config?.Language);
            uint hash = GTA.Native.Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, (InputArgument)ped.Handle);
            if (hash == 0u || hash == (uint)GTA.WeaponHash.Unarmed)
            {
                uint cached;
                if (lastSeenTimes.TryGetValue(ped.Handle, out cached))
                    hash = cached;
            }
            if (hash == 0u || hash == (uint)GTA.WeaponHash.Unarmed)
                return FindFallbackWeaponLabel(ped);
            return GetWeaponName(ped, (GTA.WeaponHash)hash);
        }

        /// <summary>
        /// Returns the first present weapon outside the melee and unarmed groups; failing that, the
        /// first present melee weapon; failing that, the default localized label.
        /// </summary>
        private string FindFallbackWeaponLabel(GTA.Ped ped)
        {
            GTA.Weapon fallback = null;
            foreach (GTA.Weapon weapon in ped.Weapons)
            {
                if (weapon == null || !weapon.IsPresent || weapon.Hash == GTA.WeaponHash.Unarmed)
                    continue;
                if (weapon.Group != GTA.WeaponGroup.Melee && weapon.Group != GTA.WeaponGroup.Unarmed)
                    return GetWeaponName(ped, weapon.Hash);
                if (fallback == null)
                    fallback = weapon;
            }
            if (fallback != null)
                return GetWeaponName(ped, fallback.Hash);
            return LocalizationUtils.Pick(StringTable.Ws(), StringTable.BJH(), config?.Language);
        }

        /// <summary>
        /// Any exception from the session update resets the headshot state in place instead of
        /// propagating, so the tick keeps running.
        /// </summary>
        private void UpdateFrame()
        {
            try
            {
                UpdateSessionState();
            }
            catch (Exception ex)
            {
                int headshot = TrackedCount;
                // The stored headshot handle is unregistered inside its own try, so a second
                // failure here cannot stop the reset below.
                try 
                { 
                    if (headshot != 0) 
                        Function.Call(Hash.UNREGISTER_PEDHEADSHOT, (InputArgument)headshot); 
                } 
                catch { }
                TrackedCount = 0;
                GTA.Ped current = menu?.GetCurrentPed;
                // The current ped's handle is kept as `formationIndex`, so the next update does
                // not treat it as a new ped and reset the session.
                formationIndex = current?.Handle ?? -1;
                StepCounter = 0;
                // The next registration attempt waits 2000 ms, and `HitCount` limits the error log
                // to one entry per 5000 ms.
                StreakCount = GTA.Game.GameTime + 2000;
                CurrentLabel = null;
                if (GTA.Game.GameTime >= HitCount)
                {
                    HitCount = GTA.Game.GameTime + 5000;
                    DebugUtils.Log(config, StringTable.BJh() + ex.Message);
                }
            }
        }

        private void UpdateSessionState()
        {
            if (menu == null)
                return;
            var ped = menu.GetCurrentPed;
            int now = GTA.Game.GameTime;
            // `ScoreValue` is a deadline 4000 ms after the menu was last seen open on a live ped;
            // once it passes, or the ped is gone, the session resets.
            if (menu.IsMenuVisible && ped != null && ped.Exists())
                ScoreValue = now + 4000;
            if (ped == null || !ped.Exists() || now >= ScoreValue)
            {
                ResetSession();
                return;
            }
            if (!menu.IsMenuVisible)
                return;
            // Switching to another ped releases the old headshot and clears the retry state before
            // the new handle is recorded.
            if (ped.Handle != formationIndex)
            {
                ResetSession();
                formationIndex = ped.Handle;
            }
            now = GTA.Game.GameTime;
            // A new headshot is registered only when none is held and the retry time stored in
            // `StreakCount` has been reached.
            if (TrackedCount == 0 && now >= StreakCount)
                BeginTaskAttempt(ped, now);
            if (TrackedCount != 0 && CurrentLabel == null)
            {
                // While a handle is held with no texture yet: ready and valid reads the texture
                // name, ready but invalid fails, and neither ready after 1500 ms since
                // registration also fails.
                bool ready = Function.Call<bool>(Hash.IS_PEDHEADSHOT_READY, (InputArgument)TrackedCount);
                bool valid = ready && Function.Call<bool>(Hash.IS_PEDHEADSHOT_VALID, (InputArgument)TrackedCount);
                if (ready & valid)
                {
                    CurrentLabel = Function.Call<string>(Hash.GET_PEDHEADSHOT_TXD_STRING, (InputArgument)TrackedCount);
                    if (string.IsNullOrEmpty(CurrentLabel))
                        FailTask(ped, StringTable.BHo());
                }
                else if (ready && !valid)
                    FailTask(ped, StringTable.BHP());
                else if (now - StepCounter >= 1500)
                    FailTask(ped, StringTable.BHp());
            }
            else if (TrackedCount != 0 && !Function.Call<bool>(Hash.IS_PEDHEADSHOT_VALID, (InputArgument)TrackedCount))
                FailTask(ped, StringTable.BHn());
            // Draws on every visible-menu tick, including with a null label while the headshot is
            // still loading or after a failure.
            menu.DrawPreview(CurrentLabel);
        }

        /// <summary>
        /// `MissCount` counts every attempt and is only reset by `ResetSession`, so the backoff
        /// keeps growing across failures on the same ped.
        /// </summary>
        private void BeginTaskAttempt(GTA.Ped ped, int now)
        {
            MissCount++;
            TrackedCount = Function.Call<int>(Hash.REGISTER_PEDHEADSHOT, (InputArgument)ped.Handle);
            StepCounter = now;
            if (TrackedCount != 0)
                return;
            // A zero handle means the registration was refused; the next try is scheduled after
            // the backoff delay.
            StreakCount = now + ComputeRetryDelay();
            DebugUtils.LogDetailed(config, string.Format(StringTable.BJI(), ped.Handle) + string.Format(StringTable.BJi(), MissCount, StreakCount));
        }

        private void FailTask(GTA.Ped ped, string reason)
        {
            // The handle is captured before `ReleaseTask` zeroes it so the log can still report
            // it.
            var headshot = TrackedCount;
            ReleaseTask();
            StreakCount = GTA.Game.GameTime + ComputeRetryDelay();
            DebugUtils.LogDetailed(config, string.Format(StringTable.BJJ(), ped.Handle, headshot) + string.Format(StringTable.BJj(), MissCount, reason));
        }

        private int ComputeRetryDelay()
        {
            // The attempt count is clamped to 1 through 8 and multiplied by 250 ms: `MissCount` 0
            // or 1 gives 250, 3 gives 750, and 8 or more gives 2000.
            var attempts = Math.Max(1, Math.Min(8, MissCount));
            return Math.Min(2000, 250 * attempts);
        }

        private void ReleaseTask()
        {
            // Unregisters only a non-zero handle, then clears the handle, registration time and
            // texture name together so the next tick starts a fresh attempt.
            if (TrackedCount != 0)
                Function.Call(Hash.UNREGISTER_PEDHEADSHOT, (InputArgument)TrackedCount);
            TrackedCount = 0;
            StepCounter = 0;
            CurrentLabel = null;
        }

        /// <summary>
        /// Unlike `FailTask`, this also clears the tracked ped, the retry time, the attempt count
        /// and the visibility deadline, so the next ped starts with no backoff.
        /// </summary>
        private void ResetSession()
        {
            ReleaseTask();
            formationIndex = -1;
            StreakCount = 0;
            MissCount = 0;
            ScoreValue = 0;
        }

    }
}
