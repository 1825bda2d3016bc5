/*
 * Generates JavaScript that registers a CodeMirror mode, and a text/x-<name> MIME type, from a
 * tree of syntax spans. Each span that opens a nested region gets its own numbered state. The
 * token function is a chain of blocks, one per state, that tries the state's span patterns in
 * order, then its closing pattern, and otherwise consumes one character styled with the state's
 * category. BuildModes appends blocks depth-first, so a block's list position equals its
 * state.mode value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
	internal static class SyntaxHighlighting
	{
		public static string GetSyntaxHighlightingMode(string name, IEnumerable<SyntaxSpan> syntaxInformation)
		{
			StringBuilder innerCode = new StringBuilder();
			// startState begins in mode 0, which is the top-level block BuildModes appends first.
			innerCode.Append("CodeMirror.defineMode(\"").Append(name).Append("\", function() { return {\tstartState: function() { return { mode: 0 }; },");
			innerCode.AppendLine("token: function(stream, state) { ");

			var modes = new LinkedList<StringBuilder>();
			// The top level has no end pattern, so the parent index -1 is never written into the
			// output.
			BuildModes(modes, syntaxInformation, SyntaxCategory.None, null, SyntaxCategory.None, -1);
			foreach (var mode in modes)
				innerCode.Append(mode.ToString());

			innerCode.AppendLine("} }; });");
			innerCode.Append("CodeMirror.defineMIME(\"text/x-").Append(name).Append("\", \"").Append(name).AppendLine("\");");
			return innerCode.ToString();
		}

		private static void BuildModes(LinkedList<StringBuilder> modes, IEnumerable<SyntaxSpan> spans, SyntaxCategory category, string endRegex, SyntaxCategory endCategory, int parentMode)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("if(state.mode == ").Append(modes.Count.ToString(NumberFormatInfo.InvariantInfo)).AppendLine(") {");
			// Recorded before any recursion, so nested blocks can switch back to this state when
			// their end pattern matches.
			var ownMode = modes.Count;
			modes.AddLast(sb);

			foreach (var span in spans)
			{
				sb.Append("if(stream.match(/");

				// A single-token span is matched and styled with StartCategory without changing
				// state.
				if (!span.IsMultiLine && string.IsNullOrEmpty(span.EndRegex))
				{
					WriteRegex(sb, span.StartRegex, span.IsWord);
					sb.Append("/, true, false)) return \"").Append(CategoryToString(span.StartCategory)).AppendLine("\";");
				}
				else if (!span.IsMultiLine && span.EndRegex == "$")
				{
					// Special handling for '#' and other single lines spans. Just match until end of line and accept.
					if (span.Spans.Any())
						throw new NotImplementedException();

					// Matches the rest of the line in one token, so a line comment needs no state
					// of its own.
					WriteRegex(sb, span.StartRegex, span.IsWord);
					sb.Append(".*$");
					sb.Append("/, true, false)) return \"").Append(CategoryToString(span.Category)).AppendLine("\";");
				}
				else
				{
					WriteRegex(sb, span.StartRegex, span.IsWord);
					// modes.Count is the index the nested block is about to receive. For example,
					// with three blocks already built, this span switches to state 3.
					sb.Append("/, true, false)) { state.mode = ").Append(modes.Count.ToString(NumberFormatInfo.InvariantInfo)).Append("; return \"").Append(CategoryToString(span.StartCategory)).AppendLine("\"; }");
					BuildModes(modes, span.Spans, span.Category, span.EndRegex, span.EndCategory, ownMode);
				}
			}

			// Checked after the child spans, so a child start that matches at the same position
			// takes precedence over the end.
			if (!string.IsNullOrEmpty(endRegex))
			{
				sb.Append("if(stream.match(/").Append(CleanRegex(endRegex)).Append("/, true, false)) { state.mode = ").Append(parentMode.ToString(NumberFormatInfo.InvariantInfo)).Append("; return \"").Append(CategoryToString(endCategory)).AppendLine("\"; }");
			}

			// The fallback consumes one character, so every call advances the stream as CodeMirror
			// requires.
			sb.AppendLine("stream.next();");
			sb.Append("return \"").Append(CategoryToString(category)).AppendLine("\";");

			sb.AppendLine("}");
		}

		private static void WriteRegex(StringBuilder sb, string regex, bool isWord)
		{
			if (isWord)
			{
				// Adds \b only next to word characters, e.g. if becomes \b(if)\b while += gets no
				// boundaries. The escaped text matches literally, and the slash is escaped for the
				// JavaScript regex literal.
				if (Regex.Match(regex[0].ToString(), @"\w").Success)
					sb.Append(@"\b");
				sb.Append("(").Append(Regex.Escape(regex).Replace("/", @"\/")).Append(")");
				if (Regex.Match(regex[regex.Length - 1].ToString(), @"\w").Success)
					sb.Append(@"\b");
			}
			else
			{
				sb.Append(CleanRegex(regex));
			}
		}

		private static string CleanRegex(string regex)
		{
			return regex.Replace("/", @"\/").Replace(@"\p{L}", @"[A-Za-z0-9äöüß]"); // Others don't work in Javascript
		}

		/// <summary>
		/// Categories not listed below map to none.
		/// </summary>
		private static string CategoryToString(SyntaxCategory category)
		{
			switch (category)
			{
				case SyntaxCategory.Comment:
					return "comment";

				case SyntaxCategory.Identifier:
					return "identifier";

				case SyntaxCategory.Invalid:
					return "invalid";

				case SyntaxCategory.Keyword:
					return "keyword";

				case SyntaxCategory.Literal:
					return "literal";

				case SyntaxCategory.String:
					return "string";

				case SyntaxCategory.Type:
					return "type";

				default:
					return "none";
			}
		}
	}
}
