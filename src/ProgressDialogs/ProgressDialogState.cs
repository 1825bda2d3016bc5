namespace ProgressDialogs
{
	/// <summary>
	/// The possible states the progress dialog can be in.
	/// </summary>
	public enum ProgressDialogState
	{
		/// <summary>
		/// The thread is stopped and the dialog is hidden.
		/// </summary>
		Stopped = 0,

		/// <summary>
		/// The thread is running.
		/// </summary>
		Running = 1,

		/// <summary>
		/// The thread is waiting for the dialog to be closed.
		/// </summary>
		Paused = 2
	}
}
