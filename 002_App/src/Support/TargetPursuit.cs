/*
 * Keeps a ped oriented toward a target each tick. It sets the desired heading toward the target,
 * or away from it when mirroring, and refreshes a look-at task on a 1.5s cooldown;
 * ReleaseFromTasks clears the look-at.
 */
using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
	internal sealed class TargetPursuit
	{
		private const int ReissueIntervalMs = 1500;

		private readonly Entity target;

		private readonly bool mirrorHeading;

		private int nextReissueTime;

		public bool IsTargetValid() => target != null && target.Exists();

		/// <summary>
		/// Returns 0 when the target is gone.
		/// </summary>
		public int GetTargetHandle() => IsTargetValid() ? target.Handle : 0;

		public TargetPursuit(Entity target, bool mirrorHeadingForCoPilot = false)
		{
			this.target = target;
			mirrorHeading = mirrorHeadingForCoPilot;
		}

		public void ResetCooldown()
		{
			// Makes the next PursueTarget call reissue the look-at at once.
			nextReissueTime = 0;
		}

		public bool PursueTarget(Ped ped)
		{
			if (ped == null || !ped.Exists() || !IsTargetValid()) return false;
			// Peds that PedUtils.IsDog reports as dogs skip the heading change and only get the
			// look-at.
			if (!InteractV.Helpers.PedUtils.IsDog(ped))
			{
				Vector3 val = target.Position - ped.Position;
				// Mirroring negates the vector, so the heading points directly away from the
				// target.
				if (mirrorHeading) val = -val;
				float value = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, val.X, val.Y);
				Function.Call(Hash.SET_PED_DESIRED_HEADING, ped.Handle, value);
			}
			int gameTime = Game.GameTime;
			if (gameTime >= nextReissueTime)
			{
				Function.Call(Hash.TASK_LOOK_AT_ENTITY, ped.Handle, target.Handle, 2000, 2048, 3);
				nextReissueTime = gameTime + ReissueIntervalMs;
			}
			return true;
		}

		public static void ReleaseFromTasks(Ped ped)
		{
			if (ped != null && ped.Exists())
			{
				Function.Call(Hash.TASK_CLEAR_LOOK_AT, ped.Handle);
			}
		}
	}
}
