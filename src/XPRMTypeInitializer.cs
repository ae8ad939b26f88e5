/*
 * Chooses and runs the converter that moves a Mosel value between native memory and a .NET object
 * field, picking it from the expanded type code. The static InitFrom and InitTo overloads wrap the
 * native pointer in an XPRMalltypes struct, call Create, and hand the struct to the chosen
 * initializer. XPRMArrayInfo and XPRMSetInfo gather an array's or set's type, index sets and
 * element initializers in advance.
 */
using System;

namespace Mosel {
  internal abstract class XPRMTypeInitializer {
    protected MoselTypeCode typecode;
    protected DotNetRawFlags flags;
    public abstract bool IsCollection {get;}
    /// <summary>
    /// InitFrom, InitNew and InitTo receive the context, the value struct, the root object and the
    /// accessor for the .NET field.
    /// </summary>
    internal abstract int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField);
    internal abstract XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField);
    internal abstract void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField);

    protected internal XPRMTypeInitializer(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags){
      this.typecode=typecode;
      this.flags=flags;
    }

    internal static int InitFrom(IntPtr ctx, 
				 IntPtr pMoselObj, 
				 int moselObjType, 
				 object rootObj,
				 ValueAccessor dnField,
				 DotNetRawFlags flags){
      return InitFrom(ctx,pMoselObj,new MoselTypeCode(ctx,moselObjType),rootObj,dnField,flags);
    }

    internal static int InitFrom(IntPtr ctx, 
				 IntPtr pMoselObj, 
				 MoselTypeCode moselObjType, 
				 object rootObj,
      ValueAccessor dnField,
				 DotNetRawFlags flags){
      int res;
      
      DllImports.XPRMalltypes moselobjstruct;

      // Constant and reference values are read as a whole struct from the pointer; any other
      // structure is passed by wrapping the pointer itself as a Mosel reference.
      if(moselObjType.PassedToInitAsXPRMalltypes){
	Mem.Read(pMoselObj, out moselobjstruct);
      }else{
	moselobjstruct=new DllImports.XPRMalltypes();
	moselobjstruct.moselref=pMoselObj;
      }
	
      try{
	res=Create(ctx,moselObjType,flags).InitFrom(ctx,ref moselobjstruct,rootObj,dnField);
      }finally{
	// The struct is written back in the finally block, so changes made by the initializer reach
	// native memory even when it throws.
	if(moselObjType.PassedToInitAsXPRMalltypes) Mem.Write(moselobjstruct, pMoselObj);
      }
      return res;
    }

    internal static void InitTo(IntPtr ctx,
				IntPtr pMoselObj,
				int moselObjType,
				object rootObj, 
				ValueAccessor dnField,
				DotNetRawFlags flags){
      InitTo(ctx,pMoselObj,new MoselTypeCode(ctx,moselObjType),rootObj,dnField,flags);
    }

    internal static void InitTo(IntPtr ctx,
				IntPtr pMoselObj,
				MoselTypeCode moselObjType,
				object rootObj, 
				ValueAccessor dnField,
				DotNetRawFlags flags){

      DllImports.XPRMalltypes moselobjstruct;
      
      if(moselObjType.PassedToInitAsXPRMalltypes){
	Mem.Read(pMoselObj, out moselobjstruct);
      }else{
	moselobjstruct=new DllImports.XPRMalltypes();
	moselobjstruct.moselref=pMoselObj;
      }
    
      // Unlike InitFrom, nothing is written back to pMoselObj afterwards.
      Create(ctx,moselObjType,flags).InitTo(ctx,ref moselobjstruct,rootObj,dnField);
    }

    internal static XPRMTypeInitializer Create(IntPtr ctx, MoselTypeCode typecode){
      return Create(ctx,typecode,default(DotNetRawFlags));
    }

    internal static XPRMTypeInitializer Create(IntPtr ctx, MoselTypeCode type, DotNetRawFlags flags){
      // Containers map directly to their initializers. Constant and reference structures break out
      // to a second switch on the scalar type. Problems, procedures, memory blocks and unknown
      // structures throw.
      switch(type.StructCode){
      case XPRMVarStruct.CONST:
      case XPRMVarStruct.REF:
	break;
      case XPRMVarStruct.REC:
	return new XPRMTypeInitializer_Record(ctx,type,flags);
      case XPRMVarStruct.LIST:
	// A list whose element type is NOT gets the initializer for lists of unknown element type.
	if(type.VarTypeCode == XPRMVarType.NOT)
	  return new XPRMTypeInitializer_UnknownListType(ctx,type,flags);
	return new XPRMTypeInitializer_List(ctx,type,flags);
      case XPRMVarStruct.SET:
	return new XPRMTypeInitializer_Set(ctx,type,flags); 
      case XPRMVarStruct.ARRAY:
	return new XPRMTypeInitializer_Array(ctx,type,flags); 
      case XPRMVarStruct.PROB:
	throw new XPRMException("dotnetraw I/O driver cannot be used to initialize a problem object");
      case XPRMVarStruct.PROC:
      case XPRMVarStruct.MEM:
	throw new XPRMException("dotnetraw I/O driver cannot be used to initialize a procedure, function or memory block");
      default:
	throw new XPRMException("dotnetraw I/O driver cannot be used to initialise type {0}",type);
      }

      switch(type.VarTypeCode){
      case XPRMVarType.INT:
	return new XPRMTypeInitializer_Scaler_Integer(ctx,type,flags);
      case XPRMVarType.REAL:
	return new XPRMTypeInitializer_Scaler_Real(ctx,type,flags);
      case XPRMVarType.STRING:
	return new XPRMTypeInitializer_Scaler_String(ctx,type,flags);
      case XPRMVarType.BOOL:
	return new XPRMTypeInitializer_Scaler_Boolean(ctx,type,flags);
      case XPRMVarType.MPVAR:
      case XPRMVarType.LINCTR:
	throw new XPRMException("dotnetraw I/O driver cannot initialize constraints or decision variables");
      default:
	throw new XPRMException("dotnetraw I/O driver cannot be used to initialise external type {0}",type);
      }
    }

  }


  internal class XPRMArrayInfo{
    internal IntPtr ArrayRef;
    internal MoselTypeCode ArrayType;
    internal MoselTypeCode ElemTypeCode;
    internal XPRMTypeInitializer ArrayElemInitializer;
    internal XPRMSetInfo[] IndexSets;
  
    internal XPRMArrayInfo(IntPtr ctx, IntPtr arrayRef) : this(ctx,arrayRef,null,null){}

    internal XPRMArrayInfo(IntPtr ctx, IntPtr arrayRef, MoselTypeCode arrayType, XPRMTypeInitializer arrayElemInit){
      ArrayRef=arrayRef;

      // Without a supplied type, the array's type is queried from the native reference.
      if(arrayType!=null) ArrayType=arrayType;
      else ArrayType=new MoselTypeCode(ctx,DllImports.XPRMnifct_getarrtype(arrayRef));
    
      // The element type is built from the array's type part alone, so it drops the array
      // structure bits.
      ElemTypeCode=new MoselTypeCode(ctx,ArrayType.VarTypeCode);

      if(arrayElemInit!=null) ArrayElemInitializer=arrayElemInit;
      else ArrayElemInitializer=XPRMTypeInitializer.Create(ctx,ElemTypeCode);

      // Each dimension gets one index set, and each index set has its own type and element
      // initializer.
      int dimension=DllImports.XPRMnifct_getarrdim(ArrayRef);
      IntPtr[] indexsets=new IntPtr[dimension];

      // retrieve the set objects
      DllImports.XPRMnifct_getarrsets(ArrayRef,indexsets);
      IndexSets=new XPRMSetInfo[dimension];
      for(int i=0;i<dimension;i++) IndexSets[i]=new XPRMSetInfo(ctx,indexsets[i]);
    }

    internal int ArrayDimensions{get{return IndexSets.Length;}}
    /// <summary>
    /// False only for constant or reference elements of integer, boolean, string or real type;
    /// every other element type, for example a record or set, reports true.
    /// </summary>
    internal bool InitializeElementsDirectly{
      get{
	switch(ElemTypeCode.StructCode){
	case XPRMVarStruct.CONST:
	case XPRMVarStruct.REF:
	  return !((ElemTypeCode.VarTypeCode == XPRMVarType.INT) ||
		   (ElemTypeCode.VarTypeCode == XPRMVarType.BOOL) ||
		   (ElemTypeCode.VarTypeCode == XPRMVarType.STRING) ||
		   (ElemTypeCode.VarTypeCode == XPRMVarType.REAL));
	default:
	  return true;
	}
      }
    }
  }

  internal class XPRMSetInfo {
    internal IntPtr SetRef;
    internal MoselTypeCode SetType;
    internal XPRMTypeInitializer SetElemInitializer;

    internal XPRMSetInfo(IntPtr ctx, IntPtr setRef){
      SetRef=setRef;
      SetType=new MoselTypeCode(ctx, DllImports.XPRMnifct_getsettype(setRef));
      // The set's element initializer is created from the set's type part alone, in the same way
      // as an array's element initializer.
      SetElemInitializer=XPRMTypeInitializer.Create(ctx,new MoselTypeCode(ctx, SetType.VarTypeCode));
    }
    /// <summary>
    /// Takes an already known type and initializer, so no native queries are made.
    /// </summary>
    internal XPRMSetInfo(IntPtr setRef, MoselTypeCode setType, XPRMTypeInitializer setElemInitializer){
      SetRef=setRef;
      SetType=setType;
      SetElemInitializer=setElemInitializer;
    }
  }
}
