/*
 * Runs a phone-driven conquest proposal as a small state machine: Tick scans for a rival spot
 * while Idle, watches player eligibility while Pending and waits out the briefing while Scheduled
 * before moving to Engaged. The phone session then calls back with a chosen method or a decline,
 * and the chosen method is priced, paid and launched through the registry. When the session does
 * not ask before operations, the scan skips the phone steps and dispatches reinforcements
 * directly. Every transition back to Idle releases the claim taken on the registry when the
 * proposal began, and several also start the cooldown.
 */
using System;
using System.Collections.Generic;
using App.Reporting;
using GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime.Economy;
using InteractV.UI;
using Localization;

namespace Support
{
    /// <summary>
    /// Offers the player's gang a conquest of a rival spot through the phone.
    /// The arrival strategy is drawn from the gang profile's Strategies list,
    /// keyed by the conquest event's "operation" field (or its name), weighted by
    /// each entry's Weight. The operation is paid from the faction's funds and
    /// refunded when it cannot be launched.
    /// </summary>
    internal sealed class ConquestProposalController
    {
        private readonly Config _config;
        private readonly GangRegistry _registry;
        private readonly Random _random = new Random();

        /// <summary>
        /// Phone session; null until AttachSession and again after ReleaseSession, and CanPropose
        /// refuses to start a proposal without one.
        /// </summary>
        private PhoneOperationController _offer;
        private ProposalState _phase;
        /// <summary>
        /// Target of the running proposal, set by the scan on the direct-dispatch path or by
        /// TryStartProposal, and read by the launch and the briefing.
        /// </summary>
        private GangRegistry.ConquestTarget _current;
        /// <summary>
        /// Game time of the next scan; at construction it holds the end of the startup delay.
        /// </summary>
        private int _nextScanAt;
        /// <summary>
        /// Game time before which the scan proposes nothing.
        /// </summary>
        private int _cooldownUntil;
        /// <summary>
        /// Game time at which the briefing ends and Tick engages.
        /// </summary>
        private int _resolveAt;

        /// <summary>
        /// Reinforcing is set only in DispatchReinforcements, right before it calls OnMethodChosen.
        /// </summary>
        private enum ProposalState { Idle, Pending, Scheduled, Engaged, Reinforcing }

        public ConquestProposalController(Config config, GangRegistry registry)
        {
            _config = config;
            _registry = registry;
            // No proposal may appear until the session has run for the configured startup delay.
            _nextScanAt = Game.GameTime + Math.Max(0, config.PhoneConquestProposalStartupDelayMs);
            // The cooldown starts at construction time, so it does not hold back the first scan;
            // only the startup delay does.
            _cooldownUntil = Game.GameTime;
            DebugUtils.Log(config, string.Format(
                StringTable.TextSlot4622(),
                config.PhoneConquestProposalStartupDelayMs / 1000));
        }

        /// <summary>The phone session that presents the proposal.</summary>
        public void AttachSession(PhoneOperationController offer)
        {
            _offer = offer;
        }

        /// <summary>Whether a conquest proposal is waiting to be opened.</summary>
        public bool IsPending()
        {
            return _phase == ProposalState.Pending;
        }

        /// <summary>Whether a proposal is in any state other than idle.</summary>
        public bool IsBusy()
        {
            return _phase != ProposalState.Idle;
        }

        /// <summary>Whether the proposal is engaged and the phone has it ready.</summary>
        public bool IsEngaged()
        {
            // Engaged alone is not enough: the phone must also report the proposal ready, and with
            // no session this is false.
            return _phase == ProposalState.Engaged && (_offer?.IsProposalReady() ?? false);
        }

        public void Tick()
        {
            // Without config or registry the controller stays in whatever phase it is in.
            if (_config == null || _registry == null)
            {
                return;
            }

            // Engaged and Reinforcing do nothing here; they leave through the phone callbacks,
            // FinishEngagement, AbandonProposal or ReleaseSession.
            switch (_phase)
            {
                case ProposalState.Idle:
                    TickScan();
                    break;
                case ProposalState.Pending:
                    TickPending();
                    break;
                case ProposalState.Scheduled:
                    if (Game.GameTime >= _resolveAt)
                    {
                        Engage();
                    }
                    break;
            }
        }

