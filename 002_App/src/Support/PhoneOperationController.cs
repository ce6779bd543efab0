/*
 * Runs a gang lieutenant contact on the iFruit phone and turns phone calls into paid gang
 * operations. The player can call the contact to open the conquest menu or a proposal. Other code
 * can also make the contact ring with a pending operation or assignment, which is dispatched once
 * the timed speech is ready. Every launch follows the same order: check the gang, take faction
 * funds or wallet cash, launch through GangRegistry, refund if the launch fails, record history,
 * then set a cooldown. TickCallFrame has to run every frame to drive the phone, the menus, the
 * schedule host, the call guard, pending dispatch and timed call closing. The state shared across
 * all of these is the call flags, the pending fields and the SMS buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ActionDispatch;
using Animations;
using App.PhoneSettings;
using App.Reporting;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using iFruitAddon2;
using InteractV.ConquestMatch;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using InteractV.UI;
using Function = GTA.Native.Function;

namespace Support
{
    /// <summary>
    /// Owns the single lieutenant contact and the whole life of its calls. Dispose unhooks the
    /// contact and removes it from the phone, and TickCallFrame calls Dispose itself when the
    /// player no longer has a gang.
    /// </summary>
    internal sealed class PhoneOperationController : IDisposable
    {
        private readonly Config _cfg;
        private readonly GangRegistry _registry;
        private readonly PhoneConquestMenu _menu;
        private readonly TimedSpeech _dial;
        /// <summary>
        /// Receives BeginOutgoing, Suppress, Update and Release calls, so it is told when a call is
        /// placed, skipped or finished.
        /// </summary>
        private readonly PlayerCallState _incomingCallGuard;
        private CustomiFruit _phone;
        private iFruitContact _contact;
        /// <summary>
        /// Found by reflection, including non-public members. It is null when iFruitContact has no
        /// such property, and SetIdleIcon then does nothing.
        /// </summary>
        private readonly PropertyInfo _idleIcon;
        /// <summary>
        /// These four fields are game-time deadlines in milliseconds. Reinforce, DriveBy and
        /// Assault each have their own field, and RideAlong and any other operation share
        /// _driveByPickupCooldownUntilMs through the default branches.
        /// </summary>
        private int _cooldownUntilMs;
        private int _driveByCooldownUntilMs;
        private int _assaultCooldownUntilMs;
        private int _driveByPickupCooldownUntilMs;
        private readonly ScheduleHost _scheduleHost;
        private readonly TerritoryResolver _territories;
        private bool _disposed;
        private bool _callActive;
        private bool _menuWasVisible;
        private ConquestProposalController _proposalController;
        /// <summary>
        /// A non-null _pendingOperation or _pendingAssignment is what marks a call as pending.
        /// _pendingOp and _pendingIsConquest are only read while _pendingOperation is set, so
        /// ResetCall leaves them alone.
        /// </summary>
        private LieutenantOperation _pendingOp;
        private GangLoadout _pendingOperation;
        private GangAssignment _pendingAssignment;
        private bool _pendingIsConquest;
        /// <summary>
        /// While this is true, SendSms stores text in _bufferedMessage instead of queueing it. A
        /// later message overwrites an earlier one, so only the last reply of a dispatch gets
        /// spoken.
        /// </summary>
        private bool _dispatchingPending;
        private string _bufferedMessage;
        /// <summary>
        /// Game time at which the current call is closed automatically. Zero means no close is
        /// scheduled.
        /// </summary>
        private int _closeCallAtMs;

        /// <summary>
        /// The order matters: the schedule host is prepared and reserves its slot before the phone
        /// and contact exist, and Apply runs only after _contact is assigned. Apply's SetIdleIcon
        /// callback does nothing while _contact is null.
        /// </summary>
        public PhoneOperationController(Config cfg, GangRegistry registry)
        {
            _cfg = cfg;
            _registry = registry;
            _menu = new PhoneConquestMenu(cfg, this);
            // The first lambda tells TimedSpeech whether it may proceed, by calling a native
            // function. The second lambda shows each line on screen for the given duration.
            _dial = new TimedSpeech(
                () => Function.Call<bool>((Hash)0x7984C03AA5CC2F41),
                (text, duration) => NotificationHelper.ShowMessage(text, duration));
            _incomingCallGuard = new PlayerCallState(LogHost);
            _idleIcon = typeof(iFruitContact).GetProperty("IdleIcon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _territories = new TerritoryResolver(cfg);
            _scheduleHost = new ScheduleHost(GetIfruitStartIndex, SetIdleIcon, GetContactCount, LogSchedule);
            // The sender name is fixed here for the contact's display name. Later SMS calls
            // resolve it again from the current gang.
            var handle = ResolveSenderName();
            _scheduleHost.Prepare();
            _scheduleHost.Reserve();
            _phone = new CustomiFruit();
            _contact = new iFruitContact(handle)
            {
                DialTimeout = _cfg.PhoneReinforceDialTimeoutMs,
                Active = true,
                Icon = new ContactIcon(ResolveNotifyIcon())
            };
            _scheduleHost.Apply();
            _contact.Answered += OnAnswered;
            _phone.Contacts.Add(_contact);
            _menu.Initialize(handle);
            var gang = GetNativeGang();
            // The faction vehicle loadout is applied only for a real gang, never for None or
            // Civil.
            if (gang != GangId.None && gang != GangId.Civil)
            {FactionVehicleStore.ApplyGangLoadout(_cfg, gang);}
            DebugUtils.Log(_cfg, "PhoneReinforceRuntime initialised with phone contact " + handle);
        }

        /// <summary>
        /// True while any menu of the phone menu is showing. Several entry points treat this as
        /// "busy" and refuse to start a new call.
        /// </summary>
        public bool IsProposalActive() => _menu != null && _menu.IsAnyMenuVisible();

        public void RefreshProposal()
        {
            _menu?.Close();
        }

        public bool IsCallActive() => _callActive;

        /// <summary>
        /// Refuses with false when anything else is in flight: disposal, a missing contact, an
        /// existing pending request, an active call or an open menu. If the player is fighting,
        /// nothing rings: the guard is suppressed and the operation is dispatched at once with
        /// SMS-style replies. True is returned even if that dispatch fails.
        /// </summary>
        public bool RequestOperationCall(LieutenantOperation op, bool isConquest, GangLoadout operation)
        {
            if (_disposed || operation == null || _contact == null || _pendingOperation != null || _pendingAssignment != null || _callActive || IsProposalActive())
            {return false;}
            var player = Game.Player?.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {return false;}
            if (IsEngaged(player))
            {
                _incomingCallGuard.Suppress();
                var deferred = TryStartInternal(op, isConquest, operation);
                DebugUtils.Log(_cfg, $"Player engaged, lieutenant defensive call queued as incoming: {op}, conquest={isConquest}." + $" dispatch={deferred}.");
                return true;
            }
            _pendingOp = op; _pendingIsConquest = isConquest; _pendingOperation = operation;
            // The dial timer is cleared and the guard is told an outgoing call starts before the
            // contact rings. OnAnswered later finds the pending fields set and takes the
            // confirmation branch.
            _dial.Reset(); _incomingCallGuard.BeginOutgoing();
            var dialTimeout = _contact.DialTimeout;
            // DialTimeout is set to zero only for this Call() and then restored, so the configured
            // value still applies to calls the player places.
            _contact.DialTimeout = 0;
            _contact.Call();
            _contact.DialTimeout = dialTimeout;
            DebugUtils.Log(_cfg, $"Player boss call directed to lieutenant: {op}, conquest={isConquest}." + $" members={operation.ItemCount}.");
            return true;
        }

        /// <summary>
        /// Any of combat, melee or shooting counts as engaged. In that state calls are handled
        /// without ringing the phone.
        /// </summary>
        private static bool IsEngaged(Ped player)
        {
            return player.IsInCombat || player.IsInMeleeCombat || player.IsShooting;
        }

        private bool TryStartInternal(LieutenantOperation op, bool isConquest, GangLoadout operation)
        {
            if (operation == null)
            {return false;}
            // Clearing the dispatch flag makes SendSms queue messages straight away instead of
            // buffering them for a spoken reply.
            _dispatchingPending = false;
            _bufferedMessage = null;
            if (isConquest)
            {return TryExecuteConquest(operation, LieutenantPayer.Faction, true);}
            return TryStartOperation(op, operation, LieutenantPayer.Faction, true);
        }

        public bool IsFactionEconomyEnabled => FactionEconomyService.Active?.IsEnabled ?? false;

        /// <summary>
        /// Returns 0 when the player has no real gang or no economy service is active.
        /// </summary>
        public int GetFactionFunds()
        {
            var gang = GetNativeGang();
            if (gang == GangId.None || gang == GangId.Civil)
            {return 0;}
            return FactionEconomyService.Active?.GetFactionMoney(gang.Ref) ?? 0;
        }

        public int GetPlayerWallet()
        {
            return PlayerWalletUtils.GetMoney();
        }

        public bool TryResolveTerritory(out string territory)
        {
            return _territories.TryResolve(GetNativeGang(), out territory);
        }

        /// <summary>
        /// Never negative. For example, a deadline of 12000 with GameTime at 10000 gives 2000, and
        /// any deadline already passed gives 0.
        /// </summary>
        public int GetCooldownRemaining(LieutenantOperation op)
        {
            var remaining = GetCooldownUntilMs(op) - Game.GameTime;
            if (remaining <= 0)
            {return 0;}
            return remaining;
        }

        /// <summary>
        /// Despite its name, this spawns nothing: it returns the planner's cost estimate, or 0 when
        /// the faction economy is off. A humanCount of 0 falls back to PhoneOpReinforceMinMan with
        /// a floor of 1. Every operation except Reinforce is priced with one vehicle.
        /// </summary>
        public int SpawnReinforcements(LieutenantOperation op, int humanCount)
        {
            if (!IsFactionEconomyEnabled)
            {return 0;}
            var count = humanCount > 0 ? humanCount : Math.Max(1, _cfg.PhoneOpReinforceMinMan);
            var vehicles = op != LieutenantOperation.Reinforce ? 1 : 0;
            return ReinforcementPlanner.CalculateOpCost(_cfg, GetNativeGang(), count, null, null, vehicles, false, false);
        }

        public GangId GetPlayerGang() => GetNativeGang();

        /// <summary>
        /// Checks that the loadout belongs to the player's gang, then asks the registry for a
        /// conquest target. On failure the reason goes out by SMS or as a ticker. Money is taken
        /// before TryBeginConquest and credited back to the same payer if the registry refuses.
        /// </summary>
        public bool TryExecuteConquest(GangLoadout loadout, LieutenantPayer payer, bool viaSms = false)
        {
            try
            {
                var gang = GetNativeGang();
                if (gang == GangId.None || gang == GangId.Civil)
                {return false;}
                if (loadout == null || loadout.Gang != gang)
                {return false;}
                GangRegistry.ConquestTarget target;
                GangRegistry.ConquestFailure failure;
                if (!_registry.TryFindConquestTarget(out target, out failure, false))
                {
                    DebugUtils.Log(_cfg, $"Conquest rejected: {failure}.");
                    var text = DescribeConquestFailure(failure);
                    if (viaSms) {SendSms(text);}
                    else {Notification.PostTicker(text, false, true);}
                    return false;
                }
                int humans = loadout.ItemCount;
                string label = loadout.Label;
                // The loadout's LoadoutId value is what this method charges and records as the
                // cost.
                int cost = loadout.LoadoutId;
                DebugUtils.Log(_cfg, $"Conquest proposal: humans={humans}, loadout={label ?? "none"}, gang={gang}" + $", cost={cost}, payer={payer}, target={target.Name}.");
                // TryAwardFactionMoney shows its own "not enough money" message, so this branch
                // only logs.
                if (!TryAwardFactionMoney(gang, cost, payer, viaSms))
                {
                    DebugUtils.Log(_cfg, $"Conquest rejected: {payer} cannot afford {cost}.");
                    return false;
                }
                if (!_registry.TryBeginConquest(gang, target.Area, target.Position, humans, label, loadout))
                {
                    DebugUtils.Log(_cfg, $"Conquest launch failed, refunding {cost} to {payer}.");
                    RefundFaction(gang, cost, payer);
                    if (viaSms)
                    {SendSms(LocalizationUtils.Pick("Couldn't get the crew moving.", "The crew couldn't move out.", _cfg?.Language));}
                    return false;
                }
                OperationHistory.Add(new OperationRecord
                {
                    Timestamp = DateTime.Now.Ticks,
                    Street = target.Name,
                    Zone = target.Name,
                    OpType = "Conquest",
                    Cost = cost,
                    Faction = gang
                });
                // The spend note appears only when the faction pays. Wallet payments leave no HUD
                // note.
                if (payer == LieutenantPayer.Faction)
                {PlayConquestSpeech(ConquestMethod.Conquest, cost);}
                if (viaSms)
                {SendSms(LocalizationUtils.Pick("Crew is moving on the block.", "We're heading for the block now.", _cfg?.Language));}
                // During a pending dispatch, the finally block of UpdatePendingDialog decides how
                // the call ends, so ResetCall is skipped here.
                if (!_dispatchingPending)
                {ResetCall();}
                _menu?.Close();
                return true;
            }
            catch (Exception ex)
            {
                DebugUtils.Log(_cfg, "TryExecuteConquest error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns each registry failure code into a lieutenant line. Any code not listed gets the
        /// generic takeover refusal.
        /// </summary>
        private string DescribeConquestFailure(GangRegistry.ConquestFailure failure)
        {
            switch (failure)
            {
                case GangRegistry.ConquestFailure.NoTerritory:
                    return LocalizationUtils.Pick("There's no turf near you worth taking.", "Nothing around here to take, boss.", _cfg?.Language);
                case GangRegistry.ConquestFailure.AlreadyOwned:
                    return LocalizationUtils.Pick("That block is already ours.", "We already run this block.", _cfg?.Language);
                case GangRegistry.ConquestFailure.OnCooldown:
                    return LocalizationUtils.Pick("The crew needs time before another push.", "Give the crew a moment before the next push.", _cfg?.Language);
                case GangRegistry.ConquestFailure.Busy:
                    return LocalizationUtils.Pick("We're already pushing on a block.", "A push is already underway.", _cfg?.Language);
                default:
                    return LocalizationUtils.Pick("Can't line up a takeover right now.", "No takeover possible right now.", _cfg?.Language);
            }
        }

        /// <summary>
        /// Opens the conquest menu. The menu invokes onSelected with the chosen method and loadout,
        /// or onCancelled.
        /// </summary>
        public void SubscribeProposal(Action<ConquestMethod, GangLoadout> onSelected, Action onCancelled)
        {
            _menu?.OpenConquest(onSelected, onCancelled);
        }

        public bool IsProposalReady() => _menu != null && _menu.IsConquestActive();

        public void CancelProposal()
        {
            _menu?.CloseConquest();
        }

        /// <summary>
        /// Without a menu, this falls back to the config. Auto-dispatch enabled means "don't ask".
        /// </summary>
        public bool ShouldAskBeforeOperations()
        {
            if (_menu == null)
            {return !_cfg.PhoneConquestProposalAutoDispatch;}
            return _menu.GetAskBeforeOperations();
        }

        public void SetConquestHandler(ConquestProposalController controller)
        {
            _proposalController = controller;
        }

        /// <summary>
        /// The message goes through DialogueQueue at normal priority, under the current gang's
        /// sender name and icon.
        /// </summary>
        public void ShowConquestNotification()
        {
            var sender = ResolveSenderName();
            var text = LocalizationUtils.Pick("Got a block we could take. Call me.", "Boss, there's turf up for grabs.", _cfg?.Language);
            DialogueQueue.Enqueue(sender, "Lieutenant", text, ResolveNotifyIcon(), true, DialogueQueue.MessagePriority.Normal);
            DebugUtils.Log(_cfg, "Conquest notification posted by " + sender + ".");
        }

        /// <summary>
        /// Queues a StreetCashHud note naming the kind of spend. Nothing happens for a zero or
        /// negative cost or when the economy is off. Only the drive-by label is not passed through
        /// localization.
        /// </summary>
        internal void PlayConquestSpeech(ConquestMethod method, int cost)
        {
            if (cost <= 0 || !IsFactionEconomyEnabled)
            {return;}
            string note;
            switch (method)
            {
                case ConquestMethod.DriveBy:
                    note = "Drive-by";
                    break;
                case ConquestMethod.Assault:
                    note = LocalizationUtils.Pick("Assault", "Assault team", _cfg?.Language);
                    break;
                default:
                    note = LocalizationUtils.Pick("Conquest", "Takeover", _cfg?.Language);
                    break;
            }
            StreetCashHud.QueueNote(note);
            DebugUtils.Log(_cfg, $"Faction spend noted: {note}, cost={cost}.");
        }

        /// <summary>
        /// Works like PlayConquestSpeech but keyed by operation. Reinforce and any kind not listed
        /// get the "Reinforcements" label.
        /// </summary>
        private void NotifyOperationSpent(LieutenantOperation op, int cost)
        {
            if (cost <= 0 || !IsFactionEconomyEnabled)
            {return;}
            string note;
            switch (op)
            {
                case LieutenantOperation.DriveBy:
                    note = "Drive-by";
                    break;
                case LieutenantOperation.Assault:
                    note = LocalizationUtils.Pick("Assault", "Assault team", _cfg?.Language);
                    break;
                case LieutenantOperation.RideAlong:
                    note = LocalizationUtils.Pick("Ride-along", "Pickup ride", _cfg?.Language);
                    break;
                default:
                    note = LocalizationUtils.Pick("Reinforcements", "Backup", _cfg?.Language);
                    break;
            }
            StreetCashHud.QueueNote(note);
            DebugUtils.Log(_cfg, $"Faction spend noted: {note}, cost={cost}.");
        }

        public void EndCallSession()
        {
            ResetCall();
        }

        /// <summary>
        /// Runs its checks in order: cooldown, gang, loadout ownership, player alive, charge,
        /// launch. The cooldown is set only after a successful launch, so a refused or refunded
        /// request leaves the timer as it was. A launch failure refunds the payer and explains that
        /// the crew can't reach the player.
        /// </summary>
        public bool TryStartOperation(LieutenantOperation op, GangLoadout operation, LieutenantPayer payer, bool viaSms = false)
        {
            try
            {
                if (IsLaunchCoolingDown(op))
                {
                    DebugUtils.Log(_cfg, $"Operation rejected: {op}, cooldown remaining={GetCooldownRemaining(op)}ms.");
                    ShowMessage(GetCooldownMessage(op), viaSms);
                    return false;
                }
                var gang = GetNativeGang();
                if (gang == GangId.None || gang == GangId.Civil)
                {
                    DebugUtils.Log(_cfg, $"Operation rejected: gang={gang}");
                    ShowMessage(LocalizationUtils.Pick("You need to run with a crew first.", "Join a crew before calling.", _cfg?.Language), viaSms);
                    return false;
                }
                if (operation == null || operation.Gang != gang)
                {return false;}
                var player = Game.Player.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {return false;}
                int humanCount = operation.ItemCount;
                int cost = operation.LoadoutId;
                // Funds are logged before and after the launch, which makes a charge or refund
                // visible in the debug log.
                DebugUtils.Log(_cfg, $"OnAnswered: op={op}, humanCount={humanCount}, gang={gang}, cost={cost}, payer={payer}" + $"  money before: faction={GetFactionFunds()}, wallet={GetPlayerWallet()}");
                if (!TryAwardFactionMoney(gang, cost, payer, viaSms))
                {
                    DebugUtils.Log(_cfg, $"  -> FAILED: {payer} cannot afford {cost}");
                    return false;
                }
                if (!TryLaunch(gang, player.Position, op, operation))
                {
                    DebugUtils.Log(_cfg, $"  -> REFUNDING {cost} to {payer} ({op} launch failed)");
                    RefundFaction(gang, cost, payer);
                    ShowMessage(LocalizationUtils.Pick(MatchKey.CannotReachPlayer, MatchKey.InfantryPlayerLocationBlocked, _cfg?.Language), viaSms);
                    return false;
                }
                DebugUtils.Log(_cfg, $"  -> launched {op}: humans={humanCount}, cost={cost}, payer={payer}" + $"  money after launch: faction={GetFactionFunds()}, wallet={GetPlayerWallet()}");
                OperationHistory.Add(new OperationRecord
                {
                    Timestamp = DateTime.Now.Ticks,
                    Street = PlaceNameUtils.DescribeWithZone(player.Position, MatchKey.UnknownLocation),
                    Zone = PlaceNameUtils.GetZoneName(player.Position),
                    OpType = op.ToString(),
                    Cost = cost,
                    Faction = gang
                });
                if (payer == LieutenantPayer.Faction)
                {NotifyOperationSpent(op, cost);}
                SetCooldown(op, gang);
                // In SMS mode during a pending dispatch, SendSms only buffers the line. No close
                // timer is set, because UpdatePendingDialog will play the buffered text through
                // _dial and end the call from there.
                if (viaSms)
                {
                    var line = GetDispatchLine(op);
                    SendSms(line);
                    if (!_dispatchingPending)
                    {
                        // The call stays open as long as the message is readable. For example, a
                        // 40-character line gives max(5000, 3600) = 5000 ms.
                        _closeCallAtMs = Game.GameTime + GetMessageDuration(line);
                        _menu?.Close();
                        DebugUtils.Log(_cfg, $"Call closes in {GetMessageDuration(line)}ms.");
                    }
                }
                else
                {
                    // The menu is closed before the on-screen line appears. The same duration then
                    // drives the automatic close in TickCallFrame.
                    var line = GetDispatchLine(op);
                    int duration = GetMessageDuration(line);
                    _menu?.Close();
                    NotificationHelper.ShowMessage(line, duration);
                    _closeCallAtMs = Game.GameTime + duration;
                    DebugUtils.Log(_cfg, $"Dispatch message shown, call closes in {duration}ms.");
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugUtils.Log(_cfg, "TryExecuteSuppressedOperation error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Per-frame driver. Only GangId.None triggers disposal; a Civil player keeps the
        /// controller alive. The order is fixed: subsystems update first, then pending dispatch,
        /// then dial expiry, then the timed close, and menu visibility is checked last, so it sees
        /// the state the menu had after its Tick.
        /// </summary>
        public void TickCallFrame()
        {
            if (_disposed)
            {return;}
            if (GetNativeGang() == GangId.None)
            {
                DebugUtils.Log(_cfg, "No player faction, phone operations disposed.");
                Dispose();
                return;
            }
            // Control actions are disabled one frame at a time, so these six calls must repeat on
            // every frame the menu is visible.
            if (_menu != null && _menu.IsAnyMenuVisible())
            {
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 172);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 173);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 174);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 175);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 176);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 177);
            }
            _scheduleHost.Update();
            _phone?.Update();
            _menu?.Tick();
            var player = Game.Player?.Character;
            // The guard gets the current player, whether a call is pending or the dial is still
            // active, and whether the player is fighting.
            _incomingCallGuard.Update(player, _pendingOperation != null || _pendingAssignment != null || _dial.IsActive, player != null && IsEngaged(player));
            UpdatePendingDialog();
            CheckDialExpired();
            // Fires once when the dispatch message time has passed. Zeroing the field first stops
            // it from firing again.
            if (_closeCallAtMs > 0 && Game.GameTime >= _closeCallAtMs)
            {
                _closeCallAtMs = 0;
                ResetCall();
                _menu?.Close();
                DebugUtils.Log(_cfg, "Dispatch message elapsed, call closed.");
            }
            UpdateMenuVisibility();
        }

        /// <summary>
        /// Idempotent, because _disposed is set before any cleanup. Once _contact is null,
        /// RequestOperationCall and TryStartPendingConquest refuse every request. Cleanup errors
        /// are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {return;}
            _disposed = true;

            try
            {
                _proposalController?.ReleaseSession();
                if (_contact != null)
                {
                    _contact.Answered -= OnAnswered;
                    _contact.Active = false;
                    _contact.EndCall();
                    _phone?.Contacts?.Remove(_contact);
                    _contact = null;
                }

                // The phone is closed with a zero argument, unlike the 2000 used when a call is
                // rejected in OnAnswered.
                _phone?.Close(0);
                _menu?.Close();
                LogHost("PhoneReinforceRuntime disposed.");
            }
            catch (Exception ex)
            {
                LogHost($"PhoneReinforceRuntime cleanup error: {ex.Message}");
            }
        }

        /// <summary>
        /// Invoked by the contact's Answered event. An invalid gang or player closes the phone with
        /// a 2000 argument. A pending call only shows a 2.5-second confirmation here; the actual
        /// dispatch waits for UpdatePendingDialog once _dial reports ready. Otherwise the answer
        /// speech plays, and a waiting proposal takes priority over the normal menu.
        /// </summary>
        private void OnAnswered(iFruitContact sender)
        {
            try
            {
                var gang = GetNativeGang();
                if (gang == GangId.None || gang == GangId.Civil)
                {
                    DebugUtils.Log(_cfg, "Call answered but no player faction, closing.");
                    _phone?.Close(2000);
                    return;
                }
                var player = Game.Player.Character;
                if (player == null || !player.Exists() || player.IsDead)
                {
                    DebugUtils.Log(_cfg, "Call answered but player invalid, closing.");
                    _phone?.Close(2000);
                    return;
                }

                // An assignment wins over an operation when choosing the confirmation text.
                if (_pendingOperation != null || _pendingAssignment != null)
                {
                    _callActive = true;
                    _menuWasVisible = false;
                    _dial.Complete();
                    NotificationHelper.ShowMessage(
                        _pendingAssignment != null ? GetAssignmentConfirmation(_pendingAssignment) : GetOperationConfirmation(_pendingOp, _pendingIsConquest, _pendingOperation),
                        2500);
                    DebugUtils.Log(_cfg, "Defensive reply started for pending " + (_pendingAssignment != null ? $"assignment {_pendingAssignment.Strategy}" : $"{_pendingOp}: {_pendingOperation.ItemCount} members"));
                    return;
                }

                PlayAnswerSpeech(player);
                _callActive = true;
                if (_proposalController != null && _proposalController.IsPending() && _proposalController.TryStartProposal())
                {return;}
                _menu?.OpenMenu();
            }
            catch (Exception ex)
            {
                DebugUtils.Log(_cfg, $"OnAnswered error: {ex.Message}");
                _phone?.Close(2000);
            }
        }

        /// <summary>
        /// Uses the gang profile's SmsSenderName, trimmed, when it isn't blank. Otherwise the
        /// sender is "Lieutenant".
        /// </summary>
        private string ResolveSenderName()
        {
            var gang = GetNativeGang();
            if (gang != GangId.None && gang != GangId.Civil)
            {
                GangProfile profile;
                if (_cfg?.GangLoadouts != null && _cfg.GangLoadouts.TryGetValue(gang, out profile) && profile != null && !string.IsNullOrWhiteSpace(profile.SmsSenderName))
                {return profile.SmsSenderName.Trim();}
            }
            return "Lieutenant";
        }

        /// <summary>
        /// Same lookup as ResolveSenderName, but for NotifyIcon, with "CHAR_DEFAULT" as the
        /// fallback.
        /// </summary>
        private string ResolveNotifyIcon()
        {
            var gang = GetNativeGang();
            if (gang != GangId.None && gang != GangId.Civil)
            {
                GangProfile profile;
                if (_cfg?.GangLoadouts != null && _cfg.GangLoadouts.TryGetValue(gang, out profile) && profile != null && !string.IsNullOrWhiteSpace(profile.NotifyIcon))
                {return profile.NotifyIcon.Trim();}
            }
            return "CHAR_DEFAULT";
        }

        /// <summary>
        /// Fields are cleared before the native calls, so the call state is reset even if releasing
        /// the guard or closing the phone throws.
        /// </summary>
        private void ResetCall()
        {
            _callActive = false;
            _menuWasVisible = false;
            _closeCallAtMs = 0;
            _pendingOperation = null;
            _pendingAssignment = null;
            _dial.Reset();
            try
            {
                var player = Game.Player?.Character;
                _incomingCallGuard.Release(player);
                _contact?.EndCall();
                _phone?.Close(0);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(_cfg, "ResetCall error: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only on a falling edge, when something was visible last frame and nothing is now.
        /// If the proposal controller is busy, it finishes that engagement and returns without
        /// updating _menuWasVisible. The edge is then seen again next frame, and ResetCall runs
        /// once the controller is no longer busy.
        /// </summary>
        private void UpdateMenuVisibility()
        {
            if (!_callActive)
            {return;}
            bool menuVisible = _menu != null && _menu.IsAnyMenuVisible();
            bool proposalEngaged = _proposalController != null && _proposalController.IsEngaged();
            bool visible = menuVisible | proposalEngaged;
            if (_menuWasVisible && !visible)
            {
                if (_proposalController != null && _proposalController.IsBusy())
                {
                    _proposalController.FinishEngagement();
                    return;
                }
                ResetCall();
            }
            _menuWasVisible = visible;
        }

        /// <summary>
        /// 90 ms per character with a 5-second floor. For example, 100 characters give 9000 ms, and
        /// null or empty text gives 5000 ms.
        /// </summary>
        private static int GetMessageDuration(string text)
        {
            return Math.Max(5000, (text?.Length ?? 0) * 90);
        }

        private void ShowTimedMessage(string text)
        {
            int duration = GetMessageDuration(text);
            NotificationHelper.ShowMessage(text, duration);
            DebugUtils.Log(_cfg, $"Message shown: length={text.Length}, duration={duration}ms.");
        }

        /// <summary>
        /// DriveBy has no case of its own and uses the default lines. The two strings are handed to
        /// LocalizationUtils.Pick with the configured language.
        /// </summary>
        private string GetDispatchLine(LieutenantOperation op)
        {
            string first, second;
            switch (op)
            {
                case LieutenantOperation.Reinforce:
                    first = "Backup is on the way.";
                    second = "Sending some homies to you.";
                    break;
                case LieutenantOperation.RideAlong:
                    first = "Your ride is on the way.";
                    second = "A car is coming to pick you up.";
                    break;
                case LieutenantOperation.Assault:
                    first = "Gunmen are heading out.";
                    second = "The assault team is moving.";
                    break;
                default:
                    first = "They're rolling out now.";
                    second = "The crew is on the way.";
                    break;
            }
            return LocalizationUtils.Pick(first, second, _cfg?.Language);
        }

        /// <summary>
        /// Waits until something is pending and _dial reports ready. The pending fields are copied
        /// and cleared before dispatching, so nothing is treated as pending twice. While
        /// _dispatchingPending is set, every SMS reply is buffered. The finally block runs even
        /// after the early returns and either ends the call when there was no reply or plays the
        /// last buffered reply through _dial for its computed duration.
        /// </summary>
        private void UpdatePendingDialog()
        {
            if (_pendingOperation == null && _pendingAssignment == null || !_dial.IsReady)
            {return;}
            var op = _pendingOp;
            var isConquest = _pendingIsConquest;
            var operation = _pendingOperation;
            var assignment = _pendingAssignment;
            _pendingOperation = null;
            _pendingAssignment = null;
            _dispatchingPending = true;
            _bufferedMessage = null;
            bool ok = false;
            try
            {
                if (assignment != null)
                {
                    ok = ExecuteAssignment(assignment, true);
                    return;
                }
                if (isConquest)
                {
                    ok = TryExecuteConquest(operation, LieutenantPayer.Faction, true);
                    return;
                }
                ok = TryStartOperation(op, operation, LieutenantPayer.Faction, true);
            }
            finally
            {
                _dispatchingPending = false;
                var message = _bufferedMessage;
                _bufferedMessage = null;
                if (string.IsNullOrWhiteSpace(message))
                {
                    DebugUtils.Log(_cfg, $"Pending dispatch finished without reply: ok={ok}.");
                    ResetCall();
                }
                else
                {
                    var line = TimedSpeech.Prepare(message);
                    int duration = GetMessageDuration(line);
                    _dial.Play(line, duration);
                    DebugUtils.Log(_cfg, $"Pending dispatch finished: ok={ok}." + $" reply length={line.Length}, duration={duration}ms.");
                }
            }
        }

        /// <summary>
        /// When the dial times out, the whole call state is reset, including any pending request
        /// that was never dispatched.
        /// </summary>
        private void CheckDialExpired()
        {
            if (!_dial.IsExpired)
            {return;}
            DebugUtils.Log(_cfg, "Lieutenant call timed out.");
            ResetCall();
        }

        /// <summary>
        /// Checks run in a fixed order: conquest first, then RideAlong, DriveBy, Assault, then an
        /// on-foot loadout, then the generic line. The count is 0 when there is no loadout.
        /// </summary>
        private string GetOperationConfirmation(LieutenantOperation op, bool isConquest, GangLoadout operation)
        {
            int count = operation?.ItemCount ?? 0;
            if (isConquest)
            {
                return LocalizationUtils.Pick($"Got it, sending {count} for the takeover.", $"{count} heading out to take the block.", _cfg?.Language);
            }
            if (op == LieutenantOperation.RideAlong)
            {
                return LocalizationUtils.Pick($"Sending {count} to ride with you.", $"{count} coming to pick you up.", _cfg?.Language);
            }
            if (op == LieutenantOperation.DriveBy)
            {
                return LocalizationUtils.Pick($"{count} rolling out for a drive-by.", $"Drive-by with {count} on the way.", _cfg?.Language);
            }
            if (op == LieutenantOperation.Assault)
            {
                return LocalizationUtils.Pick($"{count} gunmen heading out.", $"Assault with {count} moving.", _cfg?.Language);
            }
            if (operation != null && operation.Kind == LoadoutKind.OnFoot)
            {
                return LocalizationUtils.Pick($"{count} coming to you on foot.", $"Sending {count} on foot.", _cfg?.Language);
            }
            return LocalizationUtils.Pick($"Sending {count} your way.", $"{count} coming your way.", _cfg?.Language);
        }

        /// <summary>
        /// Sends the text as an SMS or shows it on screen for a length-based time.
        /// </summary>
        private void ShowMessage(string text, bool viaSms)
        {
            if (viaSms)
            {
                SendSms(text);
                return;
            }
            ShowTimedMessage(text);
        }

        /// <summary>
        /// Blank text is dropped. During a pending dispatch the text is held for the spoken reply.
        /// Otherwise it is queued under the sender name and icon that match the gang at this
        /// moment.
        /// </summary>
        private void SendSms(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {return;}
            if (_dispatchingPending)
            {
                _bufferedMessage = text;
                return;
            }
            var line = TimedSpeech.Prepare(text);
            DialogueQueue.Enqueue(ResolveSenderName(), "Lieutenant", line, ResolveNotifyIcon(), true, DialogueQueue.MessagePriority.Normal);
        }

        /// <summary>
        /// RideAlong and any kind not listed get the "no car free" lines.
        /// </summary>
        private string GetCooldownMessage(LieutenantOperation op)
        {
            string first, second;
            switch (op)
            {
                case LieutenantOperation.Reinforce:
                    first = "Nobody is free for backup yet.";
                    second = "Backup isn't ready yet.";
                    break;
                case LieutenantOperation.DriveBy:
                    first = "The drive-by crew is still cooling off.";
                    second = "No drive-by for now.";
                    break;
                case LieutenantOperation.Assault:
                    first = "The gunmen need a break first.";
                    second = "No assault team ready yet.";
                    break;
                default:
                    first = "No car is free right now.";
                    second = "Can't send a ride yet.";
                    break;
            }
            return LocalizationUtils.Pick(first, second, _cfg?.Language);
        }

        /// <summary>
        /// Charges instead of awarding: a zero or negative amount is free and succeeds. For the
        /// faction payer, a missing economy service counts as success, because of the "?? true".
        /// Any other payer is charged from the player's wallet. On failure the refusal text goes
        /// out in the same way as other replies.
        /// </summary>
        private bool TryAwardFactionMoney(GangId gang, int amount, LieutenantPayer payer, bool viaSms = false)
        {
            if (amount <= 0) {return true;}

            if (payer == LieutenantPayer.Faction)
            {
                if (!(FactionEconomyService.Active?.TrySpend(gang.Ref, amount) ?? true)) {
                    ShowMessage(LocalizationUtils.Pick("The crew doesn't have the cash for that.", "Crew funds are too low.", _cfg?.Language), viaSms);return false;}
                return true;
            }

            if (!PlayerWalletUtils.TrySpend(amount))
            {
                ShowMessage(LocalizationUtils.Pick("You don't have enough cash.", "Not enough money on you.", _cfg?.Language), viaSms);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors TryAwardFactionMoney: the refund goes back to whoever was charged.
        /// </summary>
        private void RefundFaction(GangId gang, int amount, LieutenantPayer payer)
        {
            if (amount <= 0) {return;}

            if (payer == LieutenantPayer.Faction) {FactionEconomyService.Active?.Credit(gang.Ref, amount);}
            else {PlayerWalletUtils.AddMoney(amount);}
        }

        /// <summary>
        /// Reinforce passes the loadout's member count. RideAlong and any other kind use
        /// DispatchDriveBy with the first flag set to true, while a plain DriveBy passes false.
        /// </summary>
        private bool TryLaunch(GangId gang, Vector3 playerPos, LieutenantOperation op, GangLoadout operation)
        {
            switch (op)
            {
                case LieutenantOperation.Reinforce: return _registry.SpawnReinforcements(gang, playerPos, operation.ItemCount, operation);
                case LieutenantOperation.DriveBy: return _registry.DispatchDriveBy(gang, playerPos, false, false, operation);
                case LieutenantOperation.Assault: return _registry.DispatchAssault(gang, playerPos, operation);
                default: return _registry.DispatchDriveBy(gang, playerPos, true, false, operation);
            }
        }

        private bool IsLaunchCoolingDown(LieutenantOperation op)
        {
            return GetCooldownUntilMs(op) > Game.GameTime;
        }

        private int GetCooldownUntilMs(LieutenantOperation op)
        {
            switch (op)
            {
                case LieutenantOperation.Reinforce: return _cooldownUntilMs;
                case LieutenantOperation.DriveBy: return _driveByCooldownUntilMs;
                case LieutenantOperation.Assault: return _assaultCooldownUntilMs;
                default: return _driveByPickupCooldownUntilMs;
            }
        }

        /// <summary>
        /// The base delay comes from the config for the operation and is scaled by the gang level.
        /// For example, a 60000 ms drive-by cooldown at level 4 or higher becomes 30000, so with
        /// GameTime at 100000 the deadline is 130000.
        /// </summary>
        private void SetCooldown(LieutenantOperation op, GangId gang)
        {
            int cooldownMs;
            switch (op)
            {
                case LieutenantOperation.Reinforce:
                    cooldownMs = _cfg.PhoneReinforceCooldownMs;
                    break;
                case LieutenantOperation.DriveBy:
                    cooldownMs = _cfg.PhoneDriveByCooldownMs;
                    break;
                case LieutenantOperation.Assault:
                    cooldownMs = _cfg.PhoneAssaultCooldownMs;
                    break;
                default:
                    cooldownMs = _cfg.PhoneDriveByPickupCooldownMs;
                    break;
            }
            int until = Game.GameTime + ScaleCooldown(gang, cooldownMs);
            switch (op)
            {
                case LieutenantOperation.Reinforce:
                    _cooldownUntilMs = until;
                    return;
                case LieutenantOperation.DriveBy:
                    _driveByCooldownUntilMs = until;
                    return;
                case LieutenantOperation.Assault:
                    _assaultCooldownUntilMs = until;
                    return;
                default:
                    _driveByPickupCooldownUntilMs = until;
                    return;
            }
        }

        /// <summary>
        /// Halves the cooldown with integer division (45001 becomes 22500) when the economy is on
        /// and the player's level for the gang is at least 4. Negative config values are clamped to
        /// 0.
        /// </summary>
        private static int ScaleCooldown(GangId gang, int cooldownMs)
        {
            var economy = FactionEconomyService.Active;
            if (economy != null && economy.IsEnabled && gang != GangId.None && economy.GetCurrentPlayerLevel(gang.Ref) >= 4)
            {return Math.Max(0, cooldownMs / 2);}
            return Math.Max(0, cooldownMs);
        }

        /// <summary>
        /// Returns None unless PlayerGroupType matches the conquest group type, ignoring case.
        /// Otherwise it picks the first affiliation, in list order, that passes IsAffiliatedGang.
        /// </summary>
        private GangId GetNativeGang()
        {
            if (_cfg == null || _cfg.GangLoadouts == null || !string.Equals(_cfg.PlayerGroupType, AreaConquestDefinitions.ConquestGroupType, StringComparison.OrdinalIgnoreCase))
            {return GangId.None;}
            return (_cfg.PlayerGangAffiliations ?? new List<GangId>()).FirstOrDefault(IsAffiliatedGang);
        }

        private void PlayAnswerSpeech(Ped player)
        {
            if (!string.IsNullOrWhiteSpace(_cfg.PhoneReinforceSpeech))
            {PedSpeech.PlaySpeech(player, _cfg.PhoneReinforceSpeech, "Speech_Params_Force");}
        }

        /// <summary>
        /// Works like RequestOperationCall, but for a conquest assignment, which must also belong
        /// to the current gang. During combat the assignment is executed at once and true is
        /// returned whatever the result.
        /// </summary>
        public bool TryStartPendingConquest(GangAssignment assignment)
        {
            if (_disposed || assignment == null || _contact == null || assignment.Gang != GetNativeGang() || _pendingOperation != null || _pendingAssignment != null || _callActive || IsProposalActive())
            {return false;}
            var player = Game.Player?.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {return false;}
            if (IsEngaged(player))
            {
                _incomingCallGuard.Suppress();
                var dispatched = ExecuteAssignment(assignment, true);
                DebugUtils.Log(_cfg, $"Player engaged, conquest assignment handled as incoming: {assignment.Strategy}." + $" dispatch={dispatched}.");
                return true;
            }
            _pendingAssignment = assignment;
            _dial.Reset();
            _incomingCallGuard.BeginOutgoing();
            var dialTimeout = _contact.DialTimeout;
            _contact.DialTimeout = 0;
            _contact.Call();
            _contact.DialTimeout = dialTimeout;
            DebugUtils.Log(_cfg, $"Conquest assignment call directed to lieutenant: {assignment.Strategy}." + $" priority={assignment.Priority}.");
            return true;
        }

        /// <summary>
        /// The assignment's Priority is charged as the cost, with negative values treated as 0,
        /// which makes them free. The faction is always the payer. A registry refusal refunds the
        /// charge and sends the failure text. When the player doesn't exist, history gets empty
        /// street and zone names.
        /// </summary>
        private bool ExecuteAssignment(GangAssignment assignment, bool viaSms)
        {
            var gang = GetNativeGang();
            if (assignment == null || assignment.Gang != gang)
            {return false;}
            int cost = Math.Max(0, assignment.Priority);
            if (!TryAwardFactionMoney(gang, cost, LieutenantPayer.Faction, viaSms))
            {return false;}
            Priority failure;
            if (!_registry.TryStartAssignment(assignment, out failure))
            {
                RefundFaction(gang, cost, LieutenantPayer.Faction);
                ShowMessage(DescribeAssignmentFailure(failure), viaSms);
                return false;
            }
            var player = Game.Player?.Character;
            OperationHistory.Add(new OperationRecord
            {
                Timestamp = DateTime.Now.Ticks,
                Street = player != null && player.Exists() ? PlaceNameUtils.DescribeWithZone(player.Position, MatchKey.UnknownLocation) : string.Empty,
                Zone = player != null && player.Exists() ? PlaceNameUtils.GetZoneName(player.Position) : string.Empty,
                OpType = assignment.Strategy.ToString(),
                Cost = cost,
                Faction = gang
            });
            NotifyAssignmentSpent(assignment.Strategy, cost);
            ShowMessage(GetAssignmentDispatchLine(assignment.Strategy), viaSms);
            return true;
        }

        /// <summary>
        /// Queues the HUD spend note for an assignment. Nothing happens for a zero cost or when the
        /// economy is off. Any strategy other than Raid or Siege is labelled as a conquest.
        /// </summary>
        private void NotifyAssignmentSpent(Strategy strategy, int cost)
        {
            if (cost <= 0 || !IsFactionEconomyEnabled)
            {return;}
            string note;
            switch (strategy)
            {
                case Strategy.Raid:
                    note = LocalizationUtils.Pick("Raid", "Turf raid", _cfg?.Language);
                    break;
                case Strategy.Siege:
                    note = LocalizationUtils.Pick("Siege", "Turf siege", _cfg?.Language);
                    break;
                default:
                    note = LocalizationUtils.Pick("Conquest", "Takeover", _cfg?.Language);
                    break;
            }
            StreetCashHud.QueueNote(note);
            DebugUtils.Log(_cfg, $"Faction spend noted: {note}, cost={cost}.");
        }

        /// <summary>
        /// This is the short line shown when a pending assignment call is answered; the line sent
        /// after a successful launch comes from GetAssignmentDispatchLine.
        /// </summary>
        private string GetAssignmentConfirmation(GangAssignment assignment)
        {
            switch (assignment.Strategy)
            {
                case Strategy.Raid:
                    return LocalizationUtils.Pick("Got it, setting up the raid.", "Raid is being set up.", _cfg?.Language);
                case Strategy.Siege:
                    return LocalizationUtils.Pick("Got it, we'll lock the block down.", "Siege is being set up.", _cfg?.Language);
                default:
                    return LocalizationUtils.Pick("Got it, we're on it.", "Consider it done.", _cfg?.Language);
            }
        }

        private string GetAssignmentDispatchLine(Strategy strategy)
        {
            switch (strategy)
            {
                case Strategy.Raid:
                    return LocalizationUtils.Pick("The raid crew is moving out.", "Raiders are on the way.", _cfg?.Language);
                case Strategy.Siege:
                    return LocalizationUtils.Pick("The crew is surrounding the block.", "Siege crew is on the way.", _cfg?.Language);
                default:
                    return LocalizationUtils.Pick("The crew is on the move.", "They're heading out now.", _cfg?.Language);
            }
        }

        /// <summary>
        /// Blocked and Busy get specific lines. Any other failure gets a generic "couldn't start"
        /// line.
        /// </summary>
        private string DescribeAssignmentFailure(Priority failure)
        {
            switch (failure)
            {
                case Priority.Blocked:
                    return LocalizationUtils.Pick("That target is locked down right now.", "Can't get at that target.", _cfg?.Language);
                case Priority.Busy:
                    return LocalizationUtils.Pick("We're already on something.", "The crew is busy right now.", _cfg?.Language);
                default:
                    return LocalizationUtils.Pick("Couldn't start that job.", "That job fell through.", _cfg?.Language);
            }
        }

        private void LogHost(string message)
        {
            DebugUtils.Log(_cfg, message);
        }

        /// <summary>
        /// This and the next three methods are the callbacks handed to ScheduleHost in the
        /// constructor.
        /// </summary>
        private int GetIfruitStartIndex()
        {
            return _cfg.PhoneReinforceIfruitStartIndex;
        }

        /// <summary>
        /// Writes the index into the contact's IdleIcon property by reflection. It does nothing
        /// when the property wasn't found or the contact is gone.
        /// </summary>
        private void SetIdleIcon(int index)
        {
            if (_idleIcon == null)
            {return;}
            if (_contact != null)
            {_idleIcon.SetValue(_contact, index, null);}
        }

        /// <summary>
        /// Always 0 or 1, because this controller owns at most one contact.
        /// </summary>
        private int GetContactCount()
        {
            return _contact != null ? 1 : 0;
        }

        private void LogSchedule(string message)
        {
            DebugUtils.Log(_cfg, message);
        }

        /// <summary>
        /// A gang counts only if it is not None or Civil and has a non-null profile whose GroupType
        /// matches the conquest group type, ignoring case.
        /// </summary>
        private bool IsAffiliatedGang(GangId gang)
        {
            GangProfile profile;
            return gang != GangId.None && gang != GangId.Civil && _cfg.GangLoadouts.TryGetValue(gang, out profile) && profile != null && string.Equals(profile.GroupType, AreaConquestDefinitions.ConquestGroupType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
