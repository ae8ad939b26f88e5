using System;

namespace Mosel {
/// <summary>
/// Represents a user Mosel type
/// </summary>
  public class XPRMUserType : XPRMDicoIdent, XPRMTyped {
    /// <summary>
    /// Expanded type code that this user type stands for; its structure part decides Fields,
    /// IsProblem and Expand.
    /// </summary>
    internal int expn;

    internal XPRMUserType(XPRMModel model, string name,int type,int expn)
      : base(model,name,type){
      this.expn=expn;
    }

    /// <summary>
    /// For a record type, returns the field definitions object. Returns null for
    /// other types.
    /// </summary>
    public XPRMRecordFields Fields {
      get{
	// Only record types have fields; every other type gets null.
	if(DllImports.XPRM_STR(expn) == XPRMVarStruct.REC)
	  return new XPRMRecordFields(Model,Type);
	else return null;
      }
    }
    /// <summary>
    /// For a problem type, returns <c>true</c>. Returns <c>false</c> for other types
    /// </summary>
    public bool IsProblem {
      get{
	return DllImports.XPRM_STR(expn)==XPRMVarStruct.PROB;
      }
    }

    /// <summary>
    /// Returns the user problem component definitions for this type.
    /// </summary>
    
    public XPRMProblemComponents Components {
      get{
	return new XPRMProblemComponents(Model,(int)base.TypeCode);
      }
    }

    /// <summary>
    /// A record has no simpler form, so it returns itself; other types return the built-in type
    /// they expand to.
    /// </summary>
    public XPRMTyped Expand(){
      if(DllImports.XPRM_STR(expn) == XPRMVarStruct.REC)
	return this;
      else return Model.MakeType(DllImports.XPRM_TYP(expn), DllImports.XPRM_STR(expn));
    }
  
    /// <summary>
    /// Type properties report the expanded type, except the name, which stays the user name.
    /// </summary>
    public override XPRMVarType TypeCode{get{return DllImports.XPRM_TYP(expn);}}
    public override string TypeName{get{return Name;}}
    public override XPRMVarStruct StructCode{get{return DllImports.XPRM_STR(expn);}}
    public override string StructName{get{return Model.GetStructName(StructCode);}}
  }
}
