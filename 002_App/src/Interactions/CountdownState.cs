/*
 * Passive, non-blocking timer state that only reports the time left and finishes once its duration
 * has passed. It can block permanent events on entry when the constructor asks for that.
 */
using System.Drawing;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
	internal class CountdownState : StateBase
	{
		private readonly bool _blockPermanentEvents;

		public override string DisplayName
		{
			get { return StringTable.CountdownDisplayName(); }
		}

		public override Color DebugColor
		{
			get { return Color.Gray; }
		}
		
		public override bool IsBlocking { get { return false; } }

		public override bool IsPassive
		{
			get { return true; }
		}

		public CountdownState(GTA.Ped ped, int duration, bool blockPermanentEvents = false) : base(ped, duration)
		{
			_blockPermanentEvents = blockPermanentEvents;
		}
		

		public override void OnEnter()
		{
			if (_blockPermanentEvents)
			{
				BlockPermanentEventsForState();
			}
			Status = StringTable.CountdownStartStatus();
		}

		public override void Process()
		{
			// Uses a strict comparison, so the state finishes on the first tick after the duration
			// has passed.
			if (GTA.Game.GameTime - StartTime > Duration)
			{
				IsDone = true;
				Status = StringTable.CachedText12337();
				return;
			}
			// Time left is shown in seconds. For example, a duration of 5000 with 1200 ms elapsed
			// shows 3.8.
			Status = string.Format(StringTable.CachedText12338(), (Duration - (GTA.Game.GameTime - StartTime)) / 1000.0f);
		}
	}
}
