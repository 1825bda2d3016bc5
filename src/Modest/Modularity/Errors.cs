/*
 * Defines the error types that components report: a severity, an error interface and its handler,
 * a location whose text prefixes the message, and a concrete Error. GetLocationErrorHandler wraps
 * a handler so that each error passed through it is rebuilt with a fixed location and component
 * id.
 */
using System;

namespace Modest.Modularity
{
	public enum Severity
	{
		Error,
		Warning,
		Information
	}

	public interface IError
	{
		string Identifier { get; }

		string Message { get; }

		Severity Severity { get; }

		Location Location { get; }
	}

	public interface IErrorHandler
	{
		void Add(IError error);
	}

	/// <summary>
	/// Where an error is; ToString shows it to the user.
	/// </summary>
	public abstract class Location
	{
	}

	/// <summary>
	/// The whole of a document.
	/// </summary>
	public sealed class DocumentLocation : Location
	{
		public DocumentLocation(ITextDocument document)
		{
			Document = document;
		}

		public ITextDocument Document { get; }

		public override string ToString()
		{
			// A missing document prints as Unnamed.
			return Document?.Name ?? "Unnamed";
		}
	}

	public sealed class Error : IError
	{
		public Error(string identifier, string message, Severity severity, Location location, Guid componentId)
		{
			// A null identifier becomes empty so ToString can test its length.
			Identifier = identifier ?? string.Empty;
			Message = message;
			Severity = severity;
			Location = location;
			ComponentId = componentId;
		}

		public string Identifier { get; }

		public string Message { get; }

		public Severity Severity { get; }

		public Location Location { get; }

		public Guid ComponentId { get; }

		public override string ToString()
		{
			// For example, location doc, severity Warning, identifier W1 and message m give "doc:
			// warning W1: m"; with no location and no identifier the result is just "warning: m".
			return (Location == null ? string.Empty : Location + ": ") + Severity.ToString().ToLowerInvariant()
				+ (Identifier.Length == 0 ? string.Empty : " " + Identifier) + ": " + Message;
		}
	}

	public static class ErrorHandlerExtensions
	{
		/// <summary>
		/// Gives a handler that passes each error on to errorHandler with the given location and
		/// component.
		/// </summary>
		public static IErrorHandler GetLocationErrorHandler(this IErrorHandler errorHandler, Location location, Guid componentId)
		{
			return new LocationErrorHandler(errorHandler, location, componentId);
		}

		private sealed class LocationErrorHandler : IErrorHandler
		{
			private readonly IErrorHandler inner;
			private readonly Location location;
			private readonly Guid componentId;

			public LocationErrorHandler(IErrorHandler inner, Location location, Guid componentId)
			{
				this.inner = inner;
				this.location = location;
				this.componentId = componentId;
			}

			public void Add(IError error)
			{
				// The error's own location and component are dropped, while its identifier,
				// message and severity are kept.
				inner.Add(new Error(error.Identifier, error.Message, error.Severity, location, componentId));
			}
		}
	}
}
