using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Modest.Modularity
{
	public interface IComponent
	{
		Guid Id { get; }

		string Name { get; }
	}

	/// <summary>
	/// Settings or parameters of a component; implementations are [Serializable].
	/// </summary>
	public interface IParameterObject : ICloneable, IDataErrorInfo
	{
		void Load(IParameterObject other);
	}

	/// <summary>
	/// A formalism whose documents consist of text parts, one file each.
	/// </summary>
	public interface ITextInputFormalism : IComponent
	{
		IEnumerable<string> FileDescriptions { get; }

		/// <summary>The file types of each part.</summary>
		IEnumerable<IEnumerable<FileType>> FileTypes { get; }

		/// <summary>The syntax of each part.</summary>
		IEnumerable<IEnumerable<SyntaxSpan>> SyntaxInformation { get; }

		/// <summary>File names may be null for a new document.</summary>
		ITextDocument LoadDocument(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errorHandler);
	}

	public interface ITextDocument
	{
		string Name { get; }

		Guid InputFormalism { get; }

		IEnumerable<ITextDocumentPart> Parts { get; }

		void Save(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errorHandler);
	}

	public interface ITextDocumentPart
	{
		string Name { get; }

		string Description { get; }

		string Text { get; set; }

		bool IsChanged { get; }
	}

	public interface IModel
	{
		ITextDocument OriginalDocument { get; }
	}

	public interface IInputToolchain : IComponent
	{
		Guid InputFormalism { get; }

		IParameterObject GetDefaultInputParameters();

		/// <summary>Returns null when the document has errors.</summary>
		IModel Load(IParameterObject parameters, ITextDocument document, OperationState state, IErrorHandler errorHandler);
	}

	public interface IAnalysisEngine : IComponent
	{
		IParameterObject EngineParameters { get; }

		IParameterObject GetDefaultAnalysisParameters();
	}

	public interface IAnalysisToolchain : IComponent
	{
		Guid AnalysisEngine { get; }

		IParameterObject GetDefaultAnalysisParameters();

		IEnumerable<ExperimentParameter> GetExperimentParameters(IParameterObject parameters, IModel model);

		/// <summary>Returns null when the analysis fails or is cancelled.</summary>
		IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<Experiment> experiments, OperationState state, IErrorHandler errorHandler);
	}

	public interface IAnalysisResults
	{
		void WriteResults(TextWriter writer);
	}

	public sealed class FileType
	{
		public FileType(string name, string extension)
		{
			Name = name;
			Extension = extension;
		}

		public string Name { get; }

		public string Extension { get; }
	}
}
