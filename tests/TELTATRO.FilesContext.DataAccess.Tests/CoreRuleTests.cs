/*
 * Pins the pure rules that both stores rest on, by calling static helpers and small types directly
 * with inline data and no storage. Paths are normalised or refused. Candidate paths, blob names
 * and built addresses are checked to stay under their root by whole segment. Uploaded names are
 * made safe and numbered when taken, a policy is chosen by a folder's first segment and judges
 * extension and size, zip entry names are made unique, and a stream caps how much may be read.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.DataAccess.Archives;

namespace TELTATRO.FilesContext.DataAccess.Tests;

/// <summary>The key, name and policy rules every job of both stores rests on.</summary>
public class CoreRuleTests
{
    /// <summary>
    /// Backslashes turn into slashes, empty segments collapse, and a trailing slash drops. An empty
    /// path stays empty.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("a\\b//c.txt", "a/b/c.txt")]
    [InlineData("a/b/", "a/b")]
    public void A_plain_path_comes_back_in_normal_form(string path, string normal) =>
        Assert.Equal(normal, FileKeys.RequirePlainRelativePath(path, "path"));

    /// <summary>
    /// Refused cases in order: rooted, UNC, drive letter, climbing above the start, a "." segment,
    /// a wildcard character, and a control character. "./a" is refused even though it does not
    /// climb.
    /// </summary>
    [Theory]
    [InlineData("/a")]
    [InlineData("\\\\server\\x")]
    [InlineData("C:\\a")]
    [InlineData("a/../../b")]
    [InlineData("./a")]
    [InlineData("a/b?.txt")]
    [InlineData("a\tb")]
    public void A_path_that_is_rooted_climbs_or_holds_a_bad_character_is_refused(string path)
    {
        Assert.False(FileKeys.IsPlainRelativePath(path));
        // The ArgumentException names whichever parameter name the caller passed in.
        Assert.Equal("folder", Assert.Throws<ArgumentException>(() => FileKeys.RequirePlainRelativePath(path, "folder")).ParamName);
    }

    [Fact]
    public void A_null_path_names_its_parameter() =>
        Assert.Equal("folder", Assert.Throws<ArgumentNullException>(() => FileKeys.RequirePlainRelativePath(null!, "folder")).ParamName);

    [Fact]
    public void A_sibling_folder_is_not_under_the_root()
    {
        string root = Path.Combine(Path.GetTempPath(), "store");
        Assert.True(FileKeys.IsFullPathUnder(root, root));
        Assert.True(FileKeys.IsFullPathUnder(Path.Combine(root, "a", "b.txt"), root));
        // "store2" shares the text of "store" but is a sibling folder, so the check must compare
        // whole segments rather than string prefixes.
        Assert.False(FileKeys.IsFullPathUnder(root + "2", root));
        // ".." is resolved before the comparison, so this path ends up outside the root.
        Assert.False(FileKeys.IsFullPathUnder(Path.Combine(root, "..", "x"), root));
    }

    /// <summary>
    /// "Files" is refused for the prefix "files", so blob names compare with case.
    /// RelativePath.IsUnder, by contrast, ignores case.
    /// </summary>
    [Theory]
    [InlineData("", "a.txt", true)]
    [InlineData("files", "files/a.txt", true)]
    [InlineData("files", "Files/a.txt", false)]
    [InlineData("files", "files2/a.txt", false)]
    [InlineData("files", "files/../a.txt", false)]
    public void A_blob_name_is_under_the_prefix_by_exact_segments(string prefix, string path, bool under) =>
        Assert.Equal(under, FileKeys.IsPlainPathUnder(prefix, path));

    /// <summary>
    /// The address shapes cover an account in the host name and the emulator's form with the
    /// account as the first path segment. The address must go on past the prefix to a blob, so
    /// ".../box/files" alone is refused, and an escaped space is accepted.
    /// </summary>
    [Theory]
    [InlineData("https://acct.blob.core.windows.net/box/files/a.txt", true)]
    [InlineData("http://127.0.0.1:10000/devstoreaccount1/box/files/a%20b.txt", true)]
    [InlineData("http://127.0.0.1:10000/devstoreaccount1/box/files", false)]
    [InlineData("https://acct.blob.core.windows.net/other/files/a.txt", false)]
    [InlineData("https://acct.blob.core.windows.net/box/elsewhere/a.txt", false)]
    public void A_built_address_must_name_the_container_then_the_prefix_then_a_blob(string address, bool under) =>
        Assert.Equal(under, FileKeys.IsBuiltAddressUnder(new Uri(address), "box", "files"));

    [Fact]
    public void Relative_paths_split_join_and_nest_by_segment()
    {
        Assert.Equal(["a", "b", "c.txt"], RelativePath.Segments("a\\b//c.txt"));
        Assert.Equal("x", RelativePath.Join("", "x"));
        Assert.Equal("a/b", RelativePath.Parent("a/b/c.txt"));
        Assert.Equal("", RelativePath.Parent("a"));
        Assert.Equal("c.txt", RelativePath.Name("a/b/c.txt"));
        // Nesting ignores case, a folder counts as under itself, and everything is under the empty
        // root. "ab" is not under "a", because whole segments are compared.
        Assert.True(RelativePath.IsUnder("A/b/c", "a/B"));
        Assert.True(RelativePath.IsUnder("a", "a"));
        Assert.True(RelativePath.IsUnder("a", ""));
        Assert.False(RelativePath.IsUnder("ab/c", "a"));
    }

    /// <summary>
    /// The ".upload-" temporary name counts as hidden too. This is why the local listing test
    /// expects such a file to stay out of view.
    /// </summary>
    [Theory]
    [InlineData("a/.git/x", true)]
    [InlineData(".upload-0123.tmp", true)]
    [InlineData("a/b.txt", false)]
    [InlineData("", false)]
    public void A_path_is_hidden_when_any_segment_starts_with_a_dot(string path, bool hidden) =>
        Assert.Equal(hidden, HiddenFileRule.IsAnySegmentHidden(path));

    /// <summary>
    /// Only the last segment of a full client path is kept. "?", "&lt;" and "&gt;" each become "_",
    /// so "what?&lt;now&gt;.txt" becomes "what__now_.txt". Surrounding spaces and trailing dots are
    /// trimmed.
    /// </summary>
    [Theory]
    [InlineData("C:\\Users\\x\\a.txt", "a.txt")]
    [InlineData("what?<now>.txt", "what__now_.txt")]
    [InlineData("  report.pdf.. ", "report.pdf")]
    public void An_uploaded_name_keeps_its_last_segment_made_safe(string sent, string stored) =>
        Assert.Equal(stored, SafeName.ForFile(sent));

    /// <summary>
    /// Each of these is empty once trimmed, so no name is left and the upload is refused.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("..")]
    public void An_uploaded_name_with_nothing_left_is_refused(string sent) =>
        Assert.Throws<ArgumentException>(() => SafeName.ForFile(sent));

    /// <summary>
    /// The first candidate is the name itself, followed by "(2)" up to "(1000)". That is 1 plus
    /// 999, or 1000 names, before the sequence ends.
    /// </summary>
    [Fact]
    public void Free_names_number_from_two_and_stop_at_a_thousand()
    {
        var names = FreeNameCandidates.For("a.txt").ToList();
        Assert.Equal(["a.txt", "a (2).txt"], names.Take(2));
        Assert.Equal(1000, names.Count);
        Assert.Equal("a (1000).txt", names[^1]);
    }

    /// <summary>
    /// The extension matches ignoring case, 101 is one byte over the limit of 100, and an unknown
    /// size (null) is only judged on its extension.
    /// </summary>
    [Theory]
    [InlineData("a.PDF", 10L, true)]
    [InlineData("a.exe", 10L, false)]
    [InlineData("a.pdf", 101L, false)]
    [InlineData("a.pdf", null, true)]
    public void A_policy_judges_the_extension_and_a_known_size(string name, long? size, bool allowed)
    {
        var verdict = FilePolicyCheck.Check(new FilePolicy { MaxBytes = 100, AllowedExtensions = [".pdf"] }, name, size);
        Assert.Equal(allowed, verdict.IsAllowed);
        // A refusal's reason must include the file name.
        if (!allowed) Assert.Contains(name, verdict.Reason);
    }

    [Fact]
    public void A_folder_takes_the_policy_of_its_owner_kind()
    {
        // Only the "customers" owner kind has a policy here.
        var letters = new FilePolicy { MaxBytes = 5 };
        var source = new FilePolicyByOwnerKind(new Dictionary<string, FilePolicy> { ["customers"] = letters });
        // The owner kind is the first segment, matched ignoring case.
        Assert.Same(letters, source.For("Customers/42/letters"));
        // An unlisted kind and the root get a default policy. Assert.Equal on a fresh instance
        // relies on FilePolicy comparing by value.
        Assert.Equal(new FilePolicy(), source.For("suppliers/7"));
        Assert.Equal(new FilePolicy(), source.For(""));
    }

    [Fact]
    public void Zip_entries_with_the_same_name_are_made_unique_in_order()
    {
        // "a.txt" and "A.txt" clash ignoring case. The later one is numbered and keeps its own
        // casing, while unique names pass through unchanged.
        var entries = ZipEntryNames.For(["x/a.txt", "y/A.txt", "b.txt"]);
        Assert.Equal([("x/a.txt", "a.txt"), ("y/A.txt", "A (2).txt"), ("b.txt", "b.txt")], entries);
    }

    [Fact]
    public async Task A_limited_read_refuses_the_read_past_the_limit()
    {
        // The source has 150 bytes, so only the limit of 100 can stop the reads.
        var limited = new LimitedReadStream(new MemoryStream(new byte[150]), 100);
        var buffer = new byte[60];
        // The first 60 bytes stay under the limit.
        await limited.ReadExactlyAsync(buffer);
        // The second 60 would reach 120, over the limit of 100, so the read throws IOException.
        await Assert.ThrowsAsync<IOException>(async () => await limited.ReadExactlyAsync(buffer));
        Assert.True(limited.LimitExceeded);
        // BytesRead still counts all 120 bytes, including those read past the limit.
        Assert.Equal(120, limited.BytesRead);
    }
}
