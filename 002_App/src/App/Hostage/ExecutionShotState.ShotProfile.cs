/*
 * Holds one execution variant's settings. OnEnter reads these as the clip, the approach spacing
 * and facing, the target spot offset and the shooter's side, and draws the fire phase from the
 * Min/MaxFireDistance range. It uses AbortDistance as the end phase.
 */
namespace App.Hostage;

using GTA.Math;

internal sealed partial class ExecutionShotState
{
	internal class ShotProfile
	{
		public string AnimDictionary;

		public string AnimName;

		public float ApproachDistance;

		public float HeadingOffset;

		public float MinFireDistance;

		public float MaxFireDistance;

		public float AbortDistance;

		public Vector3 SpotOffset;

		public bool Mirrored;

		public bool IsEnabled;

		public ShotProfile(string animDictionary, string animName, float approachDistance, float headingOffset, float minFireDistance, float abortDistance, Vector3 spotOffset, bool mirrored, bool isEnabled = true, float maxFireDistance = 0f)
		{
			this.AnimDictionary = animDictionary;
			this.AnimName = animName;
			this.ApproachDistance = approachDistance;
			this.HeadingOffset = headingOffset;
			this.MinFireDistance = minFireDistance;
			// MaxFireDistance never drops below MinFireDistance, so the default of 0 collapses the
			// range and OnEnter fires exactly at MinFireDistance.
			this.MaxFireDistance = ((maxFireDistance > minFireDistance) ? maxFireDistance : minFireDistance);
			this.AbortDistance = abortDistance;
			this.SpotOffset = spotOffset;
			this.Mirrored = mirrored;
			this.IsEnabled = isEnabled;
		}
	}
}
