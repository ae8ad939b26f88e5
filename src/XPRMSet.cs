using System;

namespace Mosel {
/// <summary>
/// Mosel sets are containers of linearly ordered enumerated values. In this implementation
/// any <code>XPRMValue</code> can be contained in an <code>XPRMSet</code>; this collection is 
/// unmodifiable.
/// </summary> 	
  public class XPRMSet : XPRMValue {
    /// <summary>
    /// Native set handle; zero means the set has not been initialised.
    /// </summary>
    internal IntPtr setref;
    private int dfltType;

    private IndexAccessor indexAccessor;

    internal XPRMSet(XPRMObject owner, int type, IntPtr setref)
      :base(owner,type){
      this.setref=setref;
      dfltType=type;
      // The accessor is chosen once from the element type passed in, so later index lookups do not
      // re-check the type.
      switch(DllImports.XPRM_TYP(type)){
      case XPRMVarType.INT: indexAccessor=new IntSetIndexAccessor(this); break;
      case XPRMVarType.REAL: indexAccessor=new RealSetIndexAccessor(this); break;
      case XPRMVarType.STRING: indexAccessor=new StringSetIndexAccessor(this); break;
      case XPRMVarType.BOOL: indexAccessor=new BoolSetIndexAccessor(this); break;
      default: indexAccessor=new ReferenceSetIndexAccessor(this); break;
      }
    }

    public override bool Equals(object other){
      XPRMSet oth=other as XPRMSet;
      // Two wrappers over the same native set are equal even if they are different objects.
      if(oth!=null && oth.setref == this.setref) return true;
      return base.Equals(other);
    }

    /// <summary>
    /// Hashes on the handle to stay consistent with Equals for wrappers sharing a handle.
    /// </summary>
    public override int GetHashCode(){
      return setref.GetHashCode();
    }

    public override XPRMSet AsSet(){
      return this;
    }

    public override int Type {
      get{
	// An uninitialised set has no native handle to ask, so the type given at construction is
	// returned instead.
	try{if(IsInitialised)return DllImports.XPRMgetsettype(setref);
	else return dfltType;
	}
	finally{
	  // Keeps the model alive until the native call returns; every native access below does the
	  // same.
	  GC.KeepAlive(Model);
	}
      }
    }

    /// <summary>
    /// Size is never asked for when the set is uninitialised, because of the short-circuit.
    /// </summary>
    public override bool IsInitialised { get{return setref != DllImports.NULL;} }

    /// <summary>
    /// Returns <code>true</code> if this is the set of integers in a range (<code>m..n</code>).
    /// </summary>
    public bool IsRange {get{return (Type & (int)XPRMStorageState.GRP_GEN) == 0;}}
    /// <summary>
    /// Returns <code>true</code> if this set may be modified.
    /// </summary>
    public bool IsDynamic {get{return (Type & (int)XPRMStorageState.GRP_DYN) != 0;} }
    /// <summary>
    /// Returns <code>true</code> if this set is fixed (constant after initialisation).
    /// </summary>
    public bool IsFixed {get{return (Type & DllImports.XPRM_MSK_FIN) != 0; }}

    /// <summary>
    /// Returns the number of elements in this linearly ordered collection.
    /// </summary>
    public int Size {
      get{
	try{return DllImports.XPRMgetsetsize(setref);}
	finally{GC.KeepAlive(Model);}
      }
    }
    /// <summary>
    /// Returns <code>true</code> if the number of elements in this collection is zero.
    /// </summary>
    public bool IsEmpty { get {return !IsInitialised || this.Size == 0;} }
      
    /// <summary>
    /// Returns the first index of this linearly ordered collection.
    /// </summary>
    public int FirstIndex {
      get{
	try{
	  return DllImports.XPRMgetfirstsetndx(setref);
	}
	finally{
	  GC.KeepAlive(Model);
	}
      }
    }
    /// <summary>
    /// Returns the last index of this linearly ordered collection.
    /// </summary>
    public int LastIndex {
      get{
	try{
	  return DllImports.XPRMgetlastsetndx(setref);
	}
	finally{
	  GC.KeepAlive(Model);
	}
      }
    }

