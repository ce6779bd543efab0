/*
 * Position helpers for spawning: road-node lookups through the
 * GET_CLOSEST_VEHICLE_NODE_WITH_HEADING native, point lists in which Vector3.Zero means an unset
 * point, and a flat rotation around the Z axis.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using Support;

namespace App.MilitaryPatrols;

internal static class SpawnGeometry
{
	private const int MainRoadNodes = 0;

	private const int AllNodes = 1;

	public static bool TryFindGroundPositionAndHeight(Vector3 position, out Vector3 result, out float heading)
	{
		// Node type 0 is tried before type 1; if neither finds a node, the input position comes
		// back with heading 0 and false.
		int[] array = new int[2] { 0, 1 };
		foreach (int nodeType in array)
		{
			OutputArgument outputArgument = new OutputArgument();
			OutputArgument outputArgument2 = new OutputArgument();
			if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, position.X, position.Y, position.Z, outputArgument, outputArgument2, nodeType, 3f, 0))
			{
				result = outputArgument.GetResult<Vector3>();
				heading = outputArgument2.GetResult<float>();
				return true;
			}
		}
		result = position;
		heading = 0f;
		return false;
	}

	public static void AddIfSet(List<Vector3> points, Vector3 point)
	{
		if (points != null && !(point == Vector3.Zero))
		{
			points.Add(point);
		}
	}

	/// <summary>
	/// A point matches only when strictly closer than distance; a zero position or zero entries
	/// never match.
	/// </summary>
	public static bool IsNearAnyPoint(Vector3 position, List<Vector3> points, float distance)
	{
		if (position == Vector3.Zero || points == null || points.Count == 0)
		{
			return false;
		}
		foreach (Vector3 point in points)
		{
			if (point != Vector3.Zero && point.DistanceTo(position) < distance)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Rotates in the XY plane, counterclockwise for positive degrees, and drops Z: (1, 0, 5) at 90
	/// gives about (0, 1, 0).
	/// </summary>
	public static Vector3 RotateAroundOrigin(Vector3 vector, float degrees)
	{
		double radians = (double)degrees * Math.PI / 180.0;
		float cos = (float)Math.Cos(radians);
		float sin = (float)Math.Sin(radians);
		return new Vector3(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos, 0f);
	}

	public static bool TryFindGroundPosition(Vector3 position, out Vector3 result)
	{
		bool onRoad;
		return TryFindRoadOrGroundPosition(position, out result, out onRoad);
	}

	/// <summary>
	/// Tries RoadPositioning within 4.5 first and reports onRoad true; otherwise falls back to the
	/// nearest node of type 1 with onRoad false, or returns Vector3.Zero and false when both fail.
	/// </summary>
	public static bool TryFindRoadOrGroundPosition(Vector3 position, out Vector3 result, out bool onRoad)
	{
		if (RoadPositioning.TryFindNearbyRoadNode(position, out result, 4.5f, 0f))
		{
			onRoad = true;
			return true;
		}
		onRoad = false;
		OutputArgument nodePosition = new OutputArgument();
		OutputArgument nodeHeading = new OutputArgument();
		if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, position.X, position.Y, position.Z, nodePosition, nodeHeading, 1, 3f, 0))
		{
			result = nodePosition.GetResult<Vector3>();
			return true;
		}
		result = Vector3.Zero;
		return false;
	}
}
