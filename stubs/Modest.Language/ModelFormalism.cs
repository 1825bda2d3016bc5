// Stand-in for the toolset's language front end: the text input formalism of a small model
// language (see README). mime loads it as the plug-in Modest.Language.dll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Modest.Modularity;

namespace Modest.Language
{
	public sealed class ModelFormalism : ITextInputFormalism
	{
		public static readonly Guid FormalismId = new Guid("5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a01");

		public Guid Id => FormalismId;

		public string Name => "Model";

		public IEnumerable<string> FileDescriptions => new[] { "Model" };

		public IEnumerable<IEnumerable<FileType>> FileTypes => new[] { new[] { new FileType("Model", "model") } };

		public IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation => new[] { Syntax };

		private static readonly SyntaxSpan[] Syntax = Parser.Keywords.Select(keyword => new SyntaxSpan { StartRegex = keyword, IsWord = true, StartCategory = SyntaxCategory.Keyword })
			.Concat(new[]
			{
				new SyntaxSpan { StartRegex = "//", EndRegex = "$", Category = SyntaxCategory.Comment },
				new SyntaxSpan { StartRegex = @"/\*", EndRegex = @"\*/", IsMultiLine = true, StartCategory = SyntaxCategory.Comment, Category = SyntaxCategory.Comment, EndCategory = SyntaxCategory.Comment },
				new SyntaxSpan { StartRegex = @"[0-9]+(\.[0-9]+)?", StartCategory = SyntaxCategory.Literal },
				new SyntaxSpan { StartRegex = @"[A-Za-z_][A-Za-z0-9_]*", StartCategory = SyntaxCategory.Identifier },
			}).ToArray();

		public ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errorHandler)
		{
			var parts = streams.Zip(fileNames, (stream, fileName) =>
			{
				using (var reader = new StreamReader(stream, Encoding.UTF8))
					return new ModelDocumentPart(fileName == null ? null : Path.GetFileName(fileName), reader.ReadToEnd());
			}).ToArray();
			return new ModelDocument(parts);
		}
	}

	public sealed class ModelDocument : ITextDocument
	{
		private readonly ModelDocumentPart[] parts;

		public ModelDocument(ModelDocumentPart[] parts)
		{
			this.parts = parts;
		}

		public string Name => parts[0].Name;

		public Guid InputFormalism => ModelFormalism.FormalismId;

		public IEnumerable<ITextDocumentPart> Parts => parts;

		public void Save(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errorHandler)
		{
			var streamList = streams.ToArray();
			var names = fileNames.ToArray();
			for (var i = 0; i < parts.Length; ++i)
			{
				var bytes = new UTF8Encoding(false).GetBytes(parts[i].Text);
				streamList[i].Write(bytes, 0, bytes.Length);
				parts[i].Saved(Path.GetFileName(names[i]));
			}
		}
	}

	public sealed class ModelDocumentPart : ITextDocumentPart
	{
		private string text;

		public ModelDocumentPart(string name, string text)
		{
			Name = name;
			this.text = text;
		}

		public string Name { get; private set; }

		public string Description => "Model";

		/// <summary>Setting a different text marks the part changed.</summary>
		public string Text
		{
			get { return text; }
			set
			{
				if (value == text)
					return;
				text = value;
				IsChanged = true;
			}
		}

		public bool IsChanged { get; private set; }

		internal void Saved(string name)
		{
			Name = name;
			IsChanged = false;
		}
	}

	/// <summary>
	/// A line and column in a model.
	/// </summary>
	public sealed class TextLocation : Location
	{
		public TextLocation(int line, int column)
		{
			Line = line;
			Column = column;
		}

		public int Line { get; }

		public int Column { get; }

		public override string ToString()
		{
			return "Line " + Line + ", column " + Column;
		}
	}
}
