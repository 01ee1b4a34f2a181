/*
 * Declares numbered error codes and the value-type tags that AnvlValue reports through its Type
 * property.
 */
namespace Anvil.Net;

public enum AnvilErrorCode
{
    /// <summary>
    /// Zero means success.
    /// </summary>
    Ok = 0,
    Io = 1,
    Header = 2,
    Include = 3,
    Syntax = 4,
    Resolve = 5,
    Memory = 6,
    InvalidArgument = 7,
}

public enum AnvilValueType
{
    Null = 0,
    Bool = 1,
    Numeric = 2,
    String = 3,
    Blob = 4,
    Identifier = 5,
    Array = 6,
    Tuple = 7,
    Object = 8,
}