    public int GetIndex(XPRMValue v){
      return indexAccessor.GetIndex(v);
    }

    public int GetIndex(int i){
      return indexAccessor.GetIndex(i);
    }

    public int GetIndex(double d){
      return indexAccessor.GetIndex(d);
    }

    public int GetIndex(bool b){
      return indexAccessor.GetIndex(b);
    }

    public int GetIndex(string s){
      return indexAccessor.GetIndex(s);
    }

    /// <summary>
    /// Returns the element in this linearly ordered collection at the specified index.
    /// An <code>XPRMException</code> is thrown if the index is not found in the set.
    /// </summary>
    public virtual XPRMValue Get(int index){
      DllImports.XPRMalltypes valstruct;
      
      // A null result from the engine means the index is not in the set.
      if(DllImports.XPRMgetelsetval(setref, index, out valstruct)==DllImports.NULL)
	throw new XPRMException("Index "+index+" not found in set.");

      GC.KeepAlive(Model);
      // The element is built with the set's type, which may differ from the construction type once
      // initialised.
      return XPRMValue.MakeValue(Model,this.Type,valstruct);
    }

    /// <summary>
    /// Returns the element at the specified index as an integer.
    /// </summary>

    public virtual int GetAsInteger(int index) {return this.Get(index).AsInteger(); }

    /// <summary>
    /// Returns the element at the specified index as a real.
    /// </summary>

    public virtual double GetAsReal(int index) {return this.Get(index).AsReal(); }

    /// <summary>
    /// Returns the element at the specified index as a boolean.
    /// </summary>

    public virtual bool GetAsBoolean(int index) {return this.Get(index).AsBoolean(); }

    /// <summary>
    /// Returns the element at the specified index as a string.
    /// </summary>

    public virtual string GetAsString(int index) {return this.Get(index).AsString(); }


    /// <summary>
    /// Collects and returns all the values of this collection in an
    /// array. The order of the values within the array is such that the value at a given
    /// index (starting at zero) corresponds to the n+1-th value in the set ordering, where
    /// n is the integer value of the index.
    /// </summary>

    public XPRMValue[] GetValues(){
      // Indexes run without gaps from FirstIndex to LastIndex. For example, indexes 1..3 fill
      // slots 0..2.
      XPRMValue[] result=new XPRMValue[Size];
      int i;
      int endind,startind;

      startind=FirstIndex;
      endind=LastIndex;

      for(i=0;startind<=endind;i++,startind++){
	result[i]=this.Get(startind);
      }
      
      return result;
    }

    public int[] GetValuesAsIntegers(){
      XPRMValue[] valarr=GetValues();
      int[] arr=new int[valarr.Length];

      for(int i=0;i<valarr.Length;i++) arr[i]= valarr[i].AsInteger();

      return arr;
    }

    public double[] GetValuesAsReals(){
      XPRMValue[] valarr=GetValues();
      double[] arr=new double[valarr.Length];

      for(int i=0;i<valarr.Length;i++) arr[i]= valarr[i].AsReal();

      return arr;
    }

    public string[] GetValuesAsStrings(){
      XPRMValue[] valarr=GetValues();
      string[] arr=new string[valarr.Length];

      for(int i=0;i<valarr.Length;i++) arr[i]= valarr[i].AsString();

      return arr;
    }

