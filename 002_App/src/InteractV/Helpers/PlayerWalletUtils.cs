/*
 * Keeps the player's money either in the game's per-character money stat or in a local street-cash
 * balance held in static fields. Street cash takes over when writing the stat fails. The character
 * slot comes from the player name, then from the ped model via ProtagonistUtils, and otherwise
 * from the last remembered slot; each slot index picks one of three stat names. AddMoney writes
 * the stat and verifies it by reading it back; on failure it switches to street cash, seeded with
 * the balance it read. TryReconcileWithGameWallet later writes street cash back to the stat and
 * switches to the native wallet when that write sticks.
 */
using System;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using Localization;

namespace InteractV.Helpers
{
    /// <summary>Reads and changes the active player's money on singleplayer.</summary>
    public static class PlayerWalletUtils
    {
        /// <summary>
        /// Stat names indexed by slot. ResolveSlot uses 0 for Michael, 1 for Franklin and 2 for
        /// Trevor.
        /// </summary>
        private static readonly string[] characterSlots =
        {
            StringTable.TextSlot4361(),
            StringTable.TextSlot4362(),
            StringTable.TextSlot4363()
        };
        /// <summary>
        /// True once ResolveSlot has matched a character; RememberSlot uses it to log the first
        /// confirmation.
        /// </summary>
        private static bool slotConfirmed;
        private static int knownSlot = 0;
        private static int streetCash;
        private static bool usingStreetCash;
        private static Config logConfig;
        /// <summary>
        /// Stops ResolveSlot from repeating its unresolved log on every call; it is reset when a
        /// slot is resolved again.
        /// </summary>
        private static bool unresolvedSlotLogged;

        /// <summary>
        /// Clamps to a valid index from 0 to 2: 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public static int KnownSlot { get => knownSlot; set => knownSlot = Math.Max(0, Math.Min(characterSlots.Length - 1, value)); }

        public static bool SlotConfirmed { get => slotConfirmed; private set => slotConfirmed = value; }
        /// <summary>
        /// Negative amounts are stored as 0.
        /// </summary>
        public static int StreetCash { get => streetCash; set => streetCash = Math.Max(0, value); }

        /// <summary>Switch to tracked street cash with the given amount, leaving the game wallet untouched.</summary>
        public static void AdoptStreetCash(int amount)
        {
            // Going through StreetCash applies the zero floor before the wallet switches mode.
            StreetCash = amount;
            UsingStreetCash = true;
        }

        /// <summary>
        /// True when the wallet is tracked here instead of by the game. Set when a native
        /// wallet write does not stick.
        /// </summary>
        public static bool UsingStreetCash { get => usingStreetCash; private set => usingStreetCash = value; }

        /// <summary>
        /// Reads street cash in fallback mode, otherwise the stat for the resolved slot.
        /// </summary>
        public static int GetMoney() => UsingStreetCash ? streetCash : ReadNativeWallet(ResolveSlot());

        public static Config LogConfig { get => logConfig; set => logConfig = value; }

        /// <summary>
        /// Returns true on every path, so refusing a spend is left to TrySpend's balance check.
        /// </summary>
        public static bool AddMoney(int amount)
        {
            if (amount == 0)
            {
                // A zero delta changes nothing and plays no sound.
                return true;
            }

            // amount is a signed delta. To spend, pass a negative value.
            if (!UsingStreetCash)
            {
                int slot = ResolveSlot();
                int before = ReadNativeWallet(slot);
                // The game balance is floored at zero: 100 with a delta of -250 targets 0.
                int target = Math.Max(0, before + amount);
                if (TryApplyWallet(slot, target))
                {
                    DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4345(), slot, before, target, amount));
                    PlayCashSound(amount);
                    return true;
                }

