/*
 * A serializable Results panel that ties a document id to analysis results, kept as the string
 * ToDynamic returns. Both values round-trip through ISerializable under the keys documentId and
 * results. GetState adds them to the base state, wrapping the results string in a one-element
 * array.
 */
using System;
using System.Runtime.Serialization;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
	[Serializable]
	internal sealed class ResultsPanel : UIPanel
	{
		private readonly Guid documentId;
		private readonly string results;

		public ResultsPanel(Guid documentId, IAnalysisResults results)
		{
			if (results == null)
				throw new ArgumentNullException(nameof(results));

			this.documentId = documentId;
			this.results = results.ToDynamic();
		}

		public ResultsPanel(SerializationInfo information, StreamingContext context) : base(information, context)
		{
			this.documentId = (Guid)information.GetValue("documentId", typeof(Guid));
			this.results = information.GetString("results");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("documentId", this.documentId);
			info.AddValue("results", this.results);
		}

		public override object GetState()
		{
			var returnValue = (dynamic)base.GetState();

			returnValue.documentId = this.documentId;
			returnValue.results = new[] { this.results };

			return returnValue;
		}

		public override void UpdateState(object state)
		{
			// Throws unless the state's documentId is a string that parses as a Guid equal to this
			// panel's id. A null id fails TryParse, and a missing or non-string id fails the
			// dynamic access or the cast.
			if ((Guid.TryParse((string)((dynamic)state).documentId, out var documentId))
				&& (this.documentId == documentId))
			{
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public override string Type => "Results";

		public Guid DocumentId => this.documentId;
	}
}
