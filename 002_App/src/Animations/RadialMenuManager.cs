/*
 * Runs a hold-to-open radial wheel from ProcessFrame, called once per frame. A rising edge of the
 * trigger control flips a toggle; while toggled, a press of the hold control builds a menu through
 * the caller's delegate and opens it on a RadialMenuController. While the wheel is open, each
 * frame re-disables game controls, keeps a slowed time scale, and confirms the hovered slot on a
 * press or on release of the hold key. RequestClose or a forced open switches into a handoff to
 * the game's weapon wheel that ends, or reopens the wheel, on back.
 */
using System;
using App.PhoneSettings;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;
using RadialMenuUI;

namespace Animations
{
    /// <summary>
    /// Drives the shared radial wheel: the hold-to-open toggle, slow motion while the wheel is open,
    /// slot confirmation and the hand-over to the game's own weapon wheel.
    /// </summary>
    internal sealed class RadialMenuManager
    {
        /// <summary>
        /// Default hold control. Whenever the hold control equals it, VehicleAim is also accepted
        /// for opening, holding and releasing, and the handoff issues its second native call once
        /// instead of every frame.
        /// </summary>
        const Control WeaponWheelControl = Control.SelectWeapon;
        /// <summary>
        /// HUD component ids passed to native calls: the handoff checks HudWeaponWheel for
        /// visibility and, until it shows, passes both ids to another native call each frame.
        /// </summary>
        const int HudWeaponWheel = 19;
        const int HudWeaponWheelStats = 20;

        readonly Config config;
        readonly global::GTA.Control triggerControl;
        readonly global::GTA.Control holdControl;
        readonly ControllerInputAdapter input;
        readonly RadialMenuController menu;

        /// <summary>
        /// Last non-zero value TraceHover logged from its native query. BeginHandoff and EndHandoff
        /// reset it to 0, so the next non-zero value logs again.
        /// </summary>
        uint _lastLoggedSelectionRuntimeId;

        /// <summary>
        /// toggled is the feature switch flipped by the trigger. slowMotionActive means
        /// baseTimeScale holds a scale to restore. prevConfirmHolding keeps last frame's trigger
        /// state for edge detection. confirmedThisSession stops the hold-key release from
        /// confirming after a press already did. The handoff flags track a requested, running,
        /// started and weapon-wheel-visible handoff. forcedOpen only mirrors the last forceOpen
        /// value for logging.
        /// </summary>
        bool toggled,
            slowMotionActive,
            prevConfirmHolding,
            confirmedThisSession,
            handoffRequested,
            handoffActive,
            forcedOpen,
            handoffStarted,
            weaponWheelShown;
        /// <summary>
        /// False after a pause or frontend block. ProcessFrame then ignores everything until the
        /// trigger is seen released, so a trigger still held on return cannot count as a fresh
        /// press.
        /// </summary>
        bool armed = true;
        /// <summary>
        /// Set per handoff: true reopens a freshly built menu on back, false ends the handoff after
        /// a native call. EndHandoff puts it back to true.
        /// </summary>
        bool reopenOnBack = true;
        /// <summary>
        /// Sentinel that no FromAngle result (0 to 8) can equal, so the first TraceHover after a
        /// reset always logs the sector.
        /// </summary>
        int _lastLoggedHoverSlot = int.MinValue;
        /// <summary>
        /// Time scale captured when slow motion starts and written back by RestoreNormalTimeScale.
        /// </summary>
        float baseTimeScale = 1f;

        public event Action<RadialMenuResult?> SelectionChanged;
        /// <summary>Fires when the wheel opens or its current menu is replaced.</summary>
        public event Action<RadialMenuDef> MenuChanged;

