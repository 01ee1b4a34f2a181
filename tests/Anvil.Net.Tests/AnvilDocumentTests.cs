/*
 * Tests AnvilDocument with xUnit: loading from files and from text, error reporting, statement and
 * attribute lookup, value access for every value type, value fragments, the separate lifetimes of
 * included documents, and disposal. Sample is parsed by both the attribute tests and the value
 * tests. Write puts files in a fresh temporary directory, so an include given as a bare file name
 * is found next to the including file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Anvil.Net.Tests;

/// <summary>
/// One test a job of the library, each run through the public API against the native stand-in.
/// </summary>
public class AnvilDocumentTests
{
    /// <summary>
    /// C# raw string rules strip the indentation of the closing quotes, so each line reaches the
    /// parser starting at column 1. The object's eight entries each have a different value type or
    /// edge case, including an empty string and a null, and the value tests check them in this
    /// order.
    /// </summary>
    private const string Sample = """
        @[version=2, draft]
        server @[env="prod", active] = {
            host = "localhost";
            port = 8080;
            tags = [web, "api"];
            origin = (2.9, -2.5e1, 3000000000);
            key = <deadbeef>;
            backup = null;
            enabled = true;
            empty = "";
        };
        """;

    /// <summary>
    /// Returns the full path so it can be passed straight to Load.
    /// </summary>
    private static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void GetVersion_GivesTheLibraryVersion() => Assert.NotEmpty(AnvilDocument.GetVersion());

    [Fact]
    public void Load_ReadsAFileWithItsInclude_AndAMissingPathGivesNull()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Write(dir, "common.anvl", "shared = 1;");
        // common.anvl sits beside main.anvl, so the include resolves and HasErrors stays false.
        using var doc = AnvilDocument.Load(Write(dir, "main.anvl", "include \"common.anvl\";\nown = 2;"));

        Assert.NotNull(doc);
        Assert.False(doc.HasErrors);
        Assert.Equal(2, doc.FindValue("own")?.AsInt());
        // A path that does not exist gives null rather than a document carrying an error. A
        // missing include inside loaded text behaves differently, as the Errors test shows.
        Assert.Null(AnvilDocument.Load(Path.Combine(dir, "missing.anvl")));
    }

    [Fact]
    public void LoadBuffer_KeepsNonAsciiTextIntact()
    {
        // Non-ASCII characters must come back unchanged in both the statement name and the string
        // value.
        using var doc = AnvilDocument.LoadBuffer("café = \"é\";")!;

        var statement = Assert.Single(doc.Statements);
        Assert.Equal("café", statement.Name);
        Assert.Equal("é", statement.Value?.AsString());
    }

    [Fact]
    public void Errors_GiveCategoryMessageLineAndColumn()
    {
        using var sound = AnvilDocument.LoadBuffer("a = 1;")!;
        Assert.False(sound.HasErrors);
        Assert.Equal(AnvilErrorCode.Ok, sound.ErrorCategory);
        Assert.Null(sound.Error);

        using var bad = AnvilDocument.LoadBuffer("a = 1;\nb = ;")!;
        Assert.True(bad.HasErrors);
        Assert.Equal(AnvilErrorCode.Syntax, bad.ErrorCategory);
        var error = bad.Error!;
        Assert.Equal(AnvilErrorCode.Syntax, error.Category);
        Assert.Contains("';'", error.Message);
        Assert.Equal((2, 5), (error.Line, error.Column));

        // A missing include still yields a document, with category Include and the file name in
        // the message.
        using var missing = AnvilDocument.LoadBuffer("include \"no-such-file.anvl\";")!;
        Assert.Equal(AnvilErrorCode.Include, missing.ErrorCategory);
        Assert.Contains("no-such-file.anvl", missing.Error!.Message);
    }

    [Fact]
    public void Statements_AreFoundByNameAndListedInOrder()
    {
        // "include" followed by '=' parses as an ordinary statement name, and the bare word two is
        // read as an Identifier, not a String.
        using var doc = AnvilDocument.LoadBuffer("first = 1; second = two; include = 3;")!;

        Assert.Equal(new[] { "first", "second", "include" }, doc.Statements.Select(s => s.Name));
        Assert.Equal(AnvilValueType.Identifier, doc.FindStatement("second")?.Value?.Type);
        Assert.Equal(3, doc.FindValue("include")?.AsInt());
        Assert.Null(doc.FindStatement("third"));
        Assert.Null(doc.FindValue("third"));
    }

    [Fact]
    public void Includes_ListEachIncludedDocument_WhichLivesApartFromItsRoot()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Write(dir, "a.anvl", "x = 1;");
        Write(dir, "b.anvl", "y = 2;");
        var root = AnvilDocument.Load(Write(dir, "main.anvl", "include \"a.anvl\"; include \"b.anvl\";"))!;

        // Disposing one include leaves the root's list at two. Disposing the root leaves the other
        // include usable, so each included handle must be disposed on its own.
        var includes = root.Includes.ToList();
        Assert.Equal(new[] { "x", "y" }, includes.Select(d => Assert.Single(d.Statements).Name));
        includes[0].Dispose();
        Assert.Equal(2, root.Includes.Count());
        root.Dispose();
        Assert.Equal(2, includes[1].FindValue("y")?.AsInt());
        includes[1].Dispose();
    }

    [Fact]
    public void Attributes_OfDocumentAndStatement_WithFlagsAndMissingKeys()
    {
        using var doc = AnvilDocument.LoadBuffer(Sample)!;

        Assert.Equal(new[] { ("version", (string?)"2"), ("draft", null) }, doc.Attributes.Select(a => (a.Key, a.Value)));
        Assert.Equal("2", doc.FindAttribute("version")?.Value);
        Assert.Null(doc.FindAttribute("missing"));
        var server = doc.FindStatement("server")!;
        Assert.Equal(new[] { "env", "active" }, server.Attributes.Select(a => a.Key));
        Assert.Equal("prod", server.FindAttribute("env")?.Value);
        // A flag such as active is found but has a null Value. FindAttribute returns null only for
        // the missing key.
        Assert.Null(server.FindAttribute("active")!.Value);
        Assert.Null(server.FindAttribute("missing"));
    }

    [Fact]
    public void Values_OfEveryType_ByIndexKeyAndEntries()
    {
        using var doc = AnvilDocument.LoadBuffer(Sample)!;
        var server = doc.FindValue("server")!;

        Assert.Equal(AnvilValueType.Object, server.Type);
        // An object's Count is its number of entries, 8 here, and Entries keeps source order.
        Assert.Equal(8, server.Count);
        Assert.Equal(
            new[]
            {
                ("host", AnvilValueType.String), ("port", AnvilValueType.Numeric), ("tags", AnvilValueType.Array),
                ("origin", AnvilValueType.Tuple), ("key", AnvilValueType.Blob), ("backup", AnvilValueType.Null),
                ("enabled", AnvilValueType.Bool), ("empty", AnvilValueType.String),
            },
            server.Entries().Select(e => (e.Key, e.Value.Type)));
        Assert.Equal("localhost", server["host"]?.AsString());
        Assert.Equal("", server["empty"]?.AsString());
        Assert.Equal(8080, server["port"]?.AsInt());
        Assert.True(server["enabled"]?.AsBool());
        // Has reports backup even though that entry's value is of type Null.
        Assert.True(server.Has("backup"));
        Assert.False(server.Has("missing"));
        Assert.Null(server["missing"]);

        var tags = server["tags"]!;
        Assert.Equal(2, tags.Count);
        Assert.Equal(AnvilValueType.Identifier, tags[0]?.Type);
        Assert.Equal("api", tags[1]?.AsString());
        // An index past the end gives null, but a negative index throws OverflowException, so
        // indices must be non-negative.
        Assert.Null(tags[2]);
        Assert.Throws<OverflowException>(() => tags[-1]);

        var origin = server["origin"]!;
        // AsInt truncates 2.9 to 2, reads -2.5e1 as -25, and gives null for 3000000000, which is
        // beyond the range of int.
        Assert.Equal((2, -25, (int?)null), (origin[0]?.AsInt(), origin[1]?.AsInt(), origin[2]?.AsInt()));

        var host = server["host"]!;
        // A scalar reports Count 0 and null for any index. The As methods return null on a type
        // mismatch instead of throwing.
        Assert.Equal(0, host.Count);
        Assert.Null(host[0]);
        Assert.Null(host.AsInt());
        Assert.Null(host.AsBool());
        Assert.Null(server["port"]!.AsString());
    }

    [Fact]
    public void ParseValueFragment_ReadsOneValue_AndRejectsWhatFollows()
    {
        using var fragment = AnvilDocument.ParseValueFragment("[(1,2,3),(4,5,6)]")!;
        var rows = fragment.FragmentValue!;
        Assert.Equal(AnvilValueType.Array, rows.Type);
        Assert.Equal(AnvilValueType.Tuple, rows[0]?.Type);
        Assert.Equal(new int?[] { 4, 5, 6 }, Enumerable.Range(0, rows[1]!.Count).Select(i => rows[1]![i]?.AsInt()));

        // Input left over after the value is a syntax error. In "[1, 2] 3" the trailing 3 is at
        // column 8.
        using var bad = AnvilDocument.ParseValueFragment("[1, 2] 3")!;
        Assert.Equal(AnvilErrorCode.Syntax, bad.ErrorCategory);
        Assert.Equal(8, bad.Error!.Column);
    }

    [Fact]
    public void Dispose_TwiceIsHarmless_ThenMembersThrow()
    {
        var doc = AnvilDocument.LoadBuffer("a = 1;")!;
        doc.Dispose();
        // A second Dispose does nothing. After disposal, members throw ObjectDisposedException.
        doc.Dispose();
        Assert.Throws<ObjectDisposedException>(() => doc.HasErrors);
    }
}
