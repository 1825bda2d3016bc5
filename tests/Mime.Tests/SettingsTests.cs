using System.Linq;
using Modest.Executables.Mime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mime.Tests
{
	public class SettingsTests
	{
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

				var server = MimeConnection.Server;
				MimeConnection.Send(mime.Socket, "{\"cmd\":\"ajax\",\"url\":\"onClosed.ajax\",\"data\":{}}");
				Assert.True(server.WaitForExit(5000));
				Assert.Null(MimeConnection.Receive(mime.Socket));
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
				var reply = mime.Ajax("setGeneralSettings.json.ajax", new { settings = changed.ToString() });
				Assert.True((bool)reply.success);
				Assert.Equal(8, (int)Setting(reply, "TabWidth"));

				changed[0]["value"] = 0;
				changed[1]["value"] = false;
				reply = mime.Ajax("setGeneralSettings.json.ajax", new { settings = changed.ToString() });
				Assert.False((bool)reply.success);
				Assert.Equal("Invalid value for tab width.", (string)reply.message);
				Assert.True((bool)reply.updateTrailingSpace);
				Assert.Equal(8, (int)Setting(reply, "TabWidth"));
			}

			Configuration.Default.Dispose();
			Configuration.Initialize("Modest", "mime");
			Assert.Equal(8, Configuration.Default.TabWidth);
			Assert.False(Configuration.Default.ShowTrailingSpace);
		}
	}
}