    public override string ToString(){
      // Checked first, because IsEmpty and IsRange both read native data.
      if(!IsInitialised) return "{(uninitialized)}";
      else if(IsEmpty) return "{}";
      else if(IsRange) {
	// A range prints as its bounds, e.g. {1..5}, rather than listing each element.
	return "{"+FirstIndex+".."+LastIndex+"}";
      }else{
	System.Text.StringBuilder sb=new System.Text.StringBuilder("{");
	int first=FirstIndex;
	int last=LastIndex;
	for(int i=first;i<=last;++i){
	  sb.Append(Get(i));
	  // A comma goes between elements but not after the last one.
	  if(i<last) sb.Append(',');
	}
	sb.Append('}');
	return sb.ToString();
      }
    }

    /// <summary>
    /// One subclass per element kind; the overloads that do not match the kind throw.
    /// </summary>
    private abstract class IndexAccessor{
      protected XPRMSet setObj;
      internal abstract int GetIndex(XPRMValue v);
      internal IndexAccessor(XPRMSet s){setObj=s;}
    
      internal virtual int GetIndex(bool b){throw new XPRMException("Not a set of booleans");}
      internal virtual int GetIndex(int i){throw new XPRMException("Not a set of integers");}
      internal virtual int GetIndex(double d){throw new XPRMException("Not a set of reals");}
      internal virtual int GetIndex(string s){throw new XPRMException("Not a set of strings");}

      protected internal delegate void ValSetter(ref DllImports.XPRMalltypes val);

      /// <summary>
      /// The setter fills only the union member matching the set's kind before the engine lookup.
      /// </summary>
      protected internal int GetIndex(ValSetter setter){
	try{
	  DllImports.XPRMalltypes valstruct=new DllImports.XPRMalltypes();
	  setter(ref valstruct);
	  return DllImports.XPRMgetelsetndx(setObj.Model.Reference, setObj.setref, ref valstruct);
	}finally{
	  GC.KeepAlive(setObj.Model);
	}
      }
    }

    private class BoolSetIndexAccessor : IndexAccessor{
      internal BoolSetIndexAccessor(XPRMSet s):base(s){}
      internal override int GetIndex(XPRMValue v) {return GetIndex(v.AsBoolean());}
      internal override int GetIndex(bool b) {
	return GetIndex(delegate(ref DllImports.XPRMalltypes val){val.Bool=b;});
      }
    }
    private class IntSetIndexAccessor : IndexAccessor{
      internal IntSetIndexAccessor(XPRMSet s):base(s){}
      internal override int GetIndex(XPRMValue v) {return GetIndex(v.AsInteger());}
      internal override int GetIndex(int i) {
	return GetIndex(delegate(ref DllImports.XPRMalltypes val){val.integer=i;});
      }
    }
    private class RealSetIndexAccessor : IndexAccessor{
      internal RealSetIndexAccessor(XPRMSet s):base(s){}
      internal override int GetIndex(XPRMValue v) {return GetIndex(v.AsReal());}
      internal override int GetIndex(double r) {
	return GetIndex(delegate(ref DllImports.XPRMalltypes val){val.real=r;});
      }
    }
    private class StringSetIndexAccessor : IndexAccessor{
      internal StringSetIndexAccessor(XPRMSet s):base(s){}
      internal override int GetIndex(XPRMValue v) {return GetIndex(v.AsString());}
      internal override unsafe int GetIndex(string s) {
	// The UTF-8 bytes stay pinned only inside this block, and the lookup completes before they are
	// unpinned.
	fixed(byte* cstr = AsUtf8.toUtf8(s)){
	  IntPtr ip=(IntPtr)cstr;
	  return GetIndex(delegate(ref DllImports.XPRMalltypes val){val.moselstring=ip;});
	}
      }
    }
    private class ReferenceSetIndexAccessor : IndexAccessor{
      internal ReferenceSetIndexAccessor(XPRMSet s):base(s){}
      internal override int GetIndex(XPRMValue v) {
	// The value must wrap a native reference; any other value fails the cast.
	return GetIndex(delegate(ref DllImports.XPRMalltypes val){val.moselref=((XPRMExternal)v).Reference;});
      }
    }
  }
}
