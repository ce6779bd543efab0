/*
 * Makes a ped cower unarmed for the state's duration. It ends when the duration has passed, or
 * when the ped is dead or no longer exists. OnEnter ends the state at once if the ped is missing
 * or dead when the state starts.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Runtime;
using Localization;
using Function = GTA.Native.Function;

namespace Interactions
{
	internal class HandsUpState3 : StateBase
	{
		public override string DisplayName
		{
			get { return StringTable.CowerDisplayName(); }
		}

		public override Color DebugColor
		{
			get { return Color.Yellow; }
		}

		public override bool IsPassive
		{
			get { return true; }
		}

		public HandsUpState3(Ped ped, int duration):base(ped, duration){}

		public override void OnEnter()
		{
			// Checks existence through the native before touching tasks or weapons.
			if (Ped == null || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, Ped.Handle) || Ped.IsDead)
			{
				IsDone = true;
				return;
			}
			Ped.Task.ClearAll();
			Ped.Weapons.Select(WeaponHash.Unarmed); // keep unarmed
			// Duration is passed as the cower time, so the task lasts as long as the state.
			Function.Call(Hash.TASK_COWER, Ped.Handle, Duration);
			Status = StringTable.CachedText12336();
		}

		public override void Process()
		{
			// The two checks are separate, so either one alone is enough to end the state.
			if (Game.GameTime - StartTime > Duration)
			{
				IsDone = true;
			}
			if (Ped.IsDead || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, Ped.Handle))
			{
				IsDone = true;
			}
		}
	}
}
