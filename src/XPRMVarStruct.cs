namespace Mosel
{
    /// <summary>
    /// Structure types: used in Mosel's internal type structure.
    /// </summary>
    public enum XPRMVarStruct
    {
        /// <summary>Primitive type.</summary>
        CONST = 0x0,
        /// <summary>No structure: a plain value (same bits as CONST).</summary>
        NONE = 0x0,
        /// <summary>Reference.</summary>
        REF = (1<<12),
        /// <summary>Array.</summary>
        ARRAY = (2<<12),
        /// <summary>Set.</summary>
        SET = (3<<12),
        /// <summary>List.</summary>
        LIST = (4<<12),
        /// <summary>Process type (subroutine).</summary>
        PROC = (5<<12),
        /// <summary>Memory type.</summary>
        MEM = (7<<12),
        /// <summary>Untyped object.</summary>
        UTYP = (8<<12),
        /// <summary>Ntype object.</summary>
        NTYP = (9<<12),
        /// <summary>Record.</summary>
        REC = (10<<12),
        /// <summary>Problem instance.</summary>
        PROB = (11<<12)
    }
}