        private void TickScan()
        {
            int now = Game.GameTime;
            if (now < _nextScanAt)
            {
                return;
            }

            // The next scan is scheduled before the other checks, so a scan refused by cooldown,
            // block or eligibility still waits a full interval.
            _nextScanAt = now + _config.PhoneConquestProposalScanIntervalMs;
            if (now < _cooldownUntil)
            {
                return;
            }

            if (_registry.IsProposalBlocked(now, out _))
            {
                return;
            }

            if (!CanPropose())
            {
                return;
            }

            if (!_registry.TryGetConquestTarget(out GangRegistry.ConquestTarget target))
            {
                return;
            }

            // Claims the proposal slot on the registry; each later transition back to Idle
            // releases it.
            _registry.ClaimProposal();
            // With no phone session, or one that does not ask before operations, reinforcements
            // go out at once and no notification is shown.
            if (_offer == null || !_offer.ShouldAskBeforeOperations())
            {
                _current = target;
                DebugUtils.Log(_config, StringTable.TextSlot4623() + target.SpotName
                    + StringTable.TextSlot4624() + target.OwnerName + StringTable.TextSlot4625());
                DispatchReinforcements();
                return;
            }

            // Pending lasts until TryStartProposal is called or the player stops being eligible.
            _phase = ProposalState.Pending;
            _offer.ShowConquestNotification();
            DebugUtils.Log(_config, StringTable.TextSlot4626() + target.SpotName
                + StringTable.TextSlot4624() + target.OwnerName + StringTable.TextSlot3962()
                + string.Format(StringTable.TextSlot4627(), target.DefenderCount, target.Detail ?? StringTable.TextSlot104()));
        }

        private void TickPending()
        {
            // A player who dies, becomes occupied or loses the gang affiliation while the
            // notification is waiting cancels it without a cooldown.
            if (!IsPlayerEligible())
            {
                CancelProposal(StringTable.TextSlot4628());
            }
        }

        public bool TryStartProposal()
        {
            if (_phase != ProposalState.Pending)
            {
                return false;
            }

            // The target is fetched again because the one found at scan time may no longer apply;
            // with none left the proposal ends with a cooldown and no briefing.
            if (!_registry.TryGetConquestTarget(out _current))
            {
                DebugUtils.Log(_config, StringTable.TextSlot4629());
                _phase = ProposalState.Idle;
                _cooldownUntil = Game.GameTime + _config.PhoneConquestProposalCooldownMs;
                _registry.ReleaseProposal(StringTable.TextSlot4630());
                return false;
            }

            // The briefing length becomes the Scheduled delay; Tick calls Engage once it has
            // passed.
            _resolveAt = Game.GameTime + ShowBriefing();
            _phase = ProposalState.Scheduled;
            return true;
        }

        /// <summary>
        /// Ends any non-idle proposal with the cooldown, whatever stage it has reached.
        /// </summary>
        public void AbandonProposal()
        {
            if (!IsBusy())
            {
                return;
            }

            DebugUtils.Log(_config, StringTable.TextSlot4631());
            CompleteProposal();
        }

        /// <summary>
        /// Only an Engaged proposal completes with a cooldown; from any other stage the proposal is
        /// cancelled, which skips the cooldown.
        /// </summary>
        public void FinishEngagement()
        {
            if (_phase == ProposalState.Engaged)
            {
                CompleteProposal();
                return;
            }

            CancelProposal(StringTable.TextSlot4632());
        }

