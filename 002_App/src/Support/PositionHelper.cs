/*
 * Computes a world point near a ped's head using one of three placement modes, and returns a text
 * description with it. ResolveTargetPosition starts from the head bone position. Raycast probes
 * from the origin past the head and falls back to ProjectFlat on a miss. Flat goes straight to
 * ProjectFlat, and any other mode returns the head bone coordinate shifted by the given offset.
 * ProjectFlat appends its text to the description it receives, so callers set that string first.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
	internal static class PositionHelper
	{
		/// <summary>
		/// Any value other than Raycast or Flat, including Fixed, takes the offset branch at the
		/// end of ResolveTargetPosition.
		/// </summary>
		public enum PlacementMode
		{
			Fixed,
			Flat,
			Raycast
		}

		public const int HeadBoneId = 31086;

		public static readonly Vector3 CameraOffsetLow = new Vector3(0.09f, 0.14f, 0f);

		public static readonly Vector3 CameraOffsetRight = new Vector3(0.12f, -0.095f, 0f);

		public static readonly Vector3 CameraOffsetBack = new Vector3(0.09f, 0.105f, -0.065f);

		public static readonly Vector3 CameraOffsetLeftBack = new Vector3(-0.09f, 0.105f, -0.065f);

		public static Vector3 GetHeadPosition(Ped ped)
		{
			return Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, ped.Handle, 31086, 0f, 0f, 0f);
		}

		public static Vector3 ResolveTargetPosition(Ped ped, Vector3 origin, PlacementMode mode, Vector3 offset, float distance, float height, Ped ignorePed, out string description)
		{
			Vector3 vector = GetHeadPosition(ped);
			if (mode == PlacementMode.Raycast)
			{
				Vector3 vector2 = vector - origin;
				float num = vector2.Length();
				// This is the unit direction from origin to head. When the two are under 0.001
				// apart, the ped's facing is used instead to avoid dividing by zero.
				Vector3 forwardVector = ((num > 0.001f) ? (vector2 / num) : ped.ForwardVector);
				Vector3 vector3 = forwardVector;
				if (ignorePed != null && ignorePed.Exists())
				{
					int linkedHandle = Function.Call<int>((Hash)0x3B390A939AF0B5FC, ignorePed.Handle);
					if (linkedHandle != 0)
					{
						Entity entity = Entity.FromHandle(linkedHandle);
						if (entity != null && entity.Exists())
						{
							Vector3 forwardVector2 = entity.ForwardVector;
							// The linked entity's facing replaces the probe direction only when
							// both unit vectors agree closely, with a dot product above 0.25
							// (about 75 degrees apart at most).
							if (Vector3.Dot(forwardVector2, forwardVector) > 0.25f)
							{
								vector3 = forwardVector2;
							}
						}
					}
				}
				// The ray reaches at least 2.5 units, or 1 unit past the head. For example, a head
				// 4 units away gives a 5-unit ray.
				Vector3 vector4 = origin + vector3 * Math.Max(2.5f, num + 1f);
				int probeHandle = Function.Call<int>(Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE, (InputArgument)origin.X, (InputArgument)origin.Y, (InputArgument)origin.Z, (InputArgument)vector4.X, (InputArgument)vector4.Y, (InputArgument)vector4.Z, 12, (InputArgument)(ignorePed?.Handle ?? 0), 7);
				OutputArgument outputArgument = new OutputArgument();
				OutputArgument outputArgument2 = new OutputArgument();
				OutputArgument outputArgument3 = new OutputArgument();
				OutputArgument outputArgument4 = new OutputArgument();
				Function.Call(Hash.GET_SHAPE_TEST_RESULT, (InputArgument)probeHandle, outputArgument, outputArgument2, outputArgument3, outputArgument4);
				if (outputArgument.GetResult<bool>())
				{
					Vector3 result = outputArgument2.GetResult<Vector3>();
					description = string.Format(Localization.StringTable.BES(), result.X, result.Y, result.Z);
					return result;
				}
				// The miss text is set before the fallback because ProjectFlat appends its
				// distance and height text after it.
				description = Localization.StringTable.BEs();
				return ProjectFlat(vector, origin, distance, height, ref description);
			}
			if (mode == PlacementMode.Flat)
			{
				description = string.Empty;
				return ProjectFlat(vector, origin, distance, height, ref description);
			}
			description = string.Format(Localization.StringTable.BET(), offset.X, offset.Y, offset.Z);
			return Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, ped.Handle, 31086, offset.X, offset.Y, offset.Z);
		}

		private static Vector3 ProjectFlat(Vector3 head, Vector3 origin, float distance, float height, ref string description)
		{
			Vector3 vector = origin - head;
			// Dropping Z keeps the step horizontal, toward the origin's side of the head.
			vector.Z = 0f;
			float num = vector.Length();
			Vector3 vector2 = ((!(num > 0.001f)) ? Vector3.Zero : (vector / num));
			// The distance is clamped to at least 0.02. If the origin is straight above or below
			// the head, the direction is zero and the result is the head raised by the height.
			Vector3 result = head + vector2 * Math.Max(0.02f, distance);
			result.Z += height;
			description = description + string.Format(Localization.StringTable.BEt(), distance, height);
			return result;
		}
	}
}
