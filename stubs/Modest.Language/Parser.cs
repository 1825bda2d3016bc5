// Stand-in for the toolset's language front end: reads the small model language into a Model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Modest.Modularity;

namespace Modest.Language
{
	/// <summary>
	/// A constant; Value is null for an open constant, whose value the experiments give.
	/// </summary>
	public sealed class Constant
	{
		public string Name;
		public bool IsInt;
		public double? Value;
	}

	public sealed class Property
	{
		public string Name;
		public Func<IDictionary<string, double>, double> Evaluate;
	}

	public sealed class Model : IModel
	{
		public Model(ITextDocument document, List<Constant> constants, List<Property> properties)
		{
			OriginalDocument = document;
			Constants = constants;
			Properties = properties;
		}

		public ITextDocument OriginalDocument { get; }

		public List<Constant> Constants { get; }

		public List<Property> Properties { get; }
	}

	/// <summary>
	/// Reads statements "const int|real NAME [= number];" and "property NAME = expression;".
	/// </summary>
	internal sealed class Parser
	{
		public static readonly string[] Keywords = { "const", "int", "real", "property" };

		private static readonly Regex TokenRegex = new Regex(@"\G(?:(?<space>\s+|//[^\n]*|/\*[\s\S]*?\*/)|(?<number>[0-9]+(?:\.[0-9]+)?)|(?<name>[A-Za-z_][A-Za-z0-9_]*)|(?<symbol>[;=+\-*/()]))");

		private sealed class Token
		{
			public string Kind, Text;
			public int Line, Column;
		}

		private sealed class SyntaxError : Exception
		{
		}

		private readonly List<Token> tokens = new List<Token>();
		private readonly IErrorHandler errorHandler;
		private readonly Guid componentId;
		private readonly Dictionary<string, Constant> constants = new Dictionary<string, Constant>();
		private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();
		private readonly HashSet<string> used = new HashSet<string>();
		private int position;
		private bool hasError;

		private Parser(string text, IErrorHandler errorHandler, Guid componentId)
		{
			this.errorHandler = errorHandler;
			this.componentId = componentId;
			int index = 0, line = 1, lineStart = 0;
			while (index < text.Length)
			{
				var match = TokenRegex.Match(text, index);
				var token = new Token { Line = line, Column = index - lineStart + 1 };
				if (!match.Success)
				{
					tokens.Add(new Token { Kind = "invalid", Text = text[index].ToString(), Line = line, Column = token.Column });
					return;
				}
				if (!match.Groups["space"].Success)
				{
					token.Kind = match.Groups["number"].Success ? "number" : match.Groups["name"].Success ? (Keywords.Contains(match.Value) ? "keyword" : "name") : "symbol";
					token.Text = match.Value;
					tokens.Add(token);
				}
				for (var i = index; i < index + match.Length; ++i)
				{
					if (text[i] == '\n')
					{
						++line;
						lineStart = i + 1;
					}
				}
				index += match.Length;
			}
			tokens.Add(new Token { Kind = "end", Text = "end of file", Line = line, Column = index - lineStart + 1 });
		}

		/// <summary>
		/// Reads the document's model; null after an error. A constant that no property uses is a
		/// warning, or an error when warningsAsErrors is set.
		/// </summary>
		public static Model Parse(ITextDocument document, bool warningsAsErrors, IErrorHandler errorHandler, Guid componentId)
		{
			var parser = new Parser(document.Parts.First().Text, errorHandler, componentId);
			try
			{
				while (parser.Current.Kind != "end")
					parser.ParseStatement();
			}
			catch (SyntaxError)
			{
				return null;
			}

			foreach (var constant in parser.constants.Values.Where(c => !parser.used.Contains(c.Name)))
				parser.Report(parser.tokens.First(t => t.Text == constant.Name), "Constant \"" + constant.Name + "\" is not used.", warningsAsErrors ? Severity.Error : Severity.Warning);
			return parser.hasError ? null : new Model(document, parser.constants.Values.ToList(), parser.properties.Values.ToList());
		}

		private Token Current => tokens[position];

		private void Report(Token token, string message, Severity severity = Severity.Error)
		{
			hasError |= severity == Severity.Error;
			errorHandler.Add(new Error(string.Empty, message, severity, new TextLocation(token.Line, token.Column), componentId));
		}

		private Token Expect(string kind, string text = null)
		{
			var token = Current;
			if (token.Kind != kind || (text != null && token.Text != text))
			{
				Report(token, "Syntax error: expected " + (text != null ? "\"" + text + "\"" : "a " + kind) + " but found \"" + token.Text + "\".");
				throw new SyntaxError();
			}
			++position;
			return token;
		}

		private bool Accept(string text)
		{
			if (Current.Kind == "invalid" || Current.Text != text)
				return false;
			++position;
			return true;
		}

		private Token Declare()
		{
			var name = Expect("name");
			if (constants.ContainsKey(name.Text) || properties.ContainsKey(name.Text))
				Report(name, "\"" + name.Text + "\" is declared twice.");
			return name;
		}

		private void ParseStatement()
		{
			if (Accept("const"))
			{
				var isInt = Current.Text == "int";
				if (!Accept("int"))
					Expect("keyword", "real");
				var name = Declare();
				var constant = new Constant { Name = name.Text, IsInt = isInt };
				if (Accept("="))
				{
					var negative = Accept("-");
					var number = Expect("number");
					constant.Value = double.Parse(number.Text, CultureInfo.InvariantCulture) * (negative ? -1 : 1);
					if (isInt && number.Text.Contains("."))
						Report(number, "The int constant \"" + name.Text + "\" cannot take the value " + number.Text + ".");
				}
				Expect("symbol", ";");
				constants[name.Text] = constant;
			}
			else
			{
				Expect("keyword", "property");
				var name = Declare();
				Expect("symbol", "=");
				var property = new Property { Name = name.Text, Evaluate = ParseSum() };
				Expect("symbol", ";");
				properties[name.Text] = property;
			}
		}

		private Func<IDictionary<string, double>, double> ParseSum()
		{
			var left = ParseProduct();
			for (;;)
			{
				var l = left;
				if (Accept("+"))
				{
					var r = ParseProduct();
					left = values => l(values) + r(values);
				}
				else if (Accept("-"))
				{
					var r = ParseProduct();
					left = values => l(values) - r(values);
				}
				else
					return left;
			}
		}

		private Func<IDictionary<string, double>, double> ParseProduct()
		{
			var left = ParseFactor();
			for (;;)
			{
				var l = left;
				if (Accept("*"))
				{
					var r = ParseFactor();
					left = values => l(values) * r(values);
				}
				else if (Accept("/"))
				{
					var r = ParseFactor();
					left = values => l(values) / r(values);
				}
				else
					return left;
			}
		}

		private Func<IDictionary<string, double>, double> ParseFactor()
		{
			if (Accept("-"))
			{
				var operand = ParseFactor();
				return values => -operand(values);
			}
			if (Accept("("))
			{
				var inner = ParseSum();
				Expect("symbol", ")");
				return inner;
			}
			if (Current.Kind == "number")
			{
				var number = double.Parse(Expect("number").Text, CultureInfo.InvariantCulture);
				return values => number;
			}

			var name = Expect("name");
			if (!constants.ContainsKey(name.Text))
				Report(name, "Unknown constant \"" + name.Text + "\".");
			used.Add(name.Text);
			return values => values[name.Text];
		}
	}
}
