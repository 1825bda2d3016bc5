using System;
using System.Linq;
using System.Threading;

namespace Modest.Modularity
{
	/// <summary>
	/// The status text and progress (0 to 1) of an operation that can be cancelled. Bind splits it
	/// into weighted steps: the operation shows the status of its current step, and its progress
	/// is the weighted sum of its steps' progress; a completed step's status no longer shows.
	/// </summary>
	public sealed class OperationState
	{
		private OperationState[] steps = new OperationState[0];
		private float[] weights = new float[0];
		private string status;
		private float progress;
		private bool completed;

		public OperationState(CancellationToken cancellationToken, int updateIntervalMs)
		{
			CancellationToken = cancellationToken;
			UpdateIntervalMs = updateIntervalMs;
		}

		public CancellationToken CancellationToken { get; }

		/// <summary>How often, in milliseconds, the operation should report its state.</summary>
		public int UpdateIntervalMs { get; }

		/// <summary>
		/// The operation's own status or, while it has none, the status of its newest step that
		/// is not completed.
		/// </summary>
		public string Status
		{
			get
			{
				lock (this)
					return status ?? steps.Where(step => !step.completed).Select(step => step.Status).LastOrDefault(text => !string.IsNullOrEmpty(text));
			}
			set { status = value; }
		}

		public float Progress
		{
			get
			{
				lock (this)
				{
					if (steps.Length == 0)
						return progress;
					return steps.Select((step, i) => step.Progress * weights[i]).Sum() / weights.Sum();
				}
			}
			set { progress = Math.Max(0.0f, Math.Min(1.0f, value)); }
		}

		/// <summary>
		/// Marks the operation as done, so that its status no longer shows in its parent; its
		/// progress stays what it was set to.
		/// </summary>
		public void MarkCompleted()
		{
			lock (this)
				completed = true;
		}

		public OperationState[] Bind(params float[] weights)
		{
			lock (this)
			{
				this.weights = weights;
				steps = weights.Select(_ => new OperationState(CancellationToken, UpdateIntervalMs)).ToArray();
				return steps;
			}
		}
	}
}
