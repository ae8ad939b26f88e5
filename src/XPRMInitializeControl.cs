namespace Mosel
{
    /// <summary>
    /// I/O control codes: used to control serialization (see
    /// XPRM_INIT_SETIOCTRL), XPRMInitializationFrom, XPRMInitializationTo.
    /// </summary>
    public enum XPRMInitializeControl : int
    {
        /// <summary>Flush the serializer buffers to start a new data section. </summary>
        Flush = 0x7f,
        /// <summary>Skip the section to be exported</summary>
        Skip = 0,
        /// <summary>Start a new list for export</summary>
        OpenList = 1,
        /// <summary>Close a section opened with XPRM_INIT_OPEN_LIST </summary>
        CloseList = 2,
        /// <summary>Start an array of index labels.</summary>
        OpenIndices = 3,
        /// <summary>Close a section opened with XPRM_INIT_OPEN_INDICES. </summary>
        CloseIndices = 4
    }
}
