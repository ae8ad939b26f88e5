using System;

namespace Mosel
{
  public partial class XPRMArray
  {
    /// <summary>
    /// An initialised array takes its full type code (element type and storage bits) and its
    /// dimension from the engine; an uninitialised one keeps the element type it is given.
    /// </summary>
    internal XPRMArray(XPRMObject owner, XPRMVarType type, IntPtr arrref) :
      base(owner, arrref == IntPtr.Zero ? (int)type : DllImports.XPRMgetarrtype(arrref))
    {
      arrRef = arrref;
      dim = arrref == IntPtr.Zero ? 0 : DllImports.XPRMgetarrdim(arrref);
    }
  }
}
