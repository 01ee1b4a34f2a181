/*
 * Holds one native document handle and exposes its contents as managed objects. The factories
 * return null when native loading yields a zero handle; a document that is returned may still
 * carry parse errors, reported by HasErrors, ErrorCategory and Error. Statements, attributes and
 * errors are lightweight wrappers over handles taken from this document, and they do no disposed
 * check of their own, while the document's own members throw once Dispose has run. Statements and
 * Includes stream from native iterators.
 */
using System;
using System.Collections.Generic;

namespace Anvil.Net;

public sealed class AnvilDocument : IDisposable
{
    private IntPtr _handle;
    private bool _disposed;

    /// <summary>
    /// Private, so instances come only from the factories or from Includes.
    /// </summary>
    private AnvilDocument(IntPtr handle) => _handle = handle;

    // ------------------------------------------------------------------ Library version

    public static string GetVersion() => Anvil.GetVersion();

    // ------------------------------------------------------------------ Factories

    public static AnvilDocument? Load(string filePath)
    {
        var handle = Anvil.Load(filePath);
        return handle == IntPtr.Zero ? null : new AnvilDocument(handle);
    }

    public static AnvilDocument? LoadBuffer(string source)
    {
        // The length is the UTF-8 byte count, which matches the marshalled copy without its
        // terminator. For "héllo" that is 6 bytes for 5 characters.
        nuint length = (nuint)System.Text.Encoding.UTF8.GetByteCount(source);
        var handle = Anvil.LoadBuffer(source, length);
        return handle == IntPtr.Zero ? null : new AnvilDocument(handle);
    }

    public static AnvilDocument? ParseValueFragment(string text)
    {
        nuint length = (nuint)System.Text.Encoding.UTF8.GetByteCount(text);
        var handle = Anvil.ParseValueFragment(text, length);
        return handle == IntPtr.Zero ? null : new AnvilDocument(handle);
    }

    // ------------------------------------------------------------------ Errors

    public bool HasErrors
    {
        get { ThrowIfDisposed(); return Anvil.HasErrors(_handle); }
    }

    public AnvilErrorCode ErrorCategory
    {
        get { ThrowIfDisposed(); return Anvil.GetError(_handle); }
    }

    public AnvilError? Error
    {
        get
        {
            ThrowIfDisposed();
            var handle = Anvil.Document.GetError(_handle);
            return handle == IntPtr.Zero ? null : new AnvilError(handle);
        }
    }

    // ------------------------------------------------------------------ Fragment value

    public AnvlValue? FragmentValue
    {
        get
        {
            ThrowIfDisposed();
            var handle = Anvil.Document.GetFragmentValue(_handle);
            return handle == IntPtr.Zero ? null : new AnvlValue(handle);
        }
    }

    // ------------------------------------------------------------------ Statements

    public AnvlStatement? FindStatement(string name)
    {
        ThrowIfDisposed();
        var handle = Anvil.Document.FindStatement(_handle, name);
        return handle == IntPtr.Zero ? null : new AnvlStatement(handle);
    }

    /// <summary>
    /// Returns null when no statement has that name or when the statement has no value.
    /// </summary>
    public AnvlValue? FindValue(string name) => FindStatement(name)?.Value;

    public IEnumerable<AnvlStatement> Statements
    {
        get
        {
            // Because this is an iterator, the disposed check and the native call run on the first
            // MoveNext, not when the property is read. The finally runs when the loop ends or when
            // the enumerator is disposed early, as foreach does, and releases the native iterator.
            ThrowIfDisposed();
            var it = Anvil.Document.GetStatements(_handle);
            if (it == IntPtr.Zero) yield break;
            try
            {
                while (Anvil.StatementIterator.Next(it, out var stmtHandle))
                    yield return new AnvlStatement(stmtHandle);
            }
            finally { Anvil.StatementIterator.Dispose(it); }
        }
    }
    // ------------------------------------------------------------------ Includes
    public IEnumerable<AnvilDocument> Includes
    {
        get
        {
            ThrowIfDisposed();
            var it = Anvil.Document.GetIncludes(_handle);
            if (it == IntPtr.Zero) yield break;
            try
            {
                // Each included document is a full AnvilDocument; disposing it calls the native
                // dispose on that handle.
                while (Anvil.DocumentIterator.Next(it, out var docHandle))
                    yield return new AnvilDocument(docHandle);
            }
            finally { Anvil.DocumentIterator.Dispose(it); }
        }
    }

    // ------------------------------------------------------------------ Attributes

    public IReadOnlyList<AnvilAttribute> Attributes
    {
        get
        {
            ThrowIfDisposed();
            // The list is rebuilt on every read, unlike the cached list on statements. A count
            // above int.MaxValue throws OverflowException.
            var count = checked((int)Anvil.Document.GetAttributeCount(_handle));
            var result = new AnvilAttribute[count];
            for (int i = 0; i < count; i++)
                result[i] = new AnvilAttribute(Anvil.Document.GetAttribute(_handle, (nuint)i));
            return result;
        }
    }

    public AnvilAttribute? FindAttribute(string key)
    {
        ThrowIfDisposed();
        var handle = Anvil.Document.FindAttribute(_handle, key);
        return handle == IntPtr.Zero ? null : new AnvilAttribute(handle);
    }

    // ------------------------------------------------------------------ Dispose

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        // Repeated calls do nothing. Clearing the handle and setting the flag makes every guarded
        // member throw ObjectDisposedException afterwards.
        if (_disposed) return;
        Anvil.Dispose(_handle);
        _handle = IntPtr.Zero;
        _disposed = true;
    }
}
