/// <summary>
/// These are const, so their values are copied into referencing assemblies at compile time. Those
/// assemblies must be rebuilt to see a change.
/// </summary>
public static class VersionInfo
{
  /// <summary>
  /// Non-essential but important to be shown to the user version information.
  /// Ideally this would be shown by command-line tools as "--version" in a fitting multi-line format.
  /// It is also shown by GUI tools right at the top, e.g., at the Splash Screen.
  /// This string shall remain plain ASCII (7-bit)!
  /// </summary>
  public const string DisplayVersion = "2.2.2";

  /// <summary>
  /// People that should be credited for for having contributed code to this project, as human-readable comma-separated list of names without e-mail addresses etc.
  /// </summary>
  public const string Contributors = "Jane Doe, John Roe, Alex Sample, Sam Example, Max Placeholder, Chris Dummy, Pat Tester";

  /// <summary>
  /// The official copyright text, if any.
  /// Do not include "Copyright (C)". Separate multiple statements with \n.
  /// </summary>
  public const string CopyrightText = "Copyright © 2008-2009, Jane Doe\nCopyright © 2009-2015, Jane Doe / Example University\nCopyright © 2015-2016, Jane Doe / Sample Institute\nAll rights reserved.";
}
