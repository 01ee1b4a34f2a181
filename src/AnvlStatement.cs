/*
 * Wraps a native statement handle. The name and value are read anew on each access, while the
 * attribute list is fetched once and kept.
 */
using System;
using System.Collections.Generic;

namespace Anvil.Net;

public sealed class AnvlStatement
{
    private readonly IntPtr _handle;
    private IReadOnlyList<AnvilAttribute>? _attributes;

    internal AnvlStatement(IntPtr handle) => _handle = handle;

    public string Name => Anvil.ReadString((buf, len) => Anvil.Statement.GetName(_handle, buf, len));

    public AnvlValue? Value
    {
        get
        {
            var valHandle = Anvil.Statement.GetValue(_handle);
            return valHandle == IntPtr.Zero ? null : new AnvlValue(valHandle);
        }
    }

    /// <summary>
    /// Filled on first read and reused afterwards, so later native changes to the attributes are
    /// not reflected.
    /// </summary>
    public IReadOnlyList<AnvilAttribute> Attributes =>
        _attributes ??= ReadAttributes();

    private IReadOnlyList<AnvilAttribute> ReadAttributes()
    {
        // A count above int.MaxValue throws OverflowException; a count of zero gives an empty
        // array.
        var count = checked((int)Anvil.Statement.GetAttributeCount(_handle));
        var result = new AnvilAttribute[count];
        for (int i = 0; i < count; i++)
            result[i] = new AnvilAttribute(Anvil.Statement.GetAttribute(_handle, (nuint)i));
        return result;
    }

    public AnvilAttribute? FindAttribute(string key)
    {
        var handle = Anvil.Statement.FindAttribute(_handle, key);
        return handle == IntPtr.Zero ? null : new AnvilAttribute(handle);
    }
}
