/*
 * Returns the running app's version, preferring the informational version with any "+metadata"
 * suffix cut off, otherwise Major.Minor.Build of the assembly version.
 */
using System.Reflection;

namespace RemoteControl.Updater;

/// <summary>Versiunea curentă din InformationalVersion, fără sufixul „+metadata”.</summary>
public static class VersionHelper
{
    public static string GetCurrentVersion(Assembly? assembly = null)
    {
        assembly ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            var plus = info.IndexOf('+');
            // For example, "2.4.1+abc123" becomes "2.4.1".
            return plus >= 0 ? info[..plus] : info;
        }
        var v = assembly.GetName().Version;
        // Revision is dropped, and "1.0.0" is the fallback when no version is set.
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
