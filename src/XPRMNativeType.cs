using System;

namespace Mosel {
/// <summary>
/// Represents a native type, together with the flags describing
/// the operations it supports.
/// </summary>
  public class XPRMNativeType : XPRMTypedIdentifier {
  
    /// <summary>
    /// Single-bit flags tested against Type, so several can be set at once.
    /// </summary>
    internal const int MTP_CREAT =1<<0;
    internal const int MTP_DELET =1<<1;
    internal const int MTP_TOSTR =1<<2;
    internal const int MTP_FRSTR =1<<3;
    internal const int MTP_PRTBL =1<<4;
    internal const int MTP_RFCNT =1<<5;
    internal const int MTP_COPY  =1<<6;
    internal const int MTP_APPND =1<<7;
    internal const int MTP_ORSET =1<<8;
    internal const int MTP_PROB  =1<<9;

    internal XPRMNativeType(XPRMModel model, string name, int flag) 
      : base(model,name,flag){
    }

    internal XPRMNativeType(XPRMModule module, string name, int flag) 
      : base(module,name,flag){
    }

    /// <summary>
    /// For native types, the type code field holds the operation flags.
    /// </summary>
    public int Flag{get{return Type;}}

    /// <summary>
    /// Whether this type supports creation.
    /// </summary>
    public bool HasCreate { get {return (Type&MTP_CREAT)!=0;} }

    /// <summary>
    /// Whether this type supports deletion.
    /// </summary>
    public bool HasDelete { get{return (Type&MTP_DELET)!=0;} }

    /// <summary>
    /// Whether this type supports appending.
    /// </summary>
    public bool HasAppend { get {return (Type&MTP_APPND)!=0;} }

    /// <summary>
    /// Whether this type supports copying.
    /// </summary>
    public bool HasCopy { get{return (Type&MTP_COPY)!=0;} }

    /// <summary>
    /// Whether this type uses reference counting.
    /// </summary>
    public bool HasRefCount{ get {return (Type&MTP_RFCNT)!=0;} }
    
    /// <summary>
    /// Whether the reset-only flag is set for this type.
    /// </summary>
    public bool HasResetOnly { get {return (Type&MTP_ORSET)!=0;} }

    /// <summary>
    /// Whether this type supports conversion to a string.
    /// </summary>
    public bool HasToString { get{return (Type&MTP_TOSTR)!=0;} }

    /// <summary>
    /// Whether this type supports conversion from a string.
    /// </summary>
    public bool HasFromString { get{return (Type&MTP_FRSTR)!=0;} }

    /// <summary>
    /// Whether the PRTBL flag is set for this type.
    /// </summary>
    public bool HasPRTBL { get{return (Type&MTP_PRTBL)!=0;} }

    /// <summary>
    /// Returns <tt>true</tt> if the type is a problem, otherwise returns <tt>false</tt>.
    /// </summary>
    public bool IsProblem { get{return (Type&MTP_PROB)!=0;} }

    public override string ToString(){
      return Name;
    }
  }
}
