/*
 * Wraps the settings store for the editor and gives its four settings typed getters. Initialize
 * must run before Default is read, because Default stays null until then.
 */
namespace Modest.Executables.Mime
{
	/// <summary>
	/// mime's settings: the store of Modest.Configuration with the text editor's settings and
	/// their defaults.
	/// </summary>
	internal sealed class Configuration : Modest.Configuration.SettingsStore
	{
		/// <summary>
		/// The base constructor has already read the file, so SetDefault only fills keys the file
		/// lacked.
		/// </summary>
		private Configuration(string company, string product) : base(company, product)
		{
			SetDefault("tab-width", 4);
			SetDefault("show-line-numbers", true);
			SetDefault("auto-close-brackets", true);
			SetDefault("show-trailing-space", false);
		}

		public static Configuration Default { get; private set; }

		public static void Initialize(string company, string product)
		{
			Default = new Configuration(company, product);
		}

		/// <summary>
		/// The cast unboxes directly, so a stored value of another type throws.
		/// </summary>
		public int TabWidth => (int)this["tab-width"];

		public bool ShowLineNumbers => (bool)this["show-line-numbers"];

		public bool AutoCloseBrackets => (bool)this["auto-close-brackets"];

		public bool ShowTrailingSpace => (bool)this["show-trailing-space"];
	}
}