        public RadialMenuManager(Config cfg, RadialMenuTheme theme, ControlBindings colorConfig)
        {
            config = cfg;
            // The trigger falls back to FrontendDown and the hold key to the weapon wheel control
            // when colorConfig is null or yields no value.
            triggerControl = colorConfig?.GetPrimaryControl() ?? Control.FrontendDown;
            holdControl = colorConfig?.GetSecondaryControl() ?? WeaponWheelControl;
            input = new ControllerInputAdapter(holdControl);
            RadialMenuConfig.HoldToOpen = true;
            baseTimeScale = 1f;
            // The time scale starts at 1, so a manager created while the game runs slowed resets
            // it.
            GTA.Game.TimeScale = baseTimeScale;
            Function.Call(unchecked((Hash)(-1498205180649504345L)), false);

            // Library diagnostics go through this instance's Log. The logger is static, so the
            // most recently constructed manager receives them.
            RadialMenuDiagnostics.Logger = Log;
            menu = new RadialMenuController(input);
            // Controller events are re-raised through this class's own events, so subscribers see
            // controller changes as well as the ones this class raises directly.
            menu.SelectionChanged += RaiseSelectionChanged;
            menu.MenuChanged += RaiseMenuChanged;
            // ProcessFrame calls WarmupOneTexture first on every frame, including frames spent in
            // a handoff or paused, which progresses the work queued here.
            menu.QueueWarmup(theme);
        }

        public bool IsMenuOpen() => menu.IsOpen;

        public bool IsToggled => toggled;

        /// <summary>Subscribes to <see cref="SelectionChanged"/>.</summary>
        public void AddMenuChangedHandler(Action<RadialMenuResult?> handler) { SelectionChanged += handler; }

        /// <summary>Subscribes to <see cref="MenuChanged"/>.</summary>
        public void AddMenuChangedHandler(Action<RadialMenuDef> handler) { MenuChanged += handler; }

