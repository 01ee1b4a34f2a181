/*
 * Reads the category, message and position of a native error handle each time a property is read.
 */
using System;

namespace Anvil.Net;

public sealed class AnvilError
{
    private readonly IntPtr _handle;

    internal AnvilError(IntPtr handle) => _handle = handle;

    public AnvilErrorCode Category => Anvil.Error.GetCategory(_handle);

    public string Message => Anvil.ReadString((buf, len) => Anvil.Error.GetMessage(_handle, buf, len));

    /// <summary>
    /// Throws OverflowException if the native line exceeds int.MaxValue.
    /// </summary>
    public int Line => checked((int)Anvil.Error.GetLine(_handle));

    public int Column => checked((int)Anvil.Error.GetColumn(_handle));
}
