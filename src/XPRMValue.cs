using System;

namespace Mosel
{
  #region XPRMReference
  /// <summary>
  /// A reference to a Mosel run-time stack variable.
  /// </summary>
  public abstract class XPRMReference : XPRMValue
  {
    internal XPRMReference(XPRMObject owner, int type) : base(owner, type)
    {
    }
    /// <summary>
    /// XPRM "reference" struct code.
    /// </summary>
    public sealed override XPRMVarStruct StructCode
    {
      get { return XPRMVarStruct.REF; }
    }
    /// <summary>
    /// If this value is an XPRMReference, return "reference" as per the Mosel Language Reference.
    /// </summary>
    public sealed override string StructName
    {
      get { return "reference"; }
    }

    /// <summary>
    /// returns this
    /// </summary>
    public XPRMValue Value
    {
      get { return this; }
    }


  }
  #endregion
  #region types of run-time stack values
  #region XPRMInteger
  internal class XPRMInteger : XPRMReference
  {
    int val;
    internal XPRMInteger(XPRMObject owner, int v) : base(owner, (int)XPRMVarType.INT)
    {
      val = v;
    }
    /// <summary>
    /// Values that differ fall back to the base comparison, which may still report them equal.
    /// </summary>
    public override bool Equals(object other)
    {
      XPRMInteger i = other as XPRMInteger;
      if (i != null && i.val == val) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return val.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return true; }
    }

    public override int AsInteger()
    {
      return val;
    }

