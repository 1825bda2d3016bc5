// Stand-in for the toolset's analysis tools: evaluates a model's properties for each experiment
// (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Modest.Modularity;

namespace Modest.Language
{
	public sealed class ModelInputToolchain : IInputToolchain
	{
		public Guid Id { get; } = new Guid("5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a02");

		public string Name => "Model reader";

		public Guid InputFormalism => ModelFormalism.FormalismId;

		public IParameterObject GetDefaultInputParameters() => new InputSettings();

		public IModel Load(IParameterObject parameters, ITextDocument document, OperationState state, IErrorHandler errorHandler)
		{
			state.Status = "Reading the model...";
			var model = Parser.Parse(document, ((InputSettings)parameters).TreatWarningsAsErrors, errorHandler, Id);
			if (model != null)
				state.Progress = 1.0f;
			state.MarkCompleted();
			return model;
		}
	}

	public sealed class EvaluationEngine : IAnalysisEngine
	{
		public static readonly Guid EngineId = new Guid("5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a03");

		public Guid Id => EngineId;

		public string Name => "Evaluator";

		public IParameterObject EngineParameters { get; } = new EngineSettings();

		public IParameterObject GetDefaultAnalysisParameters() => new AnalysisParameters();
	}

	public sealed class EvaluationToolchain : IAnalysisToolchain
	{
		public Guid Id { get; } = new Guid("5d0c3a59-3f0e-4a4b-9a43-2f7c1b6e8a04");

		public string Name => "Property evaluation";

		public Guid AnalysisEngine => EvaluationEngine.EngineId;

		public IParameterObject GetDefaultAnalysisParameters() => new AnalysisParameters();

		public IEnumerable<ExperimentParameter> GetExperimentParameters(IParameterObject parameters, IModel model)
		{
			return ((Model)model).Constants.Where(c => c.Value == null).Select(c => new ExperimentParameter(c.Name, c.IsInt ? typeof(int) : typeof(double)));
		}

		public IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<Experiment> experiments, OperationState state, IErrorHandler errorHandler)
		{
			var analysisParameters = (AnalysisParameters)parameters;
			var properties = ((Model)model).Properties;
			if (!string.IsNullOrEmpty(analysisParameters.Properties))
			{
				var names = analysisParameters.Properties.Split(',').Select(name => name.Trim()).ToArray();
				var unknown = names.Where(name => properties.All(p => p.Name != name)).ToArray();
				foreach (var name in unknown)
					errorHandler.Add(new Error(string.Empty, "Unknown property \"" + name + "\".", Severity.Error, new DocumentLocation(model.OriginalDocument), Id));
				if (unknown.Length != 0)
					return null;
				properties = names.Select(name => properties.First(p => p.Name == name)).ToList();
			}

			var engine = (EngineSettings)((IAnalysisEngine)Components.Instance.GetRequired(AnalysisEngine)).EngineParameters;
			var results = new EvaluationResults(analysisParameters.Output, engine.DecimalPlaces, properties.Select(p => p.Name).ToArray());
			var list = experiments.ToArray();
			for (var i = 0; i < list.Length; ++i)
			{
				if (state.CancellationToken.WaitHandle.WaitOne(analysisParameters.Delay) || state.CancellationToken.IsCancellationRequested)
				{
					state.MarkCompleted();
					return null;
				}

				var values = ((Model)model).Constants.Where(c => c.Value != null).ToDictionary(c => c.Name, c => c.Value.Value);
				foreach (var pair in list[i])
					values[pair.Key] = Convert.ToDouble(pair.Value, CultureInfo.InvariantCulture);
				results.Add(list[i], properties.Select(p => p.Evaluate(values)).ToArray());
				state.Status = "Experiment " + (i + 1) + " of " + list.Length;
				state.Progress = (i + 1) / (float)list.Length;
			}
			return results;
		}
	}

	public sealed class EvaluationResults : IAnalysisResults
	{
		private readonly OutputFormat output;
		private readonly int decimalPlaces;
		private readonly string[] propertyNames;
		private readonly List<Tuple<Experiment, double[]>> rows = new List<Tuple<Experiment, double[]>>();

		public EvaluationResults(OutputFormat output, int decimalPlaces, string[] propertyNames)
		{
			this.output = output;
			this.decimalPlaces = decimalPlaces;
			this.propertyNames = propertyNames;
		}

		internal void Add(Experiment experiment, double[] values)
		{
			rows.Add(Tuple.Create(experiment, values));
		}

		public void WriteResults(TextWriter writer)
		{
			var format = "F" + decimalPlaces.ToString(CultureInfo.InvariantCulture);
			Func<object, string> show = value => Convert.ToString(value, CultureInfo.InvariantCulture);
			if (output == OutputFormat.Table)
			{
				writer.WriteLine(string.Join("\t", rows.Count == 0 ? propertyNames : rows[0].Item1.Keys.Concat(propertyNames)));
				foreach (var row in rows)
					writer.WriteLine(string.Join("\t", row.Item1.Values.Select(show).Concat(row.Item2.Select(v => v.ToString(format, CultureInfo.InvariantCulture)))));
				return;
			}

			for (var i = 0; i < rows.Count; ++i)
			{
				writer.WriteLine("Experiment " + (i + 1) + ": " + string.Join(", ", rows[i].Item1.Select(pair => pair.Key + " = " + show(pair.Value))));
				for (var j = 0; j < propertyNames.Length; ++j)
					writer.WriteLine("  " + propertyNames[j] + " = " + rows[i].Item2[j].ToString(format, CultureInfo.InvariantCulture));
			}
		}
	}
}
