namespace Mosel
{
    /// <summary>
    /// Properties of a type that XPRMgettypeprop returns.
    /// </summary>
    internal enum XPRMTypeProperty
    {
        /// <summary>The type code that a user type stands for (its expansion).</summary>
        BASIC_TYPE = 2
    }
}
