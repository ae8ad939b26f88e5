using System;
using System.Collections;
namespace Mosel
{
  /// <summary>
  /// This class represents the collection of files required by a Mosel model. These include the
  /// names of .dso files and files included by the model. See "Packages - Extensibility and
  /// Interfaces" in the Mosel Language Reference.
  /// </summary>
  public class XPRMRequirements : XPRMNamedObjectsList
  {
    XPRMModel model;
    
    /// <summary>
    /// Construct a collection of model requirements for the specified model.
    /// </summary>
    /// <param name="model">The model to fetch the requirements of.</param>
    public XPRMRequirements(XPRMModel model): base(model)
    {
      this.model = model;
    }
    #region XPRMObjectsList Members

    /// <summary>
    /// Walks the requirements from a zero cursor until the native call returns zero, adding each
    /// one the model can resolve by name.
    /// </summary>
    internal override void PopulateList(System.Collections.IList lst)
    {
      IntPtr nextRef=IntPtr.Zero;
      string reqName;
      int typ;
      IntPtr info;
      // Only the requirement name is used; the type and info values are read and discarded.
      while ((nextRef = DllImports.XPRMgetnextreq(model.Reference, nextRef, out reqName, out typ, out info)) != IntPtr.Zero)
      {
        lst.Add(model.FindIdentifier(reqName));
      }
      GC.KeepAlive(model);
    }

    #endregion
  }
}
