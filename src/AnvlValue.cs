using System;
using System.Collections.Generic;

namespace Anvil.Net;

/// <summary>
/// Typed access to an immutable AnvilValue tree
/// (Null/Bool/Numeric/String/Blob/Identifier/Array/Tuple/Object), backed by
/// native handles.
/// </summary>
public sealed class AnvlValue
{
    private readonly nint _handle;
    private Dictionary<string, AnvlStatement?>? _fieldCache;

    internal AnvlValue(nint handle) => _handle = handle;

    public AnvilValueType Type => Anvil.Value.GetType(_handle);

    /// <summary>
    /// checked throws OverflowException if the native count exceeds int.MaxValue instead of
    /// wrapping to a negative count.
    /// </summary>
    public int Count => checked((int)Anvil.Value.GetCount(_handle));

    /// <summary>Array element / tuple element at a 0-based index.</summary>
    public AnvlValue? this[int index]
    {
        get
        {
            // A negative index throws OverflowException on the checked cast; a zero handle from
            // the native side becomes null.
            nint h = Anvil.Value.GetElement(_handle, checked((nuint)index));
            return h == 0 ? null : new AnvlValue(h);
        }
    }

    /// <summary>Object field by name; null if missing.</summary>
    public AnvlValue? this[string key] => FindFieldStatement(key)?.Value;

    public bool Has(string key) => FindFieldStatement(key) is not null;

    /// <summary>All (key, value) pairs of an object.</summary>
    public IEnumerable<KeyValuePair<string, AnvlValue>> Entries()
    {
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            // Statements with a zero handle or no value are skipped, so fewer than Count pairs can
            // be yielded.
            nint stmtHandle = Anvil.Value.GetStatement(_handle, (nuint)i);
            if (stmtHandle == 0)
            {
                continue;
            }
            var statement = new AnvlStatement(stmtHandle);
            if (statement.Value is { } value)
            {
                yield return new KeyValuePair<string, AnvlValue>(statement.Name, value);
            }
        }
    }

    /// <summary>String payload, or null if this isn't a string.</summary>
    public string? AsString() => Type == AnvilValueType.String ? GetText() : null;

    /// <summary>Boolean value; null if this isn't a bool.</summary>
    public bool? AsBool()
    {
        if (Type != AnvilValueType.Bool)
        {
            return null;
        }
        string text = GetText();
        // Only the exact text "true" gives true; any other bool text gives false.
        return text == "true";
    }

    /// <summary>Integer value (truncated); null if not numeric, unparsable or beyond the int range.</summary>
    public int? AsInt()
    {
        if (Type != AnvilValueType.Numeric)
        {
            return null;
        }
        string text = GetText();
        // Invariant culture keeps "1.5" parsing the same under any locale; a value such as 2.9
        // truncates to 2 and -2.9 to -2; a value such as three billion gives null, as a bare cast
        // would clamp it to int.MaxValue.
        return double.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double parsed)
            && Math.Truncate(parsed) is >= int.MinValue and <= int.MaxValue
            ? (int)Math.Truncate(parsed)
            : null;
    }

    // ---- internals ----

    private string GetText() => Anvil.ReadString(
        (buf, len) => Anvil.Value.GetText(_handle, buf, len));

    private AnvlStatement? FindFieldStatement(string key)
    {
        // Misses are cached as null too, so a missing key is looked up natively only once per
        // instance; this relies on the tree being immutable.
        _fieldCache ??= new();
        if (_fieldCache.TryGetValue(key, out AnvlStatement? cached))
        {
            return cached;
        }
        nint ptr = Anvil.Value.FindStatement(_handle, key);
        var statement = ptr == 0 ? null : new AnvlStatement(ptr);
        _fieldCache[key] = statement;
        return statement;
    }
}
