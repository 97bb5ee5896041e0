using System;
using System.Reflection;

namespace SnapBar.Win;

/// <summary>
/// Metadata about the running build, sourced from the assembly.
/// </summary>
public static class AppInfo
{
	/// <summary>The executable's version, formatted for display (e.g. `v1.0.1`).</summary>
	public static string Version
	{
		get
		{
			var v = Assembly.GetExecutingAssembly().GetName().Version;
			return v is not null ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v?";
		}
	}
}
