/*
 * Drives the mime server with ajax messages, as the window would. It checks the interface
 * resources sent before the first reply, the shutdown on onClosed, panel handling, the about data,
 * and the general settings kept in the configuration. One test instead starts the built mime.exe
 * under mono, with a shell script at the runtime path that writes its arguments to a file. It then
 * connects to the port passed in those arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Modest.Executables.Mime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mime.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// Returns the value of the settings entry with the given key; First throws if no entry has
		/// that key.
		/// </summary>
		private static JToken Setting(dynamic reply, string key)
		{
			return ((JArray)reply.settings).First(s => (string)s["key"] == key)["value"];
		}

		[Fact]
		public void WindowGetsTheInterfaceAndEndsTheServerWhenClosed()
		{
			using (var mime = new MimeConnection())
			{
				Assert.True((bool)mime.Ajax("getUIState.ajax").success);
				// Pins the exact number of resources pushed ahead of the getUIState reply. The
				// first resource must set up websocketAjax and the last must apply the bindings.
				Assert.Equal(48, mime.Resources.Count);
				Assert.Contains("var websocketAjax", (string)mime.Resources[0]["text"]);
				Assert.Contains("ko.applyBindings(mime)", (string)mime.Resources.Last()["text"]);
				var columns = mime.Resources.Where(r => (string)r["parentType"] == "colgroup");
				// Exactly two colgroup resources, in this order.
				Assert.Equal(new[] { "optionsTableColumns", "componentParametersTableColumns" }, columns.Select(r => (string)r["parentElementId"]));
				Assert.Equal("text/css", (string)mime.Resources.First(r => ((string)r["text"]).Contains(".CodeMirror-cursor"))["contentType"]);

				// Read before closing, because Server always names the newest connection's server.
				var server = MimeConnection.Server;
				// Sent raw instead of through Ajax, since no ajax reply comes back; the server
				// must exit within 5 seconds, and the socket then reads a close.
				MimeConnection.Send(mime.Socket, "{\"cmd\":\"ajax\",\"url\":\"onClosed.ajax\",\"data\":{}}");
				Assert.True(server.WaitForExit(5000));
				Assert.Null(MimeConnection.Receive(mime.Socket));
			}
		}

		[Fact]
		public async Task MimeStartsItsRuntimeOnTheAppFolderBesideItAndEndsWithTheWindow()
		{
			// The space in the folder name checks that the paths are quoted when passed on.
			var folder = Path.Combine(MimeConnection.DataFolder, "mime start");
			var data = Path.Combine(MimeConnection.DataFolder, "start data");
			var runtime = Path.Combine(data, "Modest", "electron-0.36.0-linux64", "electron");
			Directory.CreateDirectory(folder);
			Directory.CreateDirectory(Path.GetDirectoryName(runtime));
			foreach (var file in new[] { "mime.exe", "mime.exe.config", "Modest.dll", "ProgressDialogs.dll", "Newtonsoft.Json.dll" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
			// A throw-away runtime that records its arguments.
			File.WriteAllText(runtime, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
			// The script must be executable to be run as the runtime.
			Process.Start("chmod", "+x \"" + runtime + "\"").WaitForExit();
			// UseShellExecute must be false for EnvironmentVariables to take effect.
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "mime.exe") + "\"") { UseShellExecute = false };
			start.EnvironmentVariables["XDG_DATA_HOME"] = data;
			using (var mime = Process.Start(start))
			using (var socket = new ClientWebSocket())
			{
				try
				{
					// Waiting for "--port=" as well as for the file avoids reading the file while
					// the script is still writing it.
					while (!File.Exists(runtime + ".args") || !File.ReadAllText(runtime + ".args").Contains("--port="))
						Thread.Sleep(50);
					var arguments = File.ReadAllLines(runtime + ".args");
					// The first argument is the App folder beside mime.exe; the second is
					// "--port=" followed by the WebSocket port.
					Assert.Equal(Path.Combine(folder, "App"), arguments[0]);
					await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + arguments[1].Substring("--port=".Length) + "/"), CancellationToken.None);
					MimeConnection.Send(socket, "{\"cmd\":\"ajax\",\"url\":\"onClosed.ajax\",\"data\":{}}");
					// Drains every message until the close, after which the process must exit.
					while (MimeConnection.Receive(socket) != null)
					{
					}
					Assert.True(mime.WaitForExit(10000));
				}
				finally
				{
					// Kills mono if it is still running, so that a failed assertion does not leave
					// it behind.
					if (!mime.HasExited)
						mime.Kill();
				}
			}
		}

		[Fact]
		public void PanelsAreShownMovedAndClosed()
		{
			using (var mime = new MimeConnection())
			{
				var help = mime.Ajax("showHelp.ajax");
				var id = (string)help.panelData.id;
				Assert.Equal("Help", (string)help.panelData.type);
				// Asking for help again reports found rather than adding a second panel.
				Assert.True((bool)mime.Ajax("showHelp.ajax").found);
				var document = (string)mime.Ajax("createNewDocument.ajax", new { inputFormalismId = DocumentTests.FormalismId }).id;

				var panels = ((JArray)mime.Ajax("getUIState.ajax").panels).Select(p => (string)p["id"]).ToList();
				var helpIndex = panels.IndexOf(id);
				// oldIndex must match the panel's current position; one off gives the
				// inconsistency error.
				Assert.Equal("Inconsistent panel position state.", (string)mime.Ajax("movePanel.ajax", new { panelId = id, oldIndex = helpIndex + 1, newIndex = 0 }).error);
				// newIndex equal to the panel count is one past the last slot, so it is rejected.
				Assert.Equal("Invalid destination index.", (string)mime.Ajax("movePanel.ajax", new { panelId = id, oldIndex = helpIndex, newIndex = panels.Count }).error);
				// The new document is taken to be the last panel and is moved to the front.
				Assert.True((bool)mime.Ajax("movePanel.ajax", new { panelId = document, oldIndex = panels.Count - 1, newIndex = 0 }).success);
				Assert.True((bool)mime.Ajax("setActivePanel.ajax", new { panelId = id }).success);
				Assert.True((bool)mime.Ajax("setPanelCutoffCount.ajax", new { panelCutoffCount = 3 }).success);

				var state = mime.Ajax("getUIState.ajax");
				Assert.Equal(document, (string)state.panels[0].id);
				Assert.Equal(id, (string)state.activePanel);
				Assert.Equal(3, (int)state.cutoff);
				// Once the panel is closed, its id is unknown to both closePanel and
				// setActivePanel.
				Assert.True((bool)mime.Ajax("closePanel.ajax", new { panelId = id }).success);
				Assert.Equal("Invalid panel id.", (string)mime.Ajax("closePanel.ajax", new { panelId = id }).error);
				Assert.Equal("Invalid panel id.", (string)mime.Ajax("setActivePanel.ajax", new { panelId = id }).error);
			}
		}

		[Fact]
		public void AboutShowsTheVersionAndTheLicence()
		{
			using (var mime = new MimeConnection())
			{
				Assert.Equal("2.2.2", (string)mime.Ajax("getToolsetVersion.ajax").version);
				Assert.Contains("Jane Doe / Sample Institute", (string)mime.Ajax("getFileText.ajax", new { fileName = "License.txt" }).text);
				// A name that climbs out of the licence folder with ".." is refused.
				Assert.Equal("Cannot access this file.", (string)mime.Ajax("getFileText.ajax", new { fileName = "Licenses/../mime.exe.config" }).error);
			}
		}

		[Fact]
		public void GeneralSettingsAreCheckedAndKeptInTheConfiguration()
		{
			using (var mime = new MimeConnection())
			{
				var settings = mime.Ajax("getGeneralSettings.ajax");
				Assert.Equal(4, (int)Setting(settings, "TabWidth"));
				Assert.True((bool)Setting(settings, "ShowLineNumbers"));

				var changed = new JArray(
					new JObject { ["key"] = "TabWidth", ["name"] = "Tab width", ["type"] = new JObject { ["name"] = "Int32" }, ["value"] = "8" },
					new JObject { ["key"] = "ShowTrailingSpace", ["name"] = "Trailing space", ["type"] = new JObject { ["name"] = "Boolean" }, ["value"] = true });
				// TabWidth is sent as the string "8" and is accepted and stored as 8.
				var reply = mime.Ajax("setGeneralSettings.json.ajax", new { settings = changed.ToString() });
				Assert.True((bool)reply.success);
				Assert.Equal(8, (int)Setting(reply, "TabWidth"));

				// A tab width of 0 fails with a message and TabWidth stays 8. The reply still
				// flags updateTrailingSpace, and the configuration check below shows that
				// ShowTrailingSpace=false was stored despite the failure.
				changed[0]["value"] = 0;
				changed[1]["value"] = false;
				reply = mime.Ajax("setGeneralSettings.json.ajax", new { settings = changed.ToString() });
				Assert.False((bool)reply.success);
				Assert.Equal("Invalid value for tab width.", (string)reply.message);
				Assert.True((bool)reply.updateTrailingSpace);
				Assert.Equal(8, (int)Setting(reply, "TabWidth"));
			}

			// Disposing the configuration and initialising it again reads it back, which shows the
			// values were kept beyond the session.
			Configuration.Default.Dispose();
			Configuration.Initialize("Modest", "mime");
			Assert.Equal(8, Configuration.Default.TabWidth);
			Assert.False(Configuration.Default.ShowTrailingSpace);
		}
	}
}
