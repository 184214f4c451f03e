namespace TELTATRO.FilesContext.Core.Files;

/// <summary>What a file is, for the icon and the grouping a listing shows.</summary>
public enum FileKind
{
    Other,
    Text,
    Document,
    Pdf,
    Spreadsheet,
    Presentation,
    Image,
    Audio,
    Video,
    Archive,
    Email,
}

/// <summary>One table of common extensions serves both the kind and the content type, so the two never disagree.</summary>
internal static class FileTypeTable
{
    private static readonly Dictionary<string, (FileKind Kind, string ContentType)> ByExtension =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = (FileKind.Text, "text/plain"),
            [".csv"] = (FileKind.Spreadsheet, "text/csv"),
            [".json"] = (FileKind.Text, "application/json"),
            [".xml"] = (FileKind.Text, "application/xml"),
            [".pdf"] = (FileKind.Pdf, "application/pdf"),
            [".doc"] = (FileKind.Document, "application/msword"),
            [".docx"] = (FileKind.Document, "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
            [".odt"] = (FileKind.Document, "application/vnd.oasis.opendocument.text"),
            [".rtf"] = (FileKind.Document, "application/rtf"),
            [".xls"] = (FileKind.Spreadsheet, "application/vnd.ms-excel"),
            [".xlsx"] = (FileKind.Spreadsheet, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
            [".ppt"] = (FileKind.Presentation, "application/vnd.ms-powerpoint"),
            [".pptx"] = (FileKind.Presentation, "application/vnd.openxmlformats-officedocument.presentationml.presentation"),
            [".png"] = (FileKind.Image, "image/png"),
            [".jpg"] = (FileKind.Image, "image/jpeg"),
            [".jpeg"] = (FileKind.Image, "image/jpeg"),
            [".gif"] = (FileKind.Image, "image/gif"),
            [".svg"] = (FileKind.Image, "image/svg+xml"),
            [".mp3"] = (FileKind.Audio, "audio/mpeg"),
            [".wav"] = (FileKind.Audio, "audio/wav"),
            [".mp4"] = (FileKind.Video, "video/mp4"),
            [".mov"] = (FileKind.Video, "video/quicktime"),
            [".zip"] = (FileKind.Archive, "application/zip"),
            [".eml"] = (FileKind.Email, "message/rfc822"),
            [".msg"] = (FileKind.Email, "application/vnd.ms-outlook"),
        };

    public static (FileKind Kind, string ContentType) Of(string fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName), out var type)
            ? type
            : (FileKind.Other, "application/octet-stream");
}

/// <summary>The kind by extension, ignoring case; no or an unknown extension is <see cref="FileKind.Other"/>.</summary>
public static class FileKindByExtension
{
    public static FileKind Of(string fileName) => FileTypeTable.Of(fileName).Kind;
}

/// <summary>The MIME type a blob is stored with, so a browser opening its URL knows what it got.</summary>
public static class FileContentType
{
    public static string Of(string fileName) => FileTypeTable.Of(fileName).ContentType;
}
