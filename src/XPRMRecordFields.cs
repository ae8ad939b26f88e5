using System;
using System.Collections;

namespace Mosel {
/// <summary>
/// Represents the set of fields of a record type. This
/// object extends <code>XPRMNamedObjectsList</code>, in order to provide
/// access to the individual fields of the structure
/// (<code>XPRMRecordField</code>).
/// </summary>

  public class XPRMRecordFields : XPRMNamedObjectsList {

    private XPRMModel model;
    private int type;

    internal XPRMRecordFields(XPRMModel model, int type) 
      :base(model){
      this.model=model;
      this.type=type;
    }

    /// <summary>
    /// Asks the engine for each field in turn; a zero handle starts the walk and a zero result ends
    /// it.
    /// </summary>
    internal override void PopulateList(IList lst){
      IntPtr it=IntPtr.Zero;
      string name;
      int fldtype;
      int num;

      while((it=DllImports.XPRMgetnextfield(model.Reference,it,type,out name,out fldtype,out num))!=IntPtr.Zero){
	// Each field keeps the model as owner, so fields outlive this list.
	lst.Add(new XPRMRecordField(model,name,num,fldtype));
      }

      // Keeps the model reachable until the native walk is finished, so its handle is not released
      // mid-loop.
      GC.KeepAlive(Model);
    }

    /// <summary>
    /// Fields are read-only; the setters exist only to hide the base indexers and always throw.
    /// </summary>
    public new virtual XPRMRecordField this[int i]{
      get{return (XPRMRecordField)(base[i]);}
      set {throw new NotSupportedException("Collection is read-only");}
      }

    public new virtual XPRMRecordField this[string i]{
      get{return (XPRMRecordField)(base[i]);}
      set {throw new NotSupportedException("Collection is read-only");}
      }
  }
}
