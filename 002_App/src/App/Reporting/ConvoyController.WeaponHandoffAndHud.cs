/*
 * Lets the player buy ammo from a nearby seller, gives or briefly lends weapons to peds, plays
 * hand-to-hand prop handoffs, and draws a small command HUD with per-ped cards. Purchases pass
 * IsWithinReach first, and PlayHandoff queues PendingRecruit entries in Requests that
 * UpdateHandoffs later moves to the receiving hand and deletes when they expire. A lent weapon is
 * held in Boss, CashPropHandle, MoneyPropHandle, PickupStage and OnMoneyDropped until
 * UpdateHandoffs or the next EquipTemporaryWeapon calls FinishTemporaryWeapon. Overlays are native
 * handles in activeTasks, with labels, creation times, retry times and attempt counts in parallel
 * dictionaries keyed by ped handle, created by EnsureOverlay, polled by UpdateOverlay and released
 * by RemoveOverlay, DiscardOverlay or ClearOverlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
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
        /// Checks run in a fixed order: reach, economy and pack count, weapon and player validity,
        /// then balance, and only then the debit, so a failed check never takes money.
        /// </summary>
        private void BuyAmmo(Ped seller, string itemName, string weaponName, int packs, int price)
        {
            if (!IsWithinReach(seller))
            {
                return;
            }

            if (economy == null || packs <= 0)
            {
                return;
            }

            uint weaponHash = ResolveWeaponHash(weaponName);
            Ped character = Game.Player.Character;
            if (weaponHash == 0 || character == null || !character.Exists())
            {
                return;
            }

            // Ten rounds per pack; for example 3 packs at price 150 gives 30 rounds for 150.
            int ammo = packs * 10;
            // The balance check and TrySpend are separate so the player sees one message for too
            // little money and another for a failed debit.
            if (PlayerWalletUtils.GetMoney() < price)
            {
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick(">> Частина, не надлишає грошей.", ">> Недостаточно денег.", config?.Language), false, true);
                return;
            }

            if (!PlayerWalletUtils.TrySpend(price))
            {
                GTA.UI.Notification.PostTicker(LocalizationUtils.Pick(">> Не получилось взиять кошти.", ">> Не получилось взять деньги.", config?.Language), false, true);
                return;
            }

            // The two strings go to PlayHandoff as the giver and receiver prop model names; the
            // handoff starts before the ammo is granted.
            PlayHandoff(seller, character, "mp_am_hold_up", "handsup_base");
            // Native call with the player handle, the resolved weapon hash and the computed round
            // count.
            Function.Call((Hash)8714538174022443552L, (InputArgument)character.Handle, (InputArgument)weaponHash, (InputArgument)ammo);
            string item = GetWeaponName(character, (WeaponHash)weaponHash);
            GTA.UI.Notification.PostTicker(LocalizationUtils.Pick($">> Видідено {ammo} патронів {item} за {price}$.", $">> Выдано {ammo} патронов {item} за {price}$.", config?.Language), false, true);
        }

        /// <summary>
        /// Gives the player the named weapon with 60 rounds and makes it current, with no reach or
        /// money check; names that resolve to 0 do nothing.
        /// </summary>
        private void GivePlayerWeapon(string weaponName)
        {
            if (string.IsNullOrWhiteSpace(weaponName))
            {
                return;
            }

            uint weaponHash = ResolveWeaponHash(weaponName);
            if (weaponHash == 0)
            {
                return;
            }

            Ped character = Game.Player.Character;
            Function.Call(Hash.GIVE_WEAPON_TO_PED, (InputArgument)character.Handle, (InputArgument)weaponHash, (InputArgument)60, (InputArgument)false, (InputArgument)true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, (InputArgument)character.Handle, (InputArgument)weaponHash, (InputArgument)true);
        }

        /// <summary>
        /// Tries the WeaponHash enum name first, case-insensitively, then falls back to the game's
        /// string hash of the raw name. The int result is cast to uint so negative hashes keep
        /// their bit pattern. Blank input returns 0, which every caller here treats as no weapon. A
        /// numeric string also parses through Enum.TryParse as a raw value.
        /// </summary>
        private static uint ResolveWeaponHash(string weaponName)
        {
            if (string.IsNullOrWhiteSpace(weaponName))
            {
                return 0u;
            }

            if (!Enum.TryParse<WeaponHash>(weaponName, ignoreCase: true, out var result))
            {
                return (uint)Function.Call<int>(Hash.GET_HASH_KEY, (InputArgument)weaponName);
            }

            return (uint)result;
        }

        /// <summary>
        /// These three wrappers route inventory, ammo and firearm queries through WeaponCatalog.
        /// </summary>
        private static List<WeaponHash> GetPedWeapons(Ped ped)
        {
            return WeaponCatalog.GetWeapons(ped);
        }

        private static int GetAmmoCount(Ped ped, WeaponHash weapon)
        {
            return WeaponCatalog.GetAmmo(ped, weapon);
        }

        private static bool IsFirearm(Ped ped, WeaponHash weapon)
        {
            return WeaponCatalog.IsFirearm(ped, weapon);
        }

        /// <summary>
        /// Counts entries in the ped's weapon list equal to the resolved hash; a name resolving to
        /// 0 gives 0. The count goes above 1 only if GetPedWeapons returns duplicates.
        /// </summary>
        private int CountWeapon(Ped ped, string weaponName)
        {
            uint weaponHash = ResolveWeaponHash(weaponName);
            if (weaponHash == 0)
            {
                return 0;
            }

            int count = 0;
            foreach (WeaponHash item in GetPedWeapons(ped))
            {
                if ((uint)item == weaponHash)
                {
                    count++;
                }
            }

            return count;
        }

        private int CountWeapons(Ped ped)
        {
            return GetPedWeapons(ped).Count;
        }

        /// <summary>
        /// Returns the ped's firearms without duplicates, in inventory order, and an empty list
        /// rather than null for a missing ped.
        /// </summary>
        private static List<WeaponHash> GetFirearms(Ped ped)
        {
            List<WeaponHash> list = new List<WeaponHash>();
            if (ped == null || !ped.Exists())
            {
                return list;
            }

            foreach (WeaponHash item in GetPedWeapons(ped))
            {
                if (IsFirearm(ped, item) && !list.Contains(item))
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Prefers the economy tuning's display name, which is given the enum name, the game's
        /// localized name and the language; then the localized name; then a generic firearm label.
        /// </summary>
        private string GetWeaponName(Ped ped, WeaponHash weapon)
        {
            string localizedName = null;
            // Any exception from reading the ped's weapon is swallowed, leaving localizedName null
            // so naming falls through to the later fallbacks.
            try
            {
                Weapon current = ped.Weapons[weapon];
                if (current != null && !string.IsNullOrWhiteSpace(current.LocalizedName))
                {
                    localizedName = current.LocalizedName;
                }
            }
            catch
            {
            }

            string displayName = economy?.Tuning?.GetWeaponDisplayName(weapon.ToString(), localizedName, config?.Language) ?? localizedName;
            if (displayName == null)
            {
                return LocalizationUtils.Pick("Вогнепальна зброя", "Огнестрельное оружие", config?.Language);
            }

            return displayName;
        }

        /// <summary>
        /// Keeps the StringTable-prefixed enum name only if hashing it reproduces the given hash,
        /// otherwise returns the bare enum name. For a hash with no enum member, ToString yields
        /// the number as text.
        /// </summary>
        private static string ResolveWeaponName(uint weaponHash)
        {
            string name = ((WeaponHash)weaponHash).ToString();
            string prefixedName = StringTable.WeaponPrefix() + name;
            if (Function.Call<int>(Hash.GET_HASH_KEY, (InputArgument)prefixedName) != (int)weaponHash)
            {
                return name;
            }

            return prefixedName;
        }

        /// <summary>
        /// Skips blank values and exact, case-sensitive duplicates.
        /// </summary>
        private static void AddUnique(List<string> list, string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value))
            {
                list.Add(value);
            }
        }

        /// <summary>
        /// Reach needs the target within 2.2 units horizontally and in front of the player; height
        /// is ignored.
        /// </summary>
        private bool IsWithinReach(Ped ped)
        {
            Ped character = Game.Player?.Character;
            if (character == null || !character.Exists())
            {
                return false;
            }

            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            Vector3 offset = ped.Position - character.Position;
            offset.Z = 0f;
            float distance = offset.Length();
            // Below 0.1 units the direction is too short to normalise, so facing is assumed true.
            bool isFacing = true;
            if (distance > 0.1f)
            {
                Vector3 forward = character.ForwardVector;
                forward.Z = 0f;
                // Facing needs the dot of the flattened forward and target directions to be at
                // least 0.35, about 70 degrees either side; a seller 1.5 units away but behind the
                // player, dot -0.8, fails here.
                isFacing = Vector3.Dot(forward.Normalized, offset.Normalized) >= 0.35f;
            }

            if (distance <= 2.2f && isFacing)
            {
                return true;
            }

            // On failure the target plays a speech line and the message pair is chosen by whether
            // distance or, failing that, facing was the cause.
            PedSpeech.PlaySpeech(ped, "car3d_update", "car3d_up");
            NotificationHelper.ShowLocalizedMessage(config, distance > 2.2f ? "Частина, здаєש, нє могу займаться аічем" : "Занима-сться мєнє аічем", distance > 2.2f ? "Рассказывать, что эмм... не я буду..." : "Зани-маться мне ничем", 5000);
            return false;
        }

        /// <summary>
        /// Makes a native call with PlayerAnimDict, then polls a second native with it up to eight
        /// times, yielding a frame each time; if it is still false, nothing is assigned or
        /// attached.
        /// </summary>
        private void PlayHandoff(Ped giver, Ped receiver, string giverProp = "", string receiverProp = "")
        {
            Function.Call(unchecked((Hash)(-3189321952077349130L)), (InputArgument)PlayerAnimDict);
            for (int attempt = 0; attempt < 8 && !Function.Call<bool>(unchecked((Hash)(-3444786327252301684L)), (InputArgument)PlayerAnimDict); attempt++)
            {
                Script.Wait(0);
            }

            if (!Function.Call<bool>(unchecked((Hash)(-3444786327252301684L)), (InputArgument)PlayerAnimDict))
            {
                return;
            }

            AssignPedState(giver, receiver, null);
            // A native query on PlayerAnimDict and ApproachAnim gives a length in seconds; 1.8
            // becomes 1800 ms, and values at or below 0.05 fall back to 2600 ms.
            float duration = Function.Call<float>(unchecked((Hash)(-81645003063371888L)), (InputArgument)PlayerAnimDict, (InputArgument)ApproachAnim);
            int durationMs = ((duration > 0.05f) ? ((int)(duration * 1000f)) : 2600);
            // Phase defaults to 0.55 without tuning. Each side's prop gets the other ped as
            // receiver, so props can pass in either direction.
            float transferPhase = economy?.Tuning?.HandoffPropTransferPhase ?? 0.55f;
            if (!string.IsNullOrWhiteSpace(giverProp))
            {
                AttachHandProp(giver, giverProp, durationMs, receiver, transferPhase);
            }

            if (!string.IsNullOrWhiteSpace(receiverProp))
            {
                AttachHandProp(receiver, receiverProp, durationMs, giver, transferPhase);
            }
        }

        /// <summary>
        /// Waits up to 500 ms for the model, creates the prop at the ped and releases the model
        /// once creation is attempted. The prop goes into the right hand and is tracked in
        /// Requests: Stage is when it moves to the receiver, Attempts is when it is removed.
        /// </summary>
        private void AttachHandProp(Ped ped, string modelName, int durationMs, Ped receiver = null, float transferPhase = -1f)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || string.IsNullOrWhiteSpace(modelName))
            {
                return;
            }

            Model model = new Model(modelName);
            model.Request(500);
            if (!model.IsLoaded)
            {
                model.MarkAsNoLongerNeeded();
                return;
            }

            Prop prop = World.CreateProp(model, ped.Position, false, false);
            model.MarkAsNoLongerNeeded();
            if (prop == null || !prop.Exists())
            {
                return;
            }

            prop.AttachTo(ped.Bones[Bone.SKEL_R_Hand], new Vector3(0.06f, 0.02f, -0.05f), new Vector3(0f, 90f, 0f));
            int gameTime = Game.GameTime;
            // Phase is clamped to 0.05–0.95 and duration floored at 200 ms; 2600 ms at phase 0.55
            // moves the prop after 1430 ms and removes it at 2600 ms. With no receiver or a
            // non-positive phase, Stage is int.MaxValue and the move never fires.
            float phase = Math.Min(0.95f, Math.Max(0.05f, transferPhase));
            Requests.Add(new PendingRecruit
            {
                Owner = ped,
                Companion = receiver,
                Prop = prop,
                Stage = ((receiver != null && transferPhase > 0f) ? (gameTime + (int)((float)Math.Max(200, durationMs) * phase)) : int.MaxValue),
                Attempts = gameTime + Math.Max(200, durationMs)
            });
        }

        /// <summary>
        /// Each early exit still invokes onFinished, so a caller waiting on the callback gets it
        /// even when nothing is equipped.
        /// </summary>
        private void EquipTemporaryWeapon(Ped ped, string weaponName, Action onFinished)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                onFinished?.Invoke();
                return;
            }

            if (string.IsNullOrWhiteSpace(weaponName))
            {
                onFinished?.Invoke();
                return;
            }

            uint weaponHash = ResolveWeaponHash(weaponName);
            if (weaponHash == 0 || !Function.Call<bool>(Hash.IS_WEAPON_VALID, (InputArgument)weaponHash))
            {
                onFinished?.Invoke();
                return;
            }

            // Only one lent weapon is tracked, so any earlier one is finished first, restoring its
            // ped and running its callback.
            FinishTemporaryWeapon();
            Weapon current = ped.Weapons?.Current;
            // The current weapon is kept so it can be reselected later; 0 means none.
            uint previousHash = current != null ? (uint)current.Hash : 0u;
            Function.Call(Hash.GIVE_WEAPON_TO_PED, (InputArgument)ped.Handle, (InputArgument)weaponHash, (InputArgument)1, (InputArgument)false, (InputArgument)true);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, (InputArgument)ped.Handle, (InputArgument)weaponHash, (InputArgument)true);
            float duration = Function.Call<float>(unchecked((Hash)(-81645003063371888L)), (InputArgument)PlayerAnimDict, (InputArgument)ApproachAnim);
            int durationMs = ((duration > 0.05f) ? ((int)(duration * 1000f)) : 2600);
            // Boss holds the ped, CashPropHandle the lent weapon, MoneyPropHandle the previous
            // weapon, PickupStage the end time from the same animation length as PlayHandoff, and
            // OnMoneyDropped the callback.
            Boss = ped;
            CashPropHandle = weaponHash;
            MoneyPropHandle = previousHash;
            PickupStage = Game.GameTime + durationMs;
            OnMoneyDropped = onFinished;
        }

        private void UpdateHandoffs()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int index = Requests.Count - 1; index >= 0; index--)
            {
                PendingRecruit request = Requests[index];
                // IsReady is set once Stage passes even if the move cannot happen, so the transfer
                // is tried only once. Owner becomes the receiver so later liveness checks follow
                // the new holder.
                if (!request.IsReady && Game.GameTime >= request.Stage)
                {
                    request.IsReady = true;
                    if (request.Companion != null && request.Companion.Exists() && !request.Companion.IsDead && request.Prop != null && request.Prop.Exists())
                    {
                        Function.Call(unchecked((Hash)(-7630569688679760035L)), (InputArgument)request.Prop.Handle, (InputArgument)false, (InputArgument)false);
                        request.Prop.AttachTo(request.Companion.Bones[Bone.SKEL_R_Hand], new Vector3(0.06f, 0.02f, -0.05f), new Vector3(0f, 90f, 0f));
                        request.Owner = request.Companion;
                    }
                }

                // An entry ends at its expiry time or when the holder or prop is gone or the
                // holder is dead; a surviving prop is deleted.
                if (Game.GameTime >= request.Attempts || !(request.Owner != null) || !request.Owner.Exists() || request.Owner.IsDead || !(request.Prop != null) || !request.Prop.Exists())
                {
                    if (request.Prop != null && request.Prop.Exists())
                    {
                        request.Prop.Delete();
                    }

                    Requests.RemoveAt(index);
                }
            }

            // The lent weapon ends at PickupStage, or sooner if its ped no longer exists or is
            // dead.
            if (Boss == null)
            {
                return;
            }

            if (Game.GameTime < PickupStage && Boss.Exists() && !Boss.IsDead)
            {
                return;
            }

            FinishTemporaryWeapon();
        }

        /// <summary>
        /// Copies and clears the slot before acting, so a callback that calls EquipTemporaryWeapon
        /// again starts from an empty slot and is not undone here. The callback runs even when the
        /// ped is gone.
        /// </summary>
        private void FinishTemporaryWeapon()
        {
            Ped ped = Boss;
            uint weaponHash = CashPropHandle;
            uint previousHash = MoneyPropHandle;
            Action action = OnMoneyDropped;
            Boss = null;
            CashPropHandle = 0u;
            MoneyPropHandle = 0u;
            PickupStage = 0;
            OnMoneyDropped = null;
            if (ped != null && ped.Exists() && weaponHash != 0)
            {
                Function.Call(Hash.REMOVE_WEAPON_FROM_PED, (InputArgument)ped.Handle, (InputArgument)weaponHash);
                // The previous weapon is reselected only if one was recorded and it differs from
                // the lent one.
                if (previousHash != 0 && previousHash != weaponHash)
                {
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, (InputArgument)ped.Handle, (InputArgument)previousHash, (InputArgument)true);
                }
            }

            action?.Invoke();
        }

        /// <summary>
        /// IsPayingOut keeps overlays updating even when the config disables the HUD; hiding clears
        /// overlays only if the config HUD is also off.
        /// </summary>
        public void SetCommandHudVisible(bool visible)
        {
            IsPayingOut = visible;
            if (!visible && (config == null || !config.PlayerCommandHudEnabled))
            {
                ClearOverlays();
            }
        }

        /// <summary>
        /// Replaces the formation list: old entries lose their overlays first, then only live,
        /// distinct peds are added.
        /// </summary>
        public void SetTrackedPeds(IEnumerable<Ped> peds)
        {
            ClearTrackedPeds();
            if (peds == null)
            {
                return;
            }

            foreach (Ped item in peds)
            {
                if (!(item == null) && item.Exists() && !item.IsDead && !formationPeds.Contains(item))
                {
                    formationPeds.Add(item);
                }
            }
        }

        /// <summary>
        /// Overlays stay for peds IsFollower accepts; the rest are discarded along with their retry
        /// and attempt records.
        /// </summary>
        public void ClearTrackedPeds()
        {
            for (int index = 0; index < formationPeds.Count; index++)
            {
                Ped ped = formationPeds[index];
                if (!(ped == null) && !IsFollower(ped))
                {
                    DiscardOverlay(ped.Handle);
                }
            }

            formationPeds.Clear();
        }

        /// <summary>
        /// Runs one create-and-poll step, so callers outside the HUD loop can advance recognition;
        /// it returns true only once a nonempty label is stored, which may take several calls.
        /// </summary>
        public bool TryGetOverlayLabel(Ped ped, out string label)
        {
            label = null;
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            EnsureOverlay(ped);
            UpdateOverlay(ped);
            if (handleToLabel.TryGetValue(ped.Handle, out label))
            {
                return !string.IsNullOrEmpty(label);
            }

            return false;
        }

        private void DrawCommandHud()
        {
            bool hudEnabled = config != null && config.PlayerCommandHudEnabled;
            // With the HUD off and no payout, or nobody to track, existing overlays are released
            // and nothing is drawn.
            if (!(hudEnabled || IsPayingOut) || (nearbyPeds.Count == 0 && formationPeds.Count == 0))
            {
                if (activeTasks.Count > 0)
                {
                    ClearOverlays();
                }

                return;
            }

            int drawn = 0;
            // Cards go to at most four nearby peds, and the loop stops after four cards, so later
            // nearby peds miss overlay updates that frame. When only IsPayingOut is on, or
            // IsReadyCheck returns true, no cards are drawn and every nearby ped's overlay is
            // updated.
            for (int i = 0; i < nearbyPeds.Count && drawn < 4; i++)
            {
                Ped ped = nearbyPeds[i];
                if (!(ped == null) && ped.Exists() && !ped.IsDead)
                {
                    EnsureOverlay(ped);
                    UpdateOverlay(ped);
                    if (hudEnabled && (IsReadyCheck == null || !IsReadyCheck()))
                    {
                        DrawPedCard(ped, drawn);
                        drawn++;
                    }
                }
            }

            for (int j = 0; j < formationPeds.Count; j++)
            {
                Ped formationPed = formationPeds[j];
                if (!(formationPed == null) && formationPed.Exists() && !formationPed.IsDead)
                {
                    EnsureOverlay(formationPed);
                    UpdateOverlay(formationPed);
                }
            }
        }

        /// <summary>
        /// Skips peds that already have an overlay or are still waiting out a retry time.
        /// </summary>
        private void EnsureOverlay(Ped ped)
        {
            if (activeTasks.ContainsKey(ped.Handle))
            {
                return;
            }

            int retryAt;
            if (handleToRank.TryGetValue(ped.Handle, out retryAt) && Game.GameTime < retryAt)
            {
                return;
            }

            int previousAttempts;
            // Each creation attempt increments the count in handleToOrder, which GetRetryDelay
            // uses for backoff.
            int attempts = (handleToOrder[ped.Handle] = (handleToOrder.TryGetValue(ped.Handle, out previousAttempts) ? (previousAttempts + 1) : 1));
            int overlay = Function.Call<int>((Hash)4927612575077781622L, (InputArgument)ped.Handle);
            // A zero result schedules the next try; on success handleToGroupIndex records the
            // creation time for UpdateOverlay's 1500 ms limit.
            if (overlay == 0)
            {
                handleToRank[ped.Handle] = Game.GameTime + GetRetryDelay(ped.Handle);
                DebugUtils.LogDetailed(config, $"[PlayerCommand] Create overlay failed for ped {ped.Handle}, attempts {attempts}");
                return;
            }

            activeTasks[ped.Handle] = overlay;
            handleToGroupIndex[ped.Handle] = Game.GameTime;
            handleToRank.Remove(ped.Handle);
            DebugUtils.LogDetailed(config, $"[PlayerCommand] Overlay {overlay} created for ped {ped.Handle}, attempt {attempts}");
        }

        private void DrawPedCard(Ped ped, int slot)
        {
            // Slots step 0.054 leftward from 0.959 in screen-fraction units, so slot 2 sits at
            // 0.851.
            float x = 0.959f - (float)slot * 0.054f;
            float y = 0.8025f;
            Function.Call((Hash)4206795403398567152L, (InputArgument)x, (InputArgument)y, (InputArgument)0.042f, (InputArgument)0.075f, (InputArgument)20, (InputArgument)20, (InputArgument)20, (InputArgument)200);
            if (handleToLabel.TryGetValue(ped.Handle, out var label))
            {
                Function.Call(unchecked((Hash)(-1729472009930024816L)), (InputArgument)label, (InputArgument)label, (InputArgument)x, (InputArgument)y, (InputArgument)0.042f, (InputArgument)0.075f, (InputArgument)0f, (InputArgument)255, (InputArgument)255, (InputArgument)255, (InputArgument)255);
            }

            // The bar sits below half the card height, 0.0375, plus two 0.006 gaps.
            float barY = y + 0.0375f + 0.006f + 0.006f;
            Function.Call((Hash)4206795403398567152L, (InputArgument)x, (InputArgument)barY, (InputArgument)0.042f, (InputArgument)0.012f, (InputArgument)40, (InputArgument)40, (InputArgument)40, (InputArgument)200);
            // Health counts from 100 up, so a ped at 100 shows an empty bar; health 150 of max 200
            // gives 0.5, drawn in the middle colour because green needs above 0.5.
            float healthRatio = Math.Max(0f, Math.Min(1f, (ped.Health - 100f) / Math.Max(1f, ped.MaxHealth - 100f)));
            if (healthRatio > 0f)
            {
                float barWidth = 0.042f * healthRatio;
                // Centring the shortened bar at this x keeps its left edge at x - 0.021, aligned
                // with the card.
                float barX = x - 0.021f + barWidth / 2f;
                int red = ((healthRatio > 0.5f) ? 60 : ((healthRatio > 0.25f) ? 230 : 210));
                int green = ((healthRatio > 0.5f) ? 200 : ((healthRatio > 0.25f) ? 180 : 60));
                int blue = ((healthRatio > 0.5f) ? 60 : ((healthRatio > 0.25f) ? 40 : 50));
                Function.Call((Hash)4206795403398567152L, (InputArgument)barX, (InputArgument)barY, (InputArgument)barWidth, (InputArgument)0.012f, (InputArgument)red, (InputArgument)green, (InputArgument)blue, (InputArgument)220);
            }

            float textY = barY + 0.006f + 0.004f;
            // Status text is cut to fit the card before drawing.
            string status = Truncate(GetStatusLabel(ped));
            Function.Call((Hash)7412968334783068634L, (InputArgument)0);
            Function.Call((Hash)560759698880214217L, (InputArgument)0.28f, (InputArgument)0.28f);
            Function.Call(unchecked((Hash)(-4725643803099155390L)), (InputArgument)255, (InputArgument)255, (InputArgument)255, (InputArgument)220);
            Function.Call(unchecked((Hash)(-4598371208749279093L)), (InputArgument)true);
            Function.Call((Hash)2736978246810207435L, (InputArgument)StringTable.TextSlot117());
            Function.Call((Hash)7789129354908300458L, (InputArgument)status);
            Function.Call(unchecked((Hash)(-3674552073055540649L)), (InputArgument)x, (InputArgument)textY);
        }

        /// <summary>
        /// Once a label exists the overlay is kept only while the readiness native stays true.
        /// Before that, valid and ready with a label stores it and resets the attempt count; valid
        /// and ready with no label, or valid but not ready, removes it; an invalid overlay is
        /// removed only 1500 ms after creation.
        /// </summary>
        private void UpdateOverlay(Ped ped)
        {
            if (ped == null || !activeTasks.TryGetValue(ped.Handle, out var overlay))
            {
                return;
            }

            bool isValid = Function.Call<bool>((Hash)8107924672780253799L, (InputArgument)overlay);
            bool isReady = isValid && Function.Call<bool>(unchecked((Hash)(-6869846991849838174L)), (InputArgument)overlay);
            if (handleToLabel.ContainsKey(ped.Handle))
            {
                if (!Function.Call<bool>(unchecked((Hash)(-6869846991849838174L)), (InputArgument)overlay))
                {
                    RemoveOverlay(ped.Handle, "overlay timeout");
                }

                return;
            }

            if (isValid && isReady)
            {
                string label = Function.Call<string>(unchecked((Hash)(-2643985901783720597L)), (InputArgument)overlay);
                if (!string.IsNullOrEmpty(label))
                {
                    handleToLabel[ped.Handle] = label;
                    handleToOrder.Remove(ped.Handle);
                    DebugUtils.LogDetailed(config, $"[PlayerCommand] Target recognized for ped {ped.Handle}, overlay {overlay}: {label}");
                    return;
                }

                RemoveOverlay(ped.Handle, "target lost before recognition");
                return;
            }

            if (isValid)
            {
                RemoveOverlay(ped.Handle, "overlay target lost");
                return;
            }

            if (handleToGroupIndex.TryGetValue(ped.Handle, out var createdAt) && Game.GameTime - createdAt >= 1500)
            {
                RemoveOverlay(ped.Handle, "overlay missing");
            }
        }

        /// <summary>
        /// Unlike DiscardOverlay, keeps the attempt count and sets a retry time, so repeated
        /// failures back off further.
        /// </summary>
        private void RemoveOverlay(int handle, string reason)
        {
            int overlay = 0;
            if (activeTasks.TryGetValue(handle, out overlay))
            {
                Function.Call(unchecked((Hash)(-7588224396357745921L)), (InputArgument)overlay);
            }

            activeTasks.Remove(handle);
            handleToLabel.Remove(handle);
            handleToGroupIndex.Remove(handle);
            handleToRank[handle] = Game.GameTime + GetRetryDelay(handle);
            DebugUtils.LogDetailed(config, $"[PlayerCommand] Remove overlay for ped {handle}, handle {overlay}, reason {reason}");
        }

        /// <summary>
        /// 250 ms per attempt, counting at most eight: 1 gives 250, 3 gives 750, 8 or more gives
        /// 2000.
        /// </summary>
        private int GetRetryDelay(int handle)
        {
            int value;
            int attempts = (handleToOrder.TryGetValue(handle, out value) ? value : 1);
            return Math.Min(2000, 250 * Math.Max(1, Math.Min(8, attempts)));
        }

        /// <summary>
        /// Checks run in order and the first match wins: bodyguard interaction, the active state's
        /// custom label, ambush crew in mode Two by convoy phase, engaged, fleeing, locked, ambush
        /// involvement, in a vehicle, then the state's type.
        /// </summary>
        private string GetStatusLabel(Ped ped)
        {
            string language = config?.Language;
            Interaction interaction = PedQuery.GetInteraction(ped);
            if (interaction != null && string.Equals(interaction.InteractionName, "bodyguard", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationUtils.Pick("Я генерал", "Я генерал", language);
            }

            StateBase state = FindActiveState(ped, interaction);
            string customLabel = GetCustomStateLabel(state, language);
            if (!string.IsNullOrEmpty(customLabel))
            {
                return customLabel;
            }

            if (PendingCommand == ApproachMode.Two && ambushCrew.Exists(p => p == ped))
            {
                switch (convoyPhase)
                {
                    case ConvoyPhase.ReadyAlt:
                        return LocalizationUtils.Pick("Камланда читаю", "Маску дью читаю", language);
                    case ConvoyPhase.Busy:
                        return LocalizationUtils.Pick("Со скринтайтом", "Со скоростью", language);
                    default:
                        return LocalizationUtils.Pick("Хафрайтм.", "Серьезно.", language);
                }
            }

            if (IsEngaged(ped))
            {
                return LocalizationUtils.Pick("Стою в строю", "Защищаю прохищие", language);
            }

            if (ped.IsFleeing)
            {
                return LocalizationUtils.Pick("Убегаю", "Убегаю", language);
            }

            if (IsPedLocked(ped))
            {
                return LocalizationUtils.Pick("Готовлюсь воевать", "Готовлюсь драться", language);
            }

            if (IsPedInvolvedInAmbush(ped))
            {
                return GetEngagedLabel(ped, language);
            }

            if (ped.IsInVehicle())
            {
                return LocalizationUtils.Pick("В ТС", "В тс", language);
            }

            // FollowPedState, EnterVehicleState and ChaseByVehicleState each have a fixed label,
            // any other state uses its localized name, and with no state the presence of an
            // interaction picks between two labels.
            if (!(state is FollowPedState))
            {
                if (!(state is EnterVehicleState))
                {
                    if (!(state is ChaseByVehicleState))
                    {
                        if (state != null)
                        {
                            return GetStateLabel(state, language);
                        }

                        if (interaction != null)
                        {
                            return LocalizationUtils.Pick("Собираюсь драться", "Собираюсь драться", language);
                        }

                        return LocalizationUtils.Pick("Жду", "Жду", language);
                    }

                    return LocalizationUtils.Pick("Хочу грабить", "Хочу грабить", language);
                }

                return LocalizationUtils.Pick("Хочу убить", "Хочу убить", language);
            }

            return LocalizationUtils.Pick("Философствую", "Философствую", language);
        }

        /// <summary>
        /// Role labels apply only in mode ThreeAlt to managed peds whose ConfigState is neither
        /// DefaultAlt nor the default role; otherwise one shared label is used.
        /// </summary>
        private string GetEngagedLabel(Ped ped, string language)
        {
            if (PendingCommand == ApproachMode.ThreeAlt && ManagedPeds.Exists(p => p == ped) && ConfigState != PedRole.DefaultAlt && ConfigState != default(PedRole))
            {
                switch (ConfigState)
                {
                    case PedRole.Primary:
                        return LocalizationUtils.Pick("Смотрю по телеку", "Смотрю телевезор", language);
                    case PedRole.Tertiary:
                        return LocalizationUtils.Pick("Собираюсь драться", "Собираюсь драться", language);
                    default:
                        return LocalizationUtils.Pick("Заношу ведрами", "Несу табуретки", language);
                }
            }

            return LocalizationUtils.Pick("Столстоюсь", "Обратил внимание", language);
        }

        private static string GetStateLabel(StateBase state, string language)
        {
            return StateLabels.LocalizedStateName(state, language);
        }

        private static string GetStateLabel(string stateName, string language)
        {
            return StateLabels.TitleCaseName(stateName, language);
        }

        private static string GetCustomStateLabel(StateBase state, string language)
        {
            return state == null ? null : StateLabels.LocalizedStatus(state, language);
        }

        /// <summary>
        /// Blank text becomes a StringTable placeholder; trimmed text up to 11 characters is kept,
        /// and longer text is cut to 10 characters, trimmed, plus an ellipsis, so a 14-character
        /// status shows 10 characters and the ellipsis.
        /// </summary>
        private static string Truncate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return StringTable.TextSlot116();
            }

            text = text.Trim();
            if (text.Length <= 11)
            {
                return text;
            }

            return text.Substring(0, 10).TrimEnd() + StringTable.Ellipsis();
        }

        /// <summary>
        /// Looks in three places in order: the convoy driver's current state if it lists this ped's
        /// handle, the ped's own machine, then the interaction's scene machines matched by ped
        /// handle. Finished states are skipped at each step.
        /// </summary>
        private StateBase FindActiveState(Ped ped, Interaction interaction)
        {
            if (convoyDriver != null && convoyDriver.Exists() && stateMachines.TryGetValue(convoyDriver.Handle, out var driverMachine))
            {
                StateBase currentState = driverMachine.CurrentState;
                if (currentState != null && !currentState.IsDone && currentState.OwnedCrewHandles.Contains(ped.Handle))
                {
                    return currentState;
                }
            }

            if (stateMachines.TryGetValue(ped.Handle, out var pedMachine) && pedMachine.CurrentState != null && !pedMachine.CurrentState.IsDone)
            {
                return pedMachine.CurrentState;
            }

            if (interaction?.SceneExecutor?.GetContext()?.StateMachines != null)
            {
                foreach (PedStateMachine machine in interaction.SceneExecutor.GetContext().StateMachines.Values)
                {
                    StateBase sceneState = machine?.CurrentState;
                    if (sceneState?.Ped != null && sceneState.Ped.Exists() && sceneState.Ped.Handle == ped.Handle && !sceneState.IsDone)
                    {
                        return sceneState;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Forgets every per-handle record, retry time and attempt count included, so a later
        /// EnsureOverlay starts fresh with no backoff.
        /// </summary>
        private void DiscardOverlay(int handle)
        {
            int overlay;
            if (activeTasks.TryGetValue(handle, out overlay))
            {
                Function.Call(unchecked((Hash)(-7588224396357745921L)), (InputArgument)overlay);
            }

            activeTasks.Remove(handle);
            handleToLabel.Remove(handle);
            handleToGroupIndex.Remove(handle);
            handleToRank.Remove(handle);
            handleToOrder.Remove(handle);
        }

        /// <summary>
        /// Releases each overlay handle, then empties all five dictionaries.
        /// </summary>
        private void ClearOverlays()
        {
            foreach (int overlay in activeTasks.Values)
            {
                Function.Call(unchecked((Hash)(-7588224396357745921L)), (InputArgument)overlay);
            }

            activeTasks.Clear();
            handleToLabel.Clear();
            handleToGroupIndex.Clear();
            handleToRank.Clear();
            handleToOrder.Clear();
        }
    }
}
