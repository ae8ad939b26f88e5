namespace Mosel
{
    /// <summary>
    /// Callback used when initializing Mosel data from an application.
    /// </summary>
    public delegate bool XPRMInitializationFrom(XPRMInitializeContext ictx, string label, XPRMTyped type);

    /// <summary>
    /// Callback used when Mosel data is passed to an application.
    /// </summary>
    public delegate bool XPRMInitializationTo(string label, XPRMValue value);
}
