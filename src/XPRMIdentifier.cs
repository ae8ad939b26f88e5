namespace Mosel
{
    /// <summary>
    /// Common interface to every identifier of a model: a named, typed object.
    /// </summary>
    public interface XPRMIdentifier : XPRMNamed, XPRMObject, XPRMTyped
    {
    }
}
