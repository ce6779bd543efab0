/*
 * Finds a place to park near a target point. It takes the closest vehicle node and its heading,
 * decides which side of the road the target lies on, can anchor on a line through nearby reference
 * props, and then looks for a curb, first with raycast probes and then with the road boundary
 * native. Every result is stored per vehicle handle, and a spot within one vehicle length of
 * another vehicle's reservation is shifted along the road, alternating forward and back.
 * Reservations end after 180 s or when the vehicle stops existing, and they are pruned at the
 * start of each search. When no curb is found, the road node itself is used, so the search fails
 * only when there is no road node. The static note strings carry probe results from the helpers
 * into the debug text.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace Support
{
    // Procura uma vaga junto ao meio-fio perto de um ponto e reserva a
    // posição por veículo, para que dois carros não parem no mesmo lugar.
    internal static class ParkingSpotFinder
    {
        /// <summary>
        /// How far back from the curb, toward the road, the car is placed.
        /// </summary>
        private const float CurbStepDistance = 1.4f;
        /// <summary>
        /// Smallest height rise that counts as a curb step.
        /// </summary>
        private const float MinStepHeight = 0.08f;
        /// <summary>
        /// Lateral distance at which the side probes start; also the height above a point from
        /// which ground rays start.
        /// </summary>
        private const float ProbeOffset = 1.5f;
        private const float MaxCurbDistance = 10f;
        private const float ProbeStep = 0.25f;
        private const float ProbeHeight = 0.18f;
        /// <summary>
        /// Largest rise accepted as a curb step. It is also used as the limit on a wall's normal Z
        /// and as the tolerance for road level.
        /// </summary>
        private const float MaxStepHeight = 0.45f;
        /// <summary>
        /// Smallest cosine between the boundary direction and the chosen side; 0.7 allows about 45
        /// degrees off.
        /// </summary>
        private const float MinAlignment = 0.7f;
        /// <summary>
        /// 180000 ms, which is three minutes.
        /// </summary>
        private const int ReservationLifetimeMs = 180000;
        private const float PropSearchRadius = 20f;
        private const float MaxPropLateralDistance = 12f;
        /// <summary>
        /// Minimum spacing between reservations; a measured vehicle uses its length plus
        /// VehicleSpacingPadding when that is larger.
        /// </summary>
        private const float DefaultVehicleSpacing = 6f;
        private const float VehicleSpacingPadding = 2f;
        /// <summary>
        /// Six attempts give up to three spacing steps in each direction.
        /// </summary>
        private const int MaxShiftAttempts = 6;

        public static bool FindParkingSpot(Vector3 target, float preferredHeading, Vehicle vehicle, out Vector3 spot, out string note)
        {
            // The overload without a config passes null, which is handed to the debug logging.
            return FindParkingSpot(target, preferredHeading, vehicle, null, out spot, out note);
        }

        public static bool FindParkingSpot(Vector3 target, float preferredHeading, Vehicle vehicle, Config config, out Vector3 spot, out string note)
        {
            float heading;
            Vector3 roadNode;
            return FindParkingSpotDetailed(target, preferredHeading, vehicle, config, out spot, out heading, out roadNode, out note);
        }

        /// <summary>
        /// Returns false only when no road node is found; every other path reserves a spot and
        /// returns true.
        /// </summary>
        public static bool FindParkingSpotDetailed(Vector3 target, float preferredHeading, Vehicle vehicle, Config config, out Vector3 spot, out float heading, out Vector3 roadNode, out string note)
        {
            spot = Vector3.Zero;
            heading = 0f;
            roadNode = Vector3.Zero;
            note = StringTable.TextSlot4374();
            // Pruning comes first, so expired or deleted vehicles do not block the overlap checks
            // below.
            PruneReservations();

            Vector3 nodePosition;
            float nodeHeading;
            if (!TryGetRoadNode(target, out nodePosition, out nodeHeading))
            {
                DebugUtils.Log(config, StringTable.TextSlot4375());
                return false;
            }

            heading = nodeHeading;
            roadNode = nodePosition;

            // Converts the game heading to a flat direction: heading 0 gives (0, 1, 0), and
            // heading 90 gives (-1, 0, 0).
            double radians = nodeHeading * Math.PI / 180d;
            Vector3 roadDirection = new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
            // Crossing with world up gives the road's right side; for direction (0, 1, 0), right
            // is (1, 0, 0).
            Vector3 right = Vector3.Cross(roadDirection, Vector3.WorldUp);
            right.Normalize();
            // A target exactly on the road line counts as the right side.
            bool onRight = Vector3.Dot(target - nodePosition, right) >= 0f;

            Vector3 projected;
            // With no reference prop nearby, the node itself is the anchor.
            Vector3 anchor = TryProjectOntoPropLine(nodePosition, roadDirection, out projected) ? projected : nodePosition;
            Vector3 side = onRight ? right : -right;

            Vector3 curbSpot;
            if (TryFindCurbSpot(anchor, nodeHeading, side, out curbSpot))
            {
                string overlapNote;
                // The overlap is resolved before the heading lookup, so the heading matches the
                // spot that was finally chosen.
                curbSpot = ResolveOverlap(vehicle, anchor, roadDirection, nodeHeading, side, curbSpot, out overlapNote);

                float originalHeading = nodeHeading;
                Vector3 curbNode;
                float curbHeading;
                // The heading is read again from the node nearest the curb spot; if that lookup
                // fails, the first node's heading is kept.
                if (TryGetRoadNode(curbSpot, out curbNode, out curbHeading))
                {
                    heading = curbHeading;
                }
                // Exact float comparison: any change in heading adds a note showing the new and
                // old values.
                string headingNote = heading != originalHeading
                    ? string.Format(StringTable.TextSlot4376(), heading, originalHeading)
                    : StringTable.TextSlot864();

                // Reserve does nothing for a null or deleted vehicle, but the spot is still
                // returned.
                Reserve(vehicle, curbSpot);
                spot = curbSpot;
                note = StringTable.TextSlot4377()
                    + (onRight ? StringTable.TextSlot4379() : StringTable.TextSlot4378())
                    + StringTable.TextSlot904() + LastPlacementNote
                    + StringTable.TextSlot739() + overlapNote + headingNote;
                DebugUtils.Log(
                    config,
                    string.Format(StringTable.TextSlot4380(), vehicle != null && vehicle.Exists() ? vehicle.Handle : 0, note)
                    + string.Format(StringTable.TextSlot4381(), curbSpot.DistanceTo(target), heading)
                );
                return true;
            }

            // Fallback when no curb is found: the road node itself, shifted when it is taken.
            Vector3 fallback = nodePosition;
            string shiftNote = StringTable.TextSlot864();
            if (IsReservedByOther(vehicle, fallback))
            {
                float spacing = GetVehicleSpacing(vehicle);
                // Offsets run +1, -1, +2, -2, +3, -3 spacings along the road; with 6 m spacing,
                // that is +6, -6, +12 m and so on.
                for (int attempt = 1; attempt <= MaxShiftAttempts; attempt++)
                {
                    int direction = attempt % 2 == 1 ? 1 : -1;
                    int steps = (attempt + 1) / 2;
                    Vector3 candidate = nodePosition + roadDirection * (direction * steps * spacing);
                    if (!IsReservedByOther(vehicle, candidate))
                    {
                        fallback = candidate;
                        shiftNote = string.Format(
                            StringTable.TextSlot4382(),
                            direction > 0 ? StringTable.TextSlot4383() : StringTable.TextSlot116(),
                            steps
                        );
                        break;
                    }
                }
                // The note still holding its initial value means every shift was taken, so the
                // reserved node is kept and a different note is used.
                if (shiftNote == StringTable.TextSlot864())
                {
                    shiftNote = StringTable.TextSlot4384();
                }
            }

            Reserve(vehicle, fallback);
            spot = fallback;
            // lastProbeNote holds what the last failed curb probe recorded.
            note = StringTable.TextSlot4385() + lastProbeNote + StringTable.TextSlot739() + shiftNote;
            DebugUtils.Log(
                config,
                string.Format(StringTable.TextSlot4380(), vehicle != null && vehicle.Exists() ? vehicle.Handle : 0, note)
                + string.Format(StringTable.TextSlot4386(), fallback.DistanceTo(target))
            );
            return true;
        }

        /// <summary>
        /// Only a vehicle that still exists can be removed here; reservations of deleted vehicles
        /// are dropped by PruneReservations.
        /// </summary>
        public static void ForgetVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            Reservations.Remove(vehicle.Handle);
        }

        // Projeta na linha da via o prop de referência mais próximo do nó.
        private static bool TryProjectOntoPropLine(Vector3 roadPoint, Vector3 roadDirection, out Vector3 projected)
        {
            projected = Vector3.Zero;
            Vector3 best = Vector3.Zero;
            float bestDistance = float.MaxValue;

            foreach (Prop prop in World.GetNearbyProps(roadPoint, PropSearchRadius))
            {
                if (prop == null || !prop.Exists())
                    continue;
                // Only props whose model hash equals ReferencePropHash are considered.
                if (prop.Model.Hash != ReferencePropHash)
                    continue;

                Vector3 propPosition = prop.Position;
                // Signed distance of the prop along the road from the node; the prop is then
                // dropped onto the road line.
                float along = Vector3.Dot(propPosition - roadPoint, roadDirection);
                Vector3 onLine = roadPoint + roadDirection * along;
                // Props more than 12 m to the side of the line, measured flat, are ignored.
                if (new Vector2(propPosition.X - onLine.X, propPosition.Y - onLine.Y).Length() > MaxPropLateralDistance)
                    continue;

                // The projected point takes the node's height, so ranking uses only the distance
                // along the road.
                onLine.Z = roadPoint.Z;
                float distance = onLine.DistanceTo(roadPoint);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = onLine;
                }
            }

            // Still at MaxValue means no prop qualified.
            if (bestDistance == float.MaxValue)
                return false;

            projected = best;
            return true;
        }

        private static bool TryFindCurbSpot(Vector3 position, float heading, Vector3 side, out Vector3 spot)
        {
            spot = Vector3.Zero;
            // The probe runs first; the boundary native is used only when both probe methods fail.
            if (TryFindCurbByProbe(position, side, out spot))
                return true;

            // The boundary query takes a heading, so the side vector is turned into one.
            float sideHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, side.X, side.Y);
            OutputArgument boundary = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_ROAD_BOUNDARY_USING_HEADING, position.X, position.Y, position.Z, sideHeading, boundary))
            {
                lastProbeNote += StringTable.TextSlot4387();
                return false;
            }

            Vector3 edge = boundary.GetResult<Vector3>();
            // A zero result is treated as a failed query.
            if (edge == Vector3.Zero)
            {
                lastProbeNote += StringTable.TextSlot4388();
                return false;
            }

            Vector3 offset = edge - position;
            offset.Z = 0f;
            float distance = offset.Length();
            // Cosine between the direction to the edge and the chosen side: an edge straight out
            // to the side gives 1, and one 60 degrees off gives 0.5, which is rejected.
            float alignment = distance > 0.01f ? Vector3.Dot(offset / distance, side) : -1f;
            // Edges closer than 0.5 m, farther than 10 m or badly aligned are rejected, and the
            // values are added to the note.
            if (distance < 0.5f || distance > MaxCurbDistance || alignment < MinAlignment)
            {
                lastProbeNote += string.Format(StringTable.TextSlot4389(), distance, alignment);
                return false;
            }

            // Steps back from the boundary toward the anchor by CurbStepDistance, then finds the
            // ground there.
            Vector3 back = position - edge;
            back.Z = 0f;
            if (back.Length() < 0.1f)
                return false;
            back.Normalize();

            Vector3 ground;
            if (!TryGetGround(edge + back * CurbStepDistance, out ground))
            {
                lastProbeNote += StringTable.TextSlot4390();
                return false;
            }

            spot = ground;
            // The success note includes the text of the failed probe that came before.
            LastPlacementNote = string.Format(StringTable.TextSlot4391(), distance, alignment, lastProbeNote);
            return true;
        }

        // Sonda lateral: primeiro um raio contra o muro do meio-fio, depois
        // amostras de chão em passos até achar o degrau.
        private static bool TryFindCurbByProbe(Vector3 position, Vector3 side, out Vector3 spot)
        {
            // Every call ends by assigning lastProbeNote, so it starts fresh each search;
            // TryFindCurbSpot then appends to it.
            spot = Vector3.Zero;
            Vector3 ground;
            if (!TryGetGround(position, out ground))
            {
                lastProbeNote = StringTable.TextSlot4392();
                return false;
            }

            // A flat ray 0.18 m above the road, running from 1.5 m to 10 m out to the side, looks
            // for the face of a curb.
            Vector3 rayStart = ground + Vector3.WorldUp * ProbeHeight + side * ProbeOffset;
            Vector3 rayEnd = ground + Vector3.WorldUp * ProbeHeight + side * MaxCurbDistance;
            RaycastResult hit = World.Raycast(rayStart, rayEnd, IntersectFlags.Map, null);

            // A small normal Z means a near-vertical face; the MaxStepHeight value is reused as
            // the limit.
            if (hit.DidHit && Math.Abs(hit.SurfaceNormal.Z) <= MaxStepHeight)
            {
                float wallDistance = FlatDistance(position, hit.HitPosition);
                // Ground is sampled 0.35 m past the face to measure the height of the curb top.
                Vector3 beyond = hit.HitPosition + side * 0.35f;
                Vector3 top;
                if (wallDistance >= ProbeOffset && wallDistance <= MaxCurbDistance && TryGetGround(beyond, out top))
                {
                    float rise = top.Z - ground.Z;
                    // The curb must rise between 0.08 and 0.45 m, and a spot back on the road must
                    // exist.
                    if (rise >= MinStepHeight && rise <= MaxStepHeight && TryStepBackFromCurb(hit.HitPosition, position, ground.Z, out spot))
                    {
                        LastPlacementNote = lastProbeNote = string.Format(StringTable.TextSlot4393(), rise, wallDistance);
                        return true;
                    }
                }
            }

            float previousZ = ground.Z;
            int samples = 1;
            float maxRise = 0f;
            // Samples from 1.5 m to 10 m in 0.25 m steps, 35 samples in all.
            for (float distance = ProbeOffset; distance <= MaxCurbDistance; distance += ProbeStep)
            {
                Vector3 sample;
                if (TryGetGround(position + side * distance, out sample))
                {
                    samples++;
                    // Rise is measured from the previous sample that hit ground, not from the road
                    // at the anchor.
                    float rise = sample.Z - previousZ;
                    if (rise > maxRise)
                    {
                        maxRise = rise;
                    }

                    Vector3 next;
                    // The next sample must also stay raised, so a single bump is not taken as a
                    // curb.
                    if (rise >= MinStepHeight && rise <= MaxStepHeight
                        && TryGetGround(position + side * (distance + ProbeStep), out next)
                        && next.Z >= previousZ + MinStepHeight
                        && Math.Abs(next.Z - sample.Z) <= MaxStepHeight
                        && TryStepBackFromCurb(sample, position, previousZ, out spot))
                    {
                        LastPlacementNote = lastProbeNote = string.Format(StringTable.TextSlot4394(), rise, distance);
                        return true;
                    }

                    // Samples with no ground are skipped, so the comparison keeps the last height
                    // that was found.
                    previousZ = sample.Z;
                }
            }

            string wallNote = hit.DidHit
                ? string.Format(StringTable.TextSlot4396(), hit.SurfaceNormal.Z)
                : StringTable.TextSlot4395();
            lastProbeNote = string.Format(StringTable.TextSlot4397(), samples, maxRise, wallNote);
            return false;
        }

        /// <summary>
        /// Moves 1.4 m flat from the curb toward the origin and accepts that point only if its
        /// ground is within 0.45 m of road height.
        /// </summary>
        private static bool TryStepBackFromCurb(Vector3 curb, Vector3 origin, float roadZ, out Vector3 spot)
        {
            spot = Vector3.Zero;
            Vector3 back = origin - curb;
            back.Z = 0f;
            if (back.Length() < 0.1f)
                return false;
            back.Normalize();

            Vector3 ground;
            if (!TryGetGround(curb + back * CurbStepDistance, out ground))
                return false;
            if (Math.Abs(ground.Z - roadZ) > MaxStepHeight)
                return false;

            spot = ground;
            return true;
        }

        /// <summary>
        /// Casts against the map only, from 1.5 m above down to 3.5 m below; a miss returns
        /// Vector3.Zero and false.
        /// </summary>
        private static bool TryGetGround(Vector3 position, out Vector3 ground)
        {
            RaycastResult hit = World.Raycast(
                position + Vector3.WorldUp * ProbeOffset,
                position - Vector3.WorldUp * 3.5f,
                IntersectFlags.Map,
                null
            );
            ground = hit.DidHit ? hit.HitPosition : Vector3.Zero;
            return hit.DidHit;
        }

        private static float FlatDistance(Vector3 first, Vector3 second)
        {
            float dx = first.X - second.X;
            float dy = first.Y - second.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static void Reserve(Vehicle vehicle, Vector3 position)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            // One reservation per vehicle: a new one replaces the old entry and restarts its
            // lifetime.
            Reservations[vehicle.Handle] = new SpotReservation
            {
                Position = position,
                ReservedAt = Game.GameTime
            };
        }

        /// <summary>
        /// Uses the asking vehicle's spacing and skips its own reservation; a null or deleted
        /// vehicle is checked against every entry, using handle 0.
        /// </summary>
        private static bool IsReservedByOther(Vehicle vehicle, Vector3 position)
        {
            float spacing = GetVehicleSpacing(vehicle);
            int ownHandle = vehicle != null && vehicle.Exists() ? vehicle.Handle : 0;
            foreach (KeyValuePair<int, SpotReservation> reservation in Reservations)
            {
                if (reservation.Key != ownHandle && FlatDistance(reservation.Value.Position, position) < spacing)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Spacing is the model length plus 2 m, with 6 m as the minimum. A 4.8 m car gives 6.8 m,
        /// and a 3 m car gives 6 m. A length of 0.5 m or less, or any exception, gives the default.
        /// </summary>
        private static float GetVehicleSpacing(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return DefaultVehicleSpacing;

            try
            {
                OutputArgument minimumArg = new OutputArgument();
                OutputArgument maximumArg = new OutputArgument();
                Function.Call(Hash.GET_MODEL_DIMENSIONS, vehicle.Model.Hash, minimumArg, maximumArg);
                Vector3 minimum = minimumArg.GetResult<Vector3>();
                float length = Math.Abs(maximumArg.GetResult<Vector3>().Y - minimum.Y);
                return length > 0.5f ? Math.Max(DefaultVehicleSpacing, length + VehicleSpacingPadding) : DefaultVehicleSpacing;
            }
            catch
            {
                return DefaultVehicleSpacing;
            }
        }

        // Se a vaga já está reservada por outro veículo, tenta vagas
        // alternadas para frente e para trás ao longo da via.
        private static Vector3 ResolveOverlap(Vehicle vehicle, Vector3 anchor, Vector3 roadDirection, float heading, Vector3 side, Vector3 spot, out string note)
        {
            note = StringTable.TextSlot864();
            if (!IsReservedByOther(vehicle, spot))
                return spot;

            float spacing = GetVehicleSpacing(vehicle);
            for (int attempt = 1; attempt <= MaxShiftAttempts; attempt++)
            {
                int direction = attempt % 2 == 1 ? 1 : -1;
                int steps = (attempt + 1) / 2;
                Vector3 shifted;
                if (TryFindCurbSpot(anchor + roadDirection * (direction * steps * spacing), heading, side, out shifted)
                    && !IsReservedByOther(vehicle, shifted))
                {
                    note = string.Format(
                        StringTable.TextSlot4382(),
                        direction > 0 ? StringTable.TextSlot4383() : StringTable.TextSlot116(),
                        steps
                    );
                    return shifted;
                }
            }

            note = StringTable.TextSlot4384();
            return spot;
        }

        private static void PruneReservations()
        {
            if (Reservations.Count == 0)
                return;

            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, SpotReservation> reservation in Reservations)
            {
                // A reservation expires after its lifetime or as soon as its vehicle handle no
                // longer exists.
                if (Game.GameTime - reservation.Value.ReservedAt > ReservationLifetimeMs
                    || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, reservation.Key))
                {
                    expired.Add(reservation.Key);
                }
            }

            foreach (int handle in expired)
            {
                Reservations.Remove(handle);
            }
        }

        private static bool TryGetRoadNode(Vector3 origin, out Vector3 node, out float heading)
        {
            node = Vector3.Zero;
            heading = 0f;
            OutputArgument positionArg = new OutputArgument();
            OutputArgument headingArg = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, origin.X, origin.Y, origin.Z, positionArg, headingArg, 1, 3f, 0))
                return false;

            Vector3 position = positionArg.GetResult<Vector3>();
            // A zero position is treated as no node found.
            if (position == Vector3.Zero)
                return false;

            node = position;
            heading = headingArg.GetResult<float>();
            return true;
        }

        /// <summary>
        /// Compared with prop model hashes in TryProjectOntoPropLine.
        /// </summary>
        private static readonly int ReferencePropHash = -1063472968;
        /// <summary>
        /// Keyed by vehicle handle, with at most one spot per vehicle.
        /// </summary>
        private static readonly Dictionary<int, SpotReservation> Reservations = new Dictionary<int, SpotReservation>();
        /// <summary>
        /// Set only when a curb spot is found; the fallback path leaves it unchanged.
        /// </summary>
        internal static string LastPlacementNote = StringTable.TextSlot864();
        private static string lastProbeNote = StringTable.TextSlot864();

        private struct SpotReservation
        {
            public Vector3 Position;
            public int ReservedAt;
        }
    }
}