        /// <summary>
        /// Per-frame processing: the trigger key toggles the feature, the hold key opens the wheel while toggled on.
        /// </summary>
        public void ProcessFrame(Func<bool> openConditionsMet, Func<RadialMenuDef> buildMenu, Action<bool> onToggle, bool forceOpen = false)
        {
            menu.WarmupOneTexture();
            // During a handoff the normal path is skipped entirely. Back either reopens the wheel
            // or ends the handoff; otherwise UpdateHandoff decides whether the handoff continues.
            if (handoffActive)
            {
                if (BackPressed())
                {
                    if (reopenOnBack)
                    {
                        ReopenAfterHandoff(buildMenu);
                        return;
                    }
                    Function.Call((Hash)791590050914061127L);
                    EndHandoff();
                    return;
                }
                UpdateHandoff();
                return;
            }

            // With the wheel closed, slow motion is undone. If slow motion was not active, any
            // scale more than 0.001 away from 1 is set back to 1 on every frame.
            if (!menu.IsOpen)
            {
                if (slowMotionActive) RestoreNormalTimeScale();
                else if (Math.Abs(GTA.Game.TimeScale - 1f) > 0.001f) GTA.Game.TimeScale = 1f;
            }

            // Block the wheel behind the frontend.
            if (GTA.Game.IsPaused || Function.Call<bool>(unchecked((Hash)(-5763681587332382773L))))
            {
                // prevConfirmHolding is set as well, so no rising edge can be seen while disarmed.
                armed = false;
                prevConfirmHolding = true;
                if (menu.IsOpen)
                    CloseMenu();
                return;
            }

            // Only logs changes of forceOpen; the flag itself is read from the parameter below.
            if (forceOpen != forcedOpen)
            {
                forcedOpen = forceOpen;
                DebugUtils.Log(config, StringTable.qL() + (forcedOpen ? StringTable.qM() : StringTable.ql()));
            }

            // True if either of two native queries on the trigger control reports it. Only the
            // change from false to true is acted on below.
            bool confirmHolding = Function.Call<bool>(unchecked((Hash)(-891119206476391862L)), 0, (int)triggerControl)
                || Function.Call<bool>(unchecked((Hash)(-2136817780763624675L)), 0, (int)triggerControl);

            // Re-arms on the first frame the trigger is up and clears prevConfirmHolding so the
            // next press counts. That frame does nothing else.
            if (!armed)
            {
                if (!confirmHolding)
                {
                    armed = true;
                    prevConfirmHolding = false;
                }
                return;
            }
            RadialMenuDef current;
            if (menu.IsOpen)
            {
                // A forced open while the wheel is up starts a handoff that ends, rather than
                // reopens, on back. Its first step runs on this same frame.
                if (forceOpen)
                {
                    BeginHandoff(false);
                    UpdateHandoff();
                    return;
                }

                // Losing control, having no character, or a dead character closes the wheel
                // without confirming.
                if (!GTA.Game.Player.CanControlCharacter ||
                    (GTA.Entity)GTA.Game.Player.Character == (GTA.Entity)null ||
                    !GTA.Game.Player.Character.Exists() ||
                    ((GTA.Entity)GTA.Game.Player.Character).IsDead)
                {
                    CloseMenu();
                    return;
                }

                // Controls are disabled and input is sampled before menu.Update reads them on this
                // frame. ApplyHoldControls also keeps the slowed time scale applied.
                ApplyHoldControls();
                input.BeginFrame();

                menu.Update();

                // Set by RequestClose. It is checked after Update, so a request made during Update
                // starts the handoff on this same frame and skips confirmation.
                if (handoffRequested)
                {
                    BeginHandoff(true);
                    return;
                }

                // Update itself closed the wheel, so the time scale and selection are reset here.
                if (!menu.IsOpen)
                {
                    RestoreNormalTimeScale();
                    SelectionChanged?.Invoke(null);
                    return;
                }

                // Clears the selection whenever nothing valid is hovered: no menu, a negative
                // slot, or an empty slot.
                RadialMenuDef previewMenu = menu.Current;
                if (previewMenu == null || menu.HoveredSlot < 0
                    || previewMenu.GetEntryAtSlot(menu.HoveredSlot) == null)
                {
                    SelectionChanged?.Invoke(null);
                }

                // A press confirms at once. If the wheel stays open, ConfirmCurrentSlot sets
                // confirmedThisSession, so the later hold-key release does not confirm again.
                if (menu.PressedThisFrame)
                {
                    ConfirmCurrentSlot();
                    return;
                }
                // Releasing the hold key confirms the hovered slot unless a press already did in
                // this session. The flag is cleared either way, so the next release counts again.
                if (input.ConfirmReleased())
                {
                    if (!confirmedThisSession)
                        ConfirmCurrentSlot();
                    confirmedThisSession = false;
                }
                return;
            }

            // Closed-wheel path: both toggling and opening need the caller's conditions, and a
            // null delegate blocks them.
            if (openConditionsMet == null || !openConditionsMet())
                return;

            // Rising edge: held now and not last frame gives true, while held on both frames gives
            // false, so a held trigger flips toggled only once.
            bool triggered = confirmHolding && !prevConfirmHolding;
            prevConfirmHolding = confirmHolding;
            // A toggle frame never opens the wheel as well.
            if (triggered)
            {
                toggled = !toggled;
                onToggle?.Invoke(toggled);
                DebugUtils.Log(config, string.Format(StringTable.qm(), toggled));
                return;
            }

            // With forceOpen set, a closed wheel is not opened here.
            if (forceOpen) return;
            if (!toggled) return;

            // The wheel opens only on the frame the hold key goes down.
            if (!(Function.Call<bool>((Hash)6342219533232326959L, 0, (int)holdControl)
                || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)holdControl)
                || (holdControl == WeaponWheelControl
                    && (Function.Call<bool>((Hash)6342219533232326959L, 0, (int)Control.VehicleAim)
                        || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.VehicleAim)))))
                return;

            // A null delegate, a null menu, or a menu with no entries leaves the wheel closed.
            current = buildMenu?.Invoke();
            if (current == null || current.Entries.Count == 0) return;

            // Aim and vehicle fire are blocked on the opening frame whatever the BlockFire setting
            // is.
            GTA.Game.DisableControlThisFrame(Control.Aim);
            GTA.Game.DisableControlThisFrame(Control.VehicleAim);
            GTA.Game.DisableControlThisFrame(Control.VehicleAttack);
            GTA.Game.DisableControlThisFrame(Control.VehicleAttack2);

            // Starts slow motion if it is enabled, capturing the current time scale before the
            // menu opens.
            ApplyHoldControls();
            menu.Open(current);
            MenuChanged?.Invoke(current);
        }

        /// <summary>Swap to a different menu without closing the wheel.</summary>
        public void ReplaceMenu(RadialMenuDef newMenu)
        {
            // Ignored while the wheel is closed, so replacing a menu can never open the wheel.
            if (newMenu == null || !menu.IsOpen) return;
            menu.ReplaceCurrent(newMenu);
            MenuChanged?.Invoke(newMenu);
        }

        /// <summary>Pops back one submenu.</summary>
        public bool GoBack()
        {
            return menu.GoBack();
        }

        /// <summary>Asks for the wheel to hand over to the weapon wheel on the next frame.</summary>
        public void RequestClose()
        {
            // Ignored while closed or already handing off. ProcessFrame acts on the flag after its
            // next menu.Update, and EndHandoff clears it.
            if (!menu.IsOpen || handoffActive) return;
            handoffRequested = true;
            // Called from a confirmed entry's handler, the wheel must outlive that confirm.
            menu.StayOpenAfterConfirm();
        }

        public bool CloseWithMessage(string reason)
        {
            // Returns false without closing when the feature is off. Otherwise it switches the
            // feature off, closes the wheel and logs the reason.
            if (!toggled) return false;
            toggled = false;
            CloseMenu();
            DebugUtils.Log(config, StringTable.qN() + reason);
            return true;
        }

        /// <summary>Cancel without firing OnSelected.</summary>
        public void CloseMenu()
        {
            // Ends any handoff first, which also clears a pending request, so CloseMenu leaves no
            // handoff state behind.
            EndHandoff();
            if (menu.IsOpen) menu.CancelAndClose();
            RestoreNormalTimeScale();
            SelectionChanged?.Invoke(null);
        }

        void BeginHandoff(bool reopenOnBack = true)
        {
            handoffRequested = false;
            // The request is cleared even if the wheel has already closed, in which case no
            // handoff starts.
            if (!menu.IsOpen) return;
            confirmedThisSession = false;
            handoffActive = true;
            // Each handoff resets the per-handoff flags and logging state. The radial menu itself
            // stays open until the weapon wheel shows.
            this.reopenOnBack = reopenOnBack;
            handoffStarted = false;
            weaponWheelShown = false;
            _lastLoggedHoverSlot = int.MinValue;
            _lastLoggedSelectionRuntimeId = 0;
            DebugUtils.Log(config, StringTable.qn());
        }

        void UpdateHandoff()
        {
            // Uses the same block conditions as ProcessFrame plus a missing or dead character. Any
            // of them, or the hold key no longer reported by either native query, ends the
            // handoff.
            bool blocked = GTA.Game.IsPaused
                || Function.Call<bool>(unchecked((Hash)(-5763681587332382773L)))
                || !GTA.Game.Player.CanControlCharacter
                || (GTA.Entity)GTA.Game.Player.Character == (GTA.Entity)null
                || !GTA.Game.Player.Character.Exists()
                || ((GTA.Entity)GTA.Game.Player.Character).IsDead;
            bool holdHeld = Function.Call<bool>(unchecked((Hash)(-891119206476391862L)), 0, (int)holdControl)
                || Function.Call<bool>(unchecked((Hash)(-2136817780763624675L)), 0, (int)holdControl);
            if (blocked || !holdHeld)
            {
                EndHandoff();
                return;
            }

            // The first handoff frame only issues the two native calls on the weapon wheel
            // control, suppresses game controls and returns, so the visibility check starts on the
            // next frame.
            if (!handoffStarted)
            {
                Function.Call(unchecked((Hash)(-100848937243707716L)), 0, (int)WeaponWheelControl, true);
                Function.Call(unchecked((Hash)(-1683686107056459682L)), 0, (int)WeaponWheelControl, 1f);
                handoffStarted = true;
                SuppressDuringHandoff();
                DebugUtils.Log(config, StringTable.qO());
                return;
            }

            // When the hold key is a different control, the second native call is repeated every
            // frame. With the weapon wheel control as the hold key, it is issued only once.
            if (holdControl != WeaponWheelControl)
                Function.Call(unchecked((Hash)(-1683686107056459682L)), 0, (int)WeaponWheelControl, 1f);

            bool wheelVisible = Function.Call<bool>(unchecked((Hash)(-4878349863883977715L)), HudWeaponWheel);
            // On the first frame the HudWeaponWheel component reports visible, the radial menu is
            // cancelled without confirming and the selection is cleared. weaponWheelShown limits
            // this to once per handoff.
            if (!weaponWheelShown && wheelVisible)
            {
                weaponWheelShown = true;
                if (menu.IsOpen)
                    menu.CancelAndClose();
                SelectionChanged?.Invoke(null);
                DebugUtils.Log(config, StringTable.qo());
            }

            // Before the weapon wheel shows, the radial wheel keeps updating under suppression.
            // After it shows, only the slowed time scale is held.
            if (!weaponWheelShown)
                SuppressDuringHandoff();
            else
                KeepSlowMotion();
            TraceHover();
        }

        void SuppressDuringHandoff()
        {
            GTA.Game.DisableControlThisFrame(Control.Aim);
            GTA.Game.DisableControlThisFrame(Control.Attack);
            GTA.Game.DisableControlThisFrame(Control.Attack2);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackLight);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackHeavy);
            GTA.Game.DisableControlThisFrame(Control.VehicleAttack);
            GTA.Game.DisableControlThisFrame(Control.VehicleAttack2);
            // Both HUD ids are passed to a native call on each frame until the weapon wheel shows.
            Function.Call((Hash)7495895348773880760L, HudWeaponWheel);
            Function.Call((Hash)7495895348773880760L, HudWeaponWheelStats);
            KeepSlowMotion();
            // The radial menu keeps reading input while it is still open during the handoff.
            if (!menu.IsOpen) return;
            input.BeginFrame();
            menu.Update();
        }

        void KeepSlowMotion()
        {
            // Only reapplies the slow scale if slow motion was started and is still enabled. It
            // never captures a new base.
            if (slowMotionActive && RadialMenuConfig.SlowMotion)
                ApplyWheelTimeScale();
        }

        void ApplyHoldControls()
        {
            // Must run on every frame the wheel is open, because DisableControlThisFrame lasts for
            // a single frame.
            Function.Call(unchecked((Hash)(-100848937243707716L)), 0, (int)holdControl, true);
            GTA.Game.DisableControlThisFrame(Control.FrontendAccept);
            GTA.Game.DisableControlThisFrame(Control.FrontendCancel);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackLight);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackHeavy);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackAlternate);
            // Camera, fire and weapon-selection blocks follow the RadialMenuConfig flags.
            // Frontend, melee and left/right controls are always blocked; left/right also drive
            // variant changes in the adapter.
            if (RadialMenuConfig.BlockCamera)
            {
                GTA.Game.DisableControlThisFrame(Control.LookLeftRight);
                GTA.Game.DisableControlThisFrame(Control.LookUpDown);
            }
            if (RadialMenuConfig.BlockFire)
            {
                GTA.Game.DisableControlThisFrame(Control.Attack);
                GTA.Game.DisableControlThisFrame(Control.Attack2);
                GTA.Game.DisableControlThisFrame(Control.Aim);
                GTA.Game.DisableControlThisFrame(Control.VehicleAim);
                GTA.Game.DisableControlThisFrame(Control.VehicleAttack);
                GTA.Game.DisableControlThisFrame(Control.VehicleAttack2);
                GTA.Game.DisableControlThisFrame(Control.VehiclePassengerAim);
                GTA.Game.DisableControlThisFrame(Control.VehiclePassengerAttack);
                GTA.Game.DisableControlThisFrame(Control.VehicleGunLeftRight);
                GTA.Game.DisableControlThisFrame(Control.VehicleGunUpDown);
            }
            if (RadialMenuConfig.BlockWeaponWheel)
            {
                GTA.Game.DisableControlThisFrame(Control.SelectWeapon); // Weapon wheel.
                GTA.Game.DisableControlThisFrame(Control.SelectNextWeapon); // Scroll next weapon.
                GTA.Game.DisableControlThisFrame(Control.SelectPrevWeapon); // Scroll previous weapon.
            }
            GTA.Game.DisableControlThisFrame(Control.FrontendLeft);
            GTA.Game.DisableControlThisFrame(Control.FrontendRight);

            // With slow motion off, no base is captured and RestoreNormalTimeScale stays a no-op.
            if (!RadialMenuConfig.SlowMotion)
                return;

            // The base is captured only on the first call of a slow-motion session, so later
            // frames that are already slowed do not overwrite it. For example, a base of 1.0 with
            // SlowMotionScale 0.2 restores to 1.0 afterwards.
            if (!slowMotionActive)
            {
                baseTimeScale = GTA.Game.TimeScale;
                slowMotionActive = true;
                ApplyWheelTimeScale();
                DebugUtils.Log(config,
                    string.Format(StringTable.qT(), baseTimeScale) +
                    string.Format(StringTable.qt(),
                        RadialMenuConfig.SlowMotionScale, GTA.Game.TimeScale));
                return;
            }
            ApplyWheelTimeScale();
        }

        void ApplyWheelTimeScale()
        {
            float desired = RadialMenuConfig.SlowMotionScale;
            // The desired scale goes through a native call, then GTA.Game.TimeScale is read back.
            // A gap over 0.01, such as desired 0.2 read as 0.5, is logged as state.
            Function.Call((Hash)2107831375318018078L, desired);
            float actual = GTA.Game.TimeScale;
            if (Math.Abs(actual - desired) <= 0.01f) return;
            DebugUtils.LogState(config, StringTable.qP(), string.Format(StringTable.qp(), desired, actual) + StringTable.qQ());
        }

        void RestoreNormalTimeScale()
        {
            // Does nothing unless slow motion is active, so repeated calls from several close
            // paths restore only once.
            if (!slowMotionActive) return;
            GTA.Game.TimeScale = baseTimeScale;
            slowMotionActive = false;
            DebugUtils.Log(config, string.Format(StringTable.qU(), baseTimeScale) + string.Format(StringTable.qu(), GTA.Game.TimeScale));
        }

        void TraceHover()
        {
            // Debug trace only: reads two axis values through a native call and logs the sector
            // and magnitude whenever the sector changes.
            float x = Function.Call<float>(unchecked((Hash)(-1424092350868114077L)), 0, (int)Control.ScriptRightAxisX);
            float y = Function.Call<float>(unchecked((Hash)(-1424092350868114077L)), 0, (int)Control.ScriptRightAxisY);
            float magnitude = (float)Math.Sqrt(x * x + y * y);
            int nextSlot = FromAngle(x, y, magnitude);
            if (nextSlot != _lastLoggedHoverSlot)
            {
                _lastLoggedHoverSlot = nextSlot;
                DebugUtils.Log(config, StringTable.qq() + string.Format(StringTable.qR(), nextSlot, magnitude));
            }
            // A second native value is logged when it is non-zero and differs from the last one
            // logged.
            uint entityHash = Function.Call<uint>(unchecked((Hash)(-6590682598936856834L)));
            if (entityHash != 0 && entityHash != _lastLoggedSelectionRuntimeId)
            {
                _lastLoggedSelectionRuntimeId = entityHash;
                DebugUtils.Log(config, string.Format(StringTable.qr(), entityHash));
            }
        }
        /// <summary>
        /// Maps a stick vector to 0 inside the 0.2 dead zone, otherwise to 1 through 8 by 45-degree
        /// sectors counter-clockwise from +X. For example, x=0, y=1 gives atan2 = pi/2, divided by
        /// pi/4 is 2, and returns 3; x=0, y=-1 gives -pi/2 + 2pi = 3pi/2, floor 6, and returns 7.
        /// Atan2 never exceeds pi, so a stays below 2pi and the result stays at most 8.
        /// </summary>
        static int FromAngle(float x, float y, float mag)
        {
            if (mag < 0.2f) return 0;
            double a = Math.Atan2(y, x);
            if (a < 0) a += Math.PI * 2;
            return 1 + (int)Math.Floor(a / (Math.PI / 4));
        }

        static bool BackPressed()
        {
            // True if either of two native queries on FrontendCancel reports it.
            return Function.Call<bool>((Hash)6342219533232326959L, 0, (int)Control.FrontendCancel)
                || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendCancel);
        }

        /// <summary>
        /// Ends the handoff, closing anything still open and restoring the time scale, before
        /// building a fresh menu. A null or empty result leaves the wheel closed. FrontendCancel is
        /// disabled for this frame before the new menu opens.
        /// </summary>
        void ReopenAfterHandoff(Func<RadialMenuDef> buildMenu)
        {
            Function.Call((Hash)791590050914061127L);
            EndHandoff();
            RadialMenuDef freshMenu = buildMenu != null ? buildMenu() : null;
            if (freshMenu == null || freshMenu.Entries.Count == 0) return;
            GTA.Game.DisableControlThisFrame(Control.FrontendCancel);
            ApplyHoldControls();
            menu.Open(freshMenu);
            MenuChanged?.Invoke(freshMenu);
            DebugUtils.Log(config, StringTable.qS());
        }

        void EndHandoff()
        {
            // Clears a pending request even when no handoff is running.
            handoffRequested = false;
            if (!handoffActive) return;
            // Cancels without confirming and clears the selection if the radial menu is still
            // open.
            if (menu.IsOpen)
            {
                menu.CancelAndClose();
                SelectionChanged?.Invoke(null);
            }
            handoffActive = false;
            handoffStarted = false;
            weaponWheelShown = false;
            _lastLoggedHoverSlot = int.MinValue;
            _lastLoggedSelectionRuntimeId = 0;
            RestoreNormalTimeScale();
            // Returns to the default; BeginHandoff sets it again for each handoff.
            reopenOnBack = true;
            DebugUtils.Log(config, StringTable.qs());
        }

        void ConfirmCurrentSlot()
        {
            RadialMenuDef confirmedMenu = menu.Current;
            // No menu, a negative slot, or an empty slot cancels, and so does a failed confirm.
            // ConfirmAndClose may still leave the wheel open, as after RequestClose's
            // StayOpenAfterConfirm.
            if (confirmedMenu == null || menu.HoveredSlot < 0
                || confirmedMenu.GetEntryAtSlot(menu.HoveredSlot) == null)
            {
                menu.CancelAndClose();
            }
            else if (!menu.ConfirmAndClose(true))
            {
                menu.CancelAndClose();
            }

            bool finalClose = !menu.IsOpen;
            // Frontend, melee and vehicle attack inputs are blocked on the confirm frame so the
            // game does not also handle the press.
            GTA.Game.DisableControlThisFrame(Control.FrontendAccept);
            GTA.Game.DisableControlThisFrame(Control.FrontendCancel);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackLight);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackHeavy);
            GTA.Game.DisableControlThisFrame(Control.MeleeAttackAlternate);
            GTA.Game.DisableControlThisFrame(Control.VehicleAttack);
            // A final close ends the session. If the wheel stayed open, confirmedThisSession stops
            // the coming hold-key release from confirming again.
            if (finalClose)
            {
                RestoreNormalTimeScale();
                SelectionChanged?.Invoke(null);
                confirmedThisSession = false;
                return;
            }
            confirmedThisSession = true;
        }
        /// <summary>
        /// Installed as RadialMenuDiagnostics.Logger in the constructor.
        /// </summary>
        void Log(string m) { DebugUtils.Log(config, StringTable.qV() + m); }
        void RaiseSelectionChanged(RadialMenuResult r) { SelectionChanged?.Invoke(r); }
        void RaiseMenuChanged(RadialMenuDef d) { MenuChanged?.Invoke(d); }

        /// <summary>
        /// Wheel input: direction comes from the shared GTA input, variants, submenus and confirmation
        /// from frontend controls, the release of the hold key confirms.
        /// </summary>
        sealed class ControllerInputAdapter : IRadialMenuInput
        {
            /// <summary>
            /// Only the hold control is stored here; direction comes from the wrapped
            /// GtaRadialMenuInput.
            /// </summary>
            readonly Control holdControl;
            readonly GtaRadialMenuInput inner = new GtaRadialMenuInput();

            public ControllerInputAdapter(Control holdControl)
            {
                this.holdControl = holdControl;
            }

            public void BeginFrame()
            {
                inner.BeginFrame();
            }

            public void ResetForOpen()
            {
                inner.ResetForOpen();
            }

            public bool TryGetDirection(out float angleDegTopBased, out float magnitude)
            {
                return inner.TryGetDirection(out angleDegTopBased, out magnitude);
            }

            /// <summary>
            /// Each variant step uses one native query per control: FrontendRight or scroll-next
            /// for next, FrontendLeft or scroll-previous for previous.
            /// </summary>
            public bool NextVariantPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendRight)
                    || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.SelectNextWeapon);
            }

            public bool PrevVariantPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendLeft)
                    || Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.SelectPrevWeapon);
            }

            /// <summary>
            /// OpenSubmenuPressed and ConfirmPressed both read the same FrontendAccept query.
            /// </summary>
            public bool OpenSubmenuPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendAccept);
            }

            public bool BackToParentPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendCancel);
            }

            public bool ConfirmPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-7949142484932065161L)), 0, (int)Control.FrontendAccept);
            }

            /// <summary>
            /// VehicleAim counts as the hold key when the hold control is the weapon wheel control.
            /// </summary>
            public bool HoldPressed()
            {
                return Function.Call<bool>(unchecked((Hash)(-2136817780763624675L)), 0, (int)holdControl)
                    || (holdControl == WeaponWheelControl
                        && Function.Call<bool>(unchecked((Hash)(-2136817780763624675L)), 0, (int)Control.VehicleAim));
            }

            /// <summary>
            /// Uses the same VehicleAim alternative. ProcessFrame confirms the hovered slot when
            /// this reports true.
            /// </summary>
            public bool ConfirmReleased()
            {
                return Function.Call<bool>((Hash)3484816125330098959L, 0, (int)holdControl)
                    || (holdControl == WeaponWheelControl
                        && Function.Call<bool>((Hash)3484816125330098959L, 0, (int)Control.VehicleAim));
            }

            /// <summary>
            /// Always reports no cancel input.
            /// </summary>
            public bool CancelPressed()
            {
                return false;
            }
        }
    }
}
