namespace Mosel
{
    /// <summary>
    /// Reasons for which compiling a Mosel source file can fail.
    /// </summary>
    public enum XPRMCompileErrorCode : int
    {
        /// <summary>The source could not be parsed.</summary>
        PARSING_FAILED = 1,
        /// <summary>The source could not be compiled.</summary>
        COMPILATION_FAILED = 2,
        /// <summary>The BIM file could not be written.</summary>
        WRITING_BIM_FAILED = 3
    }
}
