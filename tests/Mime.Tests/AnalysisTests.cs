/*
 * Drives mime's analysis workflow end to end through its Ajax calls. Each test writes a model
 * file, opens it with an analysis panel, starts the analysis, polls its status until it finishes
 * and then checks state, progress, messages and results. The last test closes and recreates the
 * Mime instance to check that panels, unsaved text and component settings come back from the
 * configuration.
 */
using System;
using System.Linq;
using System.Threading;
using Modest.Executables.Mime;
using Modest.Modularity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mime.Tests
{
	public class AnalysisTests
	{
		/// <summary>
		/// N is an open constant that the experiments set, p is fixed at 0.5, and the two
		/// properties use both; the line and block comments are skipped by the tokenizer.
		/// </summary>
		private const string Model = "// a model\nconst int N;\nconst real p = 0.5; /* half */\nproperty Q = p * N + 1;\nproperty R = -(N - 1) / 2;\n";

		/// <summary>
		/// Forty nines; eight copies make a 320-digit literal, far above the largest double.
		/// </summary>
		private const string Digits = "9999999999999999999999999999999999999999";

		/// <summary>Opens a document and its analysis panel, and sets the panel's parameters and experiments as the window does.</summary>
		private static JObject Panel(MimeConnection mime, string text, string experiments, int delay = 0, string properties = "")
		{
			var document = mime.Ajax("openDocument.ajax", new { inputFormalismId = DocumentTests.FormalismId, fileNames = new[] { DocumentTests.NewFile(text) } });
			var state = (JObject)mime.Ajax("createAnalysisPanel.ajax", new { documentId = (string)document.id }).panelData;
			// Maps each parameter from the shape mime returns (Name, DisplayName, Type.Type,
			// Value) to the key/name/type/value shape, overriding Delay, Properties and Output.
			// Output 1 is OutputFormat.Table, the second member of that enum.
			state["currentParameters"] = new JArray(state["currentParameters"].Select(p => new JObject
			{
				["key"] = p["Name"],
				["name"] = p["DisplayName"],
				["type"] = new JObject { ["name"] = p["Type"]["Type"] },
				["value"] = (string)p["Name"] == "Delay" ? delay : (string)p["Name"] == "Properties" ? properties : (string)p["Name"] == "Output" ? 1 : p["Value"]
			}));
			state["experimentStrings"] = new JArray(experiments);
			Assert.True((bool)mime.Ajax("updatePanelState.json.ajax", new { panelState = state.ToString() }).success);
			return state;
		}

		private static dynamic Run(MimeConnection mime, JObject panel, Action whileRunning = null)
		{
			Assert.True((bool)mime.Ajax("startAnalysis.ajax", new { panelId = panel["id"] }).success);
			whileRunning?.Invoke();
			// Messages from every poll are appended and set on the final status, so callers check
			// the gathered list rather than only the last poll's.
			var messages = new JArray();
			for (;;)
			{
				var status = mime.Ajax("getAnalysisStatus.ajax", new { panelId = panel["id"], timeout = 50 });
				foreach (var message in status.messages)
					messages.Add(message);
				if ((string)status.state != "Running")
				{
					status.messages = messages;
					return status;
				}
			}
		}

		[Fact]
		public void AnalysisRunsTheExperimentsAndGivesItsResults()
		{
			using (var mime = new MimeConnection())
			{
				// N=1:3:1 yields three experiments, N = 1, 2 and 3, as the expected rows show.
				// With the default three decimal places and table output, N = 2 gives Q = 0.5 * 2
				// + 1 = 2.000 and R = -(2 - 1) / 2 = -0.500.
				var panel = Panel(mime, Model, "N=1:3:1");
				Assert.Equal("Delay: 0 ms, properties: all, output: Table", (string)mime.Ajax("updatePanelStateRefresh.json.ajax", new { panelState = panel.ToString() }).refresh.currentParametersText);

				var status = Run(mime, panel);
				Assert.Equal("Successful", (string)status.state);
				Assert.Equal("Done.", (string)status.progress);
				Assert.Equal(1.0, (double)status.percentage);
				var results = mime.Ajax("createResultsPanel.ajax", new { analysisPanelId = panel["id"] });
				Assert.True((bool)results.produced);
				Assert.Equal("N\tQ\tR\n1\t1.500\t0.000\n2\t2.000\t-0.500\n3\t2.500\t-1.000\n\n", ((string)results.panelData.results[0]).Replace("\r", ""));
			}
		}

		[Theory]
		[InlineData("const int N;\nproperty Q = N +;", "N=1", "Line 2, column 17: Syntax error: expected a name but found \";\".")]
		[InlineData("const int N = 1.5;\nproperty Q = N * M;\nproperty Q = 1;", "", "Line 1, column 15: The int constant \"N\" cannot take the value 1.5.|Line 2, column 18: Unknown constant \"M\".|Line 3, column 10: \"Q\" is declared twice.")]
		[InlineData(Model, "N=1, M=2", "Unknown experiment parameter \"M\".")]
		[InlineData("property Q = " + Digits + Digits + Digits + Digits + Digits + Digits + Digits + Digits + ";", "", "Value was either too large or too small for a Double.")]
		public void AnalysisOfAWrongModelOrExperimentFails(string text, string experiments, string errors)
		{
			using (var mime = new MimeConnection())
			{
				var status = Run(mime, Panel(mime, text, experiments));
				Assert.Equal("Failed", (string)status.state);
				Assert.True((double)status.percentage < 1);
				// Case 3 fails because only open constants, here N alone, are experiment
				// parameters, so M is unknown. Case 4 expects reading the oversized literal to end
				// with the overflow message. Every message must be an Error, in the given order.
				Assert.Equal(errors.Split('|'), ((JArray)status.messages).Select(m => (string)m["message"]));
				Assert.All((JArray)status.messages, m => Assert.Equal("Error", (string)m["severity"]));
			}
		}

		[Fact]
		public void AnUnusedConstantIsAWarningAndAnUnknownPropertyFails()
		{
			using (var mime = new MimeConnection())
			{
				// No property uses "unused", which gives a warning while the model is read. "Q, X"
				// is split on commas and trimmed, and X matches no property, so the analysis then
				// fails with an error.
				var status = Run(mime, Panel(mime, "const int N;\nconst real unused = 2;\nproperty Q = N;", "N=1", 0, "Q, X"));
				Assert.Equal("Failed", (string)status.state);
				Assert.Equal(new[] { "Warning", "Error" }, ((JArray)status.messages).Select(m => (string)m["severity"]));
				Assert.Equal("Unknown property \"X\".", (string)status.messages[1].message);
			}
		}

		[Fact]
		public void StoppedAnalysisEndsStopped()
		{
			using (var mime = new MimeConnection())
			{
				// A 1000 ms delay before each experiment keeps the run alive long enough to stop
				// it between the first and second experiments.
				var panel = Panel(mime, Model, "N=1:3:1", 1000);
				var status = Run(mime, panel, () =>
				{
					// Spins until the status reports the first experiment done, then checks that
					// no results exist yet and stops the run. The cancellation ends the delay wait
					// before the second experiment.
					while ((string)mime.Ajax("getAnalysisStatus.ajax", new { panelId = panel["id"], timeout = 50 }).progress != "Experiment 1 of 3")
					{
					}
					Assert.False((bool)mime.Ajax("createResultsPanel.ajax", new { analysisPanelId = panel["id"] }).produced);
					Assert.True((bool)mime.Ajax("stopAnalysis.ajax", new { panelId = panel["id"] }).success);
				});
				Assert.Equal("Stopped", (string)status.state);
				Assert.Equal("Cancelled.", (string)status.progress);
				Assert.True((double)status.percentage < 1);
				Assert.Equal("Analysis stopped.", (string)status.messages.Last.message);
				Assert.False((bool)mime.Ajax("createResultsPanel.ajax", new { analysisPanelId = panel["id"] }).produced);
			}
		}

		[Fact]
		public void ClosedMimeRestoresItsPanelsSettingsAndParameters()
		{
			using (var mime = new MimeConnection())
			{
				var panel = Panel(mime, Model, "N=2", 7, "Q");
				var documentId = (string)panel["documentId"];
				mime.Ajax("setDocumentPartText.ajax", new { documentId, partIndex = 0, text = "const int N;\nproperty Q = N;" });
				var settings = new JArray(new JObject { ["key"] = "DecimalPlaces", ["name"] = "Decimal places", ["type"] = new JObject { ["name"] = "Int32" }, ["value"] = 5 });
				Assert.True((bool)mime.Ajax("setComponentSettings.json.ajax", new { componentId = "5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a03", settings = settings.ToString() }).success);
				mime.Ajax("setActivePanel.ajax", new { panelId = panel["id"] });

				// Closes the running instance and reopens the configuration, then builds a new
				// Mime through its non-public constructor, so that it starts from the stored state
				// alone.
				Modest.Executables.Mime.Mime.Instance.Close();
				Configuration.Default.Dispose();
				Configuration.Initialize("Modest", "mime");
				var restored = (Modest.Executables.Mime.Mime)Activator.CreateInstance(typeof(Modest.Executables.Mime.Mime), true);

				var state = JObject.FromObject((object)restored.GetUIState());
				Assert.Equal((string)panel["id"], (string)state["activePanel"]);
				var document = state["panels"].First(p => (string)p["id"] == documentId);
				Assert.Equal("const int N;\nproperty Q = N;", (string)document["parts"][0]["text"]);
				// The text was edited but never saved, so the restored document is still marked as
				// changed.
				Assert.True((bool)document["changed"]);
				var analysis = state["panels"].First(p => (string)p["id"] == (string)panel["id"]);
				Assert.Equal("Delay: 7 ms, properties: Q, output: Table", (string)analysis["currentParametersText"]);
				Assert.Equal("N=2", (string)analysis["experimentStrings"][0]);
				Assert.Equal("Decimal places: 5", restored.GetSettings(new Guid("5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a03")).ToString());
			}
		}
	}
}
