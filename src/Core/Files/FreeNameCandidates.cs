namespace TELTATRO.FilesContext.Core.Files;

/// <summary>The names an upload or copy tries in turn so it never replaces a file: "a.txt", "a (2).txt", "a (3).txt" ...</summary>
public static class FreeNameCandidates
{
    /// <summary>How many names are tried before a store gives up, as its messages say.</summary>
    public const int Attempts = 1000;

    public static IEnumerable<string> For(string fileName)
    {
        yield return fileName;
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        for (int number = 2; number <= Attempts; number++)
        {
            yield return $"{stem} ({number}){extension}";
        }
    }
}
