using System.IO.Compression;

namespace DropToPhone;

/// <summary>Packs a drop of several files into one zip for the phone.</summary>
internal static class DropZip
{
    /// <summary>
    /// Writes a new zip in the temp folder, one entry per item under its file name (a repeated
    /// name gets -2, -3 before the extension), and returns its path; the caller owns the file.
    /// </summary>
    public static string Create(IReadOnlyList<DropItem> items, Action<double> progress)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DropToPhone")).FullName;
        var zipPath = Path.Combine(folder, $"drop-{Guid.NewGuid():N}.zip");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            for (var index = 0; index < items.Count; index++)
            {
                var name = items[index].FileName;
                for (var n = 2; !names.Add(name); n++)
                    name = $"{Path.GetFileNameWithoutExtension(items[index].FileName)}-{n}{Path.GetExtension(items[index].FileName)}";
                archive.CreateEntryFromFile(items[index].SourcePath, name, CompressionLevel.Fastest);
                progress((index + 1.0) / items.Count);
            }
        }
        catch
        {
            Mp4Transcoder.DeleteFile(zipPath);
            throw;
        }
        return zipPath;
    }
}
