using System;
namespace Mosel
{
  /// <summary>
  /// An abstract class representing a Mosel problem parameter (See "Data - The type parameter" in the Mosel
  /// Language Reference Manual).
  /// </summary>
  public abstract class XPRMParameter : XPRMTypedIdentifier
  {
    internal XPRMParameter(XPRMObject owner, string name, int type) : base(owner, name, type)
    {
    }

    /// <summary>
    /// returns the StructCode for this identifier.
    /// </summary>
    /// <seealso cref="Mosel.XPRMVarStruct.CONST"/>
    public override XPRMVarStruct StructCode
    {
      get { return XPRMVarStruct.CONST; }
    }

    /// <summary>
    /// A human readable description of the parameter
    /// </summary>
    public abstract string Description { get; }
    
    /// <summary>
    /// The value of this parameter.
    /// </summary>
    public virtual XPRMValue Value
    {
      get { return GetValue(); }
    }

    internal abstract XPRMValue GetValue();

    /// <summary>Get the value of this parameter in a particular model</summary>
    /// <param name="m">The model containing this paramater</param>
    /// <returns>The value of the parameter in model m</returns>
    public abstract XPRMValue GetValue(XPRMModel m);
    
    internal const int CPAR_READ=  0x1000;
    internal const int CPAR_WRITE= 0x2000;

    /// <summary>
    /// Predicate indicating whether this parameter is writeable.
    /// </summary>
    public virtual bool IsWriteable
    {
      // The read and write flags are single bits in the type code, 0x1000 and 0x2000.
      get { return 0!=(Type&CPAR_WRITE); }
    }
    
    /// <summary>
    /// Predicate indicating whether this parameter is readable
    /// </summary>
    public virtual bool IsReadable
    {
      get { return 0!=(Type&CPAR_READ); }
    }
  }

  internal class XPRMDParameter : XPRMParameter
  {
    private XPRMModule module;
    private string desc;
    
    internal XPRMDParameter(XPRMModule module, string name, string desc, int type)
      : base(module, name, type)
    {
      this.module = module;
      this.desc = desc;
    }

    public override string Description
    {
      get { return desc; }
    }

    /// <summary>
    /// Module parameters have no single model, so the value must be fetched through
    /// GetValue(XPRMModel).
    /// </summary>
    internal override XPRMValue GetValue()
    {
      throw new XPRMException("Value property is not supported on module parameters");
    }
    public override XPRMValue GetValue(XPRMModel m)
    {
      DllImports.XPRMalltypes val;
      int tp;
      int ret = DllImports.XPRMgetdsoparam(m.Reference, module.Reference, Name, out tp, out val);
      // Keeps the wrapper alive until the native call has returned.
      GC.KeepAlive(Model);
      // A nonzero result means the model could not supply this module parameter.
      if (ret != 0)
      {
        throw new XPRMException("Unable to fetch parameter " + Name + " from module " + module.Name + " for this model.");
      }
      return XPRMValue.MakeValue(m, DllImports.XPRM_TYP(tp), XPRMVarStruct.CONST, val);
    }

    public override string ToString()
    {
      // The description is quoted only when non-empty; an empty one leaves nothing between the
      // name and the type.
      return string.Format("({2} {3}) {0} {1}",Name,Description.Length>0?"\""+Description+"\"":"",
        TypeName, StructName);
    }
  }
  internal class XPRMMParameter : XPRMParameter
  {
    private XPRMValue val; // parameters are static, so we only need to find their definitions once.

    internal XPRMMParameter(XPRMModel model, string name) : this(model, model.FindIdentifier(name))
    {
    }
    /// <summary>
    /// The identifier found in the model must be an XPRMValue, or the cast throws.
    /// </summary>
    private XPRMMParameter(XPRMModel model, XPRMIdentifier id) : base(model, id.Name, id.Type)
    {
      val = (XPRMValue)id;
    }

    
    #region XPRMParameter Members
    
    public override string Description
    {
      get { return "model parameter"; }
    }

    internal override XPRMValue GetValue()
    {
      return val;
    }

    public override XPRMValue GetValue(XPRMModel m)
    {
      // The cached value belongs to the model that owns it, so a request for any other model is
      // refused.
      if( m!=Model )
        throw new XPRMException("This is not a parameter of the specified model.");
      return val;
    }

    #endregion


    public override bool IsWriteable
    {
      get
      {
        return true; // model parameters are always writable
      }
    }
    public override bool IsReadable
    {
      get
      {
        return true; // model parameters are always readable
      }
    }
    
    public override string ToString()
    {
      return string.Format("{0}=({2} {3}) {1}", 
        Name, Value, TypeName, StructName);
    }
    
  }
}
