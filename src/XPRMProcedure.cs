using System;
namespace Mosel
{
  /// <summary>
  /// Class representing a Mosel procedure or function.
  /// </summary>
  public sealed class XPRMProcedure : XPRMTypedIdentifier
  {
    private XPRMModule dso;
    private IntPtr procRef;
    private IntPtr nextProcRef;
    private string partyp; // short type codes of parameters
    private string typename; // user defined name of return type if extern, or null otherwise
    private int nbpar; // #parameters
    private class XPRMProcedureInfo
    {
      internal string typename = null;
      internal IntPtr procRef = IntPtr.Zero;
      internal IntPtr nextProcRef = IntPtr.Zero;
      internal int nbpar = 0;
      internal string partyp = null;
      internal int type = 0;
      /// <summary>
      /// For an extern return type, partyp may begin with "TypeName:"; for "mytype:ir" the type
      /// name is "mytype" and the parameter codes are "ir". A colon at index 0 is not split.
      /// </summary>
      internal XPRMProcedureInfo(int type, int nbpar, string partyp)
      {
        this.type = type | (int)XPRMVarStruct.PROC;
        this.nbpar = nbpar;
        if (DllImports.XPRM_TYP(type) == XPRMVarType.EXTN && partyp != null && partyp.IndexOf(":") > 0)
        {
          int i = partyp.IndexOf(":");
          this.typename = partyp.Substring(0, i);
          this.partyp = partyp.Substring(i + 1);
        }
        else
        {
          this.partyp = partyp;
          this.typename = null;
        }
      }
      internal XPRMProcedureInfo(XPRMModel model, IntPtr procRef)
      {
        this.procRef = procRef;
        DllImports.XPRMgetprocinfo(procRef, out partyp, out nbpar, out type);
        type |= (int)XPRMVarStruct.PROC;
        // The next overload is read once here, so Next() needs no further native query.
        nextProcRef = DllImports.XPRMgetnextproc(procRef);
        GC.KeepAlive(model);
      }

    }

    /// <summary>
    /// create a descriptor from DSO information
    /// </summary>
    private XPRMProcedure(XPRMObject owner, string name, XPRMProcedureInfo info) : base(owner, name, info.type)
    {
      this.typename = info.typename;
      this.procRef = info.procRef;
      this.nbpar = info.nbpar;
      this.partyp = info.partyp;
      this.nextProcRef = info.nextProcRef;
    }
    /// <summary>
    /// create a descriptor from a model
    /// </summary>
    internal XPRMProcedure(XPRMModel model, IntPtr reference, string name) : this(model, name, new XPRMProcedureInfo(model, reference))
    {
      this.dso = null; 
    }
    /// <summary>
    /// create a descriptor from a DSO, using XPRMdsogetprocinfo 
    /// </summary>
    internal XPRMProcedure(XPRMModule mod, int type, string name, int nbpar, string partyp) : this(mod, name, new XPRMProcedureInfo(type, nbpar, partyp))
    {
      this.dso = mod;
    }

    #region XPRMProcedure Members
    /// <summary>
    /// The number of parameters this procedure has.
    /// </summary>
    public int NbParameters
    {
      get { return this.nbpar; }
    }
    /// <summary>
    /// A string encoding the parameters to this procedure.
    /// </summary>
    public string ParameterTypes
    {
      get { return this.partyp; }
    }

    /// <summary>
    /// If the return type of this procedure is a user-defined type, the name of this type. Otherwise the same as <code>base.TypeName</code>.
    /// </summary>
    public override string TypeName
    {
      get { return (typename != null) ? typename : base.TypeName; }
    }

    /// <summary>
    /// Find the location within the model of the definition for this procedure or function if this XPRMProcedure is a model procedure, or return null
    /// if this is a DSO procedure.
    /// </summary>
    public XPRMLocation FindLocation()
    {
      if (dso == null && Model != null && procRef!=DllImports.NULL)
      {
        int l = DllImports.XPRMdbg_findproclndx(Model.Reference, procRef);
        GC.KeepAlive(Model);
        // A result of -1 from the native lookup is treated as failure.
        if (l == -1)
        {
          throw new XPRMException("XPRMdbg_findproclndx returned error code");
        }
        else
          return new XPRMLocation(Model, l);
      }
      else
        return null;
      
    }
    /// <summary>
    /// Get the next definition of this procedure (if procedure overloading is being used), or null if there are no more.
    /// </summary>
    public XPRMProcedure Next()
    {
      // Overloads are only walked for model procedures; module procedures always return null.
      if (dso == null && Model != null && nextProcRef!=DllImports.NULL)
      {
        return new XPRMProcedure(Model, nextProcRef, Name);
      }
      else
        return null;
    }
    /// <summary>
    /// Returns a string representation of this procedure
    /// </summary>
    public override string ToString()
    {
      return Name + "(" + this.NbParameters + " parameters, type string:" + this.ParameterTypes + ") returns " + this.TypeName + " (" + this.StructName + ")";
    }
    #endregion
  }
}
