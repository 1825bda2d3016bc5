/*
 * Exposes VersionInfo's display version as the application's version string.
 */
namespace Modest
{
	public static class ApplicationStamp
	{
		public static string Version => VersionInfo.DisplayVersion;
	}
}