        /// <summary>
        /// Cancels a running proposal without starting the cooldown, then always detaches the
        /// session, so no new proposal can begin until AttachSession is called again.
        /// </summary>
        public void ReleaseSession()
        {
            if (IsBusy())
            {
                _offer?.CancelProposal();
                _phase = ProposalState.Idle;
                _current = null;
                _registry.ReleaseProposal(StringTable.TextSlot4633());
                DebugUtils.Log(_config, StringTable.TextSlot4634());
            }

            _offer = null;
        }

        private bool CanPropose()
        {
            if (!IsPlayerEligible())
            {
                return false;
            }

            if (_offer == null)
            {
                return false;
            }

            // No proposal is started over a call or another proposal already on the phone.
            if (_offer.IsCallActive() || _offer.IsProposalActive())
            {
                return false;
            }

            return true;
        }

        private bool IsPlayerEligible()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }

            if (PedQuery.IsPlayerOccupied())
            {
                return false;
            }

            // A player not affiliated with a gang is never eligible.
            return GetPlayerGang() != GangId.None;
        }

        /// <summary>The first non-Civil gang the player is affiliated with, when the
        /// player's group type is a gang.</summary>
        private GangId GetPlayerGang()
        {
            // Affiliations are ignored unless the player's group type is gang, compared without
            // regard to case.
            if (_config == null || !string.Equals(_config.PlayerGroupType, "gang", StringComparison.OrdinalIgnoreCase))
            {
                return GangId.None;
            }

            List<GangId> affiliations = _config.PlayerGangAffiliations;
            if (affiliations == null)
            {
                return GangId.None;
            }

            // List order decides: the first entry that is neither None nor Civil wins.
            foreach (GangId gang in affiliations)
            {
                if (gang != GangId.None && gang != GangId.Civil)
                {
                    return gang;
                }
            }
            return GangId.None;
        }

        private void Engage()
        {
            if (_current == null)
            {
                CancelProposal(StringTable.TextSlot4635());
                return;
            }

            if (_offer == null)
            {
                CancelProposal(StringTable.TextSlot4636());
                return;
            }

            _phase = ProposalState.Engaged;
            // From here the phone session drives the outcome, calling OnMethodChosen with a method
            // and loadout or OnProposalDeclined.
            _offer.SubscribeProposal(OnMethodChosen, OnProposalDeclined);
        }

        private void DispatchReinforcements()
        {
            if (_current == null)
            {
                CancelProposal(StringTable.TextSlot4637());
                return;
            }

            // Marks the controller busy while the launch below runs synchronously.
            _phase = ProposalState.Reinforcing;
            GangId gang = GetPlayerGang();
            // The crew is the configured minimum, at least 1, and Math.Ceiling(men / 4), also at
            // least 1, is passed with it: a minimum of 6 men gives 2.
            int men = Math.Max(1, _config.PhoneOpReinforceMinMan);
            GangLoadout loadout = GangLoadout.Create(_config, gang, men, null,
                Math.Max(1, (int)Math.Ceiling(men / 4d)), false, false, 2, Mood.Neutral);
            OnMethodChosen(SelectConquestMethod(gang), loadout);
        }

        private ConquestMethod SelectConquestMethod(GangId gang)
        {
            GangProfile profile = null;
            // Without a gang entry in GangLoadouts the profile stays null, which later rules out
            // drive-bys and leaves no strategy list.
            if (gang != GangId.None && _config?.GangLoadouts != null
                && _config.GangLoadouts.TryGetValue(gang, out GangProfile found))
            {
                profile = found;
            }

            string key = GetStrategyKey();
            List<StrategySpec> strategies = null;
            if (profile?.Strategies != null && !string.IsNullOrWhiteSpace(key))
            {
                profile.Strategies.TryGetValue(key, out strategies);
            }

            // A missing event, key, profile or list falls back to Assault.
            if (strategies == null || strategies.Count == 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.TextSlot4638(), gang, key ?? StringTable.TextSlot815()));
                return ConquestMethod.Assault;
            }

            List<StrategySpec> eligible = new List<StrategySpec>();
            int totalWeight = 0;
            foreach (StrategySpec strategy in strategies)
            {
                // Entries whose arrival does not parse are dropped, as are drive-bys the gang has
                // no vehicle for and Conquest arrivals when the event names no arrival scenario
                // file.
                if (strategy == null || !TryParseArrival(strategy.Arrival, out ConquestMethod method))
                {
                    continue;
                }

                if (method == ConquestMethod.DriveBy && !CanDriveBy(profile))
                {
                    continue;
                }

                if (method == ConquestMethod.Conquest && !HasArrivalScenario())
                {
                    continue;
                }

                eligible.Add(strategy);
                // Weights below 1 count as 1, so every eligible entry can be drawn.
                totalWeight += Math.Max(1, strategy.Weight);
            }

            if (eligible.Count == 0)
            {
                DebugUtils.Log(_config, string.Format(StringTable.TextSlot4639(), gang, key));
                return ConquestMethod.Assault;
            }

            ConquestMethod chosen = ConquestMethod.Assault;
            // Weighted draw: with Assault weight 3 and DriveBy weight 1 the total is 4 and pick
            // falls in 0..3; values 0 to 2 choose Assault and 3 chooses DriveBy.
            int pick = _random.Next(Math.Max(1, totalWeight));
            foreach (StrategySpec strategy in eligible)
            {
                pick -= Math.Max(1, strategy.Weight);
                if (pick < 0)
                {
                    // The arrival already parsed during filtering, so this always sets chosen.
                    TryParseArrival(strategy.Arrival, out chosen);
                    break;
                }
            }

            string listed = string.Join(StringTable.TextSlot137(),
                eligible.ConvertAll(s => string.Format(StringTable.TextSlot10969(), s.Arrival, Math.Max(1, s.Weight))));
            DebugUtils.Log(_config, string.Format(StringTable.TextSlot4640(), chosen, gang, key, listed)
                + (eligible.Count == 1 ? StringTable.TextSlot4641() : StringTable.TextSlot864()));
            return chosen;
        }

        /// <summary>
        /// Trims and lowercases the arrival before comparing it with three string-table entries; an
        /// unmatched or blank value returns false with Assault in method.
        /// </summary>
        private static bool TryParseArrival(string arrival, out ConquestMethod method)
        {
            method = ConquestMethod.Assault;
            if (string.IsNullOrWhiteSpace(arrival))
            {
                return false;
            }

            string normalized = arrival.Trim().ToLowerInvariant();
            if (normalized == StringTable.TextSlot1988())
            {
                method = ConquestMethod.DriveBy;
                return true;
            }

            if (normalized == StringTable.TextSlot377())
            {
                method = ConquestMethod.Assault;
                return true;
            }

            if (normalized == StringTable.TextSlot4642())
            {
                method = ConquestMethod.Conquest;
                return true;
            }

            return false;
        }

        private string GetStrategyKey()
        {
            EventDefinition definition = FindConquestEvent();
            if (definition == null)
            {
                return null;
            }

            // A non-blank Operation, trimmed, takes precedence over the event's name.
            if (!string.IsNullOrWhiteSpace(definition.Operation))
            {
                return definition.Operation.Trim();
            }

            return definition.Name;
        }

        /// <summary>
        /// The configured conquest event is tried first, then the fallback event.
        /// </summary>
        private EventDefinition FindConquestEvent()
        {
            EventDefinition definition = FindEvent(_config?.PhoneConquestEventName);
            if (definition == null)
            {
                definition = FindEvent(_config?.PhoneConquestFallbackEventName);
            }
            return definition;
        }

        private EventDefinition FindEvent(string name)
        {
            if (_config?.Events == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // First match by name ignoring case; null entries are skipped through the
            // null-conditional.
            return _config.Events.Find(e => string.Equals(e?.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private bool HasArrivalScenario()
        {
            EventDefinition definition = FindConquestEvent();
            return definition != null && !string.IsNullOrWhiteSpace(definition.ArrivalScenarioFile);
        }

        private bool CanDriveBy(GangProfile profile)
        {
            if (profile == null)
            {
                return false;
            }

            // A drive-by vehicle found by the registry is enough; otherwise the profile's plain
            // vehicle list is wrapped in a temporary class and that class decides.
            if (_registry.FindDriveByVehicle(profile, true) != null)
            {
                return true;
            }

            if (profile.Vehicles == null || profile.Vehicles.Count == 0)
            {
                return false;
            }

            VehicleClassSpec spec = new VehicleClassSpec { Name = StringTable.TextSlot4643() };
            spec.Models.AddRange(profile.Vehicles);
            return spec.CanDriveBy();
        }

        private void OnMethodChosen(ConquestMethod method, GangLoadout loadout)
        {
            // With no target or no loadout the call is ignored and the phase stays as it was.
            if (_current == null || loadout == null)
            {
                return;
            }

            // A player busy with something else cancels the proposal before anything is charged.
            if (PedQuery.IsPlayerOccupied())
            {
                CancelProposal(StringTable.TextSlot4644());
                return;
            }

            GangId gang = GetPlayerGang();
            // The loadout's LoadoutId is what gets charged as the operation cost.
            int operationCost = loadout.LoadoutId;
            bool launched = false;
            // A failed payment shows a message and skips the launch, leaving launched false; a
            // failed launch refunds the charge.
            if (!TrySpend(gang, operationCost))
            {
                NotificationHelper.ShowLocalizedMessage(_config, StringTable.TextSlot4645(), StringTable.TextSlot4646(), 4000);
            }
            else
            {
                launched = LaunchOperation(gang, method, loadout);
                if (!launched)
                {
                    Refund(gang, operationCost);
                }
                else
                {
                    _offer?.PlayConquestSpeech(method, operationCost);
                }
            }

            // Whatever the outcome, the proposal returns to Idle with the cooldown and the
            // registry claim is released with a reason chosen by launched.
            _phase = ProposalState.Idle;
            _current = null;
            _cooldownUntil = Game.GameTime + _config.PhoneConquestProposalCooldownMs;
            _registry.ReleaseProposal(launched ? StringTable.TextSlot4648() : StringTable.TextSlot4647());
            // The call is only ended when one is active.
            if (_offer != null && _offer.IsCallActive())
            {
                _offer.EndCallSession();
            }

            DebugUtils.Log(_config, string.Format(StringTable.TextSlot4649(), method, loadout.ItemCount, loadout.Label ?? StringTable.TextSlot4650())
                + string.Format(StringTable.TextSlot4651(), operationCost, launched));
        }

        private bool LaunchOperation(GangId gang, ConquestMethod method, GangLoadout loadout)
        {
            if (_current == null || gang == GangId.None)
            {
                return false;
            }

            // Conquest, and any method other than Assault and DriveBy, goes through LaunchConquest
            // with the loadout's item count and label.
            switch (method)
            {
                case ConquestMethod.Assault:
                    return _registry.LaunchAssault(gang, _current.SpotId, _current.Location, loadout);
                case ConquestMethod.DriveBy:
                    return _registry.LaunchDriveBy(gang, _current.SpotId, _current.Location, loadout);
                default:
                    return _registry.LaunchConquest(gang, _current.SpotId, _current.Location, loadout.ItemCount, loadout.Label, loadout);
            }
        }

        /// <summary>Charge <paramref name="amount"/> to the faction's wallet; true
        /// on payment or when no economy is running.</summary>
        private bool TrySpend(GangId faction, int amount)
        {
            // Zero or negative amounts cost nothing and never touch the economy.
            if (amount <= 0)
            {
                return true;
            }

            return FactionEconomyService.Active?.TrySpend(faction.Ref, amount) ?? true;
        }

        private void Refund(GangId faction, int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            // With no active economy nothing is credited, matching TrySpend charging nothing in
            // that case.
            FactionEconomyService.Active?.Credit(faction.Ref, amount);
        }

        private void OnProposalDeclined()
        {
            DebugUtils.Log(_config, StringTable.TextSlot4652());
            NotificationHelper.ShowLocalizedMessage(_config, StringTable.TextSlot4653(), StringTable.TextSlot4654(), 3500);
            // A declined proposal resets with the cooldown and ends the call unconditionally.
            _phase = ProposalState.Idle;
            _current = null;
            _cooldownUntil = Game.GameTime + _config.PhoneConquestProposalCooldownMs;
            _registry.ReleaseProposal(StringTable.TextSlot4655());
            _offer?.EndCallSession();
        }

        private void CompleteProposal()
        {
            _phase = ProposalState.Idle;
            _current = null;
            _cooldownUntil = Game.GameTime + _config.PhoneConquestProposalCooldownMs;
            _registry.ReleaseProposal(StringTable.TextSlot4656());
            _offer?.EndCallSession();
        }

        private void CancelProposal(string reason)
        {
            // Unlike CompleteProposal, cancelling leaves _cooldownUntil untouched, so the next
            // proposal is held back only by the scan interval; it also withdraws the proposal on
            // the phone.
            DebugUtils.Log(_config, StringTable.TextSlot4657() + reason + StringTable.TextSlot816());
            _offer?.CancelProposal();
            _phase = ProposalState.Idle;
            _current = null;
            _registry.ReleaseProposal(StringTable.TextSlot4658());
            _offer?.EndCallSession();
        }

        /// <summary>Shows the briefing and returns how long it stays on screen.</summary>
        private int ShowBriefing()
        {
            if (_current == null)
            {
                // With no target a bare 4000 ms delay is returned and nothing is shown.
                return 4000;
            }

            // Both language variants are built and LocalizationUtils.Pick chooses between them
            // using the configured language.
            string text = LocalizationUtils.Pick(
                BuildBriefing(StringTable.TextSlot1210()),
                BuildBriefing(StringTable.TextSlot1158()),
                _config?.Language);
            // Display time grows 80 ms per character with a 4000 ms floor: 30 characters stay 4000
            // ms, 120 characters stay 9600 ms.
            int duration = Math.Max(4000, text.Length * 80);
            NotificationHelper.ShowMessage(text, duration);
            return duration;
        }

        private string BuildBriefing(string language)
        {
            // The language argument selects between two sets of string-table fragments.
            bool secondLanguage = string.Equals(language, StringTable.TextSlot1158(), StringComparison.OrdinalIgnoreCase);
            string owner = _current.OwnerName ?? StringTable.TextSlot864();
            string spot = _current.SpotName ?? StringTable.TextSlot1151();
            string detail = _current.Detail;
            // A zero or negative defender count is left out of the text.
            string defenders = _current.DefenderCount > 0 ? _current.DefenderCount.ToString() : null;

            string head = secondLanguage
                ? StringTable.TextSlot4659() + owner + StringTable.TextSlot4660() + spot
                : StringTable.TextSlot4664() + owner + StringTable.TextSlot4665() + spot;

            // Four shapes result: with or without the detail text, each with or without the
            // defender count.
            if (string.IsNullOrWhiteSpace(detail))
            {
                if (defenders == null)
                {
                    return head + (secondLanguage ? StringTable.TextSlot4661() : StringTable.TextSlot4666());
                }

                return head + (secondLanguage ? StringTable.TextSlot4662() : StringTable.TextSlot4667())
                    + defenders + (secondLanguage ? StringTable.TextSlot4663() : StringTable.TextSlot4668());
            }

            string withDetail = head + (secondLanguage ? StringTable.TextSlot4669() : StringTable.TextSlot4672()) + detail;
            if (defenders == null)
            {
                return withDetail + (secondLanguage ? StringTable.TextSlot4670() : StringTable.TextSlot4673());
            }

            return withDetail + (secondLanguage ? StringTable.TextSlot4671() : StringTable.TextSlot4674())
                + defenders + (secondLanguage ? StringTable.TextSlot4663() : StringTable.TextSlot4668());
        }
    }
}
