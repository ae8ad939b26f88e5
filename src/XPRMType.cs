/*
 * Mosel type identified by one combined integer code; the obsolete getter methods only forward to
 * the matching properties.
 */
using System;

namespace Mosel {
/// <summary>
/// Represents a Mosel type.
/// </summary>
  public class XPRMType : XPRMTypedObject{ 
    /// <summary>
    /// Type and structure codes are merged with bitwise OR into the single code passed to the base
    /// class.
    /// </summary>
    internal XPRMType(XPRMModel model, XPRMVarType type, XPRMVarStruct str):this(model,(int)type | (int)str){}
    internal XPRMType(XPRMModel model, int code)
      :base(model,code){}

    [Obsolete("Use TypeCode property instead")]
    public int getTypeCode(){
      return (int)TypeCode;
    }

    [Obsolete("Use TypeName property instead")]
    public string getTypeName(){
      return TypeName;
    }

    [Obsolete("Use StructCode property instead")]
    public int getStructCode(){
      return (int)StructCode;
    }

    [Obsolete("Use StructName property instead")]
    public string getStructName(){
      return StructName;
    }
  }
}
