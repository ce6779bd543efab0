/*
 * Holds the small helper classes that ConvoyController uses as predicates, key selectors and
 * callbacks. Each class carries captured fields, such as an anchor ped, a center point, a radius
 * or the owning controller, so its instance methods can be passed to LINQ queries or to ped
 * states. Assign spreads living peds over convoy vehicles. A ped first takes a free seat in a
 * vehicle claimed earlier in the same call. Otherwise it claims a free nearby vehicle and chases
 * in it, and as a last resort the convoy start is announced for that ped. The file also declares
 * the controller's enums, the ped-pair delegates and a ped record struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime;
using Interactions2;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
    {
        private sealed partial class AssignmentContext
        {
            /// <summary>
            /// Peds are processed in list order, so the first ped without a seat claims a vehicle
            /// and later peds can fill that vehicle's free seats.
            /// </summary>
            internal void Assign()
            {
                // Seeded with the driver's current vehicle so no member claims it. Each vehicle
                // claimed below is added too, so no two members claim the same one.
                var usedHandles = new HashSet<int>();
                if (Driver.CurrentVehicle != null && Driver.CurrentVehicle.Exists())
                {
                    usedHandles.Add(Driver.CurrentVehicle.Handle);
                }

                // Only vehicles claimed during this call are searched for free seats.
                var convoyVehicles = new List<Vehicle>();
                foreach (Ped member in Peds)
                {
                    // Binds this member to a callback that ChaseByVehicleState receives. Release
                    // announces the convoy start for that same ped.
                    var releaser = new PedReleaser { Parent = this, Ped = member };
                    // Null, missing and dead peds are skipped and get no state.
                    if (member == null || !member.Exists() || member.IsDead)
                    {
                        continue;
                    }

                    Vehicle seatVehicle;
                    VehicleSeat seat;
                    if (TryFindFreeSeat(convoyVehicles, out seatVehicle, out seat))
                    {
                        Manager.GetOrCreateStateMachine(member).SetState(new EnterVehicleState(member, seatVehicle, seat));
                        DebugUtils.Log(Manager.config, string.Format("[Convoy] 成员 {0} 上车 Veh={1}", member.Handle, seatVehicle.Handle));
                    }
                    else
                    {
                        // Searches within 60 m of the member, excluding every handle in
                        // usedHandles.
                        Vehicle freeVehicle = Manager.FindFreeVehicle(member.Position, 60f, usedHandles);
                        if (freeVehicle != null)
                        {
                            usedHandles.Add(freeVehicle.Handle);
                            convoyVehicles.Add(freeVehicle);
                            Manager.GetOrCreateStateMachine(member).SetState(new ChaseByVehicleState(member, freeVehicle, Driver, null, releaser.Release));
                        }
                        else
                        {
                            // With no seat and no vehicle available, the ped goes straight to the
                            // same announcement that Release would make.
                            Manager.AnnounceConvoyStart(member);
                        }
                    }
                }
            }
        }

        private sealed class PedReleaser
        {
            public Ped Ped;
            public AssignmentContext Parent;

            internal void Release()
            {
                Parent.Manager.AnnounceConvoyStart(Ped);
            }
        }

        private sealed class LockEntryContext
        {
            /// <summary>
            /// The key is a ped handle. The vehicle and int pair in the value is not read here.
            /// </summary>
            public KeyValuePair<int, ValueTuple<Vehicle, int>> Entry;

            /// <summary>
            /// Used as a predicate to find the living ped whose handle equals the entry's key.
            /// </summary>
            internal bool MatchesHandle(Ped ped)
            {
                return ped != null && ped.Exists() && ped.Handle == Entry.Key;
            }
        }

        private sealed class PropSearch
        {
            public Vector3 Center;
            public List<Prop> Props;
            public float Radius;

            internal float DistanceFromCenter(Prop prop)
            {
                return prop.Position.DistanceTo(Center);
            }

            /// <summary>
            /// A prop qualifies if its model hash is not in ignoredPropHashes and at least one prop
            /// in Props lies within Radius of it. A prop that is itself in Props always matches at
            /// distance 0.
            /// </summary>
            internal bool IsNewNearbyProp(Prop prop)
            {
                var check = new PropRangeCheck { Parent = this, Prop = prop };
                return !ignoredPropHashes.Contains(check.Prop.Model.Hash) && Props.Any(check.IsWithinRange);
            }

            /// <summary>
            /// Computes the same distance as DistanceFromCenter.
            /// </summary>
            internal float MeasureDistance(Prop prop)
            {
                return prop.Position.DistanceTo(Center);
            }
        }

        private sealed class PropRangeCheck
        {
            public Prop Prop;
            public PropSearch Parent;

            internal bool IsWithinRange(Prop other)
            {
                return Prop.Position.DistanceTo(other.Position) <= Parent.Radius;
            }
        }

        private sealed class RobberyProximity
        {
            public Ped Anchor;

            internal bool IsNearShop(RobberyShop shop)
            {
                // The shop's own search radius is widened by 15 m. A shop with radius 20 matches
                // an anchor up to 35 m away.
                return shop.Position.DistanceTo(Anchor.Position) <= shop.SearchRadius + 15f;
            }

            /// <summary>
            /// A fixed 45 m radius around the anchor. Null, missing and dead peds never match.
            /// </summary>
            internal bool IsNearbyAlive(Ped ped)
            {
                if (ped != null && ped.Exists() && !ped.IsDead)
                {
                    return ped.Position.DistanceTo(Anchor.Position) <= 45f;
                }
                return false;
            }
        }

        private sealed class PedDistanceSorter
        {
            public Ped Anchor;

            /// <summary>
            /// Used as a sort key to order peds nearest-first relative to the anchor.
            /// </summary>
            internal float DistanceToTarget(Ped ped)
            {
                return ped.Position.DistanceTo(Anchor.Position);
            }
        }

        private sealed class GangMemberFilter
        {
            public ConvoyController Owner;
            public GangId Gang;
            public Ped Anchor;

            /// <summary>
            /// Accepts only living, non-player peds on foot that are not followers and belong to
            /// the given gang via GetGang. It also excludes peds in the law relationship group and
            /// peds for which PedStateRegistry.TryGetStateName succeeds.
            /// </summary>
            internal bool IsEligibleGangMember(Ped ped)
            {
                string stateName;
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle()
                    && !Owner.IsFollower(ped)
                    && PedQuery.GetGang(Owner.config, ped) == Gang
                    && !PedQuery.IsInRelationshipGroup(ped, PedQuery.LawGroup)
                    && !PedStateRegistry.TryGetStateName(ped, out stateName, null);
            }

            internal float DistanceToAnchor(Ped ped)
            {
                return ped.Position.DistanceTo(Anchor.Position);
            }
        }

        private sealed class CommercialGangFilter2
        {
            public ConvoyController Owner;
            public Vector3 Center;

            /// <summary>
            /// Unlike GangMemberFilter, this resolves the gang through ResolveGang and applies no
            /// follower, law-group or state checks.
            /// </summary>
            internal bool IsEligibleCommercial(Ped ped)
            {
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle()
                    && PedQuery.ResolveGang(Owner.config, ped) == GangId.Commercial;
            }

            internal float DistanceToPoint(Ped ped)
            {
                return ped.Position.DistanceTo(Center);
            }
        }

        private enum PedRole
        {
            Default = 0,
            DefaultAlt = 1,
            Primary = 2,
            PrimaryAlt = 3,
            Tertiary = 4,
        }

        /// <summary>
        /// Returns a bool and reports text through reason. PedPairValidator below has the identical
        /// signature.
        /// </summary>
        internal delegate bool PedPairMatcher(Ped first, Ped second, out string reason);

        private enum PedRelation
        {
            Unset = 0,
            UnsetAlt = 1,
            Set = 2,
            SetAlt = 3,
        }

        private enum ConvoyPlanner
        {
            First = 0,
            FirstAlt = 1,
            Second = 2,
        }

        private enum ApproachMode
        {
            Zero = 0,
            ZeroAlt = 1,
            One = 2,
            OneAlt = 3,
            Two = 4,
            TwoAlt = 5,
            Three = 6,
            ThreeAlt = 7,
        }

        private enum AlertLevel
        {
            Low = 0,
            LowAlt = 1,
            High = 2,
        }

        private enum ControlMode
        {
            Off = 0,
            OffAlt = 1,
            On = 2,
            OnAlt = 3,
        }

        private enum GangTactic
        {
            North = 0,
            NorthAlt = 1,
            South = 2,
            SouthAlt = 3,
        }

        internal delegate bool PedPairValidator(Ped first, Ped second, out string reason);

        private enum ConvoyState
        {
            Inactive = 0,
            InactiveAlt = 1,
        }

        private enum ConvoyPhase
        {
            Ready = 0,
            ReadyAlt = 1,
            Busy = 2,
        }

        /// <summary>
        /// Groups a passenger with a target, a weapon, display text, a ready flag and an attempt
        /// counter.
        /// </summary>
        private struct PedRecord2
        {
            public Ped Passenger;
            public bool IsArmed;
            public Ped Target;
            public WeaponHash Weapon;
            public string Label;
            public string Message;
            public bool IsReady;
            public int Attempts;
        }

        private enum DrivingStyle2
        {
            Standard = 0,
            StandardAlt = 1,
            Extended = 2,
            ExtendedAlt = 3,
        }

        private enum CombatMode
        {
            Closed = 0,
            ClosedAlt = 1,
            Open = 2,
        }
    }
}
