/*
 * Drives a ped through a passive hands-up surrender, with the base runtime calling Process once
 * per tick. OnEnter records any weapon the ped holds, picks an animation set (a tuning override, a
 * custom name or a shuffled preset) and requests the animation dictionaries. Process then runs the
 * current phase: turning toward a chosen target during the hands-up walk, then playing the raise
 * animation with a forward skip, a single weapon drop and completion checks. It finishes by
 * looping a segment of a force animation, looping a surrender animation, or pinning the raise
 * animation on one frame. ReportStopped halts all per-tick work without marking the state done.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal sealed class HandsUpState4 : StateBase
    {
        /// <summary>
        /// Shared by every instance, together with the queue and last preset below.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Holds the presets still to be dealt in the current shuffled round of five. Because it is
        /// static, the round is spread across every ped using this state, not dealt per ped.
        /// </summary>
        private static readonly List<int> PresetQueue = new List<int>();
        /// <summary>
        /// Starts at -1 so the first round has no value to avoid. After that it stops a new round
        /// from opening with the preset that ended the previous one.
        /// </summary>
        private static int lastPreset = -1;

        /// <summary>
        /// Deals presets 0..4 from a bag: each round hands out all five once in random order before
        /// a new round is shuffled.
        /// </summary>
        private static int NextPreset() {
            if (PresetQueue.Count == 0) {
                List<int> order = new List<int> { 0, 1, 2, 3, 4 };
                // Fisher-Yates shuffle. Each position i swaps with a random index in 0..i, so
                // every ordering is equally likely.
                for (int i = order.Count - 1; i > 0; i--) {
                    int j = Rng.Next(i + 1);
                    int tmp = order[i];
                    order[i] = order[j];
                    order[j] = tmp;
                }
                // Example: the last round ended with 2 and the new shuffle is [2,0,4,1,3]. A
                // random index from 1 to 4 is swapped into the front, so 2 is never dealt twice in
                // a row.
                if (order[0] == lastPreset && order.Count > 1) {
                    int swapIndex = 1 + Rng.Next(order.Count - 1);
                    int first = order[0];
                    order[0] = order[swapIndex];
                    order[swapIndex] = first;
                }
                PresetQueue.AddRange(order);
            }
            // Takes presets from the front of the queue and records each one so the next refill
            // can check it.
            int next = PresetQueue[0];
            PresetQueue.RemoveAt(0);
            lastPreset = next;
            return next;
        }

        public override string DisplayName
        {
            get { return StringTable.GetString11993(); }
        }

        public override Color DebugColor
        {
            get { return Color.OrangeRed; }
        }

        public override bool IsPassive
        {
            get { return true; }
        }

        /// <summary>
        /// The phase moves forward only: Approaching, then Waiting, then Freezing or Surrendering.
        /// A ped can also stay in Waiting with isHeld set.
        /// </summary>
        private enum HandsUpPhase
        {
            Approaching,
            Waiting,
            Freezing,
            Surrendering
        }

        /// <summary>
        /// True once the raise animation has finished in any of its three endings. It is false
        /// while the ped is turning and while the raise animation is still playing.
        /// </summary>
        public bool IsFrozen() {
            return phase == HandsUpPhase.Freezing || phase == HandsUpPhase.Surrendering || isHeld;
        }

        private readonly Config config;
        private readonly string customAnimDict;
        private readonly string customAnimName;
        private readonly string fallbackAnimDict;
        private readonly string fallbackAnimName;
        private readonly string forceAnimDict;
        private readonly string forceAnimName;
        /// <summary>
        /// Set in the constructor when the pre-interaction name matches a table string, ignoring
        /// case. It sends the state to the Freezing phase instead of a loop or a held frame.
        /// </summary>
        private readonly bool usesForceAnimation;
        /// <summary>
        /// Optional ped to face. When it exists and is alive it takes priority over every other
        /// facing target.
        /// </summary>
        private readonly Ped preWalkPartner;
        private HandsUpPhase phase = HandsUpPhase.Approaching;
        private const string PaletoHandsUpDict = "missheistpaletoscore2mcs_2_pt1";
        private const string HostageIntroDict = "anim@heists@ornate_bank@hostages@intro";
        private const string HostageIntroAnim = "intro_ped_a";
        private bool isHeld;
        private string animDict;
        private string animName;
        private string frontPhaseKey;
        private string backPhaseKey;
        private string loopDict;
        private string loopAnim;
        private bool loopPlaying;
        /// <summary>
        /// A value of -1 means no sample has been taken yet. The stall check only compares against
        /// a positive earlier time.
        /// </summary>
        private float lastAnimTime = -1f;
        private int stallFrames;
        private bool speechPlayed;
        private bool handsUpWalkPlaying;
        private bool turnTaskIssued;
        private float targetHeading;
        /// <summary>
        /// Starts at the maximum so the first heading sample always counts as progress and resets
        /// the no-progress counter.
        /// </summary>
        private float bestHeadingError = float.MaxValue;
        private int noProgressFrames;
        private bool preAnimStarted;
        private bool preAnimRunning;
        private bool frontPhaseApplied;
        /// <summary>
        /// Stays Unarmed unless the ped was holding a weapon on entry. Only a recorded weapon is
        /// re-equipped and dropped.
        /// </summary>
        private WeaponHash heldWeapon = WeaponHash.Unarmed;
        private bool forceAnimStarted;
        private bool forceFrontApplied;
        private bool weaponDropped;
        /// <summary>
        /// Earliest normalised point in the raise animation at which the weapon is dropped. A later
        /// front phase pushes this point further back.
        /// </summary>
        private const float WeaponDropPhase = 0.25f;
        private const float BlendInSpeed = 8f;
        private const float BlendOutSpeed = -8f;
        /// <summary>
        /// Animation flag values passed to TASK_PLAY_ANIM: 2 holds the last frame and 1 loops the
        /// clip.
        /// </summary>
        private const int AnimFlagHoldLastFrame = 2;
        private const int AnimFlagLoop = 1;
        /// <summary>
        /// Set once by ReportStopped. From then on Process does no more work, but IsDone stays
        /// unchanged.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// The constructor only stores the animation names. Dictionaries are chosen and requested
        /// in OnEnter.
        /// </summary>
        public HandsUpState4(Ped ped, int duration, Config config, string immediateServerObjectName, string immediateDirectObjectName, string immediateApproachDir, string immediateServerPed, string immediateServerForce, string immediateServerAnim, string preInteractionAnimation = "freeze", Ped preWalkPartner = null)
            : base(ped, duration)
        {
            this.config = config;
            customAnimDict = immediateServerObjectName;
            customAnimName = immediateDirectObjectName;
            fallbackAnimDict = immediateApproachDir;
            fallbackAnimName = immediateServerPed;
            forceAnimDict = immediateServerForce;
            forceAnimName = immediateServerAnim;
            usesForceAnimation = string.Equals(preInteractionAnimation, StringTable.GetString11994(), StringComparison.OrdinalIgnoreCase);
            this.preWalkPartner = preWalkPartner;
        }

        private void ChooseAnimationSet()
        {
            // A tuning value of 1 to 5 forces one fixed set. Any other value, including 0, falls
            // through to the custom name or the shuffled presets.
            int preset = StateTuning.GetInt(StringTable.TextSlot2450());
            if (preset == 1)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString6817();
                frontPhaseKey = StringTable.TextSlot2451();
                backPhaseKey = StringTable.TextSlot2455();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11995();
                return;
            }
            if (preset == 2)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString11996();
                frontPhaseKey = StringTable.TextSlot2462();
                backPhaseKey = StringTable.TextSlot2466();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11997();
                return;
            }
            if (preset == 3)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString11998();
                frontPhaseKey = StringTable.TextSlot2463();
                backPhaseKey = StringTable.TextSlot2467();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11999();
                return;
            }
            if (preset == 4)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString12000();
                frontPhaseKey = StringTable.TextSlot2464();
                backPhaseKey = StringTable.TextSlot2468();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString12001();
                return;
            }
            if (preset == 5)
            {
                animDict = StringTable.GetString6819();
                animName = StringTable.GetString6821();
                frontPhaseKey = StringTable.TextSlot2465();
                backPhaseKey = StringTable.TextSlot2469();
                loopDict = null;
                loopAnim = null;
                return;
            }
            // A custom name is used only if it is non-empty and differs, ignoring case, from the
            // default raise name. It falls back to the default dictionary when no custom
            // dictionary was given.
            if (!string.IsNullOrEmpty(customAnimName) && !string.Equals(customAnimName, StringTable.GetString6817(), StringComparison.OrdinalIgnoreCase))
            {
                animDict = !string.IsNullOrEmpty(customAnimDict) ? customAnimDict : StringTable.GetString6815();
                animName = customAnimName;
                frontPhaseKey = StringTable.TextSlot2451();
                backPhaseKey = StringTable.TextSlot2455();
                // Only names with this prefix get a loop animation, built from the rest of the
                // name. For any other name loopAnim stays null, so the raise animation ends pinned
                // on its back phase.
                if (animName.StartsWith(StringTable.GetString12002(), StringComparison.OrdinalIgnoreCase))
                {
                    loopDict = StringTable.GetString6815();
                    loopAnim = StringTable.GetString12003() + animName.Substring(StringTable.GetString12004().Length);
                }
                return;
            }
            // Random presets 0 to 3 pick the same sets as tuning presets 1 to 4. Preset 4 falls to
            // the end of the method.
            int randomPreset = NextPreset();
            if (randomPreset == 0)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString6817();
                frontPhaseKey = StringTable.TextSlot2451();
                backPhaseKey = StringTable.TextSlot2455();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11995();
                return;
            }
            if (randomPreset == 1)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString11996();
                frontPhaseKey = StringTable.TextSlot2462();
                backPhaseKey = StringTable.TextSlot2466();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11997();
                return;
            }
            if (randomPreset == 2)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString11998();
                frontPhaseKey = StringTable.TextSlot2463();
                backPhaseKey = StringTable.TextSlot2467();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString11999();
                return;
            }
            if (randomPreset == 3)
            {
                animDict = StringTable.GetString6815();
                animName = StringTable.GetString12000();
                frontPhaseKey = StringTable.TextSlot2464();
                backPhaseKey = StringTable.TextSlot2468();
                loopDict = StringTable.GetString6815();
                loopAnim = StringTable.GetString12001();
                return;
            }
            // The last set has no loop animation. It prefers the fallback names given to the
            // constructor, unlike tuning preset 5, which always uses the table defaults.
            animDict = !string.IsNullOrEmpty(fallbackAnimDict) ? fallbackAnimDict : StringTable.GetString6819();
            animName = !string.IsNullOrEmpty(fallbackAnimName) ? fallbackAnimName : StringTable.GetString6821();
            frontPhaseKey = StringTable.TextSlot2465();
            backPhaseKey = StringTable.TextSlot2469();
            loopDict = null;
            loopAnim = null;
        }

        public override void OnEnter()
        {
            // The weapon is captured before any animation starts, so it can be dropped later even
            // if the ped switches weapons meanwhile.
            if (Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                heldWeapon = Ped.Weapons.Current.Hash;
            }

            // Must run before the requests below, because they read animDict and loopDict from the
            // chosen set.
            ChooseAnimationSet();
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            AnimUtils.RequestHandsUp();

            Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
            // The loop dictionary is requested separately only when it differs from the raise
            // dictionary. Sets without a loop leave it null.
            if (loopDict != null && loopDict != animDict)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, loopDict);
            }

            if (usesForceAnimation)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, forceAnimDict);
            }

            Status = StringTable.GetString12005();
            DebugUtils.Log(config, string.Format(StringTable.GetString12006(), Ped.Handle, animDict, animName) +
                                StringTable.GetString12007() + frontPhaseKey + StringTable.GetString12008() + backPhaseKey + StringTable.GetString12009() +
                                (usesForceAnimation ? StringTable.GetString12011() + forceAnimDict + StringTable.TextSlot690() + forceAnimName : (loopAnim != null ? StringTable.GetString12010() + loopDict + StringTable.TextSlot690() + loopAnim : StringTable.TextSlot823())));
        }

        /// <summary>
        /// Idempotent: only the first call logs. The ped handle falls back to 0 when the ped is
        /// null.
        /// </summary>
        public void ReportStopped()
        {
            if (stopped)
            {
                return;
            }

            stopped = true;
            DebugUtils.Log(config, string.Format(StringTable.GetString12012(), Ped?.Handle ?? 0));
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            // A missing or dead ped ends the state before any phase code runs, so the phase
            // methods can assume Ped is valid.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (stopped)
            {
                return;
            }

            switch (phase)
            {
                case HandsUpPhase.Approaching:
                    UpdateTurning();
                    break;
                case HandsUpPhase.Waiting:
                    UpdatePreAnimation();
                    break;
                case HandsUpPhase.Freezing:
                    UpdateForceAnimation();
                    break;
                case HandsUpPhase.Surrendering:
                    UpdateLoopAnimation();
                    break;
            }
        }

        /// <summary>
        /// Plays the raise animation, skips to its front phase, drops the weapon and detects when
        /// playback is complete. Then it picks the final phase. It can also run in the same tick as
        /// a transition out of UpdateTurning.
        /// </summary>
        private void UpdatePreAnimation()
        {
            float frontPhase = clamp01(StateTuning.Get(frontPhaseKey));
            float backPhase = clamp01(StateTuning.Get(backPhaseKey));
            // A back phase of 0 would pin the first frame, so an unset tuning value falls back to
            // 0.95.
            if (backPhase <= 0f)
            {
                backPhase = 0.95f;
            }

            // Example: a back phase of 1.0 completes at 0.95, while a back phase of 0.9 completes
            // at 0.9.
            float completionPhase = backPhase >= 0.98f ? 0.95f : backPhase;

            // Held mode keeps the ped frozen at the back phase. While ragdolling nothing is
            // forced, and afterwards the animation is restarted at that phase if it is no longer
            // playing.
            if (isHeld)
            {
                if (Ped.IsRagdoll)
                {
                    return;
                }
                bool animIsPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, animDict, animName, 3);
                if (!animIsPlaying && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, animDict, animName, 2f, BlendOutSpeed, -1, AnimFlagHoldLastFrame, backPhase, false, false, false);
                }
                // The time is pinned and the speed set to zero on every tick, so the frame cannot
                // drift even if the task is replaced.
                Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, animDict, animName, backPhase);
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, animDict, animName, 0f);
                return;
            }
            // The animation is started only once its dictionary has loaded. Until then the method
            // returns and tries again on the next tick.
            if (!preAnimStarted)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
                {
                    return;
                }

                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, animDict, animName, BlendInSpeed, BlendOutSpeed, -1, AnimFlagHoldLastFrame, 0f, false, false, false);
                preAnimStarted = true;
                return;
            }

            bool preAnimIsPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, animDict, animName, 3);
            float preAnimTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, animDict, animName);

            // A positive time counts as running even when the playing check fails, so a clip that
            // has already ended still reaches the completion test.
            if (preAnimIsPlaying || preAnimTime > 0f)
            {
                preAnimRunning = true;
            }

            // Jumps forward to the front phase and returns for this tick. On the next tick the
            // time has reached it and the skip is marked done.
            if (preAnimRunning && !frontPhaseApplied && frontPhase > 0f)
            {
                if (preAnimTime < frontPhase)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, animDict, animName, frontPhase);
                    return;
                }

                frontPhaseApplied = true;
            }

            // Example: a front phase of 0.1 drops the weapon at 0.25, and a front phase of 0.4
            // drops it at 0.4. The flag makes the drop happen once, even for an unarmed ped.
            if (!weaponDropped && preAnimRunning && preAnimTime >= Math.Max(frontPhase, WeaponDropPhase))
            {
                if (heldWeapon != WeaponHash.Unarmed)
                {
                    // Re-equips the recorded weapon first, so the drop and the registry entry
                    // concern the same weapon.
                    if (Ped.Weapons.Current.Hash != heldWeapon)
                    {
                        Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)heldWeapon, true);
                    }

                    Function.Call(Hash.SET_PED_DROPS_WEAPON, Ped.Handle);
                    WeaponDropRegistry.Register(Ped, heldWeapon, null);
                }

                weaponDropped = true;
            }

            Status = preAnimRunning ? string.Format(StringTable.GetString12014(), preAnimTime, backPhase) : StringTable.GetString12013();

            // After the midpoint, a time that moves less than 0.0005 between ticks counts as a
            // stalled frame. Any movement resets the count.
            if (preAnimRunning && preAnimTime > 0.5f && lastAnimTime > 0f && Math.Abs(preAnimTime - lastAnimTime) < 0.0005f)
            {
                stallFrames++;
            }
            else
            {
                stallFrames = 0;
            }

            lastAnimTime = preAnimTime;

            // Complete when the time reaches the completion phase, when the clip stopped after
            // advancing, or after two consecutive stalled frames.
            bool preAnimComplete = preAnimTime >= completionPhase
                || !preAnimIsPlaying && preAnimTime > 0f
                || stallFrames >= 2;

            if (!preAnimRunning || !preAnimComplete)
            {
                return;
            }

            if (usesForceAnimation)
            {
                phase = HandsUpPhase.Freezing;
                DebugUtils.Log(config, string.Format(StringTable.GetString12015(), Ped.Handle, preAnimTime));
            }
            else if (!string.IsNullOrEmpty(loopAnim))
            {
                phase = HandsUpPhase.Surrendering;
                DebugUtils.Log(config, string.Format(StringTable.GetString12016(), Ped.Handle, preAnimTime, loopDict, loopAnim));
                // Called right away so the loop is tasked in the same tick as the transition.
                UpdateLoopAnimation();
            }
            else
            {
                // With no force animation and no loop, the raise animation is frozen on its back
                // phase and later ticks use the held branch above.
                isHeld = true;
                Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, animDict, animName, backPhase);
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, Ped.Handle, animDict, animName, 0f);
                Status = StringTable.GetString12017();
                DebugUtils.Log(config, string.Format(StringTable.GetString12018(), Ped.Handle, preAnimTime, backPhase));
            }
        }

        private void UpdateLoopAnimation()
        {
            // Clearing the flag while ragdolling makes the loop be tasked again once the ped
            // recovers.
            if (Ped.IsRagdoll)
            {
                loopPlaying = false;
                return;
            }

            bool animIsPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, loopDict, loopAnim, 3);

            if (!loopPlaying || !animIsPlaying)
            {
                // If the dictionary was unloaded, it is requested again and the loop restarts on a
                // later tick.
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, loopDict))
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, loopDict);
                    return;
                }

                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, loopDict, loopAnim, 2f, BlendOutSpeed, -1, AnimFlagLoop, 0f, false, false, false);
                loopPlaying = true;
                Status = StringTable.GetString12019() + loopAnim + StringTable.TextSlot7();
                DebugUtils.Log(config, string.Format(StringTable.GetString12020(), Ped.Handle, loopDict, loopAnim));
                return;
            }

            Status = StringTable.GetString12019() + loopAnim + StringTable.TextSlot7();
        }

        /// <summary>
        /// Plays the force animation as a loop and can limit playback to the part between the front
        /// phase and the return phase.
        /// </summary>
        private void UpdateForceAnimation()
        {
            if (!forceAnimStarted)
            {
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, forceAnimDict))
                {
                    return;
                }

                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, forceAnimDict, forceAnimName, BlendInSpeed, BlendOutSpeed, -1, AnimFlagLoop, 0f, false, false, false);
                forceAnimStarted = true;
                Status = StringTable.GetString12021();
                return;
            }

            float animTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, forceAnimDict, forceAnimName);
            float frontPhase = clamp01(StateTuning.Get(StringTable.TextSlot2460()));
            float returnPhase = clamp01(StateTuning.Get(StringTable.TextSlot2461()));

            // The same one-time forward skip as in the raise animation, using separate tuning
            // keys.
            if (!forceFrontApplied && frontPhase > 0f)
            {
                if (animTime < frontPhase)
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, forceAnimDict, forceAnimName, frontPhase);
                    return;
                }

                forceFrontApplied = true;
            }

            // Example: a front phase of 0.2 and a return phase of 0.8 replay 0.2 to 0.8 again and
            // again. A return phase of 0 or 1 lets the whole clip loop.
            if (returnPhase > 0f && returnPhase < 1f && animTime >= returnPhase)
            {
                Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, forceAnimDict, forceAnimName, frontPhase > 0f ? frontPhase : 0f);
            }
        }

        /// <summary>
        /// Picks the target to face in priority order: the pre-walk partner, the player if aiming
        /// at this ped, the nearest living witness within 25 m, then the player within 30 m.
        /// Otherwise it returns null.
        /// </summary>
        private Ped FindFacingTarget()
        {
            if (preWalkPartner != null && preWalkPartner.Exists() && !preWalkPartner.IsDead)
            {
                return preWalkPartner;
            }

            if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, Ped.Handle))
            {
                return Game.Player.Character;
            }

            // Skips missing, dead and non-witness peds and this ped itself. The nearest one is
            // chosen by squared distance.
            Ped[] peds = PedQuery.GetNearbyPeds(Ped.Position, 25f);
            Ped fallbackPartner = null;
            float fallbackDistSq = float.MaxValue;
            foreach (Ped p in peds)
            {
                if (p == null || !p.Exists() || p.IsDead || p.Handle == Ped.Handle)
                {
                    continue;
                }

                if (!WitnessDetector.IsWitness(p))
                {
                    continue;
                }

                float dSq = p.Position.DistanceToSquared(Ped.Position);
                if (dSq < fallbackDistSq)
                {
                    fallbackDistSq = dSq;
                    fallbackPartner = p;
                }
            }

            if (fallbackPartner != null)
            {
                return fallbackPartner;
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed != null && playerPed.Exists())
            {
                float playerDistSq = playerPed.Position.DistanceToSquared(Ped.Position);
                // 900 is 30 squared, compared against the squared distance.
                if (playerDistSq < 900f)
                {
                    return playerPed;
                }
            }

            return null;
        }

        /// <summary>
        /// Plays the speech once and waits for the hands-up dictionary. It then walks the ped
        /// around toward the target and moves to Waiting when the ped faces it, has no target, or
        /// stops turning.
        /// </summary>
        private void UpdateTurning()
        {
            if (!speechPlayed)
            {
                PedSpeech.PlaySpeech(Ped, StringTable.TextSlot1601(), StringTable.TextSlot1102());
                speechPlayed = true;
                DebugUtils.Log(config, string.Format(StringTable.GetString12022(), Ped.Handle));
            }

            // Nothing else happens until the hands-up dictionary is ready, so the walk and the
            // turn start together.
            if (!AnimUtils.IsDictReady(StringTable.GetString3855()))
            {
                AnimUtils.RequestHandsUp();
                return;
            }

            if (!handsUpWalkPlaying)
            {
                AnimUtils.PlayHandsUpWalk(Ped);
                handsUpWalkPlaying = true;
            }

            Ped partner = FindFacingTarget();
            if (partner == null || !partner.Exists())
            {
                AnimUtils.StopHandsUpWalk(Ped);
                phase = HandsUpPhase.Waiting;
                UpdatePreAnimation();
                return;
            }

            Vector3 toPartner = partner.Position - Ped.Position;
            toPartner.Z = 0f;
            // A target almost on top of the ped gives no usable direction, so the turn is skipped.
            if (toPartner.Length() < 0.05f)
            {
                AnimUtils.StopHandsUpWalk(Ped);
                phase = HandsUpPhase.Waiting;
                UpdatePreAnimation();
                return;
            }

            // Height is ignored: the heading comes from the flat X/Y offset.
            targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toPartner.X, toPartner.Y);
            float headingError = DiffHeading(Ped.Heading, targetHeading);
            // Within 15 degrees counts as facing the target.
            if (headingError <= 15f)
            {
                AnimUtils.StopHandsUpWalk(Ped);
                phase = HandsUpPhase.Waiting;
                DebugUtils.Log(config, string.Format(StringTable.GetString12023(), Ped.Handle, partner.Handle, headingError));
                UpdatePreAnimation();
                return;
            }

            // Only a gain of more than 1 degree over the best error so far counts as progress.
            // Smaller changes add to the no-progress count.
            if (headingError < bestHeadingError - 1f)
            {
                bestHeadingError = headingError;
                noProgressFrames = 0;
            }
            else
            {
                noProgressFrames++;
            }

            Status = string.Format(StringTable.GetString12024(), headingError);

            // After more than 90 ticks without progress the turn is abandoned and the raise
            // animation starts anyway.
            if (noProgressFrames > 90)
            {
                AnimUtils.StopHandsUpWalk(Ped);
                phase = HandsUpPhase.Waiting;
                DebugUtils.Log(config, string.Format(StringTable.GetString12025(), Ped.Handle, headingError));
                UpdatePreAnimation();
                return;
            }

            // The count is 0 on every improving tick, so the task is reissued then and on every
            // 30th tick without progress.
            if (!turnTaskIssued || noProgressFrames % 30 == 0)
            {
                Function.Call(Hash.TASK_ACHIEVE_HEADING, Ped.Handle, targetHeading, -1);
                turnTaskIssued = true;
            }
        }

        /// <summary>
        /// Returns the smallest angle between two headings, from 0 to 180. Example: 350 and 10 give
        /// 340, which is above 180, so 20.
        /// </summary>
        private static float DiffHeading(float a, float b)
        {
            float diff = Math.Abs(a - b) % 360f;
            return diff > 180f ? 360f - diff : diff;
        }

        public override void OnExit()
        {
            base.OnExit();
            // The flag is never cleared, so the walk is stopped again on exit whenever it was ever
            // started.
            if (handsUpWalkPlaying)
            {
                AnimUtils.StopHandsUpWalk(Ped);
            }
        }

        /// <summary>
        /// Limits tuning values to the range 0 to 1 before they are used as normalised animation
        /// times.
        /// </summary>
        private static float clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
