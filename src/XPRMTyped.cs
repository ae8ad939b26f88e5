namespace Mosel
{
    /// <summary>
    /// Common interface for all typed objects.
    /// </summary>
    public interface XPRMTyped
    {
        /// <summary>
        /// The type number according to Mosel's internal type numbering.
        /// </summary>
        int Type { get; }
        
        /// <summary>
        /// The XPRMVarType of the type (character encoding of builtin types,
        /// and RECORD, PROBINST and REFERENCE for derived types, and UNTYPED
        /// for types that do not have a value structure.)
        /// </summary>
        XPRMVarType TypeCode { get; }
        
        /// <summary>
        /// The declaration name of the type.
        /// </summary>
        string TypeName { get; }
        
        /// <summary>
        /// The XPRMVarStruct of the type (in your code you need to test
        /// with the bitwise 'and' operator.)
        /// </summary>
        XPRMVarStruct StructCode { get; }
        
        /// <summary>
        /// The type declaration including the structure (e.g. SET, LIST OF integer, etc.)
        /// </summary>
        string StructName { get; }
    }
}
