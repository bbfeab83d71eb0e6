// Stand-in for Windows performance counters: in-memory values.
using System.Threading;
using QuabeNix.Data;

namespace QuabeNix.Performance
{
	public interface IPerformanceSnapshotProvider
	{
		Transfer GetSnapshot();
	}

	public sealed class InMemoryCounter
	{
		private long _value;

		public long RawValue { get => Interlocked.Read(ref _value); set => Interlocked.Exchange(ref _value, value); }
	}
}
