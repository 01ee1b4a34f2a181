/*
 * Binds the native anvil library for the managed wrappers. The library is loaded once from the
 * assembly's directory. Each exported table of function pointers is looked up by symbol name,
 * copied into a sequential struct, and each field is turned into a typed delegate. The top-level
 * table is bound in this class's static constructor, and each nested accessor class binds its own
 * table on first use, so a table the program never touches is never read. Wrappers pass raw
 * handles straight through, and text comes back through ReadString, which asks a native getter for
 * a length before filling a buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Anvil.Net;

// ------------------------------------------------------------------ P/Invoke

internal static class Anvil
{
    /// <summary>
    /// Kept as a bare name; the assembly-aware NativeLibrary.Load overload adds the platform's
    /// usual prefix and extension variations when probing.
    /// </summary>
    private const string LibName = "anvil";

    /// <summary>
    /// A field initializer runs before the static constructor body, so this handle exists before
    /// the constructor or any nested class calls ReadVtable. Only the executing assembly's
    /// directory is searched. If the library is not found there, the load throws, and the first use
    /// of Anvil surfaces that as a TypeInitializationException.
    /// </summary>
    private static readonly IntPtr LibHandle = NativeLibrary.Load(
        LibName,
        Assembly.GetExecutingAssembly(),
        DllImportSearchPath.AssemblyDirectory);

    // --- top-level vtable ---

    [StructLayout(LayoutKind.Sequential)]
    private struct AnvilRaw
    {
        /// <summary>
        /// Field order must match the slot order of the native table exactly.
        /// Marshal.PtrToStructure copies pointer-sized slots in sequence, so swapping two fields
        /// binds each delegate to the other's function. The same holds for every table struct
        /// below.
        /// </summary>
        public IntPtr load;
        public IntPtr load_buffer;
        public IntPtr dispose;
        public IntPtr has_errors;
        public IntPtr get_error;
        public IntPtr get_version;
        public IntPtr parse_value_fragment;
    }

    /// <summary>
    /// Looks up the exported data symbol and copies the table it points at into a managed struct,
    /// so later changes to the native table are not seen. A missing symbol makes GetExport throw.
    /// When a nested class calls this, reading LibHandle first runs Anvil's own initialisation.
    /// </summary>
    private static T ReadVtable<T>(string symbolName) where T : struct
    {
        var ptr = NativeLibrary.GetExport(LibHandle, symbolName);
        return Marshal.PtrToStructure<T>(ptr);
    }

    /// <summary>
    /// Wraps a raw function pointer in a delegate of the given type. The delegate's signature and
    /// calling convention must match the native function, because nothing here checks them.
    /// </summary>
    private static TDelegate Bind<TDelegate>(IntPtr functionPtr)
        where TDelegate : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(functionPtr);
    }

    // --- top-level delegates ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LoadDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string filepath);

    /// <summary>
    /// The string is marshalled as a temporary NUL-terminated UTF-8 copy that lasts for the call.
    /// The length argument carries its byte count without the terminator, as computed by the
    /// caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LoadBufferDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string source, UIntPtr length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DisposeDelegate(IntPtr doc);

    /// <summary>
    /// I1 makes the return a one-byte boolean; without it the marshaller would read a four-byte
    /// value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool HasErrorsDelegate(IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate AnvilErrorCode GetErrorCodeDelegate(IntPtr doc);

    /// <summary>
    /// Returns a pointer to text that GetVersion decodes as UTF-8 up to the first NUL byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetVersionDelegate();

    /// <summary>
    /// Same shape as LoadBuffer; the result is wrapped as an AnvilDocument, just like a loaded
    /// file.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ParseValueFragmentDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string text, UIntPtr length);

    // --- statement vtable ---

    [StructLayout(LayoutKind.Sequential)]
    private struct StatementRaw
    {
        /// <summary>
        /// The order here fixes which native slot each Statement accessor is bound to. The wrapper
        /// treats a zero value handle as no value.
        /// </summary>
        public IntPtr get_value;
        public IntPtr get_name;
        public IntPtr get_attribute_count;
        public IntPtr get_attribute;
        public IntPtr find_attribute;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr StmtGetValueDelegate(IntPtr stmt);

    /// <summary>
    /// ReadString calls this first with a null buffer and zero length to get the UTF-8 byte count,
    /// then again with a buffer and its capacity to receive the text. The other text getters below
    /// share this shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr StmtGetNameDelegate(IntPtr stmt, IntPtr buf, UIntPtr buflen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr StmtGetAttrCountDelegate(IntPtr stmt);

    /// <summary>
    /// AnvlStatement calls this for each index from zero up to the count returned by the count
    /// getter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr StmtGetAttrDelegate(IntPtr stmt, UIntPtr index);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr StmtFindAttrDelegate(
        IntPtr stmt,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    // --- value vtable ---

    [StructLayout(LayoutKind.Sequential)]
    private struct ValueRaw
    {
        /// <summary>
        /// Value table: a type tag, text, element and statement access by index, and statement
        /// lookup by key.
        /// </summary>
        public IntPtr get_type;
        public IntPtr get_text;
        public IntPtr get_count;
        public IntPtr get_element;
        public IntPtr get_statement;
        public IntPtr find_statement;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate AnvilValueType ValGetTypeDelegate(IntPtr val);

    /// <summary>
    /// Same size-query shape as the statement name getter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr ValGetTextDelegate(IntPtr val, IntPtr buf, UIntPtr buflen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr ValGetCountDelegate(IntPtr val);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ValGetElementDelegate(IntPtr val, UIntPtr index);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ValGetStatementDelegate(IntPtr val, UIntPtr index);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ValFindStatementDelegate(
        IntPtr val,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    // --- attribute vtable ---

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeRaw
    {
        /// <summary>
        /// Attribute table: key text and value text, both read with the size-query shape.
        /// </summary>
        public IntPtr get_key;
        public IntPtr get_value;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr AttrGetKeyDelegate(IntPtr attr, IntPtr buf, UIntPtr buflen);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr AttrGetValueDelegate(IntPtr attr, IntPtr buf, UIntPtr buflen);

    // --- document vtable ---

    [StructLayout(LayoutKind.Sequential)]
    private struct DocumentRaw
    {
        /// <summary>
        /// The get_statements and get_includes slots return iterator handles, which AnvilDocument
        /// releases through the matching iterator's dispose slot.
        /// </summary>
        public IntPtr get_attribute_count;
        public IntPtr get_attribute;
        public IntPtr find_attribute;
        public IntPtr find_statement;
        public IntPtr get_fragment_value;
        public IntPtr get_statements;
        public IntPtr get_includes;
        public IntPtr get_error;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr DocGetAttrCountDelegate(IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocGetAttrDelegate(IntPtr doc, UIntPtr index);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocFindAttrDelegate(
        IntPtr doc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocFindStatementDelegate(
        IntPtr doc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Returns a value handle or zero; zero becomes a null FragmentValue.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocGetFragmentValueDelegate(IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocGetStatementsDelegate(IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocGetIncludesDelegate(IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr DocGetErrorDelegate(IntPtr doc);

    // --- error vtable ---
    [StructLayout(LayoutKind.Sequential)]
    private struct ErrorRaw
    {
        /// <summary>
        /// Error table; line and column come back as native sizes and are narrowed to int by
        /// AnvilError.
        /// </summary>
        public IntPtr get_category;
        public IntPtr get_message;
        public IntPtr get_line;
        public IntPtr get_column;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate AnvilErrorCode ErrGetCategoryDelegate(IntPtr err);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr ErrGetMessageDelegate(IntPtr err, IntPtr buf, UIntPtr buflen);

    /// <summary>
    /// Line and column are pointer-sized unsigned counts.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr ErrGetLineDelegate(IntPtr err);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr ErrGetColumnDelegate(IntPtr err);

    // --- iterators vtable ---
    [StructLayout(LayoutKind.Sequential)]
    private struct StatementIteratorRaw
    {
        /// <summary>
        /// Iterator table: next advances and hands out the current statement handle, and dispose
        /// releases the iterator.
        /// </summary>
        public IntPtr next;
        public IntPtr dispose;
    }

    /// <summary>
    /// Returns false when the iterator is exhausted; the wrapper's loop uses the out handle only
    /// after a true return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool StmtIterNextDelegate(IntPtr it, out IntPtr outStmt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StmtIterDisposeDelegate(IntPtr it);

    [StructLayout(LayoutKind.Sequential)]
    private struct DocumentIteratorRaw
    {
        /// <summary>
        /// Same two-slot layout as the statement iterator, but next yields document handles.
        /// </summary>
        public IntPtr next;
        public IntPtr dispose;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool DocIterNextDelegate(IntPtr it, out IntPtr outDoc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DocIterDisposeDelegate(IntPtr it);

    // --- bound delegates ---
    private static readonly LoadDelegate _load;
    /// <summary>
    /// Bound once in the static constructor and reused for every call.
    /// </summary>
    private static readonly LoadBufferDelegate _loadBuffer;
    private static readonly DisposeDelegate _dispose;
    private static readonly HasErrorsDelegate _hasErrors;
    private static readonly GetErrorCodeDelegate _getError;
    private static readonly GetVersionDelegate _getVersion;
    private static readonly ParseValueFragmentDelegate _parseValueFragment;

    /// <summary>
    /// Reads the table exported as "Anvil" and binds all seven slots. Any failure here, such as a
    /// missing export or a zero slot that GetDelegateForFunctionPointer rejects, makes every later
    /// use of Anvil or its nested classes throw TypeInitializationException.
    /// </summary>
    static Anvil()
    {
        // Read the top-level vtable
        var raw = ReadVtable<AnvilRaw>("Anvil");

        _load = Bind<LoadDelegate>(raw.load);
        _loadBuffer = Bind<LoadBufferDelegate>(raw.load_buffer);
        _dispose = Bind<DisposeDelegate>(raw.dispose);
        _hasErrors = Bind<HasErrorsDelegate>(raw.has_errors);
        _getError = Bind<GetErrorCodeDelegate>(raw.get_error);
        _getVersion = Bind<GetVersionDelegate>(raw.get_version);
        _parseValueFragment = Bind<ParseValueFragmentDelegate>(raw.parse_value_fragment);
    }

    /// <summary>
    /// Thin pass-throughs: handles and indexes reach native code unchecked. nuint is UIntPtr under
    /// another name, so no conversion happens.
    /// </summary>
    internal static IntPtr Load(string filepath) => _load(filepath);
    internal static IntPtr LoadBuffer(string source, nuint length) => _loadBuffer(source, length);
    internal static void Dispose(IntPtr doc) => _dispose(doc);
    internal static bool HasErrors(IntPtr doc) => _hasErrors(doc);
    internal static AnvilErrorCode GetError(IntPtr doc) => _getError(doc);
    internal static IntPtr ParseValueFragment(string text, nuint length) => _parseValueFragment(text, length);

    /// <summary>
    /// A zero pointer decodes to null, which becomes an empty string.
    /// </summary>
    internal static string GetVersion()
        => Marshal.PtrToStringUTF8(_getVersion()) ?? string.Empty;

    /// <summary>
    /// Runs a native text accessor twice under the size-query convention: first with a zero buffer
    /// for the UTF-8 length, then with a buffer one byte longer for the terminating NUL.
    /// </summary>
    internal static string ReadString(Func<IntPtr, nuint, nuint> read)
    {
        // For a native string "hello" the first call returns 5, the buffer gets 6 bytes, the
        // second call fills it, and exactly 5 bytes are decoded, so a trailing NUL never reaches
        // the result. A reported length of zero returns an empty string without allocating.
        var length = read(IntPtr.Zero, 0);
        if (length == 0) return string.Empty;
        // The checked conversions throw OverflowException instead of wrapping when the reported
        // length does not fit the target type.
        var buf = Marshal.AllocHGlobal(checked((nint)(length + 1)));
        try
        {
            // Decoding uses the length from the first call, not this call's return value. The
            // finally frees the unmanaged buffer even when decoding throws.
            read(buf, length + 1);
            return Marshal.PtrToStringUTF8(buf, checked((int)length));
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // ------------------------------------------------------------------ Document accessors ---

    internal static class Document
    {
        private static readonly DocGetAttrCountDelegate _getAttributeCount;
        private static readonly DocGetAttrDelegate _getAttribute;
        private static readonly DocFindAttrDelegate _findAttribute;
        private static readonly DocFindStatementDelegate _findStatement;
        private static readonly DocGetFragmentValueDelegate _getFragmentValue;
        private static readonly DocGetStatementsDelegate _getStatements;
        private static readonly DocGetIncludesDelegate _getIncludes;
        private static readonly DocGetErrorDelegate _getError;

        /// <summary>
        /// Binds the table exported as "Document" on first use of this class; the eight accessors
        /// below forward to it.
        /// </summary>
        static Document()
        {
            var raw = ReadVtable<DocumentRaw>("Document");
            _getAttributeCount = Bind<DocGetAttrCountDelegate>(raw.get_attribute_count);
            _getAttribute = Bind<DocGetAttrDelegate>(raw.get_attribute);
            _findAttribute = Bind<DocFindAttrDelegate>(raw.find_attribute);
            _findStatement = Bind<DocFindStatementDelegate>(raw.find_statement);
            _getFragmentValue = Bind<DocGetFragmentValueDelegate>(raw.get_fragment_value);
            _getStatements = Bind<DocGetStatementsDelegate>(raw.get_statements);
            _getIncludes = Bind<DocGetIncludesDelegate>(raw.get_includes);
            _getError = Bind<DocGetErrorDelegate>(raw.get_error);
        }

        /// <summary>
        /// Index accessors expect an index below the matching count; no range check happens on this
        /// side.
        /// </summary>
        internal static nuint GetAttributeCount(IntPtr doc) => _getAttributeCount(doc);
        internal static IntPtr GetAttribute(IntPtr doc, nuint index) => _getAttribute(doc, index);
        internal static IntPtr FindAttribute(IntPtr doc, string key) => _findAttribute(doc, key);
        internal static IntPtr FindStatement(IntPtr doc, string name) => _findStatement(doc, name);
        internal static IntPtr GetFragmentValue(IntPtr doc) => _getFragmentValue(doc);
        internal static IntPtr GetStatements(IntPtr doc) => _getStatements(doc);
        internal static IntPtr GetIncludes(IntPtr doc) => _getIncludes(doc);
        internal static IntPtr GetError(IntPtr doc) => _getError(doc);
    }

    // ------------------------------------------------------------------ Statement accessors ---

    internal static class Statement
    {
        private static readonly StmtGetValueDelegate _getValue;
        private static readonly StmtGetNameDelegate _getName;
        private static readonly StmtGetAttrCountDelegate _getAttributeCount;
        private static readonly StmtGetAttrDelegate _getAttribute;
        private static readonly StmtFindAttrDelegate _findAttribute;

        static Statement()
        {
            // Binds the "Statement" table on first use of this class.
            var raw = ReadVtable<StatementRaw>("Statement");
            _getValue = Bind<StmtGetValueDelegate>(raw.get_value);
            _getName = Bind<StmtGetNameDelegate>(raw.get_name);
            _getAttributeCount = Bind<StmtGetAttrCountDelegate>(raw.get_attribute_count);
            _getAttribute = Bind<StmtGetAttrDelegate>(raw.get_attribute);
            _findAttribute = Bind<StmtFindAttrDelegate>(raw.find_attribute);
        }

        internal static IntPtr GetValue(IntPtr stmt) => _getValue(stmt);
        /// <summary>
        /// Size-query text getter, driven by ReadString through a lambda.
        /// </summary>
        internal static nuint GetName(IntPtr stmt, IntPtr buf, nuint buflen)
            => _getName(stmt, buf, buflen);
        internal static nuint GetAttributeCount(IntPtr stmt) => _getAttributeCount(stmt);
        internal static IntPtr GetAttribute(IntPtr stmt, nuint index) => _getAttribute(stmt, index);
        internal static IntPtr FindAttribute(IntPtr stmt, string key) => _findAttribute(stmt, key);
    }

    // ------------------------------------------------------------------ Value accessors ---

    internal static class Value
    {
        private static readonly ValGetTypeDelegate _getType;
        private static readonly ValGetTextDelegate _getText;
        private static readonly ValGetCountDelegate _getCount;
        private static readonly ValGetElementDelegate _getElement;
        private static readonly ValGetStatementDelegate _getStatement;
        private static readonly ValFindStatementDelegate _findStatement;

        static Value()
        {
            // Binds the "Value" table on first use of this class.
            var raw = ReadVtable<ValueRaw>("Value");
            _getType = Bind<ValGetTypeDelegate>(raw.get_type);
            _getText = Bind<ValGetTextDelegate>(raw.get_text);
            _getCount = Bind<ValGetCountDelegate>(raw.get_count);
            _getElement = Bind<ValGetElementDelegate>(raw.get_element);
            _getStatement = Bind<ValGetStatementDelegate>(raw.get_statement);
            _findStatement = Bind<ValFindStatementDelegate>(raw.find_statement);
        }

        /// <summary>
        /// A static overload that takes a handle; it is unrelated to object.GetType.
        /// </summary>
        internal static AnvilValueType GetType(IntPtr val) => _getType(val);
        internal static nuint GetText(IntPtr val, IntPtr buf, nuint buflen)
            => _getText(val, buf, buflen);
        internal static nuint GetCount(IntPtr val) => _getCount(val);
        internal static IntPtr GetElement(IntPtr val, nuint index) => _getElement(val, index);
        internal static IntPtr GetStatement(IntPtr val, nuint index) => _getStatement(val, index);
        internal static IntPtr FindStatement(IntPtr val, string key) => _findStatement(val, key);
    }

    // ------------------------------------------------------------------ Attribute accessors ---

    internal static class Attribute
    {
        private static readonly AttrGetKeyDelegate _getKey;
        private static readonly AttrGetValueDelegate _getValue;

        static Attribute()
        {
            // Binds the "Attribute" table on first use of this class.
            var raw = ReadVtable<AttributeRaw>("Attribute");
            _getKey = Bind<AttrGetKeyDelegate>(raw.get_key);
            _getValue = Bind<AttrGetValueDelegate>(raw.get_value);
        }

        internal static nuint GetKey(IntPtr attr, IntPtr buf, nuint buflen)
            => _getKey(attr, buf, buflen);
        internal static nuint GetValue(IntPtr attr, IntPtr buf, nuint buflen)
            => _getValue(attr, buf, buflen);
    }

    // ------------------------------------------------------------------ Error accessors ---

    internal static class Error
    {
        private static readonly ErrGetCategoryDelegate _getCategory;
        private static readonly ErrGetMessageDelegate _getMessage;
        private static readonly ErrGetLineDelegate _getLine;
        private static readonly ErrGetColumnDelegate _getColumn;

        static Error()
        {
            // Binds the "Error" table on first use of this class.
            var raw = ReadVtable<ErrorRaw>("Error");
            _getCategory = Bind<ErrGetCategoryDelegate>(raw.get_category);
            _getMessage = Bind<ErrGetMessageDelegate>(raw.get_message);
            _getLine = Bind<ErrGetLineDelegate>(raw.get_line);
            _getColumn = Bind<ErrGetColumnDelegate>(raw.get_column);
        }

        internal static AnvilErrorCode GetCategory(IntPtr err) => _getCategory(err);
        internal static nuint GetMessage(IntPtr err, IntPtr buf, nuint buflen)
            => _getMessage(err, buf, buflen);
        internal static nuint GetLine(IntPtr err) => _getLine(err);
        internal static nuint GetColumn(IntPtr err) => _getColumn(err);
    }

    // ------------------------------------------------------------------ Iterator accessors ---

    internal static class StatementIterator
    {
        private static readonly StmtIterNextDelegate _next;
        private static readonly StmtIterDisposeDelegate _dispose;

        static StatementIterator()
        {
            // Binds the "StatementIterator" table on first use of this class.
            var raw = ReadVtable<StatementIteratorRaw>("StatementIterator");
            _next = Bind<StmtIterNextDelegate>(raw.next);
            _dispose = Bind<StmtIterDisposeDelegate>(raw.dispose);
        }

        /// <summary>
        /// AnvilDocument drives this in a while loop that stops on false, then disposes the
        /// iterator.
        /// </summary>
        internal static bool Next(IntPtr it, out IntPtr outStmt) => _next(it, out outStmt);
        internal static void Dispose(IntPtr it) => _dispose(it);
    }

    internal static class DocumentIterator
    {
        private static readonly DocIterNextDelegate _next;
        private static readonly DocIterDisposeDelegate _dispose;

        static DocumentIterator()
        {
            // Binds the "DocumentIterator" table on first use of this class.
            var raw = ReadVtable<DocumentIteratorRaw>("DocumentIterator");
            _next = Bind<DocIterNextDelegate>(raw.next);
            _dispose = Bind<DocIterDisposeDelegate>(raw.dispose);
        }

        internal static bool Next(IntPtr it, out IntPtr outDoc) => _next(it, out outDoc);
        internal static void Dispose(IntPtr it) => _dispose(it);
    }
}
