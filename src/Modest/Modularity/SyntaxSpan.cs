using System.Collections.Generic;

namespace Modest.Modularity
{
	public enum SyntaxCategory
	{
		None,
		Comment,
		Identifier,
		Invalid,
		Keyword,
		Literal,
		String,
		Type
	}

	/// <summary>
	/// A piece of syntax: a token matched by StartRegex, or with an EndRegex a span that runs from
	/// its start to its end and may hold nested spans.
	/// </summary>
	public sealed class SyntaxSpan
	{
		public string StartRegex { get; set; }

		public string EndRegex { get; set; }

		/// <summary>StartRegex is a literal word rather than a regular expression.</summary>
		public bool IsWord { get; set; }

		public bool IsMultiLine { get; set; }

		public SyntaxCategory StartCategory { get; set; }

		public SyntaxCategory Category { get; set; }

		public SyntaxCategory EndCategory { get; set; }

		public IEnumerable<SyntaxSpan> Spans { get; set; } = new SyntaxSpan[0];
	}
}
