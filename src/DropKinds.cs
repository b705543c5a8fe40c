using Microsoft.AspNetCore.StaticFiles;

namespace DropToPhone;

/// <summary>What kind a file is, what it is called on the phone, and what may not be sent.</summary>
internal static class DropKinds
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private static readonly HashSet<string> Photos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".heic", ".heif", ".webp", ".bmp", ".tif", ".tiff"
    };

    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".flv", ".webm", ".mpg", ".mpeg",
        ".3gp", ".ogv", ".ts", ".mts", ".m2ts", ".vob", ".asf"
    };

    /// <summary>Programs and scripts: never served to the phone nor saved from it.</summary>
    private static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".pif", ".ps1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".wsh", ".hta", ".cpl", ".lnk", ".reg", ".dll", ".jar", ".sh"
    };

    /// <summary>"photo", "video" or "file", by extension.</summary>
    public static string Classify(string path)
    {
        var extension = Path.GetExtension(path);
        return Photos.Contains(extension) ? "photo" : Videos.Contains(extension) ? "video" : "file";
    }

    public static string ContentTypeFor(string extension)
    {
        return ContentTypes.TryGetContentType("file" + extension, out var type) ? type : "application/octet-stream";
    }

    /// <summary>The file name of a single item, else "N photos", "N videos" or "N files".</summary>
    public static string DisplayName(IReadOnlyList<DropItem> items)
    {
        if (items.Count == 1)
            return items[0].FileName;
        return Bundle(items) switch
        {
            "photo" => $"{items.Count} photos",
            "video" => $"{items.Count} videos",
            _ => $"{items.Count} files"
        };
    }

    /// <summary>The kind every item shares, or "mixed".</summary>
    public static string Bundle(IReadOnlyList<DropItem> items)
    {
        var kinds = items.Select(i => i.Kind).Distinct().ToList();
        return kinds.Count == 1 ? kinds[0] : "mixed";
    }

    /// <summary>True for a path or file name of a program or script.</summary>
    public static bool IsBlocked(string path) => Blocked.Contains(Path.GetExtension(path));
}
