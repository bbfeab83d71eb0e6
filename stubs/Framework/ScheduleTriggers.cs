// Stand-in for the framework's schedule triggers.
using System;

namespace QuabeNix.ScheduleTriggers
{
	public abstract class ScheduleTrigger
	{
		// The first run strictly after from, or null when there is none.
		public abstract DateTime? GetNextRunTime(DateTime from);
	}

	public sealed class TimeTrigger : ScheduleTrigger
	{
		public TimeTrigger(DateTime startTime, TimeSpan? repeatInterval)
		{
			StartTime = startTime;
			RepeatInterval = repeatInterval;
		}

		public DateTime StartTime { get; }
		public TimeSpan? RepeatInterval { get; }

		public override DateTime? GetNextRunTime(DateTime from)
		{
			if (StartTime > from)
			{
				return StartTime;
			}
			if (!(RepeatInterval > TimeSpan.Zero))
			{
				return null;
			}
			long periods = (from - StartTime).Ticks / RepeatInterval.Value.Ticks + 1;
			return StartTime + TimeSpan.FromTicks(periods * RepeatInterval.Value.Ticks);
		}
	}

	// Runs when a target comes online, inside an optional time-of-day window (an end before the start spans midnight).
	public sealed class HeartbeatTrigger : ScheduleTrigger
	{
		public HeartbeatTrigger(TimeSpan? windowStart, TimeSpan? windowEnd)
		{
			WindowStart = windowStart;
			WindowEnd = windowEnd;
		}

		public TimeSpan? WindowStart { get; }
		public TimeSpan? WindowEnd { get; }

		public bool IsRunTimeAllowed(DateTime time)
		{
			TimeSpan start = WindowStart ?? TimeSpan.Zero, end = WindowEnd ?? TimeSpan.FromDays(1), at = time.TimeOfDay;
			return start <= end ? at >= start && at < end : at >= start || at < end;
		}

		public override DateTime? GetNextRunTime(DateTime from) => null;
	}
}
