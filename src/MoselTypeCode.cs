/*
 * Records a Mosel type code and, for constant or reference values of non-basic types, asks the
 * native library for the type it expands to. It recurses until the expansion is a record or stops
 * changing. StructCode and VarTypeCode read the expanded code, while TypeNumber keeps the code as
 * given.
 */
using System;

namespace Mosel {
  internal class MoselTypeCode{
    private int typecode;
    private int expanded_typecode;
    private string typename;

    internal MoselTypeCode(IntPtr ctx, XPRMVarType vartype)
      :this(ctx,(int)vartype) {}
    internal MoselTypeCode(IntPtr ctx, int typecode){
      this.typecode=typecode;
      expanded_typecode=typecode;
      typename="";

      // Only constant and reference structures are expanded; other structures, such as arrays or
      // sets, keep the given code.
      switch(DllImports.XPRM_STR(expanded_typecode)){
      case XPRMVarStruct.CONST:
      case XPRMVarStruct.REF:
	switch(DllImports.XPRM_TYP(expanded_typecode)){
	case XPRMVarType.INT:
	case XPRMVarType.REAL:
	case XPRMVarType.STRING:
	case XPRMVarType.BOOL:
	case XPRMVarType.MPVAR:
	case XPRMVarType.LINCTR:
	  break;
	default:
	  DllImports.XPRMalltypes val_struct;
	  // A nonzero status from the property query leaves the expanded code equal to the original.
	  if(DllImports.XPRMnifct_gettypeprop(ctx, typecode, DllImports.XPRM_TPROP_EXP, out val_struct)==0){
	    if(val_struct.integer != expanded_typecode){
	      if(val_struct.integer == (int)XPRMVarStruct.REC){
		expanded_typecode=val_struct.integer;
		typename="record";
	      }else{ 
		// Recursion stops at a basic type, a failed query, a code that expands to itself, or the
		// record marker.
		MoselTypeCode typ=new MoselTypeCode(ctx,val_struct.integer); // need to expand the typecode
		expanded_typecode=typ.ExpandedTypeNumber;
		// The name is looked up for the original code, not for the expanded one.
		typename=GetTypeName(ctx,typecode);
	      }
	    }
	  }
	  break;
	}
	break;
      }
    }
  
    internal bool PassedToInitAsXPRMalltypes{
      get{switch(this.StructCode){
      case XPRMVarStruct.CONST:
      case XPRMVarStruct.REF:
	return true;
      default:
	return false;
      }}
    }
    internal XPRMVarStruct StructCode{get{return DllImports.XPRM_STR(expanded_typecode);}}
    internal XPRMVarType VarTypeCode{get{return DllImports.XPRM_TYP(expanded_typecode);}}
    internal int ExpandedTypeNumber{get{return expanded_typecode;}}
    internal int TypeNumber{get{return typecode;}}

    protected internal static string GetTypeName(IntPtr ctx, int type){
      DllImports.XPRMalltypes val_struct;
      if(DllImports.XPRMnifct_gettypeprop(ctx, type, DllImports.XPRM_TPROP_NAME, out val_struct)==0)
	return val_struct.GetString();
      else return "";
    }

    public override string ToString(){
      string result=string.Format("code={0} (typ={1},struct={2}",
				  TypeNumber, VarTypeCode,StructCode);
      if(typename.Length>0) result=result+",name="+typename;
      result=result+")";
      return result;
    }
  }
}
