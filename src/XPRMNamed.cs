namespace Mosel
{
    /// <summary>
    /// Common interface to all named objects.
    /// </summary>
    public interface XPRMNamed
    {
        /// <summary>
        /// The symbolic name of the object.
        /// </summary>
        string Name { get; }
    }




    /// <summary>
    /// Common interface to most objects (only XPRM and XPRMModel are special cases).
    /// </summary>
    public interface XPRMObject
    {
        /// <summary>
        /// The owner of the object.
        /// </summary>
        XPRMObject Owner { get; }

        /// <summary>
        /// The model within which the object resides.
        /// </summary>
        XPRMModel Model { get; }
    }
}