    #endregion
    public override string ToString()
    {
      return Convert.ToString(val);
    }
  }
  #endregion
  #region XPRMIntegerIdentifier
  internal class XPRMIntegerIdentifier : XPRMInteger, XPRMIdentifier
  {
    private string name;
    internal XPRMIntegerIdentifier(XPRMObject owner, string name, int v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMReal
internal class XPRMReal : XPRMReference
  {
    double val;
    internal XPRMReal(XPRMObject owner, double v) : base(owner, (int)XPRMVarType.REAL)
    {
      val = v;
    }
    public override bool Equals(object other)
    {
      XPRMReal r = other as XPRMReal;
      // Uses exact double equality, so NaN never equals itself here, while 0.0 and -0.0 compare
      // equal.
      if (r != null && r.val == val) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return val.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return true; }
    }

    public override double AsReal()
    {
      return val;
    }
    #endregion
    public override string ToString()
    {
      return Convert.ToString(val);
    }
  }
  #endregion
  #region XPRMRealIdentifier
  internal class XPRMRealIdentifier : XPRMReal, XPRMIdentifier
  {
    private string name;
    internal XPRMRealIdentifier(XPRMObject owner, string name, double v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMBoolean
  internal class XPRMBoolean : XPRMReference
  {
    bool val;
    internal XPRMBoolean(XPRMObject owner, bool v) : base(owner, (int)XPRMVarType.BOOL)
    {
      val = v;
    }
    public override bool Equals(object other)
    {
      XPRMBoolean b = other as XPRMBoolean;
      if (b != null && b.val == val) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return val.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return true; }
    }
    public override bool AsBoolean()
    {
      return val;
    }
    #endregion
    public override string ToString()
    {
      return Convert.ToString(val);
    }
  }
  #endregion
  #region XPRMBooleanIdentifier
  internal class XPRMBooleanIdentifier : XPRMBoolean, XPRMIdentifier
  {
    private string name;
    internal XPRMBooleanIdentifier(XPRMObject owner, string name, bool v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMString
  internal class XPRMString : XPRMReference
  {
    string val;
    internal XPRMString(XPRMObject owner, string v) : base(owner, (int)XPRMVarType.STRING)
    {
      val = v;
    }
    public override bool Equals(object other)
    {
      XPRMString s = other as XPRMString;
      // A null val throws here, and GetHashCode would throw as well.
      if (s != null && s.val.Equals(val)) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return val.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return true; }
    }
    
    public override string AsString()
    {
      return val;
    }
    #endregion
    
    public override string ToString()
    {
      return val;
    }
  }
  #endregion
  #region XPRMStringIdentifier
  internal class XPRMStringIdentifier : XPRMString, XPRMIdentifier
  {
    private string name;
    internal XPRMStringIdentifier(XPRMObject owner, string name, string v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMMPV
  /// <summary>
  /// Represents a reference to a Mosel runtimestack variable containing a variable (XPVT_MPVAR)
  /// </summary>
  public class XPRMMPVar : XPRMReference
  {
    private IntPtr valref;
    internal XPRMMPVar(XPRMObject owner, IntPtr valref) : base(owner, (int)XPRMVarType.MPVAR)
    {
      this.valref = valref;
    }
    /// <summary>
    /// Two variables are equal when they point to the same native variable.
    /// </summary>
    public override bool Equals(object other)
    {
      XPRMMPVar b = other as XPRMMPVar;
      if (b != null && b.valref == valref) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return valref.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return this.valref != IntPtr.Zero; }
    }
    public override XPRMMPVar AsMPVar()
    {
      return this;
    }
    /// <summary>
    /// return this.Solution as a double.
    /// <seealso cref="Mosel.XPRMMPVar.Solution"/> 
    /// </summary>
    public override double AsReal()
    {
      return Solution;
    }
    #endregion
#region "LP components"
    /// <summary>
    /// The value of this variable in the last solution.
    /// </summary>
    public double Solution
    {
      get
      {
          try
          {
              // An uninitialised variable reports 0 instead of calling into native code.
              if (valref == DllImports.NULL)
                  return 0.0;
              else
                  return DllImports.XPRMgetvsol(Model.Reference, valref);
          }
          finally
          {
              // The model must stay alive until the native call returns, because its reference is
              // passed as a raw pointer.
              GC.KeepAlive(Model);
          }
      }
    }
    /// <summary>
    /// The reduced cost of this variable in the last solution.
    /// </summary>
    public double ReducedCost
    {
      get
      {
          try
          {
              if (valref == DllImports.NULL)
                  return 0.0;
              else
                  return DllImports.XPRMgetrcost(Model.Reference, valref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }

    /// <summary>
    /// The index of this variable within the problem.
    /// </summary>
    public int Number
    {
      get
      {
          try
          {
              if (valref == DllImports.NULL)
                  return 0;
              else
                  return DllImports.XPRMgetvarnum(Model.Reference, valref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }
#endregion
    public override string ToString()
    {
      return string.Format("{0} (rcost={1}, #{2})", Solution, ReducedCost, Number);
    }
  }
  #endregion
  #region XPRMMPVarIdentifier
  internal class XPRMMPVarIdentifier : XPRMMPVar, XPRMIdentifier
  {
    private string name;
    internal XPRMMPVarIdentifier(XPRMObject owner, string name, IntPtr v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMLinCtr
  /// <summary>
  /// Represents a reference to a Mosel runtimestack variable containing a linear constraint (XPVT_LINCTR)
  /// </summary>
  public class XPRMLinCtr : XPRMReference
  {
    private IntPtr ctrref;
    internal XPRMLinCtr(XPRMObject owner, IntPtr val) : base(owner, (int)XPRMVarType.LINCTR)
    {
      this.ctrref = val;
    }
    public override bool Equals(object other)
    {
      XPRMLinCtr b = other as XPRMLinCtr;
      if (b != null && b.ctrref == ctrref) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return ctrref.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return ctrref != IntPtr.Zero; }
    }
    #endregion

    #region "LP components"
    /// <summary>
    /// The value of this constraint in the last solution.
    /// </summary>
    public double Activity
    {
      // Unlike XPRMMPVar, these getters pass a zero reference straight to native code.
      get
      {
          try
          {
              return DllImports.XPRMgetact(Model.Reference, ctrref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }
    /// <summary>
    /// The solution (Mosel run-time variable) of this constraint in the last solution.
    /// </summary>
    public double Solution
    {
      get
      {
          try
          {
              return DllImports.XPRMgetcsol(Model.Reference, ctrref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }
    /// <summary>
    /// The dual value of this constraint in the last solution.
    /// </summary>
    public double Dual
    {
      get
      {
          try
          {
              return DllImports.XPRMgetdual(Model.Reference, ctrref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }

    /// <summary>
    /// The difference between this constraint's RHS and its activity in the last solution.
    /// </summary>
    public double Slack
    {
      get
      {
          try
          {
              return DllImports.XPRMgetslack(Model.Reference, ctrref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }

    /// <summary>
    /// This constraint's index within the problem.
    /// </summary>
    public int Number
    {
      get
      {
          try
          {
              return DllImports.XPRMgetctrnum(Model.Reference, ctrref);
          }
          finally
          {
              GC.KeepAlive(Model);
          }
      }
    }
    #endregion
    /// <summary>
    /// return this.
    /// </summary>
    public override XPRMLinCtr AsLinCtr()
    {
      return this;
    }

    public override string ToString()
    {
      return string.Format("{0} (dual={1}, slack={2}, soln={3}, #{4})", Activity, Dual, Slack, Solution, Number);
    }
  }
  #endregion
  #region XPRMLinCtrIdentifier
  internal class XPRMLinCtrIdentifier : XPRMLinCtr, XPRMIdentifier
  {
    private string name;
    internal XPRMLinCtrIdentifier(XPRMObject owner, string name, IntPtr v) : base(owner, v)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion
  #region XPRMExternal
  /// <summary>
  /// Represents a reference to a Mosel extern object contained in a runtime stack variable.
  /// </summary>
  public class XPRMExternal : XPRMReference
  {
    private IntPtr valref;
    private int extnType;
    /// <summary>
    /// The base is given type EXTN, while the real extern type is kept in extnType and compared in
    /// Equals.
    /// </summary>
    internal XPRMExternal(XPRMObject owner, IntPtr moselref, int type) : base(owner, (int)XPRMVarType.EXTN)
    {
      this.valref = moselref;
      this.extnType = type;
    }
    public override bool Equals(object other)
    {
      XPRMExternal ext = other as XPRMExternal;
      if (ext != null && ext.valref == valref && extnType == ext.extnType) return true;
      return base.Equals(other);
    }
    public override int GetHashCode()
    {
      return valref.GetHashCode();
    }
    #region XPRMValue Members
    public override bool IsInitialised
    {
      get { return valref != IntPtr.Zero; }
    }

    public override XPRMExternal AsExternal()
    {
      return this;
    }
    #endregion
    public override string ToString()
    {
      // The first call with a null buffer only returns the text length; one extra byte is left for
      // the terminator.
      int len = DllImports.XPRMdsotyptostr(Model.Reference, (int)DllImports.XPRM_TYP(extnType), valref, null, 0);
      byte[] utf8text = new byte[len+1];
      DllImports.XPRMdsotyptostr(Model.Reference, (int)DllImports.XPRM_TYP(extnType), valref, utf8text, len+1);
      GC.KeepAlive(Model);
      return AsUtf8.fromUtf8(utf8text);
    }

    internal IntPtr Reference
    {
      get { return this.valref; }
    }
  }
  #endregion
  #region XPRMExternalIdentifier
  internal class XPRMExternalIdentifier : XPRMExternal, XPRMIdentifier
  {
    private string name;
    internal XPRMExternalIdentifier(XPRMObject owner, string name, IntPtr moselref, int type) : base(owner, moselref, type)
    {
      this.name = name;
    }
    #region XPRMIdentifier Members
    public string Name
    {
      get { return this.name; }
    }

    #endregion
    public override string ToString()
    {
      return this.Name + "=" + base.ToString();
    }
  }
  #endregion

  #region XPRMRecord
  /// <summary>
  /// Represents a reference to a Mosel record, which is a set of named fields containing no
  /// arrays.
  /// </summary>
  public class XPRMRecord : XPRMValue, XPRMTyped
  {
    private IntPtr recRef;
    internal XPRMRecord(XPRMObject owner, int type, IntPtr reference) : base(owner, type)
    {
      this.recRef = reference;
    }
    #region XPRMValue Members
    public override XPRMRecord AsRecord()
    {
      return this;
    }
    public override bool IsInitialised
    {
      get { return this.recRef != IntPtr.Zero; }
    }
    #endregion

    /// <summary>
    /// The <see cref="Mosel.XPRMRecordField"/>s of this record.
    /// </summary>
    public XPRMRecordFields Fields
    {
      // The field list is rebuilt from the record type on each read.
      get { return new XPRMRecordFields(Model, (int)TypeCode); }
    }
    /// <summary>
    /// Get the value of the specified field
    /// </summary>
    /// <param name="field">The field to fetch.</param>
    /// <returns>The value of the specified field</returns>
    public XPRMValue GetValue(XPRMRecordField field)
    {
      DllImports.XPRMalltypes fldval;
      // The field's Number selects which field to fetch, and the model is kept alive past the
      // native call.
      DllImports.XPRMgetfieldval(Model.Reference, this.Type, recRef, field.Number, out fldval);
      GC.KeepAlive(Model);
      return XPRMValue.MakeValue(this, field.Type, fldval);
    }
    
    /// <summary>
    /// Get the integer value of the specified field
    /// </summary>
    /// <param name="field">The field to fetch.</param>
    /// <returns>The integer value of the specified field</returns>
    public int GetValueAsInteger(XPRMRecordField field)
    {
      return GetValue(field).AsInteger();
    }
    
    /// <summary>
    /// Get the real value of the specified field
    /// </summary>
    /// <param name="field">The field to fetch.</param>
    /// <returns>The real value of the specified field</returns>
    public double GetValueAsReal(XPRMRecordField field)
    {
      return GetValue(field).AsReal();
    }

    /// <summary>
    /// Get the string value of the specified field
    /// </summary>
    /// <param name="field">The field to fetch.</param>
    /// <returns>The string value of the specified field</returns>
    public string GetValueAsString(XPRMRecordField field)
    {
      return GetValue(field).AsString();
    }

    /// <summary>
    /// Get the boolean value of the specified field
    /// </summary>
    /// <param name="field">The field to fetch.</param>
    /// <returns>The boolean value of the specified field</returns>
    public bool GetValueAsBoolean(XPRMRecordField field)
    {
      return GetValue(field).AsBoolean();
    }

    #region XPRMTyped Members
    /// <summary>
    /// returns the StructCode for this record.
    /// <seealso cref="Mosel.XPRMVarStruct.REC"/>
    /// </summary>
    public override XPRMVarStruct StructCode
    {
      get { return XPRMVarStruct.REC;  }
    }
    /// <summary>
    /// If this value is an XPRMRecord, return "record" as per the Mosel Language Reference.
    /// </summary>
    public override string StructName
    {
      get { return "record"; }
    }
    #endregion
    /// <summary>
    /// returns a string representation of this record.
    /// </summary>
    public override string ToString()
    {
      if (IsInitialised)
      {
        string ret = "{";
        bool first = true;
        foreach (XPRMRecordField f in this.Fields)
        {
          // A comma is added before every field except the first.
          if (!first) ret += ",";
          first = false;
          ret += GetValue(f).ToString();
        }
        ret += "}";
        return ret;
      }
      else
        return "{}";
    }
  }
  #endregion
  #endregion
}
