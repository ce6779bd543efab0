/*
 * Plays a hands-up clip on the ped, skips its opening, drops the weapon the ped held on entry
 * partway through, and finishes near the end of the clip or when it stops. OnEnter records the
 * weapon, blocks events, loads the dictionary and tries to start the clip; Process retries the
 * start until the dictionary is ready. Once the clip is running, Process tracks progress as the
 * highest clip time seen, and that value drives the seek, the weapon drop and completion.
 * HasReachedProgress lets other code wait on the same progress value.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

namespace Interactions {
    internal class HandsUpState : StateBase {
        /// <summary>
        /// Fraction of the clip at which the weapon is dropped.
        /// </summary>
        private const float WeaponDropProgress = 0.15f;

        /// <summary>
        /// The highest clip time seen so far. It only ever rises, so a clip that rewinds or stops
        /// does not lower it.
        /// </summary>
        public float GetProgress()
        {
            return this.progress;
        }

        private void SetProgress(float value)
        {
            this.progress = value;
        }

        /// <summary>
        /// Progress at or above this value ends the state.
        /// </summary>
        private const float CompletionProgress = 0.95f;
        /// <summary>
        /// Clip time the animation is pushed forward to if it starts earlier than this.
        /// </summary>
        private const float SeekProgress = 0.1f;
        private bool animStarted;
        private bool animPlaying;
        private bool seekDone;
        private bool weaponDropped;
        private readonly string animDict;
        private readonly string animName;
        private readonly Config config;
        private float progress;
        /// <summary>
        /// Unarmed means there is nothing to drop.
        /// </summary>
        private WeaponHash weaponToDrop = WeaponHash.Unarmed;
        public override string DisplayName => Localization.StringTable.GetString12059();

        public override Color DebugColor => System.Drawing.Color.Yellow;

        /// <summary>
        /// The positional order is clip name, then dictionary.
        /// </summary>
        public HandsUpState(Ped ped, int duration, string animName = "idle_2_hands_up", string animDict = "busted", InteractV.Configuration.Config config = null)
            : base(ped, duration)
        {
            this.animName = animName;
            this.animDict = animDict;
            this.config = config;
        }

        public override void OnEnter()
        {
            // The weapon is captured before the clip starts and is re-equipped at drop time if the
            // ped has switched away from it.
            if (this.Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                this.weaponToDrop = this.Ped.Weapons.Current.Hash;
            }

            base.BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
            {
                this.Ped.Handle,
                true
            });
            AnimUtils.LoadAnimDict(this.animDict);
            this.Status = Localization.StringTable.GetString12060();
            // This can fail while the dictionary is still loading; Process retries on every tick.
            this.TryStartAnimation();
        }

        /// <summary>
        /// Returns true once the clip has been started and false while the dictionary is not yet
        /// loaded. Repeated calls after a start do nothing.
        /// </summary>
        private bool TryStartAnimation()
        {
            if (this.animStarted)
            {
                return true;
            }

            bool result;

            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
            {
                this.animDict
            }))
            {
                result = false;
                return result;
            }

            Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
            {
                this.Ped.Handle,
                this.animDict,
                this.animName,
                8f,
                -8f,
                -1,
                0,
                0f,
                0,
                0,
                0
            });
            this.animStarted = true;
            result = true;
            return result;
        }

        public override void Process()
        {
            // Runs only when OnEnter could not start the clip. If OnEnter did start it, this
            // status and log are never produced.
            if (!this.animStarted)
            {
                if (!this.TryStartAnimation())
                {
                    return;
                }

                this.Status = Localization.StringTable.GetString12061();
                DebugUtils.Log(this.config, string.Format(Localization.StringTable.GetString12062(), this.Ped.Handle) + Localization.StringTable.GetString12063() + this.animDict + Localization.StringTable.GetString12064() + this.animName);
            }
            else
            {
                bool isPlaying = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, new InputArgument[]
                {
                    this.Ped.Handle,
                    this.animDict,
                    this.animName,
                    3
                });
                float currentTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, new InputArgument[]
                {
                    this.Ped.Handle,
                    this.animDict,
                    this.animName
                });
                // animPlaying latches true once the clip is seen playing or has a nonzero time,
                // and it is never cleared.
                if (isPlaying || currentTime > 0f)
                {
                    this.animPlaying = true;
                }

                if (this.animPlaying && !this.seekDone)
                {
                    // Jumps the clip to 0.1 if it is earlier. On a following tick the time reads
                    // at least 0.1, and seekDone is set.
                    if (currentTime < HandsUpState.SeekProgress)
                    {
                        Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, new InputArgument[]
                        {
                            this.Ped.Handle,
                            this.animDict,
                            this.animName,
                            HandsUpState.SeekProgress
                        });
                    }
                    else
                    {
                        this.seekDone = true;
                        DebugUtils.Log(this.config, string.Format(Localization.StringTable.GetString12065(), this.Ped.Handle) + string.Format(Localization.StringTable.GetString12066(), HandsUpState.SeekProgress, currentTime));
                    }
                }

                if (currentTime > this.GetProgress())
                {
                    this.SetProgress(currentTime);
                }

                this.Status = (this.animPlaying ? string.Format(Localization.StringTable.GetString12068(), this.GetProgress()) : Localization.StringTable.GetString12067());
                // The drop fires once, after the clip has started and progress reaches 0.15.
                if (!this.weaponDropped && this.animPlaying && this.GetProgress() >= HandsUpState.WeaponDropProgress)
                {
                    if (this.weaponToDrop != WeaponHash.Unarmed)
                    {
                        // Re-equips the recorded weapon if the ped has changed weapons, so that
                        // the weapon dropped is the one held on entry.
                        if (this.Ped.Weapons.Current.Hash != this.weaponToDrop)
                        {
                            Function.Call(Hash.SET_CURRENT_PED_WEAPON, new InputArgument[]
                            {
                                this.Ped.Handle,
                                (uint)this.weaponToDrop,
                                true
                            });
                        }

                        Function.Call(Hash.SET_PED_DROPS_WEAPON, new InputArgument[]
                        {
                            this.Ped.Handle
                        });
                        // Registers the drop with WeaponDropRegistry.
                        WeaponDropRegistry.Register(this.Ped, this.weaponToDrop, null);
                    }

                    this.weaponDropped = true;
                }

                if (this.animPlaying)
                {
                    // Ends the state once progress reaches 0.95, or as soon as the clip is no
                    // longer playing after it has been seen. For example, progress 0.6 with
                    // IS_ENTITY_PLAYING_ANIM false still ends it.
                    if (this.GetProgress() >= HandsUpState.CompletionProgress || !isPlaying)
                    {
                        this.IsDone = true;
                        this.Status = Localization.StringTable.GetString12069();
                        DebugUtils.Log(this.config, string.Format(Localization.StringTable.GetString12070(), this.Ped.Handle) + string.Format(Localization.StringTable.GetString12071(), this.GetProgress(), isPlaying));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false until the clip has been seen playing, whatever the threshold is. For
        /// example, HasReachedProgress(0.15f) turns true on the same tick the weapon drop becomes
        /// due.
        /// </summary>
        public bool HasReachedProgress(float threshold)
        {
            return this.animPlaying && this.GetProgress() >= threshold;
        }

        public override bool CheckCompletion()
        {
            return this.IsDone;
        }
    }
}
