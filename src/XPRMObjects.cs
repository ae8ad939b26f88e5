/*
 * Wraps values, identifiers and collections of a native Mosel model as .NET objects, and marshals
 * strings to and from the native library as UTF-8. Each object keeps an owner reference, and the
 * owner chain leads back to the model that the native calls need. XPRMValue.MakeValue turns a
 * native type code and raw value union into the matching wrapper, and array accessors use it to
 * build element and index values. The array wrappers call GC.KeepAlive(Model) after each native
 * call on a stored handle. The identifier lists build their contents from native iterators on
 * first access, then keep them.
 */
using Mosel;
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
namespace Mosel
{
  /// <summary>
  /// Immutable name/value pair that only internal code can create; ToString gives "name:value", for
  /// example "doc:text".
  /// </summary>
  public class XPRMAnnotation
  {
    private string name;
    private string val;
    internal XPRMAnnotation(string n, string v)
    {
      name = n;
      val = v;
    }
    public string Name
    {
      get
      {
        return name;
      }
    }
    public string Value
    {
      get
      {
        return val;
      }
    }
    public override string ToString()
    {
      return String.Format("{0}:{1}", Name, Value);
    }
  }
}
namespace Mosel
{
  /// <summary>
  /// Base for wrapped objects; it holds the owner passed at construction and never changes it.
  /// </summary>
  public abstract class XPRMObjectBase : XPRMObject
  {
    private XPRMObject XprmObjectOwner;
    internal XPRMObjectBase(XPRMObject owner)
    {
      XprmObjectOwner = owner;
    }
    public XPRMObject Owner { get { return XprmObjectOwner; } }
    /// <summary>
    /// Finds the model by walking up the owner chain: a model returns itself, and any other object
    /// asks its owner. The walk ends with null at an object whose owner is null or is the object
    /// itself, so objects detached from a model report no model.
    /// </summary>
    public XPRMModel Model
    {
      get
      {
        if (this is XPRMModel) return (XPRMModel)this;
        if (Owner == null || Owner == this) return null;
        return Owner.Model;
      }
    }
  }
}
namespace Mosel
{
  /// <summary>
  /// Stores one packed native type code and unpacks it on each read: XPRM_TYP gives the element
  /// type and XPRM_STR gives the structure (array, set, list, constant and so on). The readable
  /// names are resolved through the owning model.
  /// </summary>
  public abstract class XPRMTypedObject : XPRMObjectBase, XPRMTyped
  {
    /// <summary>
    /// Packed code holding both type and structure bits, as XPRMValue.MakeValue(owner, type, str,
    /// val) builds by OR-ing the two parts.
    /// </summary>
    private int type;
    internal XPRMTypedObject(XPRMObject owner, int type) : base(owner) {
      this.type = type;
    }
    public virtual int Type {
      get { return type; }
    }
    public virtual XPRMVarType TypeCode {
      get { return DllImports.XPRM_TYP(type); }
    }
    public virtual string TypeName { 
      get { return XPRMModel.GetTypeName(Model,TypeCode,StructCode); }
    }
    public virtual XPRMVarStruct StructCode {
      get { return DllImports.XPRM_STR(type); }
    }
    public virtual string StructName { 
      get { return XPRMModel.GetStructName(Model,TypeCode,StructCode); }
    }
    public override string ToString()
    {
      return string.Format("({0} {1})", TypeName, StructName);
    }
  }
}
namespace Mosel
{
  /// <summary>
  /// Base for all values; each conversion method throws XPRMTypeException unless a subclass
  /// overrides the one that matches its own type.
  /// </summary>
  public abstract class XPRMValue : XPRMTypedObject 
  {
    internal XPRMValue(XPRMObject owner, int type) : base(owner, type) {}
    internal static XPRMValue MakeValue(XPRMObject owner, int typecode,
					DllImports.XPRMalltypes val)
    {
      return MakeValue(owner, null, typecode, val);
    }
    /// <summary>
    /// Picks the wrapper class from the structure bits first, then the type bits, and a non-null
    /// name gives the identifier variant of each class. For example, an ARRAY code with name "x"
    /// gives an XPRMArrayIdentifier holding val.array, and with no name a plain XPRMArray.
    /// </summary>
    internal static XPRMValue MakeValue(XPRMObject owner, 
					string name, int typecode, 
					DllImports.XPRMalltypes val)
    {
      XPRMVarStruct vs = DllImports.XPRM_STR(typecode);
      XPRMVarType vt = DllImports.XPRM_TYP(typecode);

      // Container structures are settled here on structure alone; the element type goes into the
      // container wrapper.
      switch(vs) 
	{
	case XPRMVarStruct.ARRAY:
	  if (name==null) 
	    return new XPRMArray   (owner,vt, val.array);
	  else 
	    return new XPRMArrayIdentifier(owner, name, vt,val.array);
	case XPRMVarStruct.SET:
	  if (name==null)
	    return new XPRMSet     (owner, typecode,val.moselset);
	  else 
	    return new XPRMSetIdentifier(owner, name,typecode,val.moselset);
	case XPRMVarStruct.LIST:
	  if (name==null) 
	    return new XPRMList    (owner, typecode,val.list);
	  else
	    return new XPRMListIdentifier(owner, name,typecode,val.list);
	}

      // Only constants and references reach the per-type switch; any other structure falls through
      // to the exception at the end.
      if (vs == XPRMVarStruct.CONST ||
	  vs == XPRMVarStruct.REF)
	{
	  switch (vt)
	    {
	    case XPRMVarType.INT:
	      // For named integers, CONST gives a constant identifier and REF gives a plain
	      // identifier; the else branches pair with the nearest if, so unnamed values always
	      // become simple values. REAL, STRING and BOOL follow the same pattern.
	      if (name!=null) 
		if (vs == XPRMVarStruct.CONST)
		  return new XPRMConstantInteger (owner, name,val.integer);
		else
		  return new XPRMIntegerIdentifier(owner, name,val.integer);
	      else
		return new XPRMInteger (owner, val.integer);
	    case XPRMVarType.REAL:
	      if (name!=null)
		if (vs == XPRMVarStruct.CONST) 
		  return new XPRMConstantReal (owner, name,val.real);
	      else
		return new XPRMRealIdentifier(owner, name,val.real);
	      else 
		return new XPRMReal (owner, val.real);
	    case XPRMVarType.STRING:
	      if (name!=null)
		if (vs == XPRMVarStruct.CONST) 
		  return new XPRMConstantString (owner, name, val.GetString());
	      else
		return new XPRMStringIdentifier(owner, name, val.GetString());
	      else 
		return new XPRMString (owner, val.GetString());
	    case XPRMVarType.BOOL:
	      if (name!=null)
		if (vs == XPRMVarStruct.CONST) 
		  return new XPRMConstantBoolean (owner, name, val.Bool);
	      else
		return new XPRMBooleanIdentifier(owner, name, val.Bool);
	      else
		return new XPRMBoolean (owner, val.Bool);
	    // Decision variables and linear constraints attach to the model rather than the direct
	    // owner, so their owner is the model even when they come from an array element.
	    case XPRMVarType.MPVAR:
	      if (name!=null)  
		return new XPRMMPVarIdentifier(owner.Model, name, val.mpvar);
	      else
		return new XPRMMPVar(owner.Model, val.mpvar);
	    case XPRMVarType.LINCTR:
	      if (name!=null)  
		return new XPRMLinCtrIdentifier(owner.Model, name, val.linctr);
	      else 
		return new XPRMLinCtr(owner.Model, val.linctr);
	  // Any other type is a user or module type. Its basic type is asked of the model, and a
	  // record or problem basic type gets its own wrapper.
	  default:
	    DllImports.XPRMalltypes ctypestruct;
	    if (DllImports.XPRMgettypeprop(owner.Model.Reference,(int)vt,
					   (int)XPRMTypeProperty.BASIC_TYPE, 
					   out ctypestruct)==0)
	      {
		// When the basic type is neither record nor problem, MakeValue recurses with the basic
		// type's code, so a type defined over another type resolves to the wrapper of the
		// underlying type.
		if (DllImports.XPRM_STR(ctypestruct.integer)== 
		    XPRMVarStruct.REC)
		  {
		    if (name!=null)
		      return new XPRMRecordIdentifier(owner.Model, name, 
						      (int) vt, val.moselref);
		    else
		      return new XPRMRecord(owner.Model, (int)vt, val.moselref);
		  }
		else  if (DllImports.XPRM_STR(ctypestruct.integer)== 
			  XPRMVarStruct.PROB)
		  {
		    if (name!=null)
		      return new XPRMProblemIdentifier(owner.Model, name,
						       (int) vt, val.moselref);
		    else
		      return new XPRMProblem(owner.Model, (int)vt, val.moselref);
		  }
	     	  else
		    return MakeValue(owner,name, 
				     ctypestruct.integer, val);
	      }
	    else
	      {
		// If the type property query returns non-zero, the value is wrapped as an opaque external
		// reference that keeps its type number.
		if (name!=null) 
		  return new XPRMExternalIdentifier(owner.Model, name, 
						    val.moselref, (int)vt);
		else
		  return new XPRMExternal(owner.Model, val.moselref,(int)vt);
	      }
	    }
	}
      // Reached for structures other than ARRAY, SET, LIST, CONST and REF.
      throw new XPRMException("Unsupported type (" +
			      typecode + 
			      ") - cannot create an XPRMValue based on this type.");
    }
    /// <summary>
    /// Joins separate type and structure enums into one code with bitwise OR, then uses the integer
    /// overload.
    /// </summary>
    internal static XPRMValue MakeValue(XPRMObject owner, 
					XPRMVarType type,
					XPRMVarStruct str,
					DllImports.XPRMalltypes val)
    {
      return MakeValue(owner,(int)type|(int)str, val);
    }
    /// <summary>
    /// The message names both the Mosel type and the .NET class, so a mismatch shows what the value
    /// really was.
    /// </summary>
    public virtual int AsInteger()
    {
      throw new XPRMTypeException("This XPRMValue is not an Integer (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual double AsReal()
    {
      throw new XPRMTypeException("This XPRMValue is not a Real (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual bool AsBoolean()
    {
      throw new XPRMTypeException("This XPRMValue is not a Boolean (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual string AsString()
    {
      throw new XPRMTypeException("This XPRMValue is not a String (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual XPRMMPVar AsMPVar()
    {
      throw new XPRMTypeException ("This XPRMValue is not a decision variable (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual XPRMLinCtr AsLinCtr()
    {
      throw new XPRMTypeException ("This XPRMValue is not a linear constraint (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }

    public virtual XPRMExternal AsExternal()
    {
      throw new XPRMTypeException ("This XPRMValue is not an external type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }

    public virtual XPRMRecord AsRecord()
    {
      throw new XPRMTypeException("This XPRMValue is not a record type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual XPRMList AsList()
    {
      throw new XPRMTypeException("This XPRMValue is not a list type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual XPRMSet AsSet()
    {
      throw new XPRMTypeException("This XPRMValue is not a set type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }
    public virtual XPRMArray AsArray()
    {
      throw new XPRMTypeException("This XPRMValue is not an array type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }

    public virtual XPRMProblem AsProblem()
    {
      throw new XPRMTypeException("This XPRMValue is not a problem type (type=" + TypeName + ", implemented using " + GetType().FullName + ")");
    }

    /// <summary>
    /// Each concrete value defines what counts as holding data; arrays use a non-null native
    /// handle.
    /// </summary>
    public abstract bool IsInitialised { get; }
}
}
namespace Mosel 
{
  public partial class XPRMArray : XPRMValue 
  {
    /// <summary>
    /// Native array handle; a NULL handle means the array is uninitialised.
    /// </summary>
    internal IntPtr arrRef;
    /// <summary>
    /// Number of index dimensions; every index vector passed in must have exactly this length.
    /// </summary>
    internal int dim;

    /// <summary>
    /// Two wrappers over the same native array are equal even when they are different .NET objects;
    /// otherwise the base comparison decides.
    /// </summary>
    public override bool Equals(object other)
    {
      XPRMArray othera = other as XPRMArray;
      if (othera != null && othera.arrRef == arrRef)
	return true;
      else
	return base.Equals(other);
    }

    /// <summary>
    /// Hashes the native handle, to match Equals, so wrappers over one array share a hash code.
    /// </summary>
    public override int GetHashCode()
    {
      return arrRef.GetHashCode();
    }

    public override XPRMArray AsArray()
    {
      return this;
    }

    public override bool IsInitialised
    {
      get { return arrRef != DllImports.NULL; }
    }

    /// <summary>
    /// Tests the group mask bits of the packed type; any bit set marks the array as dynamic.
    /// </summary>
    public bool IsDynamic
    {
      get { return ((Type & DllImports.XPRM_MSK_GRP)!=0); }
    }

    public int Size 
    {
      get
	{
	  // The finally keeps the model reachable until the native size call has returned, so the
	  // model cannot be collected while its array handle is in use.
	  try
	    {
	      return DllImports.XPRMgetarrsize(arrRef);
	    }
	  finally
	    {
	      GC.KeepAlive(Model);
	    }
	}
    }

    public int Dim 
    {
      get { return dim; }
    }

    /// <summary>
    /// Short-circuits so Size is never asked of a NULL handle.
    /// </summary>
    public bool IsEmpty 
    {
      get { return !IsInitialised || Size == 0; }
    }

    /// <summary>
    /// Builds new set wrappers on every read, one per dimension, owned by this array and typed from
    /// the native set.
    /// </summary>
    public XPRMSet[] IndexSets
    {
      get 
	{
	  XPRMSet[] sets = new XPRMSet[dim];
	  IntPtr[] setrefs = new IntPtr[dim];
	  DllImports.XPRMgetarrsets(arrRef, setrefs);
	  for(int i = 0; i < setrefs.Length; i++)
	    sets[i] = new XPRMSet(this, DllImports.XPRMgetsettype(setrefs[i]),
				  setrefs[i]);
	  GC.KeepAlive(Model);
	  return sets;
	}
    }

    public int[] FirstIndex
    {
      get
	{
	  int[] ndx = new int[dim];
	  DllImports.XPRMgetfirstarrentry(arrRef, ndx);
	  GC.KeepAlive(Model);
	  return ndx;
	}
    }

    public int[] FirstTEIndex
    {
      get
	{
	  int[] ndx = new int[dim];
	  DllImports.XPRMgetfirstarrtruentry(arrRef, ndx);
	  GC.KeepAlive(Model);
	  return ndx;
	}
    }

    public int[] LastIndex
    {
      get
	{
  	  int[] ndx = new int[dim];
	  DllImports.XPRMgetlastarrentry(arrRef, ndx);
	  GC.KeepAlive(Model);
	  return ndx;
	}
    }

    /// <summary>
    /// Collects every entry index, in native iteration order, as a separate int array.
    /// </summary>
    public IList Indices
    {
      get
	{
	  int [] ndx;
	  IList indices  = new ArrayList();
	  ndx = new int[dim];
	  // An array with no entries has no first index and gives an empty list.
	  if(DllImports.XPRMgetfirstarrentry(arrRef, ndx) == 0)
	  do 
	    {
	      // The native calls overwrite ndx in place, so each entry is cloned before the next step
	      // changes it.
	      indices.Add(ndx.Clone());
	    }
	  while(DllImports.XPRMgetnextarrentry(arrRef, ndx) == 0);
	  GC.KeepAlive(Model);
	  return indices;
	}
    }

    /// <summary>
    /// Same walk as Indices, using the native true-entry iteration functions.
    /// </summary>
    public IList TEIndices
    {
      get
	{
	  int [] ndx;
	  IList indices  = new ArrayList();
	  ndx = new int[dim];
	  if(DllImports.XPRMgetfirstarrtruentry(arrRef, ndx) == 0)
	  do 
	    {
	    indices.Add(ndx.Clone());
	    }
	  while(DllImports.XPRMgetnextarrtruentry(arrRef, ndx) == 0);
	  GC.KeepAlive(Model);
	  return indices;
	}
    }
    
    /// <summary>
    /// Advances the caller's vector in place to the next true entry; returns false when no entry
    /// follows, and the vector should then not be treated as valid. Start from FirstTEIndex.
    /// </summary>
    public bool NextTEIndex(int[] indices)
    {
      try
	{
	  return (DllImports.XPRMgetnextarrtruentry(arrRef, indices) == 0);
	}
      finally
	{
	  GC.KeepAlive(Model);
	}
    }

    /// <summary>
    /// Like NextTEIndex but over all entries; start from FirstIndex.
    /// </summary>
    public bool NextIndex(int[] indices)
    {
      try
	{
	  return(DllImports.XPRMgetnextarrentry(arrRef, indices) == 0);
	}
      finally
	{
	  GC.KeepAlive(Model);
	}
    }

    /// <summary>
    /// Reads one element by position numbers and wraps it through MakeValue using only the element
    /// type code. A vector whose length differs from Dim throws before any native call.
    /// </summary>
    public XPRMValue Get(int[] ndx) 
    {
      if(ndx.Length == dim) 
	{
	  DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
	  DllImports.XPRMgetarrval(arrRef, ndx, out val);
	  GC.KeepAlive(Model);
	  return XPRMValue.MakeValue (this, (int)TypeCode, val);
	}
      else 
	{
	  throw new XPRMException("Index with " +
				  ndx.Length +
				  " tuples passed to array with " +
				  dim +
				  " dimensions.");
	}
    }
  
    public XPRMValue Get(int ndx) 
    {
      int[] indexvec = new int[] {ndx};
      return Get(indexvec);
    }

    /// <summary>
    /// Packs the arguments into one vector, for example Get(2, 5) reads index {2, 5}; a
    /// one-dimensional array should use Get(int) instead.
    /// </summary>
    public XPRMValue Get(int ndx1, params int[] ndx2p) 
    {
      int[] indexvec = new int[1 + ndx2p.Length];
      indexvec[0] = ndx1;
      ndx2p.CopyTo(indexvec, 1);
      return Get(indexvec);
    }

    /// <summary>
    /// Each typed getter reads the element through Get, so a wrong element type raises
    /// XPRMTypeException from the value's conversion method.
    /// </summary>
    public virtual int GetAsInteger(int[] ndx) 
    {
      return (Get(ndx)).AsInteger();
    }

    public int GetAsInteger(int ndx) 
    {
      return (Get(ndx)).AsInteger();
    }
    
    public int GetAsInteger(int ndx1, params int[] ndx2p) 
    {
      int[] indexvec = new int[1 + ndx2p.Length];
      indexvec[0] = ndx1;
      ndx2p.CopyTo(indexvec, 1);
      return GetAsInteger(indexvec);
    }

    public virtual double GetAsReal(int[] ndx) 
    {
      return (Get(ndx)).AsReal();
    }

    public double GetAsReal(int ndx) 
    {
      return (Get(ndx)).AsReal();
    }
    
    public double GetAsReal(int ndx1, params int[] ndx2p) 
    {
      int[] indexvec = new int[1 + ndx2p.Length];
      indexvec[0] = ndx1;
      ndx2p.CopyTo(indexvec, 1);
      return GetAsReal(indexvec);
    }

    public virtual bool GetAsBoolean(int[] ndx) 
    {
      return (Get(ndx)).AsBoolean();
    }

    public bool GetAsBoolean(int ndx) 
    {
      return (Get(ndx)).AsBoolean();
    }
    
    public bool GetAsBoolean(int ndx1, params int[] ndx2p) 
    {
      int[] indexvec = new int[1 + ndx2p.Length];
      indexvec[0] = ndx1;
      ndx2p.CopyTo(indexvec, 1);
      return GetAsBoolean(indexvec);
    }

    public virtual string GetAsString(int[] ndx) 
    {
      return (Get(ndx)).AsString();
    }

    public string GetAsString(int ndx) 
    {
      return (Get(ndx)).AsString();
    }

    public string GetAsString(int ndx1, params int[] ndx2p) 
    {
      int[] indexvec = new int[1 + ndx2p.Length];
      indexvec[0] = ndx1;
      ndx2p.CopyTo(indexvec, 1);
      return GetAsString(indexvec);
    }

    /// <summary>
    /// Turns position numbers into the index values they stand for, looking each one up in the set
    /// of its own dimension. For example, {1, 3} might give a string and an integer value.
    /// </summary>
    public XPRMValue[] DereferenceIndex (int[] ndx)
    {
      if(ndx.Length != Dim)
	{
	  throw new XPRMException("Index with " +
				   ndx.Length +
				   " tuples passed to array with " +
				   dim +
				   " dimensions.");
	}
	XPRMValue[] refs = new XPRMValue[ndx.Length];
      for (int i=0; i<ndx.Length; i++)
	{
	  // IndexSets is read on every pass, so a new set of wrappers is built for each dimension.
	  refs[i] = IndexSets[i].Get(ndx[i]);
	}
      return refs;
    }

    /// <summary>
    /// Inverse of DereferenceIndex: each value's position in its dimension's index set is found,
    /// and a missing value (reported as -1) throws.
    /// </summary>
    public int[] LookupIndexValues (params XPRMValue[] indexValues)
    {
      if(indexValues.Length != Dim)
	{
	  throw new XPRMException("Index with " +
				  indexValues.Length +
				  " tuples passed to array with " +
				  dim +
				  " dimensions.");
	}
      int[] ndx = new int[indexValues.Length];
      for (int i=0; i<ndx.Length; i++)
	{
	  ndx[i] = IndexSets[i].GetIndex(indexValues[i]);
	  if (ndx[i]==-1)
	    throw new XPRMException("Value {0} does not exist in index set", indexValues[i]);
	}
      return ndx;
    }

    /// <summary>
    /// Dispatches on the runtime type of each argument to the matching set lookup. Only double,
    /// int, string and bool are accepted, so a call such as LookupIndexValues("a", 3) works while a
    /// long throws.
    /// </summary>
    public int[] LookupIndexValues (params object[] indexValues)
    {
      if(indexValues.Length != Dim)
	{
	  throw new XPRMException("Index with " +
				  indexValues.Length +
				  " tuples passed to array with " +
				  dim +
				  " dimensions.");
	}
      int[] ndx = new int[indexValues.Length];
      for (int i=0; i<ndx.Length; i++)
	{
	  if(indexValues[i] is double) {
	    ndx[i] = IndexSets[i].GetIndex((double) indexValues[i]);
	  } else if (indexValues[i] is int) {
	    ndx[i] = IndexSets[i].GetIndex((int) indexValues[i]);
	  } else if (indexValues[i] is string) {
	    ndx[i] = IndexSets[i].GetIndex((string) indexValues[i]);
	  } else if (indexValues[i] is bool) {
	    ndx[i] = IndexSets[i].GetIndex((bool) indexValues[i]);
	  } else {
	      throw new XPRMException("Type {0} cannot be used in the index of an array",
				      indexValues[i].GetType().Name);
	  }
	  if (ndx[i]==-1)
	    throw new XPRMException("Value {0} does not exist in index set", indexValues[i]);
	}
      return ndx;
    }

    /// <summary>
    /// Lets callers read elements by index values instead of position numbers; all the GetValueAs
    /// helpers go through here.
    /// </summary>
    public XPRMValue GetValue (params object[] indexValues)
    {
      return Get(LookupIndexValues(indexValues));
    }

    public bool GetValueAsBoolean (params object[] indexValues)
    {
      return GetValue(indexValues).AsBoolean();
    }

    public int GetValueAsInteger (params object[] indexValues)
    {
      return GetValue(indexValues).AsInteger();
    }

    public double GetValueAsReal (params object[] indexValues)
    {
      return GetValue(indexValues).AsReal();
    }

    public string GetValueAsString (params object[] indexValues)
    {
      return GetValue(indexValues).AsString();
    }

    /// <summary>
    /// Shows only true entries, each written as its index values followed by the element, for
    /// example [(a,1)=2.5, (b,2)=3]. An uninitialised array gives "{(uninitialized)}" and an empty
    /// one gives "[]".
    /// </summary>
    public override string ToString()
    {
      if(!IsInitialised)
	return "{(uninitialized)}";
      
      if (!IsEmpty)
	{
	  bool first = true;
	  XPRMSet[] sets = IndexSets;
	  string s = "[";
	  foreach (int[] idx in TEIndices) 
	    {
	      if (!first) s += ", "; else first = false;
	      s = s + "(";
	      for(int i=0; i<idx.Length; i++)
		{
		  if(i>0)
		    s= s + ",";
		  s = s + sets[i].Get(idx[i]);
		}
	      s = s + ")="+ Get(idx);
	    }
	  s = s + "]";
	  return s;
	}
      else
	return "[]";
    }
    /// <summary>
    /// Prints index values, not position numbers, for one vector; for example {1, 2} might print
    /// "(a,b)".
    /// </summary>
    public string IndexToString(int[] idx)
    {
      if(idx.Length != dim)
	{
	  throw new XPRMException("Index with " +
				  idx.Length +
				  " tuples passed to array with " +
				  dim +
				  " dimensions.");
	}
      bool first = true;
      string s = "(";
      XPRMValue[] objlist = DereferenceIndex(idx);
      for (int i = 0; i < objlist.Length; i++) {
	XPRMValue obj = objlist[i];
	if (!first) s += ","; else first = false;
	s = s + obj;
      }
      s = s + ")";
      return s;
    }
  }
}
namespace Mosel 
{
  /// <summary>
  /// Named array; the name is fixed at construction and is added in front of the array text by
  /// ToString.
  /// </summary>
  internal class XPRMArrayIdentifier : XPRMArray, XPRMIdentifier, XPRMTyped
  {
    private string name;
    internal XPRMArrayIdentifier(XPRMObject owner, string name,
				 XPRMVarType type,
				 IntPtr arrref) : base(owner, type, arrref)
    {
      this.name = name;
    }
    public string Name
    {
      get 
	{
	  return name;
	}
    }
    public override string ToString()
    {
      return Name + "=" + base.ToString();
    }
  }
}

namespace Mosel
{

  /* Wrapper to get XPRM_UTF-8 strings into .NET 'as' UTF-8 */
  internal class AsUtf8 : ICustomMarshaler
  {
    /// <summary>
    /// Single shared instance, as ICustomMarshaler requires a static GetInstance.
    /// </summary>
    private static readonly AsUtf8 instance = new AsUtf8();

    /// <summary>
    /// NUL-terminated UTF-8 bytes of s (managed: SafeArray returns cannot be marshalled here).
    /// </summary>
    public static byte[] toUtf8(string s)
    {
      // The NUL is appended before encoding, so "hi" becomes the bytes 0x68 0x69 0x00 and native
      // code can find the end.
      return s == null ? null : System.Text.Encoding.UTF8.GetBytes(s + "\0");
    }

    /// <summary>
    /// Decodes UTF-8 bytes up to the first NUL.
    /// </summary>
    public static string fromUtf8(byte[] bytes)
    {
      if (bytes == null) return null;
      // With no NUL the whole array is decoded; otherwise decoding stops before the first NUL.
      int n = Array.IndexOf(bytes, (byte)0);
      return System.Text.Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n);
    }

    /// <summary>
    /// Decodes a NUL-terminated UTF-8 char*; a null pointer gives null.
    /// </summary>
    public static string fromUtf8(IntPtr /*byte[] or char* */ pBytes)
    {
      // Reads bytes up to the first NUL at the pointer and decodes them as UTF-8.
      return Marshal.PtrToStringUTF8(pBytes);
    }

    /* confusingly, interop XNLS uses the VS_* constants, while the
       low-level calls use the XNLS_* constants */
    public enum XNLSenc
    {
      Wchar=-2 // XNLS_WCHAR
     };
    
    /// <summary>
    /// Option bits for the conversion functions; Read is zero, so only Write and NoBom add bits.
    /// </summary>
    [Flags]
      public enum XNLSopt
    {
	Read   = 0,       // XNLSO_READ
	Write  = (1 << 1),// XNLSO_WRITE
	NoBom  = (1 << 2),// XNLSO_NOBOM
    };

    /// <summary>
    /// Native callback signature used to move bytes to or from the stream through XNLSopenconv.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate int StreamCB (IntPtr vctx, IntPtr fd, IntPtr buf, uint size);

    [DllImport("xprnls", EntryPoint = "XNLSopenconv", CallingConvention = CallingConvention.Cdecl)]
      public static extern IntPtr XNLSopenconv(XNLSenc enc, XNLSopt flags, 
					       StreamCB cb, IntPtr fd);

    [DllImport("xprnls", EntryPoint = "XNLScloseconv", CallingConvention = CallingConvention.Cdecl)]
      public static extern int XNLScloseconv (IntPtr vctx, IntPtr stream);
      
    [DllImport("xprnls", EntryPoint = "XNLSconvread", CallingConvention = CallingConvention.Cdecl)]
      public static extern int XNLSconvread (IntPtr vctx, IntPtr stream, byte[] buf, uint size);

    [DllImport("xprnls", EntryPoint = "XNLSconvwrite", CallingConvention = CallingConvention.Cdecl)]
      public static extern int XNLSconvwrite (IntPtr vctx, IntPtr stream, byte[] buf, uint size);

    /// <summary>
    /// Converts each native pointer on its own, keeping order and length.
    /// </summary>
    public static string[] fromUtf8(IntPtr[] ptrs) {
      return ptrs.Select(p => fromUtf8(p)).ToArray();
    }

    public unsafe static string[]fromUtf8(byte*[] ptrs) {
      return ptrs.Cast<IntPtr>().Select(p => fromUtf8(p)).ToArray();
    }

    public static byte[][]toUtf8(string[] ss) {
      return ss.Select(s => toUtf8(s)).ToArray();
    }

    /// <summary>
    /// The cookie is ignored; every marshalling request shares one instance.
    /// </summary>
    public static ICustomMarshaler GetInstance(
		    string cookie)
    {
            return instance;
    }

    /// <summary>
    /// Owns a GCHandle that pins a byte array so its address stays fixed while native code reads
    /// it. Dispose frees the handle unless Detach has cleared it first.
    /// </summary>
    struct Pinning : IDisposable
    {
      GCHandle hgc;

      internal Pinning(byte[] bytes)
	: this(GCHandle.Alloc(bytes, GCHandleType.Pinned))
      {}
	    
      internal Pinning(GCHandle hgc)
      {
	this.hgc = hgc;
      }

      internal GCHandle Handle
      {
	get { return hgc; }
      }

      internal IntPtr Address
      {
	get { return hgc.AddrOfPinnedObject(); }
      }

      bool HasAddress 
      { 
	get { return hgc.IsAllocated; } 
      }

      /// <summary>
      /// Hands back the pinned address and clears the handle, so a later Dispose leaves the pin in
      /// place.
      /// </summary>
      internal IntPtr Detach()
      {
	IntPtr addr = HasAddress?Address:IntPtr.Zero;
	hgc = default(GCHandle);
	return addr;
      }

      public void Dispose()
      {
	if (hgc.IsAllocated)
	  {
	    hgc.Free();
	  }
      }
	
      /// <summary>
      /// The map is per thread, so each thread sees only the pins it made.
      /// </summary>
      [ThreadStatic] private static PinMap map;

      internal class PinMap : Dictionary<IntPtr,GCHandle> {}
      
      internal static PinMap Map
      {
	get 
	{
	  if(map == null)
	     map = new PinMap();
	  return map;
	}
      }
	
    }

    /// <summary>
    /// Pins the bytes, records the handle under its address, then detaches so leaving the using
    /// block keeps the bytes pinned until unpin.
    /// </summary>
    static IntPtr pin(byte[] bytes)
    {
      using (Pinning pin = new Pinning(bytes))
	{
	  Pinning.Map[pin.Address] = pin.Handle;
	  return pin.Detach();
	}
    }

    /// <summary>
    /// Looks the address up in the calling thread's map; an unknown address returns without effect.
    /// Otherwise it wraps the stored handle so that Dispose at the end of the using block frees the
    /// pin once the entry is removed.
    /// </summary>
    static void unpin(IntPtr p)
    {
      Pinning.PinMap map = Pinning.Map;
      GCHandle h = new GCHandle();
      if(!map.TryGetValue(p, out h))
	{
	  return;
	}
      using (Pinning pin = new Pinning(h))
	{
	  map.Remove(p);
	}
    }

    /// <summary>
    /// Number of addresses still pinned on the calling thread; it returns to its earlier value
    /// after each matching unpin.
    /// </summary>
    public static int PinnedCount
    {
      get
	{
	  return Pinning.Map.Count;
	}
    }

    /// <summary>
    /// A null string becomes a zero pointer, and anything that is not a string throws. A string is
    /// encoded with a trailing NUL and its pinned address is returned.
    /// </summary>
    IntPtr ICustomMarshaler.MarshalManagedToNative(object x)
    {
      if (x==null)
	{
	  return IntPtr.Zero;
	}

      if(!(x is string)) 
	{
	  throw new ArgumentException(
				      "Expected a String got, object of type " +
				      x.GetType()
				      );
	}

      string s = (string) x;
      byte[] bytes = toUtf8(s);
      return pin(bytes);
      
    }

    /// <summary>
    /// Releases the pin made by MarshalManagedToNative for this pointer.
    /// </summary>
    void ICustomMarshaler.CleanUpNativeData(IntPtr p)
    {
      unpin(p);
    }


    /// <summary>
    /// Decodes the native string into a new managed string, so no native memory is kept.
    /// </summary>
    object ICustomMarshaler.MarshalNativeToManaged(IntPtr ptr)
    {
      return fromUtf8(ptr);
    }


    /// <summary>
    /// Nothing to release: decoded strings hold no pins.
    /// </summary>
    void ICustomMarshaler.CleanUpManagedData(object x)
    {
      return;		
    }


    /// <summary>
    /// -1 is the ICustomMarshaler value for data that is not a value type.
    /// </summary>
    int ICustomMarshaler.GetNativeDataSize()
    {
      return -1;
    }

    /* Helper structures to pin memory. This is important if data can't
       be copied, e.g. strings that are shared between data structures */
  }
}
namespace Mosel 
{
  /// <summary>
  /// Read-only IList whose contents are built once by the subclass's PopulateList and then kept.
  /// Every mutator throws NotSupportedException, as do Contains and IndexOf.
  /// </summary>
  public abstract class XPRMObjectsList : XPRMObjectBase, IList
  {
    private ArrayList lst;
    
    /// <summary>
    /// Subclasses fill the given list; it is called at most once per instance, on first access.
    /// </summary>
    internal abstract void PopulateList(IList lst);

    internal XPRMObjectsList (XPRMObject owner) : base (owner)
    {
      lst = null;
    }

    /// <summary>
    /// Kept for callers only; the list is always a snapshot and MakeStatic does nothing.
    /// </summary>
    [Obsolete("XPRMObjectsList data is now always static.")]
    public bool IsStatic
    {
      get { return true; }
    }
    [Obsolete("XPRMObjectsList data is now always static.")]
    public void MakeStatic()
    {
    }

    /// <summary>
    /// Builds into a local list and stores it only after PopulateList returns, so a throw leaves
    /// lst null and the next access tries again.
    /// </summary>
    internal ArrayList DataList
    {
      get
	{
	  if(lst==null) 
	    {
	      ArrayList x = new ArrayList();
	      PopulateList(x);
	      lst = x;
	    }
	  return lst;
	}
    }

    public IEnumerator GetEnumerator()
    {
      return DataList.GetEnumerator();
    }

    public object this[int i]
    {
      get { 
	return DataList[i]; 
      }
      // Writes are rejected so the snapshot stays as built.
      set { 
	throw new NotSupportedException("Collection is read-only");
      }
    }

    public bool IsFixedSize
    {
      get { return true; }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public int Count
    {
      get { return DataList.Count; }
    }

    public bool IsSynchronized
    {
      get { return DataList.IsSynchronized; }
    }

    public object SyncRoot
    {
      get { return DataList.SyncRoot; }
    }

    public void CopyTo(Array array, int index)
    {
      DataList.CopyTo(array, index);
    }

    public int Add(object o)
    {
      throw new NotSupportedException("Collection is read-only");
    }

    public void Insert(int i, object o)
    {
      throw new NotSupportedException("Collection is read-only");
    }

    public void Clear()
    {
      throw new NotSupportedException("Collection is read-only");
    }

    public bool Contains(object o)
    {
      throw new NotSupportedException("Contains(object) method not supported on XPRMObjectsList collections");
    }

    public int IndexOf(object o)
    {
      throw new NotSupportedException("IndexOf(object) method not supported on XPRMObjectsList collections");
    }

    public void Remove(object o)
    {
      throw new NotSupportedException("Collection is read-only");
    }

    public void RemoveAt(int i)
    {
      throw new NotSupportedException("Collection is read-only");
    }

  }

}
namespace Mosel
{
  /// <summary>
  /// Adds lookup by name to the object list; items must be XPRMNamed or the typed indexers throw an
  /// invalid cast.
  /// </summary>
  public abstract class XPRMNamedObjectsList : XPRMObjectsList
  {
    internal XPRMNamedObjectsList (XPRMObject owner) : base (owner) {}

    public virtual XPRMNamed this[int i] 
    {
      get { 
	return (XPRMNamed) base[i]; 
      }
    }

    /// <summary>
    /// Linear scan in list order with case-sensitive string comparison; the first match wins. A
    /// null name throws before the scan, and no match throws XPRMNotFoundException.
    /// </summary>
    public virtual object this[string name] 
    {
      get { 
	foreach (XPRMNamed o in this)
	  if (name.Equals(o.Name)) return o;
	throw new XPRMNotFoundException("Cannot find item '" + name + "'");
      }
    }

  }
}
namespace Mosel
{
  /// <summary>
  /// Narrows both indexers to XPRMIdentifier by casting the base results.
  /// </summary>
  public abstract class XPRMIdentifiers : XPRMNamedObjectsList
  {
    internal XPRMIdentifiers (XPRMObject owner) : base (owner) {}

    public virtual XPRMIdentifier this[int i] 
    {
      get { 
	return (XPRMIdentifier) base[i]; 
      }
    }

    public virtual XPRMIdentifier this[string name] 
    {
      get { 
	return (XPRMIdentifier) base[name];
      }
    }
  }
}
namespace Mosel
{
  /// <summary>
  /// Lists every identifier of a model by walking the native name iterator.
  /// </summary>
  internal class XPRMIdentifiersOfModel : XPRMIdentifiers
  {
    private XPRMModel model;
    
    internal XPRMIdentifiersOfModel(XPRMModel m) : base(m) { model = m;}

    internal override void PopulateList(IList lst)
    {
      IntPtr it = IntPtr.Zero;
      // The iterator starts from IntPtr.Zero and is advanced by the native call; a null or empty
      // name ends the walk. Each name is resolved through the model to its identifier object.
      for (string s; (s = DllImports.XPRMgetnextident(model.Reference, ref it)) != null && 
	     s.Length>0; )
	{
	  lst.Add(model.FindIdentifier(s));
	}
      GC.KeepAlive(Model);
    }

    /// <summary>
    /// Asks the model directly instead of scanning the cached list, so lookups do not build the
    /// list.
    /// </summary>
    public override XPRMIdentifier this[string name] 
    { 
      get { return model.FindIdentifier(name); }
    }
  }

}
namespace Mosel
{
  /// <summary>
  /// Lists the model identifiers that have annotations, using the native annotated-identifier
  /// iterator.
  /// </summary>
  internal class XPRMAnnotatedIdentifiersOfModel : XPRMIdentifiers
  {
    private XPRMModel model;
    
    internal XPRMAnnotatedIdentifiersOfModel(XPRMModel m) : base(m) { model = m; }

    internal override void PopulateList(IList lst)
    {
      IntPtr it = IntPtr.Zero;
      for (string s; (s = DllImports.XPRMgetnextanident(model.Reference, ref it)) != null && 
	     s.Length>0; )
	{
	  // When the model cannot resolve a name, a constant string identifier with that name and the
	  // text "STRIPPED" is added, so every annotated name still gets an entry.
	  XPRMIdentifier id = model.TryFindIdentifier(s);
	  if (id == null)
	  {
	    id = new XPRMConstantString(model, s, "STRIPPED");
	  }
	  lst.Add(id);
	  GC.KeepAlive(Model);
	}
    }
  }

}
namespace Mosel
{
  /// <summary>
  /// Narrows both indexers to XPRMConstant by casting; an item that is not a constant throws an
  /// invalid cast.
  /// </summary>
  public abstract class XPRMConstants : XPRMIdentifiers
  {
    internal XPRMConstants(XPRMObject owner) : base(owner) {}

    public virtual XPRMConstant this[int i] 
    {
      get { 
	return (XPRMConstant) base[i]; 
      }
    }

    public virtual XPRMConstant this[string name] 
    {
      get { 
	return (XPRMConstant) base[name];
      }
    }
  }
}
