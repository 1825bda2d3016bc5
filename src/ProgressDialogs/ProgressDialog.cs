/*
 * Shows a fixed-size Windows Forms window with three text lines, a progress bar and an optional
 * Cancel button, on a background STA thread that runs its own message loop. Show blocks until the
 * form is on screen. After that, the Line setters and Close marshal onto that thread through
 * Invoke, and they do nothing while State is Stopped.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ProgressDialogs
{
	/// <summary>
	/// A small progress window with three lines of text, run on a thread of its own so that the
	/// caller can keep working while it shows.
	/// </summary>
	public sealed class ProgressDialog : IDisposable
	{
		/// <summary>
		/// Set by the form's Shown event. Show waits on it so that the form and labels exist before
		/// any caller reaches Invoke on them.
		/// </summary>
		private readonly ManualResetEvent shown = new ManualResetEvent(false);
		private Form form;
		private Label line1, line2, line3;

		public string Title { get; set; }

		public bool AutoClose { get; set; }

		public bool CancelButton { get; set; }

		public bool ShowTimeRemaining { get; set; }

		public bool Marquee { get; set; }

		public ProgressDialogState State { get; private set; } = ProgressDialogState.Stopped;

		public string Line1 { set { SetText(line1, value); } }

		public string Line2 { set { SetText(line2, value); } }

		public string Line3 { set { SetText(line3, value); } }

		public void Show()
		{
			// Title, Marquee and CancelButton are read here, as the form is built, so changing
			// them after Show has no effect.
			var thread = new Thread(() =>
			{
				form = new Form { Text = Title, Width = 480, Height = 200, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
				line1 = new Label { Left = 12, Top = 12, Width = 440 };
				line2 = new Label { Left = 12, Top = 36, Width = 440 };
				line3 = new Label { Left = 12, Top = 60, Width = 440 };
				var bar = new ProgressBar { Left = 12, Top = 88, Width = 440, Style = Marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks };
				form.Controls.AddRange(new Control[] { line1, line2, line3, bar });
				if (CancelButton)
				{
					var cancel = new Button { Text = "Cancel", Left = 377, Top = 124 };
					cancel.Click += (sender, e) => form.Close();
					form.Controls.Add(cancel);
				}
				form.Shown += (sender, e) => shown.Set();
				// Closing the form by any means, the Cancel button included, puts State back to
				// Stopped, which turns later Close and Line calls into no-ops.
				form.FormClosed += (sender, e) => State = ProgressDialogState.Stopped;
				State = ProgressDialogState.Running;
				Application.Run(form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			shown.WaitOne();
		}

		public void Close()
		{
			if (State != ProgressDialogState.Stopped)
				form.Invoke((Action)form.Close);
		}

		public void Dispose()
		{
			Close();
			shown.Dispose();
		}

		private void SetText(Label label, string text)
		{
			if (State != ProgressDialogState.Stopped)
				label.Invoke((Action)(() => label.Text = text));
		}
	}
}
