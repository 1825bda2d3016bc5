using System;
using System.IO;

namespace Modest
{
	public enum OperatingSystem
	{
		Windows,
		Unix,
		Mac
	}

	public static class Utilities
	{
		public static bool IsRunningOnUnixOrMac => Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;

		/// <summary>
		/// Mono reports macOS as Unix, so a Mac is told apart by its system folders.
		/// </summary>
		public static OperatingSystem GetOperatingSystem()
		{
			if (!IsRunningOnUnixOrMac)
				return OperatingSystem.Windows;
			if (Environment.OSVersion.Platform == PlatformID.MacOSX || (Directory.Exists("/System/Library") && Directory.Exists("/Applications")))
				return OperatingSystem.Mac;
			return OperatingSystem.Unix;
		}
	}
}
