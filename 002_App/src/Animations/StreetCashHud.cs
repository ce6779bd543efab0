using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime.Economy;
using Localization;
using Support;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Native;
using Control = GTA.Control;
using Function = GTA.Native.Function;

namespace Animations
{
    /// <summary>
    /// Small native-text HUD for the player's Street Cash balance, kept in sync through <see cref="PlayerWalletUtils"/>.
    ///
    /// While Street Cash is in use the native cash HUD is switched off and this readout shows for a few seconds after the balance
    /// changes or while the multiplayer-info control is held. Otherwise the native cash HUD is left on and only the faction lines are drawn.
    ///
    /// When the player belongs to a player-founded faction, that faction's treasury is drawn below the cash line, and a short-lived line
    /// under it states how much the treasury just moved and why.
    /// </summary>
    internal sealed class StreetCashHud
    {
        /// <summary>
        /// Time a balance or treasury change keeps the readout up, in game-time milliseconds; both
        /// delta timers are set to now plus this.
        /// </summary>
        private const int VisibleMilliseconds = 4000;
        /// <summary>
        /// Held multiplayer-info control keeps the readout up at least this long past the current
        /// frame, refreshed each frame while held.
        /// </summary>
        private const int MoneyMiniGameThreatHoldMilliseconds = 2500;
        private const int HudComponentCash = 3;
        private const int HudComponentCashChange = 13;
        /// <summary>
        /// Treasury line height when no native cash-change line sits above it.
        /// </summary>
        private const float TreasuryLineY = 0.049f;
        /// <summary>
        /// Treasury line moves down to this height when the native cash-change component is active,
        /// so the two do not overlap.
        /// </summary>
        private const float TreasuryLineYBelowCashChange = 0.086f;
        /// <summary>
        /// The delta line sits this far below the treasury line; with 0.049 that puts it at 0.086.
        /// </summary>
        private const float DeltaLineGap = 0.037f;
        private readonly Config _config;
        /// <summary>
        /// Game time until which the readout is drawn; zero or any past time hides it.
        /// </summary>
        private int _visibleUntil;
        /// <summary>
        /// True only while this class has switched the native cash HUD off, so it is switched back
        /// on once and only by this class.
        /// </summary>
        private bool _nativeOff;
        /// <summary>
        /// -1 means no baseline yet, so the first reading after a reset never counts as a change.
        /// </summary>
        private int _lastCash = -1;
        /// <summary>
        /// -1 means no baseline or no treasury to show; a change is only reported between two
        /// readings that are both 0 or above.
        /// </summary>
        private int _lastFactionMoney = -1;
        private int _factionDelta;
        /// <summary>The reason shown next to the treasury change, captured when the change is noticed.</summary>
        private string _factionDeltaLabel;
        private int _factionDeltaUntil;
        /// <summary>
        /// Static so callers can queue a label without a HUD instance; consumed by the next
        /// detected treasury change.
        /// </summary>
        private static string _pendingEarningLabel;

        public StreetCashHud(Config config)
        {
            _config = config;
        }

        /// <summary>Queues the reason label for the next treasury change. Called right before the money is added.
        /// Null / blank clears it, so the default wording is used.</summary>
        public static void QueueNote(string label)
        {
            // Null or blank stores null, which makes the next change fall back to the gain or loss
            // wording.
            _pendingEarningLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        }

        /// <summary>
        /// Consumes the queued label, so one queue applies to one change only. A zero delta picks
        /// the gain wording.
        /// </summary>
        private string FactionDeltaSuffix(int delta)
        {
            string pending = _pendingEarningLabel;
            _pendingEarningLabel = null;
            if (!string.IsNullOrWhiteSpace(pending))
            {
                return pending;
            }
            return delta >= 0
                ? LocalizationUtils.Pick(StringTable.afq(), StringTable.afR(), _config?.Language)
                : LocalizationUtils.Pick(StringTable.afr(), StringTable.afS(), _config?.Language);
        }

