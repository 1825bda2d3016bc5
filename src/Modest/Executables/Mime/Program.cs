/*
 * Launches the mime desktop front end. Main makes sure an Electron runtime for this OS and pointer
 * size is unpacked under the local application data folder. It then starts a loopback WebSocket
 * server on a port the OS picks and runs Electron on the bundled App folder, passing that port as
 * --port. GetElectron downloads and extracts the runtime only when its versioned folder is
 * missing, and returns null after showing an error if a step fails. After Electron exits, Main
 * waits for the mime server, then stops the socket server, closes the Mime instance and waits for
 * the server task.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression; // Used on Windows
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Modest.WebSocket;

namespace Modest.Executables.Mime
{
	static class Program
	{
		/// <summary>
		/// Names the install folder and the zip. The URLs below and the plist strings matched in
		/// ReplaceMacBundleInfo spell the same version literally, so changing one alone leaves them
		/// out of step.
		/// </summary>
		private const string CurrentElectronVersion = "0.36.0";

		// Electron binaries retrieved from https://github.com/atom/electron/releases
		private static readonly Pair<string, string>[] ElectronSources = new Pair<string, string>[]
			{
				Pair.Create("win32", "https://github.com/atom/electron/releases/download/v0.36.0/electron-v0.36.0-win32-ia32.zip"),
				Pair.Create("win64", "https://github.com/atom/electron/releases/download/v0.36.0/electron-v0.36.0-win32-x64.zip"),
				Pair.Create("mac64", "https://github.com/atom/electron/releases/download/v0.36.0/electron-v0.36.0-darwin-x64.zip"),
				Pair.Create("linux32", "https://github.com/atom/electron/releases/download/v0.36.0/electron-v0.36.0-linux-ia32.zip"),
				Pair.Create("linux64", "https://github.com/atom/electron/releases/download/v0.36.0/electron-v0.36.0-linux-x64.zip"),
			};

		#region User32

		/// <summary>
		/// Mirrors the MessageBox style flags. The button and default-button groups are counts
		/// rather than single bits, so combine at most one value from each group.
		/// </summary>
		[Flags]
		private enum MessageBoxOptions : uint
		{
			OkOnly = 0x00000000,
			OkCancel = 0x00000001,
			AbortRetryIgnore = 0x00000002,
			YesNoCancel = 0x00000003,
			YesNo = 0x00000004,
			RetryCancel = 0x00000005,
			CancelTryContinue = 0x00000006,
			IconHand = 0x00000010,
			IconQuestion = 0x00000020,
			IconExclamation = 0x00000030,
			IconAsterisk = 0x00000040,
			UserIcon = 0x00000080,
			IconWarning = IconExclamation,
			IconError = IconHand,
			IconInformation = IconAsterisk,
			IconStop = IconHand,
			DefButton1 = 0x00000000,
			DefButton2 = 0x00000100,
			DefButton3 = 0x00000200,
			DefButton4 = 0x00000300,
			ApplicationModal = 0x00000000,
			SystemModal = 0x00001000,
			TaskModal = 0x00002000,
			Help = 0x00004000,
			NoFocus = 0x00008000,
			SetForeground = 0x00010000,
			DefaultDesktopOnly = 0x00020000,
			Topmost = 0x00040000,
			Right = 0x00080000,
			RTLReading = 0x00100000,
		}

		private enum MessageBoxResult : uint
		{
			Ok = 1,
			Cancel,
			Abort,
			Retry,
			Ignore,
			Yes,
			No,
			Close,
			Help,
			TryAgain,
			Continue,
			Timeout = 32000
		}

		/// <summary>
		/// Options is declared as int, so callers cast the flags. ShowError ignores the returned
		/// button.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern MessageBoxResult MessageBox(IntPtr hWnd, String text, String caption, int options);

		#endregion

		/// <summary>
		/// Reports to stderr on Unix or Mac, where there is no user32, and otherwise shows a
		/// message box with no owner window.
		/// </summary>
		private static void ShowError(string message)
		{
			if (Utilities.IsRunningOnUnixOrMac)
				Console.Error.WriteLine(message);
			else
				MessageBox(IntPtr.Zero, message, "mime", (int)MessageBoxOptions.IconError);
		}

		/// <summary>
		/// Wraps the value in single quotes and closes and reopens the quote around each embedded
		/// quote, e.g. it's becomes 'it'\''s'.
		/// </summary>
		private static string QuoteShellArgument(string value)
		{
			return "'" + value.Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Returns the program to start and an argument prefix, installing the runtime first when
		/// needed. Null means installation failed and the error has already been shown.
		/// </summary>
		private static Tuple<string, string> GetElectron()
		{
			// IntPtr.Size reflects the running process, not the OS, so a 32-bit process on 64-bit
			// Windows picks win32.
			var platform = IntPtr.Size == 4 ? "32" : "64";
			var operatingSystem = Utilities.GetOperatingSystem();

			switch (operatingSystem)
			{
				case OperatingSystem.Mac:
					platform = "mac" + platform;
					break;

				case OperatingSystem.Unix:
					platform = "linux" + platform;
					break;

				default:
					platform = "win" + platform;
					break;
			}

			// No mac32 package is listed, so a 32-bit process on Mac uses the 64-bit runtime.
			if (platform == "mac32")
				platform = "mac64";

			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Modest");
			// For example, electron-0.36.0-linux64 under LocalApplicationData/Modest, with the zip
			// beside it under the same name plus .zip.
			var electron = Path.Combine(folder, "electron-" + CurrentElectronVersion + "-" + platform);
			var electronZip = Path.Combine(folder, "electron-" + CurrentElectronVersion + "-" + platform + ".zip");

			// The presence of the folder alone counts as installed; a failed install removes it.
			if (!Directory.Exists(electron))
			{
				Directory.CreateDirectory(folder);

				// remove old versions
				foreach (var oldFolder in Directory.EnumerateDirectories(folder, "electron-*-" + platform))
				{
					try
					{
						Directory.Delete(oldFolder, true);
					}
					catch
					{
					}
				}

				ProgressDialogs.ProgressDialog dialog = null;

				try
				{
					var uri = new Uri(ElectronSources.First(p => p.Item1 == platform).Item2);
					// Removes a zip left by an earlier attempt before downloading again.
					if (File.Exists(electronZip))
						File.Delete(electronZip);

					var step = "Downloading runtime environment";
					// Progress goes to stderr outside Windows. Windows gets a marquee dialog,
					// since the download reports no percentage.
					if (operatingSystem != OperatingSystem.Windows)
					{
						Console.Error.WriteLine("Configuring mime:");
						Console.Error.WriteLine("- " + step + " (electron-" + CurrentElectronVersion + "-" + platform + ") from " + uri.Host + "...");
					}
					else
					{
						dialog = new ProgressDialogs.ProgressDialog { Title = "mime", AutoClose = false, CancelButton = true, ShowTimeRemaining = false, Marquee = true };
						dialog.Show();
						dialog.Line1 = "Configuring mime";
						dialog.Line2 = step + "...";
						dialog.Line3 = "Version: electron-" + CurrentElectronVersion + "-" + platform + ", source: " + uri.Host;
					}

					using (var webClient = new WebClient())
						webClient.DownloadFile(uri, electronZip);

					step = "Unpacking runtime environment";
					if (operatingSystem != OperatingSystem.Windows)
						Console.Error.WriteLine("- " + step + " (electron-" + CurrentElectronVersion + "-" + platform + ")...");
					else
						dialog.Line2 = step + "...";

					// From here on the folder exists, so any failure below must remove it again,
					// or the next run would treat a partial install as complete.
					Directory.CreateDirectory(electron);

					if (operatingSystem == OperatingSystem.Mac)
					{
						// On Mac, ZipFile.ExtractToDirectory will choke on symlinks, so we use unzip instead
						var startInfo = new ProcessStartInfo("unzip", "-o " + QuoteShellArgument(electronZip) + " -d " + QuoteShellArgument(electron)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
						startInfo.RedirectStandardOutput = true;
						startInfo.RedirectStandardError = true;
						using (var unzip = Process.Start(startInfo))
						{
							unzip.BeginOutputReadLine();
							unzip.BeginErrorReadLine();
							unzip.WaitForExit();
							if (unzip.ExitCode != 0)
								throw new InvalidOperationException("unzip failed with exit code " + unzip.ExitCode.ToString(CultureInfo.InvariantCulture) + ".");
						}
					}
					else
					{
						ZipFile.ExtractToDirectory(electronZip, electron);
					}

					if (operatingSystem != OperatingSystem.Windows)
					{
						// Marks the Electron binary executable before it is launched; on Mac that
						// binary sits inside the app bundle.
						var startInfo = new ProcessStartInfo("chmod", "+x " + QuoteShellArgument(Path.Combine(electron, operatingSystem == OperatingSystem.Mac ? "Electron.app/Contents/MacOS/Electron" : "electron"))) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
						using (var chmod = Process.Start(startInfo))
						{
							chmod.WaitForExit();
						}

						if (operatingSystem == OperatingSystem.Mac)
						{
							// Failures here are swallowed, so a missing icon or an unchanged plist
							// only affects branding, and the runtime stays usable.
							try
							{
								var icon = Path.Combine(electron, "Electron.app/Contents/Resources/atom.icns");
								File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "modest-icon.icns"),
									icon,
									true
								);

								var info = Path.Combine(electron, "Electron.app/Contents/Info.plist");
								File.WriteAllText(info, ReplaceMacBundleInfo(File.ReadAllText(info)));
							}
							catch
							{
							}
						}
					}

					// The dialog is only created on Windows, so the other systems print the
					// finishing line instead.
					if (dialog != null)
						dialog.Close();
					else
						Console.Error.WriteLine("Done, starting mime...");
				}
				catch (Exception err)
				{
					// The partial folder is deleted so the next run retries the install. The null
					// result makes Main exit without starting anything.
					ShowError("Error downloading runtime environment.\n\nDiagnostic info:\n" + err.ToString());
					try
					{
						Directory.Delete(electron, true);
					}
					catch
					{
					}
					return null;
				}
				finally
				{
					// Runs on success and failure alike, so the zip never outlives the install
					// attempt.
					try
					{
						if (File.Exists(electronZip))
							File.Delete(electronZip);
					}
					catch
					{
					}

					if (dialog != null)
						dialog.Dispose();
				}
			}

			// On Mac the bundle is started through open. The prefix -a '<bundle>' --args makes
			// open hand the remaining arguments to the app.
			var executable =
				operatingSystem == OperatingSystem.Mac ? "open" :
				operatingSystem == OperatingSystem.Unix ? Path.Combine(electron, "electron") :
				Path.Combine(electron, "electron.exe");

			var prefix = operatingSystem == OperatingSystem.Mac ? "-a " + QuoteShellArgument(Path.Combine(electron, "Electron.app")) + " --args " : string.Empty;

			return Tuple.Create(executable, prefix);
		}

		/// <summary>
		/// Rebrands the bundle by exact text replacement. It drops the display name, renames the
		/// bundle, and sets both version keys to the first three parts of this assembly's version,
		/// e.g. 1.2.3 from 1.2.3.4. Each match needs a newline and a tab between key and value, so
		/// any other layout leaves that entry unchanged.
		/// </summary>
		private static string ReplaceMacBundleInfo(string plistContents)
		{
			return plistContents
				.Replace("<key>CFBundleDisplayName</key>\n\t<string>Electron</string>", string.Empty)
				.Replace("<key>CFBundleName</key>\n\t<string>Electron</string>", "<key>CFBundleName</key>\n\t<string>mime</string>")
				.Replace("<key>CFBundleIdentifier</key>\n\t<string>com.github.electron</string>", "<key>CFBundleIdentifier</key>\n\t<string>com.zenvalin.mime</string>")
				.Replace("<key>CFBundleShortVersionString</key>\n\t<string>0.36.0</string>", "<key>CFBundleShortVersionString</key>\n\t<string>" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "</string>")
				.Replace("<key>CFBundleVersion</key>\n\t<string>0.36.0</string>", "<key>CFBundleVersion</key>\n\t<string>" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "</string>");
		}

		[STAThread]
		static void Main(string[] args)
		{
			Configuration.Initialize("Modest", "mime");
			// Configuration.Default is disposed when Main finishes, after the shutdown steps
			// below.
			using (Configuration.Default)
			{
				// Download electron, if not already done
				var electron = GetElectron();
				if (electron == null)
					return;

				var manager = Mime.Instance;
				// Port 0 lets the OS choose a free loopback port, which is read back from
				// LocalEndpoint when building Electron's arguments.
				var websocket = new WebSocketServer(new IPEndPoint(IPAddress.Loopback, 0), 134217728, 1024);
				var mimeServer = new MimeServer();
				// The handler is attached before Start, so every client that connects is handed to
				// mimeServer.
				websocket.Connected += (source, e) => mimeServer.HandleClient(e.Client);
				var websocketTask = websocket.Start();

				try
				{
					Process process = null;
					var startInfoArgs = electron.Item2;

					// The prefix already ends with a space on Mac and is empty elsewhere, so the
					// App path follows directly, quoted since it may hold spaces.
					startInfoArgs += "\"" + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "App") + "\" --port=" + websocket.LocalEndpoint.Port.ToString(CultureInfo.InvariantCulture);

					try
					{
						// If the start fails, the error is shown and process stays null, so the
						// wait is skipped while the finally block still shuts the servers down.
						process = Process.Start(new ProcessStartInfo(electron.Item1, startInfoArgs) { UseShellExecute = false });
					}
					catch (Exception ex)
					{
						ShowError("Error starting mime.\n\nDiagnostic info:\n" + ex.ToString());
					}
					if (process != null)
						process.WaitForExit();
				}
				finally
				{
					// Waits without a time limit for the mime server, then stops accepting
					// connections, closes the manager, and finally waits for the task Start
					// returned.
					mimeServer.WaitForExit(System.Threading.Timeout.Infinite);
					websocket.Stop();
					manager.Close();
					websocketTask.Wait();
				}
			}
		}
	}
}
