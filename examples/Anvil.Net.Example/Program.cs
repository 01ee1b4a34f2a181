/*
 * Loads the one file named on the command line, prints the library version, then prints that
 * document and each document it includes, returning 0. A load failure or a parse error is written
 * to standard error and returns 1. Print lists a document's statements, using Attributes to render
 * attribute lists and Text to render each entry of an object value; Text calls itself for the
 * elements of arrays and tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Anvil.Net;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Anvil.Net.Example PATH");
    return 1;
}

// Load gives null for a file it cannot open, while parse errors in a loaded file arrive through
// Error.
using var document = AnvilDocument.Load(args[0]);
if (document is null)
{
    Console.Error.WriteLine($"cannot load {args[0]}");
    return 1;
}
if (document.Error is { } error)
{
    Console.Error.WriteLine($"{error.Category}: {error.Message} at {error.Line}:{error.Column}");
    return 1;
}

Console.WriteLine($"library version {AnvilDocument.GetVersion()}");
Print(document, args[0]);
foreach (var included in document.Includes)
{
    using (included) Print(included, "include");
}
return 0;

/// <summary>Prints one document's attributes, then each statement and, for an object, its entries.</summary>
static void Print(AnvilDocument document, string title)
{
    Console.WriteLine($"{title}{Attributes(document.Attributes)}");
    foreach (var statement in document.Statements)
    {
        Console.WriteLine($"  {statement.Name}: {statement.Value?.Type}{Attributes(statement.Attributes)}");
        if (statement.Value is { Type: AnvilValueType.Object } value)
            foreach (var (name, entry) in value.Entries())
                Console.WriteLine($"    {name} = {Text(entry)}");
    }
}

// A flag attribute has a null Value and prints as its bare key, so version=2 and draft render as "
// @[version=2, draft]"; an empty list adds nothing.
static string Attributes(IReadOnlyList<AnvilAttribute> attributes) => attributes.Count == 0 ? ""
    : " @[" + string.Join(", ", attributes.Select(a => a.Value is null ? a.Key : $"{a.Key}={a.Value}")) + "]";

// Numbers go through AsInt, so 2.9 prints as 2 and 3000000000 prints as empty text. A bool is
// lowercased because its text is "True" or "False".
static string Text(AnvlValue value) => value.Type switch
{
    AnvilValueType.String => $"\"{value.AsString()}\"",
    AnvilValueType.Numeric => $"{value.AsInt()}",
    AnvilValueType.Bool => $"{value.AsBool()}".ToLowerInvariant(),
    AnvilValueType.Array or AnvilValueType.Tuple =>
        $"{value.Type} of {value.Count}: " + string.Join(", ", Enumerable.Range(0, value.Count).Select(i => Text(value[i]!))),
    _ => $"{value.Type}",
};