                // The stat write did not stick, so this and later calls go through street cash,
                // starting from the balance just read; the delta is then applied below.
                UsingStreetCash = true;
                streetCash = before;
                DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4346(), before));
            }

            streetCash = Math.Max(0, streetCash + amount);
            DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4347(), streetCash, amount));
            PlayCashSound(amount);
            return true;
        }

        private static void PlayCashSound(int amount)
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1,
                amount >= 0 ? StringTable.TextSlot4348() : StringTable.TextSlot3964(),
                amount >= 0 ? StringTable.TextSlot38() : StringTable.TextSlot3965(), true);
        }

        private static bool TryApplyWallet(int slot, int target)
        {
            // Converts the slot's stat name into the hash that the stat natives take.
            int hash = Function.Call<int>(Hash.GET_HASH_KEY, characterSlots[slot]);

            // Unblocks stat saves before the write that asks for the stat to be saved.
            Function.Call(Hash.STAT_SET_BLOCK_SAVES, false);
            // The call's result is only logged; success is judged by reading the stat back.
            bool applied = Function.Call<bool>(Hash.STAT_SET_INT, hash, target, true);

            if (ReadNativeWallet(slot) == target)
            {
                return true;
            }

            // Retry without requesting a save of the stat.
            DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4349(), applied));
            applied = Function.Call<bool>(Hash.STAT_SET_INT, hash, target, false);

            // Second and last attempt; if the read-back still differs, false is returned.
            if (ReadNativeWallet(slot) == target)
            {
                return true;
            }

            DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4350(), applied));
            return false;
        }

        /// <summary>Push a street-cash wallet back into the game once it is writable again.</summary>
        public static void TryReconcileWithGameWallet()
        {
            if (!UsingStreetCash)
            {
                return;
            }

            // Without a recognised protagonist model, the slot could only come from the remembered
            // value, so the write-back waits.
            if (ProtagonistUtils.ResolveCurrentPlayer() == Protagonist.Unknown)
            {
                return;
            }

            int slot = ResolveSlot();
            int before = ReadNativeWallet(slot);
            // On failure, street-cash mode stays on and the balance is kept for a later attempt.
            if (!TryApplyWallet(slot, streetCash))
            {
                return;
            }

            DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4351(), before, streetCash, slot));
            // Back on the native wallet; street cash is zeroed because the game stat now holds the
            // money.
            UsingStreetCash = false;
            streetCash = 0;
        }

        /// <summary>Buy something with stored money: charge the wallet, refuse when too poor.</summary>
        public static bool TrySpend(int amount)
        {
            // Zero or negative prices succeed without charging anything.
            if (amount <= 0)
            {
                return true;
            }

            // Refuses when the current balance, native or street, is below the price: a balance of
            // 80 against a price of 100 returns false and charges nothing.
            if (GetMoney() < amount)
            {
                return false;
            }

            return AddMoney(-amount);
        }

        private static int ResolveSlot()
        {
            // The trimmed, lower-cased player name is checked against two accepted spellings per
            // character before the model is consulted.
            string characterName = (Game.Player?.Name ?? StringTable.TextSlot864()).Trim().ToLowerInvariant();
            if (characterName == StringTable.TextSlot4352() || characterName == StringTable.TextSlot4353()) return RememberSlot(0);
            if (characterName == StringTable.TextSlot4354() || characterName == StringTable.TextSlot4355()) return RememberSlot(1);
            if (characterName == StringTable.TextSlot4356() || characterName == StringTable.TextSlot4357()) return RememberSlot(2);

            // Multiplayer and unknown models fall through to the remembered slot.
            switch (ProtagonistUtils.ResolveCurrentPlayer())
            {
                case Protagonist.Michael: return RememberSlot(0);
                case Protagonist.Franklin: return RememberSlot(1);
                case Protagonist.Trevor: return RememberSlot(2);
            }

            // Logs the fallback once, with the remembered slot's stat name, the confirmation flag
            // and that slot's balance.
            if (!unresolvedSlotLogged)
            {
                unresolvedSlotLogged = true;
                DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4358(), knownSlot)
                    + string.Format(StringTable.TextSlot4359(), characterSlots[knownSlot], SlotConfirmed, ReadNativeWallet(knownSlot)));
            }
            return knownSlot;
        }

        private static int RememberSlot(int slot)
        {
            // Logs only when the slot changes or is confirmed for the first time.
            if (knownSlot != slot || !SlotConfirmed)
            {
                DebugUtils.Log(LogConfig, string.Format(StringTable.TextSlot4360(), slot, characterSlots[slot], ReadNativeWallet(slot)));
            }
            knownSlot = slot; SlotConfirmed = true; unresolvedSlotLogged = false; return slot;
        }

        private static int ReadNativeWallet(int slot)
        {
            OutputArgument output = new OutputArgument();
            int hash = Function.Call<int>(Hash.GET_HASH_KEY, characterSlots[slot]);
            // A failed stat read gives 0, and negative stored values are raised to 0.
            return Function.Call<bool>(Hash.STAT_GET_INT, hash, output, -1)
                ? Math.Max(0, output.GetResult<int>()) : 0;
        }
    }
}
