/*
 * Keeps an arrested ped in a looping animation while an emergency vehicle is found and driven to
 * pick them up, and finishes when that vehicle arrives, a timeout passes or a scene step is
 * forced. OnEnter blocks the ped's event reactions, makes it untargetable and tries to get a
 * vehicle. Each Process tick then runs a fixed sequence: timeout check, a random forced step, a
 * search retry, keeping the animation alive, tracking distance progress, re-issuing drive orders
 * and checking for reassignment. A vehicle is chosen in three tiers: the interaction's
 * TransportVehicle, then the nearest filtered candidate, then a fallback after LeaderA has
 * signalled. The chosen vehicle and driver are written back to the interaction and a seat is
 * reserved in TransportSeatRegistry. In passive mode all vehicle searching is skipped and the ped
 * only animates.
 */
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
    internal class ArrestTransportState2 : StateBase {
        private string animDict;
        private string animName;
        private Vehicle vehicle;
        /// <summary>
        /// Distance from the ped inside which a vehicle moving under 2 units per second counts as
        /// arrived. It also raises the drive-order threshold, which is the larger of this value
        /// plus 5 and 22.
        /// </summary>
        private float pickupDistance;
        /// <summary>
        /// Latches true once the arrival check passes; after that the whole wait block in Process
        /// is skipped.
        /// </summary>
        private bool reachedVehicle;
        private Interaction interaction;
        /// <summary>
        /// When false, arrival is never awaited and a non-passive state ends once Duration
        /// milliseconds have passed since StartTime.
        /// </summary>
        private bool waitForVehicle;
        /// <summary>
        /// Passive states skip the timeout, the forced step and every vehicle search, and Process
        /// returns before the Duration check.
        /// </summary>
        private readonly bool isPassive;
        private readonly Config config;
        private bool holdLastFrame;
        private bool animStarted;
        /// <summary>
        /// Starts at 0, so the first tick without a vehicle searches straight away; afterwards a
        /// retry is spaced 5000 ms apart.
        /// </summary>
        private int nextSearchTime;
        /// <summary>
        /// 180000 ms, so a non-passive state gives up three minutes after StartTime.
        /// </summary>
        private int timeoutMs = 180000;
        /// <summary>
        /// Closest distance seen so far. A new reading only counts as progress if it beats this
        /// value by more than 1.2.
        /// </summary>
        private float bestDistance = float.MaxValue;
        /// <summary>
        /// Last time the distance improved. The reassign check treats more than 7000 ms without
        /// progress as stalled.
        /// </summary>
        private int lastProgressTime;
        /// <summary>
        /// Earliest time at which the next drive order may be issued; orders are spaced 2500 ms
        /// apart.
        /// </summary>
        private int nextDriveOrderTime;
        /// <summary>
        /// Earliest time of the next reassignment check; checks are spaced 3000 ms apart.
        /// </summary>
        private int nextReassignCheckTime;
        private int nextForceStepTime;
        private const int ForceStepInterval = 5000;
        /// <summary>
        /// The chance TryForceSceneStep rolls against: a 6% chance each time the 5000 ms interval
        /// comes round.
        /// </summary>
        private const int ForceStepChancePercent = 6;
        /// <summary>
        /// Set the first time no candidate is found and LeaderA has been asked to signal. It is
        /// never reset, so the signal happens at most once per state.
        /// </summary>
        private bool signalled;
        private int signalEndTime;
        /// <summary>
        /// Used both as the length of the signal window before the fallback search is allowed and
        /// as the duration of LeaderA's signal animation.
        /// </summary>
        private const int SignalDuration = 2200;
        public override string DisplayName => Localization.StringTable.GetString12072();

        public override Color DebugColor => System.Drawing.Color.Orange;

        public override bool IsPassive => this.isPassive;

        /// <summary>
        /// The vehicle argument may be null, in which case a vehicle is searched for. config may be
        /// null and is only handed to DebugUtils.Log.
        /// </summary>
        public ArrestTransportState2(Ped ped, int duration, Vehicle vehicle = null, float pickupDistance = 50f, string animDict = "mp_bank_heist_1", string animName = "prone_r_loop", Interaction interaction = null, bool waitForVehicle = true, bool holdLastFrame = false, bool isPassive = false, Config config = null)
            : base(ped, duration)
        {
            this.vehicle = vehicle;
            this.pickupDistance = pickupDistance;
            this.animDict = animDict;
            this.animName = animName;
            this.interaction = interaction;
            this.waitForVehicle = waitForVehicle;
            this.holdLastFrame = holdLastFrame;
            this.isPassive = isPassive;
            this.config = config;
        }

        public override void OnEnter()
        {
            // The dictionary load is only requested here; Process polls HAS_ANIM_DICT_LOADED each
            // tick and starts the clip once it is ready.
            AnimUtils.LoadAnimDict(this.animDict);
            this.Status = Localization.StringTable.GetString12073();
            if (this.Ped != null && this.Ped.Exists())
            {
                // Event blocking keeps the arrested ped from reacting to the world while it waits.
                BlockPermanentEventsForState();
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                {
                    this.Ped.Handle,
                    true
                });
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, new InputArgument[]
                {
                    this.Ped.Handle,
                    46,
                    false
                });
                // Restored to true in OnExit.
                this.Ped.CanBeTargetted = false;
            }

            if (!this.isPassive)
            {
                // Searches only when no live vehicle was passed in. The search result also decides
                // the status shown.
                if (this.vehicle == null || !this.vehicle.Exists())
                {
                    this.TryAcquireVehicle();
                    if (this.vehicle != null)
                    {
                        if (this.interaction != null)
                        {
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

            // Drive orders and reassign checks may happen on the first tick, but the first
            // forced-step roll waits a full 5000 ms.
            this.lastProgressTime = Game.GameTime;
            this.nextDriveOrderTime = Game.GameTime;
            this.nextReassignCheckTime = Game.GameTime;
            this.nextForceStepTime = Game.GameTime + ArrestTransportState2.ForceStepInterval;
        }

        /// <summary>
        /// Returns true only when a forced scene step was accepted, which also ends this state.
        /// Several conditions must all hold: the interval has passed, the interaction has a
        /// SceneExecutor, LeaderB is an alive non-player ped, and a 6 in 100 roll succeeds.
        /// </summary>
        private bool TryForceSceneStep()
        {
            bool result;

            if (Game.GameTime < this.nextForceStepTime)
            {
                result = false;
            }
            else
            {
                // The next check is scheduled before any other condition is tested, so there is at
                // most one roll per 5000 ms whatever the outcome.
                this.nextForceStepTime = Game.GameTime + ArrestTransportState2.ForceStepInterval;
                if (this.interaction == null || this.interaction.SceneExecutor == null)
                {
                    result = false;
                }
                else
                {
                    Ped leaderB = this.interaction.LeaderB;
                    if (leaderB == null || !leaderB.Exists() || leaderB.IsDead)
                    {
                        result = false;
                    }
                    else
                    {
                        if (leaderB.IsPlayer)
                        {
                            result = false;
                        }
                        else
                        {
                            if (ArrestTransportState2.random.Next(100) >= ArrestTransportState2.ForceStepChancePercent)
                            {
                                result = false;
                            }
                            else
                            {
                                // The ped's tasks are cleared before the executor answers, even if
                                // the step is then refused. With holdLastFrame false, Process
                                // replays the clip once it sees it is no longer playing.
                                this.Ped.Task.ClearAll();
                                if (this.interaction.SceneExecutor.TryForceStep(Localization.StringTable.GetString12076()))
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
        /// Gathers candidates from the interaction's known vehicles, LeaderA's current and last
        /// vehicles, both ally lists, and every vehicle within 90 units. All of them pass through
        /// the collector's filters, and the one nearest the ped is returned, or null when none
        /// qualify.
        /// </summary>
        private Vehicle FindCandidateVehicle()
        {
            VehicleCandidateCollector collector = new VehicleCandidateCollector();
            collector.owner = this;
            collector.candidates = new List<Vehicle>();
            collector.vehicleHandles = new HashSet<int>();

            if (this.interaction != null)
            {
                collector.TryAddVehicle(this.interaction.CopEntryVehicle);
                collector.TryAddVehicle(this.interaction.BackupPatrolVehicle);
                collector.TryAddVehicle(this.interaction.TransportVehicle);
                if (this.interaction.LeaderA != null && this.interaction.LeaderA.Exists())
                {
                    if (this.interaction.LeaderA.IsInVehicle())
                    {
                        collector.TryAddVehicle(this.interaction.LeaderA.CurrentVehicle);
                    }

                    if (this.interaction.LeaderA.LastVehicle != null)
                    {
                        collector.TryAddVehicle(this.interaction.LeaderA.LastVehicle);
                    }
                }

                collector.AddAllyVehicles(this.interaction.AlliesA);
                collector.AddAllyVehicles(this.interaction.AlliesB);
            }

            // Uses a 90-unit radius around the ped, and the empty model array places no
            // restriction on model.
            Vehicle[] nearbyVehicles = World.GetNearbyVehicles(this.Ped.Position, 90f, new Model[0]);
            foreach (Vehicle veh in nearbyVehicles)
            {
                collector.TryAddVehicle(veh);
            }

            // Sorts by distance to the ped, nearest first. FirstOrDefault gives null for an empty
            // list.
            return Enumerable.FirstOrDefault<Vehicle>(Enumerable.OrderBy<Vehicle, float>(collector.candidates, collector.DistanceToOwner));
        }

        /// <summary>
        /// True when another active interaction uses the candidate as its BackupPatrolVehicle or
        /// CopEntryVehicle; only those two roles are compared. Without an interaction of its own,
        /// nothing counts as claimed.
        /// </summary>
        private bool IsClaimedByOtherInteraction(Vehicle candidate)
        {
            bool result;

            if (this.interaction == null)
            {
                result = false;
            }
            else
            {
                foreach (Interaction other in global::Support.PedQuery.ActiveInteractions)
                {
                    if (!(other == null || other == this.interaction))
                    {
                        if (other.BackupPatrolVehicle != null && other.BackupPatrolVehicle.Exists() && other.BackupPatrolVehicle.Handle == candidate.Handle)
                        {
                            result = true;
                            return result;
                        }

                        if (other.CopEntryVehicle != null && other.CopEntryVehicle.Exists() && other.CopEntryVehicle.Handle == candidate.Handle)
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
            if (!this.isPassive)
            {
                // The timeout also sets RequestEnd, in addition to IsDone.
                if (Game.GameTime - this.StartTime > this.timeoutMs)
                {
                    this.Status = Localization.StringTable.GetString12078();
                    this.IsDone = true;
                    this.RequestEnd = true;
                    return;
                }

                // A successful forced step has already set IsDone, so nothing else runs this tick.
                if (this.TryForceSceneStep())
                {
                    return;
                }
            }

            if (!this.isPassive)
            {
                if (this.vehicle == null || !this.vehicle.Exists())
                {
                    // Retries when the signal window has closed or 5000 ms have passed. Once
                    // signalled is true and the window is over, the first test stays true, so the
                    // search runs on every tick until a vehicle is held. For example, a signal at
                    // time T gives signalEndTime T+2200, and from then on each tick retries, which
                    // lets TryAcquireVehicle reach its fallback.
                    if ((this.signalled && Game.GameTime >= this.signalEndTime) || Game.GameTime >= this.nextSearchTime)
                    {
                        // The next search time is set before the call, so a search that fails
                        // still waits its interval.
                        this.nextSearchTime = Game.GameTime + 5000;
                        this.TryAcquireVehicle();
                    }

                    if (this.vehicle == null || !this.vehicle.Exists())
                    {
                        this.Status = Localization.StringTable.GetString12079();
                    }
                }
            }

            // The clip starts only once the dictionary has loaded, and the loop flag chosen
            // depends on holdLastFrame.
            if (!this.animStarted)
            {
                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                {
                    this.animDict
                }))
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
                // Without holdLastFrame, the clip is replayed whenever it stops, for example after
                // TryForceSceneStep has cleared the tasks.
                if (!this.holdLastFrame)
                {
                    if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, new InputArgument[]
                    {
                        this.Ped.Handle,
                        this.animDict,
                        this.animName,
                        3
                    }))
                    {
                        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                        {
                            this.animDict
                        }))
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

            if (this.waitForVehicle && !this.reachedVehicle && this.vehicle != null && this.vehicle.Exists())
            {
                float distance = this.vehicle.Position.DistanceTo(this.Ped.Position);
                this.Status = string.Format(Localization.StringTable.GetString12082(), distance, this.pickupDistance);

                // Example: with bestDistance 40, a reading of 39 is not progress, but 38.7 is, and
                // it moves lastProgressTime to now.
                if (distance < this.bestDistance - 1.2f)
                {
                    this.bestDistance = distance;
                    this.lastProgressTime = Game.GameTime;
                }
                else
                {
                    if (this.bestDistance == float.MaxValue)
                    {
                        this.bestDistance = distance;
                    }
                }

                // Orders a drive every 2500 ms while the vehicle is still far away. With a
                // pickupDistance of 50 the threshold is 55; with 10 it is 22.
                if (Game.GameTime >= this.nextDriveOrderTime && distance > Math.Max(this.pickupDistance + 5f, 22f))
                {
                    this.nextDriveOrderTime = Game.GameTime + 2500;
                    this.OrderDriveTowardsLeader(this.vehicle);
                }

                if (Game.GameTime >= this.nextReassignCheckTime)
                {
                    this.nextReassignCheckTime = Game.GameTime + 3000;
                    // A vehicle is swapped when it is beyond 120 units, or beyond 85 units with no
                    // progress for 7 seconds. On success the progress tracking restarts from
                    // scratch and this tick stops.
                    bool noRecentProgress = Game.GameTime - this.lastProgressTime > 7000;
                    bool beyondMaxRange = distance > 120f;
                    bool farAndStalled = distance > 85f && noRecentProgress;
                    if (beyondMaxRange || farAndStalled)
                    {
                        if (this.TryReassignVehicle())
                        {
                            this.bestDistance = float.MaxValue;
                            this.lastProgressTime = Game.GameTime;
                            return;
                        }
                    }
                }

                // Either check counts as arrival: the vehicle is within 10 units, or it is inside
                // pickupDistance and moving slower than 2. With a pickupDistance of 50, a vehicle
                // 30 units away moving at 1.5 arrives, but one moving at 5 does not.
                bool withinArrivalRange = distance < 10f;
                bool slowInsidePickup = distance < this.pickupDistance && this.vehicle.Speed < 2f;

                if (withinArrivalRange || slowInsidePickup)
                {
                    this.reachedVehicle = true;
                    this.IsDone = true;
                    this.Status = Localization.StringTable.GetString12083();
                    return;
                }
            }

            // Passive states only update the status and return, so they never end through the
            // Duration check below.
            if (this.isPassive)
            {
                string status;

                if (this.animStarted)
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

            // Only a non-passive state that does not wait for a vehicle ends on Duration.
            if (!this.waitForVehicle && Game.GameTime - this.StartTime > this.Duration)
            {
                this.IsDone = true;
                this.Status = Localization.StringTable.GetString12086();
            }
        }

        /// <summary>
        /// Restores targetability only; the event blocking set in OnEnter is left as it is.
        /// </summary>
        public override void OnExit()
        {
            if (this.Ped != null && this.Ped.Exists())
            {
                this.Ped.CanBeTargetted = true;
            }
        }

        public override bool CheckCompletion()
        {
            return this.IsDone;
        }

        /// <summary>
        /// Returns true when a vehicle is now held. It tries three tiers in order: the
        /// interaction's TransportVehicle, the nearest filtered candidate, and after one signal
        /// window a fallback from FindFallbackVehicle.
        /// </summary>
        private bool TryAcquireVehicle()
        {
            bool result;

            // The interaction's own TransportVehicle is reused when it exists, is driveable and
            // operational, and has a seat for this ped. This path does not apply the
            // emergency-vehicle filter used for candidates.
            if (this.interaction != null && this.interaction.TransportVehicle != null && this.interaction.TransportVehicle.Exists() && this.interaction.TransportVehicle.IsDriveable && global::Support.VehicleClassifier.IsVehicleOperational(this.interaction.TransportVehicle) && this.HasSeatForSuspect(this.interaction.TransportVehicle))
            {
                this.vehicle = this.interaction.TransportVehicle;
                TransportSeatRegistry.Reserve(this.vehicle, this.Ped, null);
                result = true;
            }
            else
            {
                Vehicle candidate = this.FindCandidateVehicle();
                if (candidate != null)
                {
                    this.vehicle = candidate;
                    if (this.interaction != null)
                    {
                        this.interaction.TransportVehicle = candidate;
                        TransportSeatRegistry.Reserve(candidate, this.Ped, null);
                        // A living non-player driver already at the wheel becomes the
                        // TransportDriver and is sent towards LeaderB. Otherwise an ally is
                        // recruited to drive.
                        if (candidate.Driver != null && candidate.Driver.Exists() && candidate.Driver.IsAlive && !candidate.Driver.IsPlayer)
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
                    // The first failure only triggers the signal and returns false. Later calls
                    // return false until signalEndTime has passed, and after that they try the
                    // fallback.
                    if (!this.signalled)
                    {
                        this.SignalForTransport();
                        this.signalled = true;
                        this.signalEndTime = Game.GameTime + ArrestTransportState2.SignalDuration;
                        result = false;
                    }
                    else
                    {
                        if (Game.GameTime < this.signalEndTime)
                        {
                            result = false;
                        }
                        else
                        {
                            Vehicle fallback = this.FindFallbackVehicle();
                            if (fallback != null)
                            {
                                // The fallback is stored only in this state; it is not reserved
                                // and not written to the interaction.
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
        /// Picks the first living, non-player ally of side A who is on foot, and failing that
        /// LeaderA under the same conditions. That ped is recorded as TransportDriver, the seat is
        /// reserved, and the driver is sent to enter the driver's seat. Returns false when there is
        /// no interaction, no live vehicle or no eligible ped.
        /// </summary>
        private bool AssignAllyDriver(Vehicle transport)
        {
            bool result;

            if (transport == null || !transport.Exists() || this.interaction == null)
            {
                result = false;
            }
            else
            {
                Ped driver = null;
                foreach (Ally ally in this.interaction.AlliesA)
                {
                    if (ally != null && ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsAlive && !ally.Ped.IsPlayer && !ally.Ped.IsInVehicle())
                    {
                        driver = ally.Ped;
                        break;
                    }
                }

                if (driver == null && this.interaction.LeaderA != null && this.interaction.LeaderA.Exists() && this.interaction.LeaderA.IsAlive && !this.interaction.LeaderA.IsPlayer && !this.interaction.LeaderA.IsInVehicle())
                {
                    driver = this.interaction.LeaderA;
                }

                if (driver == null)
                {
                    result = false;
                }
                else
                {
                    this.interaction.TransportVehicle = transport;
                    this.interaction.TransportDriver = driver;
                    TransportSeatRegistry.Reserve(transport, this.Ped, null);
                    this.PrepareDriver(driver);
                    driver.Task.ClearAll();
                    driver.Task.EnterVehicle(transport, VehicleSeat.Driver, -1, 2f, EnterVehicleFlags.None);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Makes an NPC LeaderA speak and play the signal clip for SignalDuration. Nothing happens
        /// if LeaderA is missing, dead or the player.
        /// </summary>
        private void SignalForTransport()
        {
            if (!(this.interaction == null || this.interaction.LeaderA == null))
            {
                Ped leaderA = this.interaction.LeaderA;
                if (!(leaderA == null || !leaderA.Exists() || !leaderA.IsAlive || leaderA.IsPlayer))
                {
                    global::Support.PedSpeech.PlaySpeech(leaderA, Localization.StringTable.SignalSpeechName(), Localization.StringTable.SignalSpeechParams());
                    string signalAnimDict = Localization.StringTable.SignalAnimDict();
                    // The dictionary is requested and checked in the same call. If it has not
                    // loaded yet, only the speech plays, and since signalled is already set there
                    // is no later attempt.
                    Function.Call(Hash.REQUEST_ANIM_DICT, new InputArgument[]
                    {
                        signalAnimDict
                    });
                    if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
                    {
                        signalAnimDict
                    }))
                    {
                        Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
                        {
                            leaderA.Handle,
                            signalAnimDict,
                            Localization.StringTable.SignalAnimName(),
                            8f,
                            -8f,
                            ArrestTransportState2.SignalDuration,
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
        /// Captures the previous vehicle and driver before anything changes so that ReleaseVehicle
        /// can free them. Switches to the nearest candidate when it differs from the current
        /// vehicle, otherwise to the fallback. Returns true whenever a live fallback exists, even
        /// if it is the current vehicle.
        /// </summary>
        private bool TryReassignVehicle()
        {
            Vehicle previousVehicle = this.interaction?.TransportVehicle;

            Ped driver = this.interaction?.TransportDriver;

            Vehicle candidate = this.FindCandidateVehicle();
            if (candidate != null && candidate.Exists())
            {
                // If the nearest candidate is the vehicle already held, this branch is skipped and
                // the fallback path decides instead.
                if (this.vehicle == null || !this.vehicle.Exists() || candidate.Handle != this.vehicle.Handle)
                {
                    this.ReleaseVehicle(previousVehicle, driver, candidate);
                    this.vehicle = candidate;
                    if (this.interaction != null)
                    {
                        this.interaction.TransportVehicle = candidate;
                        TransportSeatRegistry.Reserve(candidate, this.Ped, null);
                        bool hasNpcDriver = candidate.Driver != null && candidate.Driver.Exists() && candidate.Driver.IsAlive && !candidate.Driver.IsPlayer;

                        if (hasNpcDriver)
                        {
                            this.interaction.TransportDriver = candidate.Driver;
                        }

                        // PrepareDriver ignores a null, dead or player driver. For a driverless
                        // candidate, OrderDriveTowardsLeader only records LeaderA, and
                        // AssignAllyDriver then replaces that with a recruited driver.
                        this.PrepareDriver(candidate.Driver);
                        this.OrderDriveTowardsLeader(candidate);
                        if (!hasNpcDriver)
                        {
                            this.AssignAllyDriver(candidate);
                        }
                    }

                    this.Status = Localization.StringTable.GetString12087();
                    return true;
                }
            }

            Vehicle fallback = this.FindFallbackVehicle();
            if (fallback != null && fallback.Exists())
            {
                this.ReleaseVehicle(previousVehicle, driver, fallback);
                this.vehicle = fallback;
                this.Status = Localization.StringTable.GetString12088();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes an NPC driver ignore events, sets it up as a law ped, and makes it keep its task
        /// so that later drive orders are not dropped. Null, dead or player peds are skipped.
        /// </summary>
        private void PrepareDriver(Ped driver)
        {
            if (!(driver == null || !driver.Exists() || driver.IsDead || driver.IsPlayer))
            {
                driver.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                {
                    driver.Handle,
                    true
                });
                PedUtils.SetupLawPed(driver);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, new InputArgument[]
                {
                    driver.Handle,
                    5,
                    false
                });
                Function.Call(Hash.SET_PED_KEEP_TASK, new InputArgument[]
                {
                    driver.Handle,
                    true
                });
            }
        }

        /// <summary>
        /// Hands the previous vehicle and its driver back to the game by clearing persistence; a
        /// driver who is the player, LeaderA or an ally of A is left alone. Nothing is done when
        /// the old vehicle is missing or is the one being switched to.
        /// </summary>
        private void ReleaseVehicle(Vehicle oldVehicle, Ped oldDriver, Vehicle newVehicle)
        {
            if (!(oldVehicle == null || !oldVehicle.Exists()))
            {
                if (!(newVehicle != null && newVehicle.Exists() && oldVehicle.Handle == newVehicle.Handle))
                {
                    if (oldDriver != null && oldDriver.Exists() && !oldDriver.IsPlayer && (this.interaction == null || !this.interaction.IsHandleTeamA(oldDriver.Handle)))
                    {
                        oldDriver.BlockPermanentEvents = false;
                        oldDriver.IsPersistent = false;
                        oldDriver.MarkAsNoLongerNeeded();
                    }

                    // The siren is switched off before the old vehicle is handed back to the game.
                    oldVehicle.IsSirenActive = false;
                    oldVehicle.IsPersistent = false;
                    oldVehicle.MarkAsNoLongerNeeded();
                }
            }
        }

        /// <summary>
        /// Delegates the search to ReactionStateFactory, keyed on LeaderB. Returns null without an
        /// interaction.
        /// </summary>
        private Vehicle FindFallbackVehicle()
        {
            if (this.interaction == null)
            {
                return null;
            }

            return global::Support.ReactionStateFactory.FindVehicleForPed(this.interaction, this.interaction.LeaderB, null, null);
        }

        /// <summary>
        /// Sends the vehicle's NPC driver to a road point 9 units from LeaderB, on the side the
        /// vehicle is coming from. When there is no live NPC driver, LeaderA is only recorded.
        /// Nothing happens if LeaderB or the vehicle is missing.
        /// </summary>
        private void OrderDriveTowardsLeader(Vehicle transport)
        {
            if (!(this.interaction == null || this.interaction.LeaderB == null || !this.interaction.LeaderB.Exists()))
            {
                if (!(transport == null || !transport.Exists()))
                {
                    Ped driver = transport.Driver;
                    bool noNpcDriver = driver == null || !driver.Exists() || !driver.IsAlive || driver.IsPlayer;

                    // When there is no living NPC driver, LeaderA is only recorded as the driver; no
                    // drive task is issued on this call.
                    if (noNpcDriver)
                    {
                        if (this.interaction.LeaderA != null && this.interaction.LeaderA.Exists() && this.interaction.LeaderA.IsAlive)
                        {
                            this.interaction.TransportDriver = this.interaction.LeaderA;
                        }
                    }
                    else
                    {
                        this.interaction.TransportDriver = driver;
                        Vector3 position = this.interaction.LeaderB.Position;

                        // This is the horizontal direction from LeaderB to the vehicle. Example:
                        // with LeaderB at (0,0,0) and the vehicle at (30,40,5), the flattened
                        // vector is (30,40,0) with length 50. It normalizes to (0.6,0.8,0), giving
                        // a target of (5.4,7.2,0).
                        Vector3 to = transport.Position - position;
                        to.Z = 0f;

                        if (to.Length() > 0.1f)
                        {
                            to.Normalize();
                        }
                        else
                        {
                            // When the vehicle is within 0.1 units horizontally, a random
                            // direction is used, so that a zero vector is never normalized.
                            to = Vector3.RandomXY();
                        }

                        Vector3 pos = position + to * 9f;
                        Vector3 driveTarget = pos;

                        OutputArgument nodePosition = new OutputArgument();
                        OutputArgument direction = new OutputArgument();

                        bool foundRoadNode = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, new InputArgument[]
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

                        // If no road node is found, the raw offset point is used as the target.
                        if (foundRoadNode)
                        {
                            driveTarget = nodePosition.GetResult<Vector3>();
                        }

                        int drivingStyle = 786484;

                        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, new InputArgument[]
                        {
                            driver.Handle,
                            transport.Handle,
                            driveTarget.X,
                            driveTarget.Y,
                            driveTarget.Z,
                            20f,
                            0,
                            transport.Model.Hash,
                            drivingStyle,
                            10f,
                            true
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to TransportSeatRegistry with this ped's handle. Both the reuse check in
        /// TryAcquireVehicle and the collector's filter rely on it.
        /// </summary>
        private bool HasSeatForSuspect(Vehicle candidate)
        {
            return TransportSeatRegistry.HasSeatForSuspect(candidate, this.Ped.Handle);
        }

        /// <summary>
        /// A single shared generator, used only for the forced-step roll.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Holds the per-search state for FindCandidateVehicle: the owning state, the handles
        /// already seen, and the accepted candidates.
        /// </summary>
        private sealed class VehicleCandidateCollector
        {
            public ArrestTransportState2 owner;
            public HashSet<int> vehicleHandles;
            public List<Vehicle> candidates;

            /// <summary>
            /// Filters are applied in order: the vehicle must exist, be alive and driveable, be
            /// operational, be an emergency vehicle and have a seat for the ped. It must also be
            /// new to this search and not claimed by another interaction. Any failure drops it
            /// silently.
            /// </summary>
            internal void TryAddVehicle(Vehicle candidate)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || !candidate.IsDriveable)
                {
                    return;
                }

                if (!global::Support.VehicleClassifier.IsVehicleOperational(candidate))
                {
                    return;
                }

                if (!global::Support.VehicleClassifier.IsEmergencyVehicle(candidate))
                {
                    return;
                }

                if (!this.owner.HasSeatForSuspect(candidate))
                {
                    return;
                }

                // HashSet.Add returns false for a handle already seen, so a vehicle reached
                // through several sources is checked only once. A claimed vehicle stays in the
                // set, so later duplicates of it are skipped early.
                if (!this.vehicleHandles.Add(candidate.Handle))
                {
                    return;
                }

                if (this.owner.IsClaimedByOtherInteraction(candidate))
                {
                    return;
                }

                this.candidates.Add(candidate);
            }

            /// <summary>
            /// For each non-null ally, offers the ally's assigned vehicle, the vehicle it is
            /// currently in, and its last vehicle. A null list adds nothing.
            /// </summary>
            internal void AddAllyVehicles(IEnumerable<Ally> allies)
            {
                if (allies == null)
                {
                    return;
                }

                foreach (Ally ally in allies)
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

            /// <summary>
            /// The sort key used by FindCandidateVehicle: straight-line distance to the arrested
            /// ped.
            /// </summary>
            internal float DistanceToOwner(Vehicle candidate)
            {
                return candidate.Position.DistanceTo(this.owner.Ped.Position);
            }
        }
    }
}
