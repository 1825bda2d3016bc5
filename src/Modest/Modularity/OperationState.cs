using System;
using System.Linq;
using System.Threading;

namespace Modest.Modularity
{
	/// <summary>
	/// The status text and progress (0 to 1) of an operation that can be cancelled. Bind splits it
	/// into weighted steps: a step's status becomes the whole operation's status, and the
	/// operation's progress is the weighted sum of its steps' progress.
	/// </summary>
	public sealed class OperationState
	{
		private readonly OperationState parent;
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

		private OperationState(OperationState parent) : this(parent.CancellationToken, parent.UpdateIntervalMs)
		{
			this.parent = parent;
		}

		public CancellationToken CancellationToken { get; }

		/// <summary>How often, in milliseconds, the operation should report its state.</summary>
		public int UpdateIntervalMs { get; }

		public string Status
		{
			get { return status; }
			set
			{
				status = value;
				if (parent != null)
					parent.Status = value;
			}
		}

		public float Progress
		{
			get
			{
				lock (this)
				{
					if (completed)
						return 1.0f;
					if (steps.Length == 0)
						return progress;
					return steps.Select((step, i) => step.Progress * weights[i]).Sum() / weights.Sum();
				}
			}
			set { progress = Math.Max(0.0f, Math.Min(1.0f, value)); }
		}

		/// <summary>
		/// Marks the operation as done, so that it counts as fully progressed in its parent.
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
				steps = weights.Select(_ => new OperationState(this)).ToArray();
				return steps;
			}
		}
	}
}
