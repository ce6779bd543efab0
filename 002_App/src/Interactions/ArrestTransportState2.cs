using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;

namespace Interactions {
    /// <summary>
    /// Keeps the suspect in a looping prone animation while a transport vehicle is found or
    /// assigned and driven toward LeaderB. It completes when the vehicle is close enough, when a
    /// scene step is forced, or on timeout. In passive mode only the animation runs.
    /// </summary>
    internal class ArrestTransportState2 : StateBase {
        private string animDict;
        private string animName;
        private Vehicle vehicle;
        private float pickupDistance;
        private bool reachedVehicle;
        private Interaction interaction;
        private bool waitForVehicle;
        private readonly bool isPassive;
        private readonly Config config;
        private bool holdLastFrame;
        private bool animStarted;
        private int nextSearchTime;
        /// <summary>
        /// Timeout measured from StartTime: 180000 ms equals 3 minutes. It applies only to
        /// non-passive instances.
        /// </summary>
        private int timeoutMs = 180000;
        /// <summary>
        /// This holds the closest distance seen to the vehicle so far. float.MaxValue means "no
        /// sample yet" and is reset to that after a reassignment.
        /// </summary>
        private float bestDistance = float.MaxValue;
        private int lastProgressTime;
        private int nextDriveOrderTime;
        private int nextReassignCheckTime;
        private int nextForceStepTime;
        private const int ForceStepInterval = 5000;
        /// <summary>
        /// This literal matches the value hard-coded in TryForceSceneStep: a 6% chance each time
        /// the 5000 ms interval comes round.
        /// </summary>
        private const int ForceStepChancePercent = 6;
        private bool signalled;
        private int signalEndTime;
        private const int SignalDuration = 2200;
        public override string DisplayName => Localization.StringTable.GetString12072();

        public override Color DebugColor => System.Drawing.Color.Orange;

        public override bool IsPassive => this.isPassive;

        /// <summary>
        /// Parameters by position: vehicle, pickup distance, anim dictionary, clip, interaction,
        /// wait-for-vehicle, hold-last-frame, passive, config.
        /// </summary>
        public ArrestTransportState2(Ped aa, int ab, Vehicle ac = null, float ad = 50f, string ae = "mp_bank_heist_1", string af = "prone_r_loop", Interaction ag = null, bool ah = true, bool ai = false, bool aj = false, Config ak = null)
            : base(aa, ab)
        {
            this.vehicle = ac;
            this.pickupDistance = ad;
            this.animDict = ae;
            this.animName = af;
            this.interaction = ag;
            this.waitForVehicle = ah;
            this.holdLastFrame = ai;
            this.isPassive = aj;
            this.config = ak;
        }

        public override void OnEnter()
        {
            AnimUtils.LoadAnimDict(this.animDict);
            this.Status = Localization.StringTable.GetString12073();
            bool flag = this.Ped != null && this.Ped.Exists();
            if (flag)
            {
                BlockPermanentEventsForState();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                {
                    this.Ped.Handle,
                    true
                });
                // Clears combat attribute 46 on the suspect, and the suspect is made untargetable;
                // OnExit restores only targetability.
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, new InputArgument[]
                {
                    this.Ped.Handle,
                    46,
                    false
                });
                this.Ped.CanBeTargetted = false;
            }

            bool flag2 = !this.isPassive;

            if (flag2)
            {
                bool flag3 = this.vehicle == null || !this.vehicle.Exists();
                if (flag3)
                {
                    this.TryAcquireVehicle();
                    bool flag4 = this.vehicle != null;
                    if (flag4)
                    {
                        bool flag5 = this.interaction != null;

                        if (flag5)
                        {
                            // A vehicle acquired on entry is published to the interaction and a
                            // seat is reserved for the suspect. TryAcquireVehicle already reserves
                            // when interaction is non-null, so this reserves a second time.
                            this.interaction.TransportVehicle = this.vehicle;
                            TransportSeatRegistry.Reserve(this.vehicle, this.Ped, null);
                        }

                        this.Status = Localization.StringTable.GetString12074() + this.vehicle.DisplayName;
                    }
                    else
                    {
                        this.Status = Localization.StringTable.GetString12075();
                    }
                }
            }

