using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calbemex
{
	/// <summary>
	/// Deduplicates concurrent async calls by key — reuses an in-flight task
	/// instead of firing duplicate requests.
	/// </summary>
	public sealed class TaskCoalescer<TResult>
	{
		private readonly Dictionary<string, Task<TResult>> _inflight = new();
		private readonly object _gate = new();

		public Task<TResult> RunAsync(string key, Func<Task<TResult>> factory)
		{
			lock (_gate)
			{
				// The lock makes lookup and insert one step, so two callers with the same key
				// cannot both start the factory.
				if (_inflight.TryGetValue(key, out var existing)) return existing;
				var task = RunAndEvictAsync(key, factory);
				if (!task.IsCompleted) _inflight[key] = task;
				return task;
			}
		}

		private async Task<TResult> RunAndEvictAsync(string key, Func<Task<TResult>> factory)
		{
			try
			{
				return await factory();
			}
			finally
			{
				// This runs in finally, on success and on failure alike. Every caller that shared
				// the task sees the same result or exception.
				lock (_gate) _inflight.Remove(key);
			}
		}
	}
}
