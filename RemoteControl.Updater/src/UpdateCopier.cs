namespace RemoteControl.Updater;

/// <summary>
/// Helper de update: copiază fișierele din staging peste directorul aplicației,
/// cu reîncercări dacă un fișier e încă blocat.
/// </summary>
public static class UpdateCopier
{
    public static void CopyDirectory(string sourceDir, string targetDir)
    {
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var destFile = Path.Combine(targetDir, relative);

            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

            // Matches any name beginning with "Updater.", such as "Updater.exe" or "Updater.dll",
            // at any depth.
            if (Path.GetFileName(destFile).StartsWith("Updater.", StringComparison.OrdinalIgnoreCase))
            {
                // Fișierele helper-ului pot fi în uz chiar de acest proces — le sărim dacă sunt blocate.
                try
                {
                    // A locked helper file is silently left at its old version, and the rest of
                    // the update proceeds.
                    File.Copy(file, destFile, overwrite: true);
                    continue;
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
            }

            // 5 încercări cu pauză crescătoare dacă fișierul e încă blocat.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // The retries only cover IOException. An UnauthorizedAccessException on a normal
                // file aborts the copy.
                try
                {
                    File.Copy(file, destFile, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 4)
                {
                    // The waits are 0.5, 1, 1.5 and 2 seconds, about 5 seconds in total before
                    // giving up.
                    Thread.Sleep(500 * (attempt + 1));
                }
            }
        }
    }
}
