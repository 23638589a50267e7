namespace NorvoVan.Infrastructure;

/// <summary>Writes a whole file or nothing: the bytes go to a temporary file beside it, which then replaces it.</summary>
internal static class AtomicFile
{
    public static async Task WriteAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The name is unique per call, so two writers never share a staging file, and CreateNew
        // fails rather than reuse one.
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await output.WriteAsync(bytes, cancellationToken);
                await output.FlushAsync(cancellationToken);
                // FlushAsync only empties the stream's buffer. Flush(true) also pushes the bytes
                // to disk before the move makes them the live file.
                output.Flush(true);
            }
            File.Move(staging, path, overwrite: true);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }
}
