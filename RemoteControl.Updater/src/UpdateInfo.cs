namespace RemoteControl.Updater;

/// <summary>Shared update contract.</summary>
public record UpdateInfo(
    string Version,
    string Changelog,
    string DownloadUrl,
    string Checksum,
    bool Mandatory);
