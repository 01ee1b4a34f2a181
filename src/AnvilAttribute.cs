/*
 * Reads a key and a possibly absent value from a native attribute handle on each access.
 */
using System;

namespace Anvil.Net;

public sealed class AnvilAttribute
{
    private readonly IntPtr _handle;

    internal AnvilAttribute(IntPtr handle) => _handle = handle;

    public string Key => Anvil.ReadString((buf, len) => Anvil.Attribute.GetKey(_handle, buf, len));

    public string? Value
    {
        get
        {
            var size = Anvil.Attribute.GetValue(_handle, IntPtr.Zero, 0); // size query to check null
            // A reported size of zero yields null, so an empty value and a missing value both come
            // back as null.
            return size != 0 ? Anvil.ReadString((buf, len) => Anvil.Attribute.GetValue(_handle, buf, len)) : null;
        }
    }
}
