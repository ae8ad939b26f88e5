namespace Mosel
{
    /// <summary>
    /// Interface for objects that are called when a model is being debugged.
    /// </summary>
    public interface XPRMDebugger
    {
        /// <summary>
        /// Called by the debugger with the current run state and location;
        /// returns the location at which execution is to continue.
        /// </summary>
        XPRMLocation Debug(XPRMRunResult vmstat, XPRMLocation loc);
    }
}