            // All timers start from entry time, so the first drive order and reassign check are
            // due on the first Process tick. The first forced step waits one full interval.
            this.lastProgressTime = Game.GameTime;
            this.nextDriveOrderTime = Game.GameTime;
            this.nextReassignCheckTime = Game.GameTime;
            this.nextForceStepTime = Game.GameTime + ArrestTransportState2.ForceStepInterval;
        }

        /// <summary>
        /// Every 5 s, when LeaderB is an alive NPC, this rolls a 6% chance to skip the rest of the
        /// transport by forcing the scene forward. It returns true only when the scene executor
        /// accepts the step, and the state is then done.
        /// </summary>
        private bool TryForceSceneStep()
        {
            bool flag = Game.GameTime < this.nextForceStepTime;
            bool result;

            if (flag)
            {
                result = false;
            }
            else
            {
                // The timer is pushed forward before any early return, so a failed roll or a
                // missing scene still waits a full interval before the next attempt.
                this.nextForceStepTime = Game.GameTime + ArrestTransportState2.ForceStepInterval;
                bool flag2 = this.interaction == null || this.interaction.SceneExecutor == null;

                if (flag2)
                {
                    result = false;
                }
                else
                {
                    Ped leaderB = this.interaction.LeaderB;
                    bool flag3 = leaderB == null || !leaderB.Exists() || leaderB.IsDead;

                    if (flag3)
                    {
                        result = false;
                    }
                    else
                    {
                        bool isPlayer = leaderB.IsPlayer;
                        if (isPlayer)
                        {
                            result = false;
                        }
                        else
                        {
                            int num = ArrestTransportState2.random.Next(100);
                            bool flag4 = num >= 6;

                            if (flag4)
                            {
                                result = false;
                            }
                            else
                            {
                                // The suspect's tasks are cleared before the step is requested,
                                // even if the executor then declines.
                                this.Ped.Task.ClearAll();
                                bool flag5 = this.interaction.SceneExecutor.TryForceStep(Localization.StringTable.GetString12076());

                                if (flag5)
                                {
                                    this.Status = Localization.StringTable.GetString12077();
                                    this.IsDone = true;
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects driveable, operational emergency vehicles that have a free suspect seat and are
        /// not claimed by another interaction. The sources are the interaction's own vehicles,
        /// LeaderA's current and last vehicles, ally vehicles, and anything within 90 m. It returns
        /// the one nearest the suspect, or null.
        /// </summary>
        private Vehicle FindCandidateVehicle()
        {
            VehicleCandidateCollector collector = new VehicleCandidateCollector();
            collector.owner = this;
            collector.candidates = new List<Vehicle>();
            collector.vehicleHandles = new HashSet<int>();

            bool flag = this.interaction != null;

            if (flag)
            {
                collector.TryAddVehicle(this.interaction.CopEntryVehicle);
                collector.TryAddVehicle(this.interaction.BackupPatrolVehicle);
                collector.TryAddVehicle(this.interaction.TransportVehicle);
                bool flag2 = this.interaction.LeaderA != null && this.interaction.LeaderA.Exists();

                if (flag2)
                {
                    bool flag3 = this.interaction.LeaderA.IsInVehicle();

                    if (flag3)
                    {
                        collector.TryAddVehicle(this.interaction.LeaderA.CurrentVehicle);
                    }

                    bool flag4 = this.interaction.LeaderA.LastVehicle != null;

                    if (flag4)
                    {
                        collector.TryAddVehicle(this.interaction.LeaderA.LastVehicle);
                    }
                }

                collector.AddAllyVehicles(this.interaction.AlliesA);
                collector.AddAllyVehicles(this.interaction.AlliesB);
            }

            // The nearby scan runs last, and handle de-duplication means vehicles already added
            // above are not added twice.
            Vehicle[] nearbyVehicles = World.GetNearbyVehicles(this.Ped.Position, 90f, new Model[0]);
            foreach (Vehicle veh in nearbyVehicles)
            {
                collector.TryAddVehicle(veh);
            }

            return Enumerable.FirstOrDefault<Vehicle>(Enumerable.OrderBy<Vehicle, float>(collector.candidates, collector.DistanceToOwner));
        }

        /// <summary>
        /// A vehicle counts as claimed only when another active interaction uses it as its backup
        /// patrol or cop entry vehicle. Its TransportVehicle is not checked. Without an
        /// interaction, nothing counts as claimed.
        /// </summary>
        private bool IsClaimedByOtherInteraction(Vehicle aa)
        {
            bool flag = this.interaction == null;
            bool result;

            if (flag)
            {
                result = false;
            }
            else
            {
                foreach (Interaction other in global::Support.PedQuery.ActiveInteractions)
                {
                    bool flag2 = other == null || other == this.interaction;
                    if (!flag2)
                    {
                        bool flag3 = other.BackupPatrolVehicle != null && other.BackupPatrolVehicle.Exists() && other.BackupPatrolVehicle.Handle == aa.Handle;
                        if (flag3)
                        {
                            result = true;
                            return result;
                        }

                        bool flag4 = other.CopEntryVehicle != null && other.CopEntryVehicle.Exists() && other.CopEntryVehicle.Handle == aa.Handle;

                        if (flag4)
                        {
                            result = true;
                            return result;
                        }
                    }
                }

                result = false;
            }

            return result;
        }

        public override void Process()
        {
            bool flag = !this.isPassive;

            if (flag)
            {
                // The timeout ends the state and also requests that the whole sequence end, which
                // sets it apart from a normal pickup.
                bool flag2 = Game.GameTime - this.StartTime > this.timeoutMs;

                if (flag2)
                {
                    this.Status = Localization.StringTable.GetString12078();
                    this.IsDone = true;
                    this.RequestEnd = true;
                    return;
                }

                bool flag3 = this.TryForceSceneStep();
                if (flag3)
                {
                    return;
                }
            }

            bool flag4 = !this.isPassive;

            if (flag4)
            {
                bool flag5 = this.vehicle == null || !this.vehicle.Exists();

                if (flag5)
                {
                    // Searching again is limited to once every 5 s. The one exception is right
                    // after the transport signal window ends, so the fallback search runs without
                    // waiting out the interval.
                    bool flag6 = (this.signalled && Game.GameTime >= this.signalEndTime) || Game.GameTime >= this.nextSearchTime;

                    if (flag6)
                    {
                        this.nextSearchTime = Game.GameTime + 5000;
                        this.TryAcquireVehicle();
                    }

                    bool flag8 = this.vehicle == null || !this.vehicle.Exists();
                    if (flag8)
                    {
                        this.Status = Localization.StringTable.GetString12079();
                    }
                }
            }

            bool flag9 = !this.animStarted;

            if (flag9)
            {
                // The prone clip may not be tasked for several ticks while its dictionary streams
                // in; the vehicle logic below keeps running during that time.
                bool flag10 = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                {
                    this.animDict
                });

                if (flag10)
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
                    {
                        this.Ped.Handle,
                        this.animDict,
                        this.animName,
                        8f,
                        -8f,
                        -1,
                        this.holdLastFrame ? 2 : 1,
                        0f,
                        0,
                        0,
                        0
                    });
                    this.animStarted = true;
                    DebugUtils.Log(this.config, string.Format(Localization.StringTable.GetString12080(), this.Ped.Handle) + string.Format(Localization.StringTable.GetString12081(), this.animDict, this.animName, !this.holdLastFrame));
                }
            }
            else
            {
                // Without holding the last frame the clip is looped with flag 1, and it is tasked
                // again whenever something interrupts it. With holdLastFrame the ped is left as it
                // ends.
                bool flag11 = !this.holdLastFrame;

                if (flag11)
                {
                    bool flag12 = !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, new InputArgument[]
                    {
                        this.Ped.Handle,
                        this.animDict,
                        this.animName,
                        3
                    });

                    if (flag12)
                    {
                        bool flag13 = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                        {
                            this.animDict
                        });

                        if (flag13)
                        {
                            Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
                            {
                                this.Ped.Handle,
                                this.animDict,
                                this.animName,
                                8f,
                                -8f,
                                -1,
                                1,
                                0f,
                                0,
                                0,
                                0
                            });
                        }
                    }
                }
            }

            bool flag14 = this.waitForVehicle && !this.reachedVehicle && this.vehicle != null && this.vehicle.Exists();

            if (flag14)
            {
                float distance = this.vehicle.Position.DistanceTo(this.Ped.Position);
                this.Status = string.Format(Localization.StringTable.GetString12082(), distance, this.pickupDistance);

                // An approach only counts as progress when it is at least 1.2 m closer than the
                // best seen so far, so jitter does not keep resetting the stall timer.
                bool flag15 = distance < this.bestDistance - 1.2f;

                if (flag15)
                {
                    this.bestDistance = distance;
                    this.lastProgressTime = Game.GameTime;
                }
                else
                {
                    // The first sample only sets the baseline without counting as progress,
                    // because distance can never be below float.MaxValue minus 1.2 by enough to
                    // matter.
                    bool flag16 = this.bestDistance == float.MaxValue;
                    if (flag16)
                    {
                        this.bestDistance = distance;
                    }
                }

                // Drive orders repeat every 2.5 s while the vehicle is farther than
                // max(pickupDistance + 5, 22). With the default 50 m that is 55 m; with 10 m it is
                // 22 m.
                bool flag17 = Game.GameTime >= this.nextDriveOrderTime && distance > Math.Max(this.pickupDistance + 5f, 22f);

                if (flag17)
                {
                    this.nextDriveOrderTime = Game.GameTime + 2500;
                    this.OrderDriveTowardsLeader(this.vehicle);
                }

                bool flag19 = Game.GameTime >= this.nextReassignCheckTime;

                if (flag19)
                {
                    this.nextReassignCheckTime = Game.GameTime + 3000;
                    // Every 3 s the vehicle is replaced if it is beyond 120 m, or beyond 85 m with
                    // no 1.2 m gain in the last 7 s.
                    bool flag20 = Game.GameTime - this.lastProgressTime > 7000;
                    bool flag21 = distance > 120f;
                    bool flag22 = distance > 85f && flag20;
                    bool flag23 = flag21 || flag22;

                    if (flag23)
                    {
                        bool flag24 = this.TryReassignVehicle();
                        if (flag24)
                        {
                            this.bestDistance = float.MaxValue;
                            this.lastProgressTime = Game.GameTime;
                            // After a reassignment the rest of this tick is skipped, so the old
                            // vehicle's distance is not used for the arrival check.
                            return;
                        }
                    }
                }

                // Arrival means within 10 m whatever the speed, or inside pickupDistance while
                // moving under 2 m/s.
                bool flag25 = distance < 10f;
                bool flag26 = distance < this.pickupDistance && this.vehicle.Speed < 2f;

                if (flag25 || flag26)
                {
                    this.reachedVehicle = true;
                    this.IsDone = true;
                    this.Status = Localization.StringTable.GetString12083();
                    return;
                }
            }

            bool flag27 = this.isPassive;

            if (flag27)
            {
                bool flag28 = this.animStarted;
                string status;

                if (flag28)
                {
                    status = Localization.StringTable.GetString12085();
                }
                else
                {
                    status = Localization.StringTable.GetString12084() + this.animDict + Localization.StringTable.StatusSeparator() + this.animName;
                }

                this.Status = status;
                return;
            }

            // When not waiting for a vehicle, the state ends after its base Duration. When
            // waiting, only arrival, a forced step or the timeout can end it.
            bool flag29 = !this.waitForVehicle && Game.GameTime - this.StartTime > this.Duration;

            if (flag29)
            {
                this.IsDone = true;
                this.Status = Localization.StringTable.GetString12086();
            }
        }

        public override void OnExit()
        {
            bool flag = this.Ped != null && this.Ped.Exists();
            if (flag)
            {
                this.Ped.CanBeTargetted = true;
            }
        }

        public override bool CheckCompletion()
        {
            return this.IsDone;
        }

        /// <summary>
        /// Order of preference: the interaction's existing transport vehicle if it is still usable
        /// and has a seat, then the nearest candidate. If neither exists, LeaderA signals once and,
        /// after a 2200 ms wait, a fallback vehicle is tried. It returns true when a vehicle is
        /// set.
        /// </summary>
        private bool TryAcquireVehicle()
        {
            bool flag = this.interaction != null && this.interaction.TransportVehicle != null && this.interaction.TransportVehicle.Exists() && this.interaction.TransportVehicle.IsDriveable && global::Support.VehicleClassifier.IsVehicleOperational(this.interaction.TransportVehicle) && this.HasSeatForSuspect(this.interaction.TransportVehicle);
            bool result;

            if (flag)
            {
                this.vehicle = this.interaction.TransportVehicle;
                TransportSeatRegistry.Reserve(this.vehicle, this.Ped, null);
                result = true;
            }
            else
            {
                Vehicle candidate = this.FindCandidateVehicle();
                bool flag2 = candidate != null;

                if (flag2)
                {
                    this.vehicle = candidate;
                    bool flag3 = this.interaction != null;

                    if (flag3)
                    {
                        this.interaction.TransportVehicle = candidate;
                        TransportSeatRegistry.Reserve(candidate, this.Ped, null);
                        // An existing NPC driver is reused and sent off at once. Otherwise an idle
                        // ally or LeaderA is sent to get in and drive.
                        bool flag4 = candidate.Driver != null && candidate.Driver.Exists() && candidate.Driver.IsAlive && !candidate.Driver.IsPlayer;

                        if (flag4)
                        {
                            this.interaction.TransportDriver = candidate.Driver;
                            this.PrepareDriver(candidate.Driver);
                            this.OrderDriveTowardsLeader(candidate);
                        }
                        else
                        {
                            this.AssignAllyDriver(candidate);
                        }
                    }

                    result = true;
                }
                else
                {
                    bool flag5 = !this.signalled;

                    if (flag5)
                    {
                        this.SignalForTransport();
                        this.signalled = true;
                        this.signalEndTime = Game.GameTime + 2200;
                        result = false;
                    }
                    else
                    {
                        bool flag6 = Game.GameTime < this.signalEndTime;

                        if (flag6)
                        {
                            result = false;
                        }
                        else
                        {
                            // A fallback vehicle is only stored locally. It is not written to the
                            // interaction, its seat is not reserved, and no driver is ordered.
                            Vehicle fallback = this.FindFallbackVehicle();
                            bool flag7 = fallback != null;

                            if (flag7)
                            {
                                this.vehicle = fallback;
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the first alive, non-player ally on foot, or else LeaderA under the same
        /// conditions. That ped becomes the transport driver and is sent to enter the driver's
        /// seat. Returns false when nobody qualifies.
        /// </summary>
        private bool AssignAllyDriver(Vehicle aa)
        {
            bool flag = aa == null || !aa.Exists() || this.interaction == null;
            bool result;

            if (flag)
            {
                result = false;
            }
            else
            {
                Ped ped = null;
                foreach (Ally ally in this.interaction.AlliesA)
                {
                    bool flag3 = ally != null && ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive && !ally.Ped.IsPlayer && !ally.Ped.IsInVehicle();
                    if (flag3)
                    {
                        ped = ally.Ped;
                        break;
                    }
                }

                bool flag4 = ped == null && this.interaction.LeaderA != null && this.interaction.LeaderA.Exists() && this.interaction.LeaderA.IsAlive && !this.interaction.LeaderA.IsPlayer && !this.interaction.LeaderA.IsInVehicle();

                if (flag4)
                {
                    ped = this.interaction.LeaderA;
                }

                bool flag5 = ped == null;

                if (flag5)
                {
                    result = false;
                }
                else
                {
                    this.interaction.TransportVehicle = aa;
                    this.interaction.TransportDriver = ped;
                    TransportSeatRegistry.Reserve(aa, this.Ped, null);
                    this.PrepareDriver(ped);
                    ped.Task.ClearAll();
                    ped.Task.EnterVehicle(aa, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// This makes an NPC LeaderA call out and play a 2200 ms gesture. If the gesture dictionary
        /// is not loaded yet, only the speech plays this time.
        /// </summary>
        private void SignalForTransport()
        {
            bool flag = this.interaction == null || this.interaction.LeaderA == null;

            if (!flag)
            {
                Ped leaderA = this.interaction.LeaderA;
                bool flag2 = leaderA == null || !leaderA.Exists() || !leaderA.IsAlive || leaderA.IsPlayer;

                if (!flag2)
                {
                    global::Support.PedSpeech.PlaySpeech(leaderA, Localization.StringTable.SignalSpeechName(), Localization.StringTable.SignalSpeechParams());
                    string text = Localization.StringTable.SignalAnimDict();
                    Function.Call(Hash.REQUEST_ANIM_DICT, new InputArgument[]
                    {
                        text
                    });
                    bool flag3 = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                    {
                        text
                    });

                    if (flag3)
                    {
                        Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
                        {
                            leaderA.Handle,
                            text,
                            Localization.StringTable.SignalAnimName(),
                            8f,
                            -8f,
                            2200,
                            49,
                            0f,
                            0,
                            0,
                            0
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Switches to the nearest candidate when it differs from the current vehicle; otherwise it
        /// uses the fallback. The old vehicle and driver are released only when they differ from
        /// the new one. Returns false when neither source gives a vehicle.
        /// </summary>
        private bool TryReassignVehicle()
        {
            // Previous vehicle and driver are captured before FindCandidateVehicle, because the
            // interaction's fields are overwritten afterwards.
            Vehicle previousVehicle = this.interaction?.TransportVehicle;

            Ped driver = this.interaction?.TransportDriver;

            Vehicle candidate = this.FindCandidateVehicle();
            bool flag = candidate != null && candidate.Exists();

            if (flag)
            {
                bool flag2 = this.vehicle == null || !this.vehicle.Exists() || candidate.Handle != this.vehicle.Handle;

                if (flag2)
                {
                    this.ReleaseVehicle(previousVehicle, driver, candidate);
                    this.vehicle = candidate;
                    bool flag3 = this.interaction != null;
                    if (flag3)
                    {
                        this.interaction.TransportVehicle = candidate;
                        TransportSeatRegistry.Reserve(candidate, this.Ped, null);
                        bool flag4 = candidate.Driver != null && candidate.Driver.Exists() && candidate.Driver.IsAlive && !candidate.Driver.IsPlayer;

                        if (flag4)
                        {
                            this.interaction.TransportDriver = candidate.Driver;
                        }

                        // This runs even when the candidate has no driver; PrepareDriver ignores
                        // null.
                        this.PrepareDriver(candidate.Driver);
                        this.OrderDriveTowardsLeader(candidate);
                        if (!flag4)
                        {
                            this.AssignAllyDriver(candidate);
                        }
                    }

                    this.Status = Localization.StringTable.GetString12087();
                    return true;
                }
            }

            Vehicle fallback = this.FindFallbackVehicle();
            bool flag5 = fallback != null && fallback.Exists();

            if (flag5)
            {
                this.ReleaseVehicle(previousVehicle, driver, fallback);
                this.vehicle = fallback;
                this.Status = Localization.StringTable.GetString12088();
                return true;
            }

            return false;
        }

        private void PrepareDriver(Ped aa)
        {
            bool flag = aa == null || !aa.Exists() || aa.IsDead || aa.IsPlayer;
            if (!flag)
            {
                aa.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                {
                    aa.Handle,
                    true
                });
                PedUtils.SetupLawPed(aa);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, new InputArgument[]
                {
                    aa.Handle,
                    5,
                    false
                });
                Function.Call(Hash.SET_PED_KEEP_TASK, new InputArgument[]
                {
                    aa.Handle,
                    true
                });
            }
        }

        /// <summary>
        /// Hands the previous vehicle and its driver back to the game by clearing persistence; a
        /// driver who is the player, LeaderA or an ally of A is left alone. Nothing is done when
        /// the old vehicle is missing or is the one being switched to.
        /// </summary>
        private void ReleaseVehicle(Vehicle aa, Ped ab, Vehicle ac)
        {
            bool flag = aa == null || !aa.Exists();
            if (!flag)
            {
                bool flag2 = ac != null && ac.Exists() && aa.Handle == ac.Handle;
                if (!flag2)
                {
                    bool flag3 = ab != null && ab.Exists() && !ab.IsPlayer && (this.interaction == null || !this.interaction.IsHandleTeamA(ab.Handle));

                    if (flag3)
                    {
                        ab.BlockPermanentEvents = false;
                        ab.IsPersistent = false;
                        ab.MarkAsNoLongerNeeded();
                    }

                    aa.IsSirenActive = false;
                    aa.IsPersistent = false;
                    aa.MarkAsNoLongerNeeded();
                }
            }
        }

        private Vehicle FindFallbackVehicle()
        {
            if (this.interaction == null)
            {
                return null;
            }

            return global::Support.ReactionStateFactory.FindVehicleForPed(this.interaction, this.interaction.LeaderB, null, null);
        }

        private void OrderDriveTowardsLeader(Vehicle aa)
        {
            bool flag = this.interaction == null || this.interaction.LeaderB == null || !this.interaction.LeaderB.Exists();
            if (!flag)
            {
                bool flag2 = aa == null || !aa.Exists();
                if (!flag2)
                {
                    Ped driver = aa.Driver;
                    bool flag3 = driver == null || !driver.Exists() || !driver.IsAlive || driver.IsPlayer;

                    // When there is no living NPC driver, LeaderA is only recorded as the driver; no
                    // drive task is issued on this call.
                    if (flag3)
                    {
                        bool flag4 = this.interaction.LeaderA != null && this.interaction.LeaderA.Exists() && this.interaction.LeaderA.IsAlive;
                        if (flag4)
                        {
                            this.interaction.TransportDriver = this.interaction.LeaderA;
                        }
                    }
                    else
                    {
                        this.interaction.TransportDriver = driver;
                        Vector3 position = this.interaction.LeaderB.Position;

                        // The target is 9 m from LeaderB on the side the vehicle approaches from,
                        // measured flat. If vehicle and leader overlap within 0.1 m, a random
                        // horizontal direction is used.
                        Vector3 to = aa.Position - position;
                        to.Z = 0f;

                        bool flag5 = to.Length() > 0.1f;
                        if (flag5)
                        {
                            to.Normalize();
                        }
                        else
                        {
                            to = Vector3.RandomXY();
                        }

                        Vector3 pos = position + to * 9f;
                        Vector3 position2 = pos;

                        OutputArgument nodePosition = new OutputArgument();
                        OutputArgument direction = new OutputArgument();

                        bool flag6 = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, new InputArgument[]
                        {
                            pos.X,
                            pos.Y,
                            pos.Z,
                            nodePosition,
                            direction,
                            1,
                            3f,
                            0
                        });

                        // The target snaps to the nearest road node when there is one, so the
                        // drive target is on the road network. Otherwise the raw offset point is
                        // used.
                        if (flag6)
                        {
                            position2 = nodePosition.GetResult<Vector3>();
                        }

                        int drivingStyle = 786484;

                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, new InputArgument[]
                        {
                            driver.Handle,
                            aa.Handle,
                            position2.X,
                            position2.Y,
                            position2.Z,
                            20f,
                            0,
                            aa.Model.Hash,
                            drivingStyle,
                            10f,
                            true
                        });
                    }
                }
            }
        }

        private bool HasSeatForSuspect(Vehicle aa)
        {
            return TransportSeatRegistry.HasSeatForSuspect(aa, this.Ped.Handle);
        }

        /// <summary>
        /// Shared by all instances for the forced-step roll.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Holds the shared state that FindCandidateVehicle's filtering and ordering need: the
        /// owner, the handles already seen and the accepted list.
        /// </summary>
        private sealed class VehicleCandidateCollector
        {
            public ArrestTransportState2 owner;
            public HashSet<int> vehicleHandles;
            public List<Vehicle> candidates;

            internal void TryAddVehicle(Vehicle aa)
            {
                if (aa == null || !aa.Exists() || aa.IsDead || !aa.IsDriveable)
                {
                    return;
                }

                if (!global::Support.VehicleClassifier.IsVehicleOperational(aa))
                {
                    return;
                }

                if (!global::Support.VehicleClassifier.IsEmergencyVehicle(aa))
                {
                    return;
                }

                if (!this.owner.HasSeatForSuspect(aa))
                {
                    return;
                }

                // The handle is recorded before the claim check, so a claimed vehicle is rejected
                // once and then skipped without being checked again.
                if (!this.vehicleHandles.Add(aa.Handle))
                {
                    return;
                }

                if (this.owner.IsClaimedByOtherInteraction(aa))
                {
                    return;
                }

                this.candidates.Add(aa);
            }

            internal void AddAllyVehicles(IEnumerable<Ally> aa)
            {
                if (aa == null)
                {
                    return;
                }

                foreach (Ally ally in aa)
                {
                    if (ally != null)
                    {
                        this.TryAddVehicle(ally.Vehicle);
                        if (ally.Ped != null && ally.Ped.Exists())
                        {
                            if (ally.Ped.IsInVehicle())
                            {
                                this.TryAddVehicle(ally.Ped.CurrentVehicle);
                            }

                            if (ally.Ped.LastVehicle != null)
                            {
                                this.TryAddVehicle(ally.Ped.LastVehicle);
                            }
                        }
                    }
                }
            }

            internal float DistanceToOwner(Vehicle aa)
            {
                return aa.Position.DistanceTo(this.owner.Ped.Position);
            }
        }
    }
}
