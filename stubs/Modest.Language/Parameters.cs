// Stand-in for the settings and parameters of the toolset's tools (see README).
using System;
using System.ComponentModel;
using Modest.Modularity;

namespace Modest.Language
{
	/// <summary>
	/// What the parameter classes share: Clone, Load from another, and validation through
	/// IDataErrorInfo (implemented explicitly, so that it is not listed as a parameter).
	/// </summary>
	[Serializable]
	public abstract class ParameterObject : IParameterObject
	{
		public object Clone()
		{
			return MemberwiseClone();
		}

		public void Load(IParameterObject other)
		{
			foreach (var property in GetType().GetProperties())
				property.SetValue(this, property.GetValue(other, null), null);
		}

		/// <summary>What is wrong with the values; null when they are valid.</summary>
		protected abstract string Validate();

		string IDataErrorInfo.Error => Validate();

		string IDataErrorInfo.this[string columnName] => null;
	}

	[Serializable]
	public sealed class InputSettings : ParameterObject
	{
		[DisplayName("Treat warnings as errors")]
		[Description("Refuse a model that has warnings, such as an unused constant")]
		public bool TreatWarningsAsErrors { get; set; }

		protected override string Validate() => null;

		public override string ToString() => "Treat warnings as errors: " + (TreatWarningsAsErrors ? "yes" : "no");
	}

	[Serializable]
	public sealed class EngineSettings : ParameterObject
	{
		[DisplayName("Decimal places")]
		[Description("Decimal places of the property values in the results (0 to 15)")]
		public int DecimalPlaces { get; set; } = 3;

		protected override string Validate() => DecimalPlaces < 0 || DecimalPlaces > 15 ? "Decimal places must be between 0 and 15." : null;

		public override string ToString() => "Decimal places: " + DecimalPlaces;
	}

	public enum OutputFormat
	{
		List,
		Table
	}

	[Serializable]
	public sealed class AnalysisParameters : ParameterObject
	{
		[DisplayName("Delay per experiment (ms)")]
		[Description("Time to wait before each experiment")]
		public int Delay { get; set; }

		[DisplayName("Properties")]
		[Description("Comma-separated names of the properties to evaluate; empty for all")]
		public string Properties { get; set; }

		[DisplayName("Output")]
		[Description("How the results are written")]
		public OutputFormat Output { get; set; }

		protected override string Validate() => Delay < 0 ? "The delay must not be negative." : null;

		public override string ToString()
		{
			return "Delay: " + Delay + " ms, properties: " + (string.IsNullOrEmpty(Properties) ? "all" : Properties) + ", output: " + Output;
		}
	}
}
