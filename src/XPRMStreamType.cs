namespace Mosel
{
    /// <summary>
    /// Stream types: used by setdefstream, storage input and output configuration.
    /// </summary>
    public enum XPRMStreamType
    {
          /// <summary>Input stream </summary>
          F_INPUT = 0x0,
          /// <summary>Output stream </summary>
          F_OUTPUT = 0x02,
          /// <summary>line-buffered output stream. </summary>
          F_OUTPUT_LINEBUF = 0x12,
          /// <summary>Error stream </summary>
          F_ERROR = 0x8
    }
}
