/*
 * Turns user-typed experiment strings into every combination of parameter values. Parse splits the
 * assignments on commas and checks each name against the declared parameters. ParseValues reads a
 * single value or a from:to:step range as decimals, and Convert turns each into an int or a
 * double. Any error is reported through the handler and makes Parse return null; otherwise the
 * value lists are multiplied out into experiments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// A parameter that each experiment gives a value: int or real (double).
	/// </summary>
	public sealed class ExperimentParameter
	{
		public ExperimentParameter(string name, Type type)
		{
			Name = name;
			Type = type;
		}

		public string Name { get; }

		public Type Type { get; }
	}

	/// <summary>
	/// One experiment: a value for each experiment parameter.
	/// </summary>
	public sealed class Experiment : Dictionary<string, object>
	{
		/// <summary>
		/// Reads the experiment strings, each of comma-separated assignments "name=value" or
		/// "name=from:to:step", and gives every combination of the values; null after an error.
		/// </summary>
		public static Experiment[] Parse(IEnumerable<ExperimentParameter> experimentParameters, IEnumerable<string> experimentStrings, CultureInfo culture, IErrorHandler errorHandler)
		{
			var parameters = experimentParameters.ToDictionary(parameter => parameter.Name);
			var values = new Dictionary<string, object[]>();
			var assigned = new HashSet<string>();
			var failed = false;
			// Reports with no location or component and records the failure, so that all problems
			// are listed before null is returned.
			Action<string> error = message =>
			{
				errorHandler.Add(new Error(string.Empty, message, Severity.Error, null, Guid.Empty));
				failed = true;
			};

			foreach (var assignment in experimentStrings.SelectMany(s => s.Split(',')).Select(s => s.Trim()).Where(s => s.Length != 0))
			{
				var equals = assignment.IndexOf('=');
				var name = equals < 0 ? assignment : assignment.Substring(0, equals).Trim();
				// An assignment without = is taken whole as the name and reported as unknown.
				if (equals < 0 || !parameters.ContainsKey(name))
					error("Unknown experiment parameter \"" + name + "\".");
				else if (!assigned.Add(name))
					error("Experiment parameter \"" + name + "\" is assigned more than once.");
				else
				{
					// The name is already marked as assigned, so a bad value is not also reported
					// as missing.
					var list = ParseValues(parameters[name], assignment.Substring(equals + 1), culture, error);
					if (list != null)
						values.Add(name, list);
				}
			}

			foreach (var name in parameters.Keys.Where(name => !assigned.Contains(name)))
				error("Experiment parameter \"" + name + "\" has no value.");
			if (failed)
				return null;

			// Starts from one empty experiment and multiplies by each parameter's values. For
			// example, n=1:3:1 and p=0.5 give three experiments, and with no parameters one empty
			// experiment remains.
			IEnumerable<Experiment> experiments = new[] { new Experiment() };
			foreach (var pair in values)
				experiments = experiments.SelectMany(experiment => pair.Value.Select(value => new Experiment(experiment) { [pair.Key] = value })).ToArray();
			return experiments.ToArray();
		}

		private static object[] ParseValues(ExperimentParameter parameter, string text, CultureInfo culture, Action<string> error)
		{
			var parts = text.Split(':');
			var numbers = new decimal[parts.Length];
			for (var i = 0; i < parts.Length; ++i)
			{
				// The int range check comes before the whole-number test. Every part, the step
				// included, is checked, so 1:3:0.5 is refused for an int parameter.
				if (!decimal.TryParse(parts[i].Trim(), NumberStyles.Float, culture, out numbers[i]) ||
					parameter.Type == typeof(int) && (numbers[i] < int.MinValue || numbers[i] > int.MaxValue))
				{
					error("Invalid number \"" + parts[i].Trim() + "\" for experiment parameter \"" + parameter.Name + "\".");
					return null;
				}
				if (parameter.Type == typeof(int) && numbers[i] != decimal.Truncate(numbers[i]))
				{
					error("Experiment parameter \"" + parameter.Name + "\" takes whole numbers only.");
					return null;
				}
			}

			if (parts.Length == 1)
				return new[] { Convert(parameter, numbers[0]) };
			if (parts.Length != 3)
			{
				error("Invalid range \"" + text.Trim() + "\" for experiment parameter \"" + parameter.Name + "\": use from:to:step.");
				return null;
			}
			if (numbers[2] <= 0)
			{
				error("The step for experiment parameter \"" + parameter.Name + "\" must be positive.");
				return null;
			}
			if (numbers[1] < numbers[0])
			{
				error("The range for experiment parameter \"" + parameter.Name + "\" ends below its start.");
				return null;
			}

			var list = new List<object>();
			// Decimal arithmetic keeps the steps exact: 0:1:0.25 yields 0, 0.25, 0.5, 0.75 and 1,
			// with the end included.
			for (var value = numbers[0]; value <= numbers[1]; value += numbers[2])
				list.Add(Convert(parameter, value));
			return list.ToArray();
		}

		private static object Convert(ExperimentParameter parameter, decimal value)
		{
			// Int values are already whole, so the cast drops nothing.
			return parameter.Type == typeof(int) ? (object)(int)value : (double)value;
		}

		public Experiment()
		{
		}

		private Experiment(IDictionary<string, object> other) : base(other)
		{
		}
	}
}
