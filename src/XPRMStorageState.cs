namespace Mosel
{
    /// <summary>
    /// Storage state flags.
    /// <remarks>
    /// These constants are used internally, but are documented nevertheless to
    /// help debugging applications using Mosel and .NET. 
    /// </remarks>
    /// </summary>
    [System.Flags]
    internal enum XPRMStorageState
    {
        /// <summary>group is fixed</summary>
        GRP_FIX = 0x0,
        /// <summary>group is dynamic</summary>
        GRP_DYN = 0x20000,
        /// <summary>group is range</summary>
        GRP_RNG = 0x0,
        /// <summary>group is general</summary>
        GRP_GEN = 0x40000,
        /// <summary>array is dense</summary>
        ARR_DENSE = 0x0,
        /// <summary>array is sparse</summary>
        ARR_SPARSE = 0x60000
    }
}
