/*
 * Holds a native value struct; the referenced variant stores a Mosel reference in it and releases
 * that reference when disposed or finalized.
 */
using System;

namespace Mosel {
  internal class XPRMtypeval : IDisposable {
    public DllImports.XPRMalltypes valStruct;
    public XPRMtypeval(){
    }
    ~XPRMtypeval(){Dispose();}

    public virtual void Dispose(){
    }
  }

  internal class XPRMtypeval_referenced : XPRMtypeval {
    public int type;
    public IntPtr ctx;
    public IntPtr reference;

    public XPRMtypeval_referenced(IntPtr ctx, int type, IntPtr reference){
      this.ctx=ctx;
      this.type=type;
      this.reference=reference;
      valStruct.moselref=reference;
    }

    public override void Dispose(){
      if(reference!=IntPtr.Zero) {
	// Clearing the field first makes any later Dispose call, such as the finalizer's, do nothing.
	IntPtr refer=reference;
	reference=IntPtr.Zero;
	DllImports.XPRMnifct_delref(ctx,type,refer);
      }
    }
  }
}