        /// <summary>Call once per game frame while InteractV is running.</summary>
        public void Update()
        {
            // Without config nothing is drawn and the native cash HUD is left as it is.
            if (_config == null) { return; }
            // Disabling resets every baseline so that on re-enable the first reading sets a
            // baseline instead of a bogus change.
            if (!_config.ModEnabled) { RestoreNativeHud(); _visibleUntil = 0; _lastCash = -1; _lastFactionMoney = -1; _factionDelta = 0; _factionDeltaUntil = 0; _factionDeltaLabel = null; _pendingEarningLabel = null; return; }
            if (!_config.StreetCashHudEnabled) { RestoreNativeHud(); _visibleUntil = 0; _lastCash = -1; _lastFactionMoney = -1; _factionDelta = 0; _factionDeltaUntil = 0; _factionDeltaLabel = null; _pendingEarningLabel = null; return; }
            // Reconcile before reading so the balance compared with the last frame is current.
            PlayerWalletUtils.TryReconcileWithGameWallet();
            int cash = PlayerWalletUtils.GetMoney();
            int now = Game.GameTime;
            // A change from 500 to 650 at game time 10000 keeps the readout up until 14000.
            if (_lastCash >= 0 && cash != _lastCash) { _visibleUntil = now + VisibleMilliseconds; }
            _lastCash = cash;
            if (!_config.StreetCashFactionTreasuryEnabled)
            {
                // With the treasury off, drop its baseline and any queued label so turning it back
                // on does not report a stale change.
                _lastFactionMoney = -1;
                _factionDelta = 0;
                _factionDeltaUntil = 0;
                _factionDeltaLabel = null;
                _pendingEarningLabel = null;
            }
            else
            {
                int faction = FactionMoney(_config);
                if (_lastFactionMoney >= 0 && faction >= 0 && faction != _lastFactionMoney)
                {
                    // Treasury 1200 then 900 gives a delta of -300, shown in the loss colour.
                    _factionDelta = faction - _lastFactionMoney;
                    _factionDeltaLabel = FactionDeltaSuffix(_factionDelta);
                    _factionDeltaUntil = now + VisibleMilliseconds;
                    // The delta line should show as soon as the change is noticed, even if the wallet line's timer has just expired.
                    _visibleUntil = System.Math.Max(_visibleUntil, now + VisibleMilliseconds);
                }
                // Stored even when -1, so leaving a faction and then founding one starts from a
                // fresh baseline.
                _lastFactionMoney = faction;
            }

            if (Game.IsControlPressed(Control.MultiplayerInfo)) { _visibleUntil = System.Math.Max(_visibleUntil, now + MoneyMiniGameThreatHoldMilliseconds); }

            // Native cash mode: this class draws its own cash line only when the native one is
            // hidden, and the treasury line only while the readout timer runs or the native cash
            // HUD is active.
            if (!PlayerWalletUtils.UsingStreetCash)
            {
                RestoreNativeHud();
                bool nativeCashShown = Function.Call<bool>(Hash.IS_HUD_COMPONENT_ACTIVE, HudComponentCash);
                // With the native cash HUD active, the faction lines are drawn every frame
                // regardless of the timer.
                if (now >= _visibleUntil && !nativeCashShown) { return; }
                float treasuryY = TreasuryLineY;
                if (nativeCashShown)
                {
                    if (Function.Call<bool>(Hash.IS_HUD_COMPONENT_ACTIVE, HudComponentCashChange)) { treasuryY = TreasuryLineYBelowCashChange; }
                }
                else { DrawCash(cash); }
                DrawFactionTreasury(treasuryY);
                return;
            }

            // The native cash HUD is switched off once, on the first Street Cash frame, not every
            // frame.
            if (!_nativeOff)
            {
                Function.Call(Hash.DISPLAY_CASH, false);
                _nativeOff = true;
            }
            if (now >= _visibleUntil) { return; }
            DrawCash(cash);
            DrawFactionTreasury(TreasuryLineY);
        }

        private void RestoreNativeHud()
        {
            if (!_nativeOff) { return; }
            Function.Call(Hash.DISPLAY_CASH, true);
            _nativeOff = false;
        }

        private void DrawFactionTreasury(float y)
        {
            // The treasury lookup repeats here so drawing does not rely on the value cached by
            // Update.
            if (!_config.StreetCashFactionTreasuryEnabled) { return; }
            FactionEconomyService service = FactionEconomyService.Active;
            if (service == null || !service.IsEnabled) { return; }
            // First faction the query yields other than None and Civil; Civil is the no-faction
            // value.
            GangId playerGang = PedQuery.GetPlayerGangs(_config).FirstOrDefault(g => g != GangId.None && g != GangId.Civil);
            if (playerGang.IsNone) { return; }
            int money = service.GetFactionMoney(playerGang.Ref);
            DrawLine(LocalizationUtils.Pick(StringTable.Rh(), StringTable.abX(), _config?.Language) + StringTable.afs() + money.ToString(StringTable.Gk(), CultureInfo.InvariantCulture), y, 214, 180, 76, 0.46f);
            // The delta line disappears on its own timer even while the readout stays visible.
            if (_factionDelta != 0 && Game.GameTime < _factionDeltaUntil)
            {
                DrawExplainedDelta(y + DeltaLineGap);
            }
        }

        private void DrawExplainedDelta(float y)
        {
            string amount = (_factionDelta > 0 ? StringTable.aft() : StringTable.afT()) + System.Math.Abs(_factionDelta).ToString(StringTable.Gk(), CultureInfo.InvariantCulture);
            string line = string.IsNullOrWhiteSpace(_factionDeltaLabel) ? amount : _factionDeltaLabel + StringTable.Hr() + amount;
            // Losses draw red (214,76,76), gains green (114,204,114), the same green as the cash
            // line.
            DrawLine(line, y, _factionDelta < 0 ? 214 : 114, _factionDelta < 0 ? 76 : 204, _factionDelta < 0 ? 76 : 114, 0.38f);
        }

        private static void DrawLine(string text, float y, int r, int g, int b, float textScale)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 0f, textScale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, 255);
            Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            // Right-justified text needs a wrap end point; 0.988 is the right edge all lines align
            // to.
            Function.Call(Hash.SET_TEXT_WRAP, 0f, 0.988f);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, 0f, y);
        }

        private void DrawCash(int cash)
        {
            string text = LocalizationUtils.Pick(StringTable.afU(), StringTable.afu(), _config?.Language) + StringTable.afs() + cash.ToString(StringTable.Gk(), CultureInfo.InvariantCulture);
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 0f, 0.6f);
            Function.Call(Hash.SET_TEXT_COLOUR, 114, 204, 114, 255);
            Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.SET_TEXT_WRAP, 0f, 0.988f);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            // The cash line is always at the top, above both treasury heights.
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, 0f, 0.012f);
        }

        /// <summary>
        /// Returns -1 when the economy service is absent or off, or when the player has no founded
        /// faction.
        /// </summary>
        private static int FactionMoney(Config config)
        {
            FactionEconomyService service = FactionEconomyService.Active;
            if (service == null || !service.IsEnabled) { return -1; }
            // Civil is the no-faction value; only a player-founded faction's own treasury is shown.
            GangId playerGang = PedQuery.GetPlayerGangs(config).FirstOrDefault(g => g != GangId.None && g != GangId.Civil);
            return playerGang.IsNone ? -1 : service.GetFactionMoney(playerGang.Ref);
        }
    }
}
