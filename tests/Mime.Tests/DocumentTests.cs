/*
 * Checks mime's formalism listing, syntax highlighting, document life cycle and toolchain settings
 * through its Ajax calls. NewFile writes a model file with a fresh random name in the test data
 * folder, so tests never share a file. FormalismId is the id that the Model formalism reports.
 */
using System;
using System.IO;
using System.Linq;
using Modest.Executables.Mime;
using Modest.Modularity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mime.Tests
{
	public class DocumentTests
	{
		public static readonly string FormalismId = "5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a01";

		public static string NewFile(string text)
		{
			var fileName = Path.Combine(MimeConnection.DataFolder, Guid.NewGuid().ToString("N") + ".model");
			Directory.CreateDirectory(MimeConnection.DataFolder);
			File.WriteAllText(fileName, text);
			return fileName;
		}

		[Fact]
		public void FormalismsToolchainsAndHighlightingAreListed()
		{
			using (var mime = new MimeConnection())
			{
				var formalism = mime.Ajax("getTextInputFormalisms.ajax").formalisms[0];
				Assert.Equal(FormalismId, (string)formalism.id);
				Assert.Equal("Model", (string)formalism.filenames[0]);
				Assert.Equal("model", (string)formalism.filetypes[0][0].extension);
				Assert.True((bool)formalism.toolchains);
				Assert.Equal("Property evaluation", (string)mime.Ajax("getAnalysisToolchains.ajax").toolchains[0].name);

				// Keywords, which are marked as whole words, become \b-bounded patterns in the
				// generated CodeMirror mode. The last check shows that a word span starting with a
				// dot gets the dot escaped and no leading \b.
				var mode = mime.Ajax("getSyntaxHighlightingMode.ajax", new { inputFormalismId = FormalismId, partIndex = 0 });
				Assert.Contains("CodeMirror.defineMode(\"" + (string)mode.modeKey + "\"", (string)mode.mode);
				Assert.Contains(@"if(stream.match(/\b(property)\b/, true, false)) return ""keyword"";", (string)mode.mode);
				Assert.Contains(@"if(stream.match(/\*\//, true, false)) { state.mode = 0; return ""comment""; }", (string)mode.mode);
				Assert.Contains(@"if(stream.match(/(\.x)\b/", SyntaxHighlighting.GetSyntaxHighlightingMode("m", new[] { new SyntaxSpan { StartRegex = ".x", IsWord = true } }));
			}
		}

		[Fact]
		public void DocumentIsCreatedEditedSavedAndOpened()
		{
			using (var mime = new MimeConnection())
			{
				var document = mime.Ajax("createNewDocument.ajax", new { inputFormalismId = FormalismId });
				Assert.Equal("Unnamed", (string)document.title);
				var id = (string)document.id;
				Assert.True((bool)mime.Ajax("setDocumentPartText.ajax", new { documentId = id, partIndex = 0, text = "const int N;" }).success);
				// A new document has no file name yet, so a plain save fails and the file name
				// list holds null.
				Assert.Equal("Missing filename for document part.", (string)mime.Ajax("saveDocument.ajax", new { documentId = id }).error);
				Assert.Equal(JTokenType.Null, mime.Ajax("getDocumentFileNames.ajax", new { documentId = id }).fileNames[0].Type);

				// The file is created first, so checkFileName reports it as existing.
				// saveDocumentAs then overwrites it, and the title becomes the file name without
				// its folder.
				var fileName = NewFile("");
				Assert.True((bool)mime.Ajax("checkFileName.ajax", new { fileName }).exists);
				var saved = mime.Ajax("saveDocumentAs.ajax", new { documentId = id, fileNames = new[] { fileName } });
				Assert.Equal(Path.GetFileName(fileName), (string)saved.title);
				Assert.Equal("const int N;", File.ReadAllText(fileName));
				mime.Ajax("setDocumentPartText.ajax", new { documentId = id, partIndex = 0, text = "const int M;" });
				Assert.True((bool)mime.Ajax("saveDocument.ajax", new { documentId = id }).success);
				Assert.Equal("const int M;", File.ReadAllText(fileName));
				Assert.Equal(fileName, (string)mime.Ajax("getDocumentFileNames.ajax", new { documentId = id }).fileNames[0]);

				// Opening the saved file makes a second, unchanged document with its own id; it
				// does not return the document that is already open.
				var opened = mime.Ajax("openDocument.ajax", new { inputFormalismId = FormalismId, fileNames = new[] { fileName } });
				Assert.Equal("const int M;", (string)opened.parts[0].text);
				Assert.False((bool)opened.changed);
				Assert.NotEqual(id, (string)opened.id);
			}
		}

		[Fact]
		public void OpeningAWrongFileIsRefused()
		{
			using (var mime = new MimeConnection())
			{
				// This name in the data folder is never written. The formalism takes one file per
				// document, so two names give the count error even though the file is also
				// missing.
				var missing = Path.Combine(Path.GetDirectoryName(NewFile("")), "missing.model");
				Assert.Equal("Incorrect number of files (need 1, was given 2).", (string)mime.Ajax("openDocument.ajax", new { inputFormalismId = FormalismId, fileNames = new[] { missing, missing } }).error);
				Assert.Equal("File \"" + missing + "\" does not exist.", (string)mime.Ajax("openDocument.ajax", new { inputFormalismId = FormalismId, fileNames = new[] { missing } }).error);
				Assert.False((bool)mime.Ajax("checkFileName.ajax", new { fileName = missing }).exists);
				Assert.False((bool)mime.Ajax("checkFileName.ajax", new { fileName = "" }).valid);
			}
		}

		[Fact]
		public void ToolchainSettingsAreValidatedAndKept()
		{
			using (var mime = new MimeConnection())
			{
				var parameters = (JArray)mime.Ajax("getToolchainSettings.ajax").parameters;
				Assert.Equal("Treat warnings as errors", (string)parameters[0]["settings"][0]["DisplayName"]);
				// The engine's entry is the one whose first setting is DecimalPlaces. The value
				// "20" lies outside the 0 to 15 range that EngineSettings checks.
				var engine = parameters.First(p => (string)p["settings"][0]["Name"] == "DecimalPlaces");
				var settings = new JArray(new JObject { ["key"] = "DecimalPlaces", ["name"] = "Decimal places", ["type"] = new JObject { ["name"] = "Int32" }, ["value"] = "20" });
				var expected = "Decimal places must be between 0 and 15.";
				var before = (string)engine["settings"][0]["Value"];

				Assert.Equal(expected, (string)mime.Ajax("validateComponentSettings.json.ajax", new { componentId = engine["id"], settings = settings.ToString() }).error);
				Assert.Equal(expected, (string)mime.Ajax("setComponentSettings.json.ajax", new { componentId = engine["id"], settings = settings.ToString() }).error);
				// A valid value passes validation, but validating alone stores nothing, so the
				// value read back still equals the one read at the start.
				settings[0]["value"] = 2;
				Assert.True((bool)mime.Ajax("validateComponentSettings.json.ajax", new { componentId = engine["id"], settings = settings.ToString() }).success);
				parameters = (JArray)mime.Ajax("getToolchainSettings.ajax").parameters;
				Assert.Equal(before, (string)parameters.First(p => (string)p["id"] == (string)engine["id"])["settings"][0]["Value"]);
			}
		}
	}
}
