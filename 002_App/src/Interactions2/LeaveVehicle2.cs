/*
 * Orders the ped out of its vehicle on entry, and ends once the ped is in no vehicle and the
 * native check with 162 returns false. A ped not in a vehicle at entry ends the state at once.
 */
using System; using System.Drawing; using GTA; using GTA.Native;
using Localization;
using InteractV.Enums;
using InteractV.Runtime;
namespace Interactions2
{
	internal class LeaveVehicle2 : StateBase
	{
		public override string DisplayName
		{
			get { return StringTable.PooledText12906(); }
		}
		public override Color DebugColor
		{
			get { return Color.Yellow; }
		}
		private bool leaveOption;

		public LeaveVehicle2(Ped ped, int duration, bool option = true) : base(ped, duration)
		{
			leaveOption = option;
		}

		public override void OnEnter()
		{
			if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle())
			{
				IsDone = true;
				return;
			}
			LeaveVehicleFlags flags = LeaveVehicleFlags.None;
			Ped.Task.LeaveVehicle(flags);
			Status = StringTable.PooledText12907();
		}

		public override void Process()
		{
			if (IsDone)
			{
				return;
			}
			bool leaving = Function.Call<bool>((Hash)12715354110265278805UL, Ped.Handle, 162);
			if (!Ped.IsInVehicle() && !leaving)
			{
				IsDone = true;
				Status = StringTable.PooledText12908();
			}
		}

		public override void OnExit()
		{
			if (Ped != null && Ped.Exists())
			{
				// Clears every task, including any leave order still running when the state is
				// stopped early.
				Ped.Task.ClearAll();
			}
		}
	}
}
