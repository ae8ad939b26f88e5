namespace Mosel
{
    /// <summary>
    /// Provides constants for values returned by various Optimizer functions
    /// to indicate its status.
    /// </summary>
    public enum XPRMProblemStatus
    {
        /// <summary>A solution is available.</summary>
        PB_SOLUTION = 1,
        /// <summary>A solution is available, and it is providing a proof.</summary>
        PB_OPTIMAL = 2,
        /// <summary>An interruption occurred in solving.</summary>
        PB_UNFINISHED = (1 << 2),
        /// <summary>The problem has been proved to be infeasible.</summary>
        PB_INFEASIBLE = ((1 << 2) + (1 << 1)),
        /// <summary>The problem is unbounded.</summary>
        PB_UNBOUNDED = (1 << 3),
        /// <summary>Some other case has occurred.</summary>
        PB_OTHER = ((1 << 3) + (1 << 1)),
        /// <summary>The problem has been modified since last solve.</summary>
        PB_MODIFIED = 16,
        /// <summary>The objective function has been modified since the last solve.</summary>
        PB_OBJ_MODIFIED = 32
    }
}
