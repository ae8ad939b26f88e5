/*
 * Enumerates the numeric result codes returned by running a model.
 */
namespace Mosel
{
    /// <summary>
    /// Result codes of running a model.
    /// </summary>
    public enum XPRMRunResult
    {

        /// <summary>
        /// Values are not contiguous: 2, 4 and 6 to 8 are skipped, and RT_STOP is 128.
        /// </summary>
        RT_OK = 0,
        RT_INSTR = 1,
        RT_MATHERR = 3,
        RT_UNKN_PF = 5,
        RT_UNKN_SYS = 9,
        RT_PROB = 10,
        RT_ERROR = 11,
        RT_EXIT = 12,
        RT_IOERR = 13,
        RT_BREAK = 14,
        RT_NIFCT = 15,
        RT_NULL = 16,
        RT_LICERR = 17,
        RT_STOP = 128
    }

}
