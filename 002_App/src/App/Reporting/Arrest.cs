/*
 * Two cooperating pieces live here. The first is a static session logger that queues lines in
 * memory and appends them to one log file, mostly from a background thread. The second is a
 * per-tick controller that decides whether officers may approach and arrest the player. FileLogger
 * has to start successfully before Write, Flush or ReadTail do anything. ArrestController.Tick
 * drives everything else: it advances a running InteractionController, or else checks eligibility,
 * refreshes the officer pool, holds the approach when danger is near, and arms a target lock. The
 * interaction starts once the lock reports Ready, possibly as a crew rescue paid from the player's
 * gang bank.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using App.PhoneSettings;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime.Economy;
using Localization;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// Producers enqueue lines without taking Sync. Start2, Flush, ReadTail and PruneOldLogs write
    /// the file under Sync, while the background WriteLoop drains the queue without taking it.
    /// </summary>
    internal static class FileLogger
    {
        /// <summary>
        /// Longest time the background writer sleeps before checking the queue again, even when no
        /// Write has signalled it.
        /// </summary>
        private const int FlushIntervalMs = 400;
        /// <summary>
        /// Set only after the directory, the log file and the writer thread all exist. Every public
        /// method tests it first, so a failed start leaves logging off without errors.
        /// </summary>
        private static bool _started;
        private static string _logDirectory;
        private static string _logPath;

        /// <summary>
        /// Opens the per-session log file and starts the background writer.
        /// Safe to call multiple times — only the first call takes effect.
        /// </summary>
        public static void Start2()
        {
            lock (Sync)
            {
                if (_started) return;
                try
                {
                    // _logDirectory has to be set and created before PruneOldLogs runs, because
                    // pruning lists files from it.
                    _logDirectory = Path.Combine(StringTable.TextSlot8(), StringTable.Gl());
                    Directory.CreateDirectory(_logDirectory);
                    // Pruning runs before this session's file is created and deletes older files
                    // matching the StringTable.BXR() pattern.
                    PruneOldLogs();
                    _logPath = Path.Combine(_logDirectory, StringTable.BXo() + DateTime.Now.ToString(StringTable.BXP()) + StringTable.BXF());
                    // WriteAllText creates or overwrites the file with a header line, so later
                    // appends always target an existing file.
                    File.WriteAllText(_logPath, StringTable.BXp() + DateTime.Now.ToString(StringTable.BXi()) + StringTable.BXQ());
                    // The loop never returns, and IsBackground lets the process exit without
                    // waiting for this thread.
                    new Thread(WriteLoop) { IsBackground = true, Name = StringTable.BXq() }.Start();
                    // Flipped last, so an exception in any step above leaves it false and a later
                    // Start2 call retries from the beginning.
                    _started = true;
                }
                catch
                {
                    // Swallow — logging must never break the script
                }
            }
        }

        /// <summary>Queues a single formatted line and wakes the writer.</summary>
        public static void Write(string message, int ticks)
        {
            // Calls before a successful Start2, and null or empty messages, are dropped rather
            // than queued.
            if (!_started || string.IsNullOrEmpty(message)) return;
            // Each line carries the wall-clock time and the caller's ticks value ahead of the
            // message, with StringTable pieces supplying separators and the line ending.
            string line = StringTable.aKh() + DateTime.Now.ToString(StringTable.BXi()) + StringTable.Ub() + ticks.ToString() + StringTable.Nt() + message + StringTable.TextSlot63();
            Queue.Enqueue(line);
            // AutoResetEvent releases one WaitOne. Several Set calls before the writer wakes
            // collapse into one wake-up, which is enough because each wake drains the whole queue.
            WakeWriter.Set();
        }

        /// <summary>Best-effort synchronous flush of the queued lines.</summary>
        public static void Flush()
        {
            if (!_started) return;
            lock (Sync)
            {
                try
                {
                    // Everything queued so far is joined and appended in one write. Any IO failure
                    // discards the lines already dequeued.
                    var sb = new StringBuilder();
                    string line;
                    while (Queue.TryDequeue(out line)) sb.Append(line);
                    if (sb.Length > 0) File.AppendAllText(_logPath, sb.ToString());
                }
                catch { /* best-effort */ }
            }
        }

        /// <summary>Background writer: wakes on new lines or every 400 ms and drains the queue.</summary>
        private static void WriteLoop()
        {
            while (true)
            {
                try
                {
                    // Returns on a Write signal or after 400 ms, so queued lines reach the file
                    // within about that interval either way.
                    WakeWriter.WaitOne(FlushIntervalMs);
                    if (Queue.IsEmpty) continue;
                    var sb = new StringBuilder();
                    string line;
                    while (Queue.TryDequeue(out line)) sb.Append(line);
                    // If the append throws, the batch already dequeued is lost and the loop
                    // carries on with later lines.
                    File.AppendAllText(_logPath, sb.ToString());
                }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Called only from Start2 under Sync, after _logDirectory has been set.
        /// </summary>
        private static void PruneOldLogs()
        {
            try
            {
                // keep is built the same way as Start2's session file name, so a file already
                // present under that name is not deleted.
                string keep = StringTable.BXo() + DateTime.Now.ToString(StringTable.BXP()) + StringTable.BXF();
                foreach (var file in Directory.GetFiles(_logDirectory, StringTable.BXR()))
                {
                    // Case-insensitive comparison of the bare file name against the kept name.
                    if (!string.Equals(Path.GetFileName(file), keep, StringComparison.OrdinalIgnoreCase))
                        File.Delete(file);
                }
                // A fixed-name file in the same directory is also deleted, independently of the
                // pattern match.
                var legacy = Path.Combine(_logDirectory, StringTable.BXr());
                if (File.Exists(legacy)) File.Delete(legacy);
            }
            catch { /* retention is best-effort */ }
        }

        /// <summary>Size-capped tail of the session log.</summary>
        public static string ReadTail(int maxLines, int maxBytes)
        {
            // Returns null before start or on any IO failure, so callers must accept a missing
            // tail.
            if (!_started) return null;
            lock (Sync)
            {
                try
                {
                    // Land the queued lines first so the tail is current.
                    var sb = new StringBuilder();
                    string line;
                    while (Queue.TryDequeue(out line)) sb.Append(line);
                    if (sb.Length > 0) File.AppendAllText(_logPath, sb.ToString());
                    string[] all = File.ReadAllLines(_logPath);
                    // Keeps at most the last maxLines lines. With 500 lines and maxLines 200,
                    // start is 300 and the StringTable.BXS() marker line goes first.
                    int start = Math.Max(0, all.Length - maxLines);
                    bool cut = start > 0;
                    StringBuilder body = new StringBuilder();
                    if (cut) body.AppendLine(StringTable.BXS());
                    for (int idx = start; idx < all.Length; idx++) body.AppendLine(all[idx]);
                    string text = body.ToString();
                    // cut is reused from here on to track only the byte trimming below.
                    cut = false;

                    // Whole leading lines are removed until the UTF-8 byte count fits maxBytes. If
                    // no newline remains before the last character, the loop stops and the text is
                    // returned as it is.
                    while (Encoding.UTF8.GetByteCount(text) > maxBytes)
                    {
                        int nl = text.IndexOf('\n');
                        if (nl < 0 || nl >= text.Length - 1) break;
                        text = text.Substring(nl + 1);
                        cut = true;
                    }
                    // The StringTable.BXs() prefix is added after the size loop, so its bytes are
                    // not counted against maxBytes.
                    if (cut) text = StringTable.BXs() + text;
                    return text;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Serialises setup, manual flushes and tail reads so they do not interleave their file
        /// access.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Filled by Write from any thread and emptied by WriteLoop, Flush and ReadTail.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Queue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        /// <summary>
        /// Starts unsignalled. Write sets it and WriteLoop waits on it with a timeout.
        /// </summary>
        private static readonly AutoResetEvent WakeWriter = new AutoResetEvent(false);
    }

    /// <summary>
    /// Decides each tick whether the player may start an arrest interaction on a nearby ped,
    /// runs the active interaction, and handles the optional paid crew rescue.
    /// </summary>
    internal sealed class ArrestController : IDisposable
    {
        private readonly Config _config;
        private readonly PedPool _pedPool;
        private readonly ArrestTargetLock _targetLock;
        private InteractionController _interaction;
        /// <summary>
        /// Set by Hold when danger stops the approach. While true, Tick only tries Resume. It
        /// clears when Resume starts an interaction, on Reset, or when the player loses
        /// eligibility.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Police vehicle kept after an interaction ends with the player handcuffed. While the
        /// player sits in it, Tick stands down each tick instead of starting a new approach.
        /// </summary>
        private Vehicle _releasedVehicle;
        private readonly App.PhoneSettings.PlayerCrewInfo _gangRoster;
        private readonly ThreatScanner _threatScanner;
        private readonly PlayerControlState _playerControl;
        private readonly Random _random;

        /// <summary>
        /// Limits the resume failure log to one entry per controller instead of one per held tick.
        /// Nothing resets it.
        /// </summary>
        private bool _resumeFailureReported;

        public ArrestController(Config config)
        {
            _playerControl = new PlayerControlState();
            _random = new Random();
            _config = config;

            _pedPool = new PedPool(config);

            _gangRoster = new App.PhoneSettings.PlayerCrewInfo(config);
            // The scanner gets delegates for nearby-ped queries, pool membership and logging, so
            // pool members can be told apart without it holding the PedPool.
            _threatScanner = new ThreatScanner(
                (position, dist) => PedQuery.GetNearbyPeds(position, dist),
                handle => _pedPool.Contains(handle),
                msg => DebugUtils.Log(config, msg));

            // The lock shares this controller's pool instance.
            _targetLock = new ArrestTargetLock(config, _pedPool);
        }

        public bool HasActiveSession()
        {
            // False when no interaction exists, otherwise the interaction's own IsReleasing flag.
            return _interaction?.IsReleasing ?? false;
        }

        /// <summary>True while an arrest interaction runs.</summary>
        public bool IsActive()
        {
            return _interaction?.IsActive ?? false;
        }

        /// <summary>
        /// True when the ped takes part in the arrest: a member of the officer pool or the
        /// officer locked to walk to the player.
        /// </summary>
        public bool IsPedEngaged(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            return _pedPool.Contains(ped.Handle) || _targetLock.IsTarget(ped.Handle);
        }

        /// <summary>Called once per script tick.</summary>
        public bool Tick()
        {
            Ped player = Game.Player?.Character;
            // Without a live player character nothing advances. The return only reports whether an
            // interaction is active.
            if (player == null || !player.Exists()) return _interaction?.IsActive ?? false;

            // An active interaction takes the whole tick. None of the eligibility, hold or lock
            // logic below runs until it ends.
            if (_interaction?.IsActive ?? false)
            {
                _interaction.Tick(player);
                if (!_interaction.IsActive)
                {
                    // Handcuffed state and vehicle are read before Dispose because the controller
                    // is discarded right after.
                    bool handcuffed = _interaction.IsHandcuffed;
                    Vehicle releasedVehicle = _interaction.PoliceVehicle;
                    _interaction.Dispose();
                    _interaction = null;
                    _playerControl.ResetState();
                    if (handcuffed && releasedVehicle != null && releasedVehicle.Exists())
                    {
                        _releasedVehicle = releasedVehicle;
                        DebugUtils.Log(_config, string.Format(StringTable.BXT(), releasedVehicle.Handle));
                    }
                }
                // Returns true even on the tick the interaction finished.
                return true;
            }

            // While the player stays inside the released vehicle, every tick stands down and
            // returns false. Once they leave or it is gone, the field clears and normal checks
            // resume.
            if (_releasedVehicle != null)
            {
                if (_releasedVehicle.Exists() && player.IsInVehicle(_releasedVehicle))
                {
                    StandDown(StringTable.BXt());
                    return false;
                }

                DebugUtils.Log(_config, StringTable.BXU());
                _releasedVehicle = null;
            }

            bool playerTargetable = CanTargetPlayer();
            // Non-short-circuit OR of two values already computed. The player is eligible with any
            // wanted level above zero or when targetable.
            bool eligible = WantedLevel > 0 | playerTargetable;
            // A held approach survives a failed protagonist or death check as long as eligibility
            // holds. Losing eligibility also ends the hold.
            if (!IsNonProtagonist(player) || player.IsDead || !eligible)
            {
                if (!_holding) StandDown(StringTable.BXu());
                if (!eligible) _holding = false;
                return false;
            }

            if (_holding)
            {
                // While held, only a targetable player can resume. A wanted-only player stays held
                // and gets false.
                return playerTargetable && Resume(player);
            }

            bool armed = _targetLock.IsArmed;
            // When the lock is armed, the pool update gets two filters separating the locked
            // target from other handles. When unarmed, both filters are null.
            _pedPool.Update(player, null, armed ? new Func<int, bool>(IsOtherHandle) : null, true, armed ? new Func<int, bool>(IsTargetHandle) : null);
            // With no active officers left, the lock is disarmed and its officer forgotten.
            if (_pedPool.ActiveCount() == 0)
            {
                Disarm(StringTable.BXV(), true);
                return false;
            }

            if (PedQuery.gxn) { Disarm(StringTable.BXv(), true); return false; }
            // Danger checks run in this order: a hostile within 40 units, the player shooting or
            // the native check, a pool officer fighting, then scanner threats. The first hit holds
            // the approach and returns false.
            if (_pedPool.IsNearHostile(player, 40f))
            {
                return Hold(player, StringTable.BXW());
            }

            if (player.IsShooting || Function.Call<bool>((Hash)3774412487161016737L, player.Handle))
            {
                return Hold(player, StringTable.BXw());
            }

            if (_pedPool.IsAnyFighting(player))
            {
                return Hold(player, StringTable.BXX());
            }

            if (HasThreats(player))
            {
                return Hold(player, StringTable.BXx());
            }

            // A targetable player gets the native call every tick, but tasks are cleared only
            // while no lock is armed.
            if (playerTargetable)
            {
                Function.Call(unchecked((Hash)(-2370308794004192518L)), player.Handle, false);
                if (!armed)
                    player.Task.ClearAll();
            }

            if (armed)
            {
                SetPlayerState(true);
                // Ready starts the arrest and Failed disarms with the lock's own reason. Any other
                // status advances the lock and waits for a later tick.
                switch (_targetLock.GetStatus())
                {
                    case ArrestTargetLock.LockStatus.Ready:
                        return StartArrest(player);
                    case ArrestTargetLock.LockStatus.Failed:
                        Disarm(_targetLock.FailureReason, true);
                        return false;
                    default:
                        _targetLock.Update();
                        return false;
                }
            }

            // A successful arm only switches player state and logs. The arrest itself starts on a
            // later tick when the lock reports Ready.
            if (_targetLock.TryArm(player))
            {
                SetPlayerState(true);
                DebugUtils.Log(_config, StringTable.BXY());
                return false;
            }

            return false;
        }

        private bool StartArrest(Ped player)
        {
            // The target is read before Disarm(false), which stops the walk but keeps the locked
            // officer. A crew rescue is tried first, then a plain interaction with the same
            // officer, and if both fail everything stands down.
            Ped target = _targetLock.Target;
            string reason = StringTable.BXy();
            Disarm(reason, false);
            SetPlayerState(false);

            if (TryCrewRescue(target)) return true;
            if (StartInteraction(GangId.None, target, true)) return true;

            DebugUtils.Log(_config, StringTable.BXZ());
            StandDown(StringTable.BXz());
            return false;
        }

        private bool Resume(Ped player)
        {
            Function.Call(unchecked((Hash)(-2370308794004192518L)), player.Handle, false);
            if (player.Exists()) player.Task.ClearAll();

            // The pool is rebuilt without target filters, and the interaction uses the pool's
            // nearest officer because target is null. On failure _holding stays set, so the next
            // tick tries again.
            _pedPool.Update(player, null, null, true, null);

            bool started = StartInteraction(GangId.None, null, true);
            if (started)
            {
                _holding = false;
                DebugUtils.Log(_config, StringTable.BxA());
                return started;
            }

            ReportResumeFailureOnce();
            return started;
        }

        private void ReportResumeFailureOnce()
        {
            if (_resumeFailureReported) return;
            _resumeFailureReported = true;
            DebugUtils.Log(_config, StringTable.Bxa());
        }

        private bool HasThreats(Ped player)
        {
            return _threatScanner.ScanForThreats(player);
        }

        private bool Hold(Ped player, string reason)
        {
            // The lock is forgotten and the pool suspended. It always returns false, so Tick
            // reports no active arrest while held.
            Disarm(reason, true);
            _pedPool.Suspend();
            _holding = true;
            DebugUtils.Log(_config, StringTable.BxB() + reason);
            return false;
        }

        /// <summary>
        /// Stops the officer's walk to the player; with forget set the locked officer is dropped
        /// too. The player gets control back either way.
        /// </summary>
        private void Disarm(string reason, bool forget)
        {
            // Read before the lock changes, so only an actual transition from armed produces a log
            // line.
            bool wasArmed = _targetLock.IsArmed;
            _targetLock.Disarm(forget);
            SetPlayerState(false);
            if (wasArmed)
                DebugUtils.Log(_config, StringTable.Bxb() + reason + StringTable.TextSlot7());
        }

        private GangId ResolveGang()
        {
            return _gangRoster.GetPlayerGang();
        }

        /// <summary>
        /// Rolls the configured crew-rescue chance; on success the gang pays the rescue cost
        /// from its bank and the interaction starts for that gang. The cost is refunded if it cannot start.
        /// </summary>
        private bool TryCrewRescue(Ped target)
        {
            // The chance is clamped to 0–100, and a null config counts as 0. At 0 no roll happens.
            int chance = Math.Max(0, Math.Min(100, _config?.ArrestCrewRescueChancePercent ?? 0));
            if (chance == 0) return false;

            // Next(100) gives 0–99, so with chance 25 the rescue passes on rolls 0–24, which is 25
            // of 100 outcomes.
            int roll = _random.Next(100);
            if (roll >= chance)
            {
                DebugUtils.Log(_config, string.Format(StringTable.BxC(), roll, chance));
                return false;
            }

            GangId gang = ResolveGang();
            int cost = RescueCost();
            FactionEconomyService economy = FactionEconomyService.Active;
            // Reasons are checked in order: no gang, then a missing or disabled economy, then
            // TrySpend failing. The first reason found is logged and the rescue is skipped.
            string whyNot = gang.IsNone ? StringTable.BxD() : (economy == null || !economy.IsEnabled ? StringTable.Bxc() : null);
            // TrySpend runs only after the first two checks pass, so economy is non-null at this
            // point.
            if (whyNot == null && !economy.TrySpend(gang.Ref, cost))
            {
                whyNot = string.Format(StringTable.Bxd(), gang.Ref, cost);
            }

            if (whyNot != null)
            {
                DebugUtils.Log(_config, StringTable.BxE() + whyNot + StringTable.hS());
                return false;
            }

            // The cost is taken before the interaction starts. If the start fails, the same amount
            // is credited back to the same gang.
            if (!StartInteraction(gang, target, true))
            {
                economy.Credit(gang.Ref, cost);
                DebugUtils.Log(_config, StringTable.Bxe());
                return false;
            }

            DebugUtils.Log(_config, string.Format(StringTable.BxF(), gang.Ref, cost) + string.Format(StringTable.Bxf(), roll, chance));
            return true;
        }

        private int RescueCost()
        {
            return _gangRoster.GetRescueCost();
        }

        internal bool TryArrestPed(Ped ped)
        {
            // Refused while an interaction runs, for peds PedPool.IsUsable rejects, or when the
            // pool cannot claim the ped.
            if ((_interaction?.IsActive ?? false) || !PedPool.IsUsable(ped)) return false;
            if (!_pedPool.TryClaim(ped, StringTable.BxG())) return false;
            // resetPool is false so the claim just made is not undone by a pool reset.
            return StartInteraction(GangId.None, ped, false);
        }

        private bool StartInteraction(GangId gangId, Ped target, bool resetPool)
        {
            Ped player = Game.Player?.Character;
            // Uses the given target or, when null, the pool's nearest officer. Nothing starts
            // without both a player and a ped.
            Ped ped = target ?? _pedPool.FindNearest(player);
            if (player == null || ped == null) return false;

            if (resetPool)
                _pedPool.Reset(player);

            var controller = new InteractionController(_config, _pedPool);
            // A failed start disposes the new controller and leaves _interaction untouched. On
            // success the gang tag is applied only for a real gang, the wanted level is cleared,
            // and the controller becomes active.
            if (!controller.TryStartInteraction(player, ped))
            {
                controller.Dispose();
                return false;
            }

            if (!gangId.IsNone)
                controller.SetGangId(gangId);

            ClearWanted();
            _interaction = controller;
            return true;
        }

        private static int WantedLevel
        {
            get { return Game.Player.Wanted.WantedLevel; }
        }

        internal static void ClearWanted()
        {
            PlayerControlState.ClearWantedLevel();
        }

        private static bool IsNonProtagonist(Ped ped)
        {
            return ThreatScanner.IsNonProtagonist(ped);
        }

        private bool CanTargetPlayer()
        {
            return ThreatScanner.IsPlayerTargetable();
        }

        private void StandDown(string reason)
        {
            Disarm(reason, true);
            _pedPool.ReleaseAll(true, 0);
            SetPlayerState(false);
        }

        public void Reset()
        {
            // The controller returns to idle: the interaction is disposed, hold and vehicle
            // cleared, the lock forgotten, the pool released and player state switched off. It
            // then calls natives on the player and character handles and sets BlockPermanentEvents
            // back to false.
            if (_interaction != null)
            {
                _interaction.Dispose();
                _interaction = null;
            }
            _holding = false;
            _releasedVehicle = null;
            Disarm(StringTable.Bxg(), true);
            _pedPool.ReleaseAll(true, 0);
            SetPlayerState(false);

            Function.Call(unchecked((Hash)(-2370308794004192518L)), Game.Player.Handle, false);
            Ped player = Game.Player?.Character;
            if (player != null && player.Exists())
            {
                Function.Call((Hash)4795391166277829702L, player.Handle, false);
                Function.Call(unchecked((Hash)(-6150985209841770344L)), player.Handle);
                Function.Call(unchecked((Hash)(-6950556924876694540L)), player.Handle, false);
                player.BlockPermanentEvents = false;
            }
            DebugUtils.Log(_config, StringTable.BxH());
        }

        private void SetPlayerState(bool active) { _playerControl.SetPlayerState(active); }

        /// <summary>
        /// One static monitor serves the whole process. It reads game time, queries nearby peds,
        /// clears the wanted level through ClearWanted, and logs with PedUtils.ActiveConfig instead
        /// of a controller's config.
        /// </summary>
        private static readonly CombatMonitor CombatMonitorInstance = new CombatMonitor(
            () => Game.GameTime,
            (pos, dist) => PedQuery.GetNearbyPeds(pos, dist),
            ClearWanted,
            msg => DebugUtils.Log(PedUtils.ActiveConfig, msg));

        internal static void StartCombatMonitor(Config config) { CombatMonitorInstance.Start(); }

        internal static void TickCombatMonitor(Config config)
        {
            // A null config skips the tick. Otherwise the monitor gets the configured maximum of
            // nearby fighters.
            if (config == null) return;
            CombatMonitorInstance.Tick(config.CombatArrestMaxNearbyFighters);
        }

        public void Dispose()
        {
            // Tears down the interaction, lock and pool, resets the player control state, then
            // calls two natives with the player's handle.
            _interaction?.Dispose();
            _interaction = null;
            _releasedVehicle = null;

            Disarm(StringTable.Bxh(), true);
            _pedPool.ReleaseAll(true, 0);
            SetPlayerState(false);
            _playerControl.ResetState();
            Function.Call((Hash)3658658653323582058L, Game.Player.Handle, false);
            Function.Call(unchecked((Hash)(-8147678770085225564L)), Game.Player.Handle, false);
        }

        private bool IsOtherHandle(int handle)
        {
            // Pool filter that returns true for every handle except the locked target's.
            return handle != _targetLock.TargetHandle;
        }

        private bool IsTargetHandle(int handle)
        {
            // Pool filter that returns true only for the locked target.
            return _targetLock.IsTarget(handle);
        }
    }
}
