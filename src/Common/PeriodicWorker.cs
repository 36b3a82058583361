using System;
using System.Threading;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
	/// <summary>
	/// Runs the action at once and then every interval milliseconds, one run at a time, until
	/// disposed.
	/// </summary>
	public sealed class PeriodicWorker : IDisposable
	{
		private readonly Action action;
		private readonly Timer timer;
		private int running;

		public PeriodicWorker(Action action, int interval)
		{
			this.action = action;
			timer = new Timer(_ => Run(), null, 0, interval);
		}

		private void Run()
		{
			if (Interlocked.Exchange(ref running, 1) == 1)
				return;
			try
			{
				action();
			}
			finally
			{
				Volatile.Write(ref running, 0);
			}
		}

		public void Dispose()
		{
			using (var done = new ManualResetEvent(false))
				if (timer.Dispose(done))
					done.WaitOne();
		}
	}
}
