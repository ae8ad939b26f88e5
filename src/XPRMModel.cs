using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Mosel
{
  /// <summary>
  /// Instances of this class represent loaded models.
  /// </summary>
  public class XPRMModel : XPRMObjectBase, IDisposable
  {
    /// <summary>
    /// Names bound in the shared XPRM registry for stream redirection; Dispose unbinds each one so
    /// registry entries never outlive the model.
    /// </summary>
    IList PrivateBoundNames = new ArrayList();
    /// <summary>
    /// Native model handle; NULL means unloaded, and every public entry point that touches it
    /// checks for NULL first.
    /// </summary>
    nint model; // mosel_module_t reference
    int result;
    XPRMRunResult execStatus;
    internal Hashtable bindings;
    public string ExecParams;
    public XPRMDebugger Debugger;
    /// <summary>
    /// Weak handle to this object, passed to native code as the debugger context; being weak, it
    /// does not keep the model alive by itself.
    /// </summary>
    private GCHandle gch;
    /// <summary>
    /// Kept in a static field so the delegate handed to native code is never collected while a run
    /// may call it back.
    /// </summary>
    private static DllImports.XPRMDebuggerCallback debugDelegate 
      = new DllImports.XPRMDebuggerCallback(Debug);

    internal XPRMModel(XPRM mosel, string name, string options, string pass, string privkey, string pubkeys) : base(mosel)
    {
      // The handle is allocated before loading, so the finalizer can always free it even when the
      // load below throws.
      gch = GCHandle.Alloc(this, GCHandleType.Weak);
      bindings = new Hashtable();
      execStatus = XPRMRunResult.RT_OK;
      result = 0;
      ExecParams = "";
      Debugger = null;
      // The "*" argument and the key strings go straight to the native loader; a NULL result is
      // turned into an exception, so a constructed instance always holds a loaded model.
      model = DllImports.XPRMloadmodsec(name, "*", options, pass, privkey, pubkeys);
      if (model == DllImports.NULL)
      {
        throw new XPRMException("Model not found or wrong file format");
      }
    }

    /// <summary>
    /// Wraps a handle that native code already holds; no load is performed and no NULL check is
    /// made here.
    /// </summary>
    internal XPRMModel(nint modref, XPRMObject owner) : base(owner)
    {
      model = modref;
      Debugger = null;
      bindings = new Hashtable();
      gch = GCHandle.Alloc(this, GCHandleType.Weak);
      execStatus = XPRMRunResult.RT_OK;
      result = 0;
      ExecParams = "";
    }

    /// <summary>
    /// Frees the weak handle before unloading; after this, the handle passed as debugger context
    /// must not be used by any native callback.
    /// </summary>
    ~XPRMModel()
    {
      gch.Free();
      Dispose();
    }

    /// <summary>
    /// The version number of the model (quicker than <c>size</c>).
    /// </summary>
    /// <returns>the version.</returns>
    public XPRMVersion Version
    {
      get
      {
        DllImports.XPRMalltypes t = new DllImports.XPRMalltypes();
        DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_VERSION, out t);
        // Keeps this object reachable until the native call returns, so the finalizer cannot
        // unload the model while the call is still using the handle.
        GC.KeepAlive(this);
        return new XPRMVersion(t.integer);
      }
    }

    /// <see cref="Version" />
    [Obsolete("Use Version property instead")]
    public XPRMVersion getVersion()
    {
      return Version;
    }

    /// <summary>
    /// Give all the dependent DSO for this model.
    /// </summary>
    /// <returns>a list of XPRMDependency instances.</returns>
    public XPRMDependencies dependencies()
    {
      return new XPRMDependencies(this);
    }

    /// <summary>
    /// Give all the required DSO for this model.
    /// </summary>
    /// <returns>a list of XPRMRequirement instances.</returns>
    public XPRMRequirements requirements()
    {
      return new XPRMRequirements(this);
    }

    /// <summary>
    /// Expand instances of type <c>XPRMType</c> from its IDS code (clearer) 
    /// and initializes all data fields.
    /// </summary>
    /// <param name="typecode">$see cref="XPRMType.getTypeCode()"/></param>
    /// <returns>an instance of XPRMType or XPRMUserType (external extension type)</returns>
    public XPRMTyped ExpandType(int typecode)
    {
      return MakeType(typecode);
    }

    /// <see cref="ExpandType(int)" />
    public XPRMTyped ExpandType(XPRMVarType TypeCode)
    {
      return ExpandType((int)TypeCode);
    }

    /// <see cref="ExpandType(int)" />
    public XPRMTyped ExpandType(XPRMVarType TypeCode, XPRMVarStruct StructCode)
    {
      // Type and structure codes occupy disjoint bits, so OR-ing them gives a single combined type
      // code.
      return ExpandType((int)TypeCode | (int)StructCode);
    }

    /// <see cref="GetTypeName(XPRMModel,int)" />
    public string GetTypeName(XPRMVarType type)
    {
      return GetTypeName(type, XPRMVarStruct.CONST);
    }

    /// <see cref="GetTypeName(XPRMModel,int)" />
    public string GetTypeName(XPRMVarType type, XPRMVarStruct str)
    {
      return GetTypeName(this, (int)type | (int)str);
    }

    /// <see cref="GetTypeName(XPRMModel,int)" />
    public string GetTypeName(int t)
    {
      return GetTypeName(this, t);
    }

    /// <see cref="GetTypeName(XPRMModel,int)" />
    internal static string GetTypeName(XPRMModel model, XPRMVarType type, XPRMVarStruct str)
    {
      return GetTypeName(model, (int)type | (int)str);
    }

    /// <summary>
    /// Built-in base types are named locally; any other code is asked of the native side, and only
    /// when a model is available.
    /// </summary>
    internal static string GetTypeName(XPRMModel model, int t)
    {
      switch (DllImports.XPRM_TYP(t))
      {
        case XPRMVarType.NOT: return "void";
        case XPRMVarType.INT: return "integer";
        case XPRMVarType.REAL: return "real";
        case XPRMVarType.STRING: return "string";
        case XPRMVarType.BOOL: return "boolean";
        case XPRMVarType.MPVAR: return "mpvar";
        case XPRMVarType.LINCTR: return "linctr";
        case XPRMVarType.ARRAY: return "array";
        case XPRMVarType.SET: return "set";
        default:
          if (model != null)
          {
            DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
            int rc = DllImports.XPRMgettypeprop(model.Reference, t, DllImports.XPRM_TPROP_NAME, out v);

            // A nonzero return is a failure; the native call is not trusted to have filled in the
            // name.
            if (rc != 0) throw new XPRMException("XPRMgettypeprop failed to get name of type " + t);

            return v.GetString();
          }
          else
          {
            return "native unknown type";
          }
      }
    }

    /// <see cref="GetTypeName(XPRMModel,int)" />
    [Obsolete("Use GetTypeName(XPRMVarType) instead")]
    public static string getTypeName(XPRMModel model, int t)
    {
      return model.GetTypeName(DllImports.XPRM_TYP(t), DllImports.XPRM_STR(t));
    }

    /// <summary>
    /// Return a literal describing the type structure.
    /// </summary>
    /// <param name="str">$see cref="DllImports.XPRM_STR"/></param>
    /// <returns>a literal describing the structure of the type</returns>
    public string GetStructName(XPRMVarStruct str)
    {
      return GetStructName(XPRMVarType.EXTN, str);
    }

    /// <see cref="GetStructName(XPRMVarStruct)"/>
    /// <param name="type"><c>XPRM_BASE_TYPE</c> part of the type code</param>
    public string GetStructName(XPRMVarType type, XPRMVarStruct str)
    {
      return GetStructName(this, type, str);
    }

    /// <see cref="GetStructName(XPRMVarStruct)"/>
    internal static string GetStructName(XPRMModel model, XPRMVarStruct str)
    {
      return GetStructName(model, XPRMVarType.EXTN, str);
    }

    /// <see cref="GetStructName(XPRMVarType,XPRMVarStruct)"/>
    internal static string GetStructName(XPRMModel model, XPRMVarType type, XPRMVarStruct str)
    {
      switch (str)
      {
        case XPRMVarStruct.CONST: return "constant";
        case XPRMVarStruct.REF: return "reference";
        case XPRMVarStruct.ARRAY: return "array";
        case XPRMVarStruct.SET: return "set";
        case XPRMVarStruct.LIST: return "list";
        // Procedure type 0 means no return value, so it is a procedure; any other type makes it a
        // function.
        case XPRMVarStruct.PROC: return ((type == XPRMVarType.NOT) ? "procedure" : "function");
        case XPRMVarStruct.MEM: return "memory block";
        case XPRMVarStruct.UTYP: return "user type";
        case XPRMVarStruct.NTYP: return "native type";
        case XPRMVarStruct.REC: return "record";
        case XPRMVarStruct.PROB: return "problem";
      }
      return "unknown structure";
    }

    /// <see cref="GetStructName(XPRMVarStruct)"/>
    [Obsolete("Use GetStructName(XPRMVarStruct) instead")]
    public static string getStructName(int s)
    {
      // Called without a model, since structure names never need a native lookup.
      return GetStructName(null, DllImports.XPRM_TYP(s), DllImports.XPRM_STR(s));
    }

    /// <summary>
    /// Expand instances of XPRMTyped from a type code and its structure.
    /// </summary>
    /// <param name="type">$see cref="GetTypeName(XPRMModel,int)"/></param>
    /// <param name="str">$see cref="GetTypeName(XPRMModel,int)"/></param>
    /// <returns>An instance of XPRMType or XPRMUserType.</returns>
    internal XPRMTyped MakeType(XPRMVarType type, XPRMVarStruct str)
    {
      return MakeType((int)type | (int)str);
    }

    /// <summary>
    /// Expand instances of XPRMTyped from a type code
    /// and initializes all data fields.
    /// </summary>
    /// <param name="typecode">type code as given by XPRMType::getTypeCode()</param>
    /// <returns>an XPRMType-complete instance.</returns>
    internal XPRMTyped MakeType(int typecode)
    {
      XPRMVarType base_type = DllImports.XPRM_TYP(typecode);
      XPRMVarStruct struct_type = DllImports.XPRM_STR(typecode);

      // Primitive base types are wrapped directly, whatever their structure bits are.
      switch (base_type)
      { // Primitive types
        case XPRMVarType.NOT:
        case XPRMVarType.INT:
        case XPRMVarType.REAL:
        case XPRMVarType.STRING:
        case XPRMVarType.BOOL:
        case XPRMVarType.MPVAR:
        case XPRMVarType.LINCTR: return new XPRMType(this, base_type, struct_type);
      }

      switch (struct_type)
      { // Other well-known type forms
        case XPRMVarStruct.ARRAY:
        case XPRMVarStruct.SET:
        case XPRMVarStruct.PROC:
        case XPRMVarStruct.MEM:
          return new XPRMType(this, base_type, struct_type);
        // Anything not matched above is treated as a user type; its name (property 0) and size
        // (property 2) are read natively.
        default: // Other - by default user type (record or native)
          DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
          DllImports.XPRMgettypeprop(/*model*/this.Reference, 
            typecode, DllImports.XPRM_TPROP_NAME, out v);
          String name =  v.GetString();
          DllImports.XPRMgettypeprop(/*model*/this.Reference, 
            typecode, /*XPRM_TYPPROP_SIZE*/ 2, /*size*/ out v);
          int size = v.integer;
          // Keeps the model alive across both native property reads.
          GC.KeepAlive(this);
          return new XPRMUserType(this, name, typecode, size);
      }
    }

    /// <summary>
    /// Unload model (also done upon garbage collection).
    /// </summary>
    public void Dispose()
    {
      // When there is no environment, nothing is released and the handle stays set.
      XPRM mosel = XPRM.GetXPRM(this);
      MoselEnvironment env = mosel.Environment;

      if (env != null)
        lock (env.SyncObject)
        {
          // Setting the handle to NULL at the end makes repeated Dispose calls do nothing.
          if (model != DllImports.NULL)
          {
            // Unbind objects which were bound to this model
            foreach (string name in PrivateBoundNames)
              mosel.Unbind(name);
            mosel.RemoveModel(this);

            // If the environment is no longer active, the native unload is skipped but the handle
            // is still cleared.
            if (env != null && env.IsActive)
            {
              DllImports.XPRMunloadmod(model);
            }
            model = DllImports.NULL;
          }
        }
    }

    /// <summary>
    /// Check whether model is loaded.
    /// </summary>
    /// <returns>false if model has been unloaded.</returns>
    public bool IsLoaded
    {
      get
      {
        return model != DllImports.NULL;
      }
    }

    /// <summary>
    /// Get the actual reference handler (mosel_module_t).
    /// </summary>
    /// <returns>the actual reference handler.</returns>
    internal IntPtr Reference
    {
      get
      {
        return model;
      }
    }

    /// <summary>
    /// Define an alias name for an object
    /// </summary>
    /// <param name="name">alias name</param>
    /// <param name="obj">object</param>
    public void Bind(string name, object obj)
    {
      bindings[name] = obj;
    }

    /// <summary>
    /// Undefines an alias name for an object
    /// </summary>
    /// <param name="name">alias name</param>
    public void Unbind(string name)
    {
      bindings.Remove(name);
    }

    /// <summary>
    /// Append an execution parameter.
    /// </summary>
    /// <param name="name">parameter name</param>
    /// <param name="val">parameter value</param>
    public void SetExecParam(string name, object val)
    {
      // A null value becomes an empty quoted value, not an omitted parameter.
      if (val == null) val = "";
      // Removes any earlier setting first, so each name appears at most once.
      ResetExecParam(name);
      // Numbers reach the engine in the invariant form, whatever the current culture.
      string valstr = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
      // A value containing = or ' is double-quoted with = and " escaped; anything else is
      // single-quoted. For example, a=b becomes "a\=b" and 5 becomes '5'.
      if ((valstr.IndexOf("=") >= 0) || (valstr.IndexOf("'") >= 0))
        valstr = '"' + valstr.Replace("=", "\\=").Replace("\"", "\\\"") + '"';
      else
        valstr = '\'' + valstr + '\'';
      if (ExecParams.Length > 0)
        ExecParams += ",";
      ExecParams = ExecParams + name + "=" + valstr;
    }

    /// <summary>
    /// Clear an execution parameter.
    /// </summary>
    /// <param name="name">parameter name</param>
    public void ResetExecParam(string name)
    {
      ExecParams = ExecParams.Trim();
      int p = ExecParams.IndexOf(name + "=");
      // A match counts only at the start or just after a comma or whitespace, so removing "n" does
      // not also hit "xn=": later matches are tried until one stands there.
      while (p > 0 && !(Char.IsWhiteSpace(ExecParams[p - 1]) || ExecParams[p - 1] == ','))
        p = ExecParams.IndexOf(name + "=", p + 1);
      if (p >= 0)
      { 
        // qnext starts at the first character of the value, just past the '='.
        int qnext = p + name.Length + 1;
        while (Char.IsWhiteSpace(ExecParams[qnext])) qnext++;
        // Steps p back over the whitespace, the comma and any whitespace before it, so p ends on
        // the last character of the previous entry.
        if (p > 0)
        {
          p--; 
          while (Char.IsWhiteSpace(ExecParams[p])) p--;
          p--; 
          while (Char.IsWhiteSpace(ExecParams[p])) p--;
        }
        char valtype = ExecParams[qnext];
        if (valtype == '\'')
          qnext = ExecParams.IndexOf('\'', qnext + 1);
        else if (valtype == '"')
        {
          bool escaped;
          // Skips over escaped quotes (\") to find the closing quote.
          do
          {
            qnext = ExecParams.IndexOf('"', qnext + 1);
            escaped = qnext > 0 && ExecParams[qnext - 1] == '\\';
          } while (escaped);
        }
        // 'Raw' value: Next parameter end is next comma
        if (qnext > 0) qnext = ExecParams.IndexOf(',', qnext);
        // If no comma follows, the entry was the last one and is cut off (all of it when it was also
        // the first); if it was the first, it is dropped along with its trailing comma; otherwise
        // the two sides are joined at the next comma.
        if (qnext < 0)
          ExecParams = (p == 0) ? "" : ExecParams.Substring(0, p + 1);
        else if (p == 0)
          ExecParams = ExecParams.Substring(qnext + 1);
        else
          ExecParams = ExecParams.Substring(0, p + 1) +
              ExecParams.Substring(qnext);
      }
    }

    /// <summary>
    /// Clear all execution parameters.
    /// </summary>
    public void ClearExecParams()
    {
      ExecParams = "";
    }

    /// <summary>
    /// Run model, with assigned executions parameters. This function does not
    /// return until the end of the execution or until a breakpoint is encountered.
    /// </summary>
    public void Run()
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      if (IsRunning)
      {
        throw new XPRMException("Model is already running.");
      }
      // The debug callback is only passed when a Debugger is set; the GCHandle comes back as
      // dbgctx so the static callback can find this instance.
      execStatus = DllImports.XPRMdbg_runmod(model, out result, ExecParams, 
        Debugger==null ? null : debugDelegate, (IntPtr)gch);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Native callback; the value returned is the line index at which execution should stop next.
    /// </summary>
    internal static int Debug(IntPtr dbgctx, XPRMRunResult vmstat, int lindex)
    {
      XPRMModel model = (XPRMModel)(((GCHandle) dbgctx).Target);
      return model.Debugger.Debug(vmstat, new XPRMLocation(model, lindex)).LineIndex;
    }

    /// <summary>
    /// Set breakpoint in model.
    /// </summary>
    /// <param name="l">location where a breakpoint is to be set.</param>
    public void SetBreakpoint(XPRMLocation l)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      // Line indexes only have meaning within their own model, so a location from another model is
      // rejected.
      if (l.Model.Reference != Reference)
      {
        throw new XPRMException("Location does not belong to this model.");
      }
      if (DllImports.XPRMdbg_setbrkp(Reference, l.LineIndex) != 0)
      {
        throw new XPRMException("XPRMdbg_setbrkp returned error code"
          + " - Are parameters correct?  Was model compiled with -G?");
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Clear breakpoint in model.
    /// </summary>
    /// <param name="l">location where the breakpoint was set.</param>
    public void ClearBreakpoint(XPRMLocation l)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      if (l.Model.Reference != Reference)
      {
        throw new XPRMException("Location does not belong to this model.");
      }
      if (DllImports.XPRMdbg_clearbrkp(Reference, l.LineIndex) != 0)
      {
        throw new XPRMException("XPRMdbg_clearbrkp returned error code - are parameters correct?");
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Clear all breakpoints in model.
    /// </summary>
    public void ClearAllBreakpoints()
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      // A line index of -1 clears every breakpoint.
      if (DllImports.XPRMdbg_clearbrkp(Reference, -1) != 0)
      {
        throw new XPRMException("XPRMdbg_clearbrkp returned error code - are parameters correct?");
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Restrict the visible range of level identifiers to the function at the
    /// specified level of the call stack.
    /// </summary>
    /// <param name="level">stack frame level</param>
    /// <returns>Location of return address</returns>
    public XPRMLocation SetStackFrame(int level)
    {
      int lindex = DllImports.XPRMdbg_setstacklev(Reference, level);
      GC.KeepAlive(this);
      // A line index of zero or less from native code means there is no return address, so null is
      // returned.
      if (lindex > 0)
        return new XPRMLocation(this, lindex);
      else
        return null;
    }

    /// <summary>
    /// Get location of a line index
    /// </summary>
    /// <param name="lindex">line index</param>
    /// <returns>XPRMLocation describing exact location in source files</returns>
    public XPRMLocation GetLocation(int lindex)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      if (lindex >= 0 && lindex <= LastLineIndex)
        return new XPRMLocation(this, lindex);
      else
        throw new XPRMException("Invalid line index - must be between 0 and " + LastLineIndex);
    }

    /// <summary>
    /// Last line index in model (get a valid bounds for line indexes)
    /// </summary>
    public int LastLineIndex
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        int n = DllImports.XPRMdbg_getnblndx(model);
        GC.KeepAlive(this);
        // Converts the line count to the last valid index, e.g. 10 lines give 9; a negative error
        // code is returned unchanged.
        if (n >= 0)
          return n - 1;
        else
          return n;
      }
    }

    /// <summary>
    /// Send a stop request to a model
    /// </summary>
    public void Stop()
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      DllImports.XPRMstoprunmod(model);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Check if the model is currently running.
    /// </summary>
    /// <returns>true if the model is running.</returns>
    public bool IsRunning
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        try
        {
          return DllImports.XPRMisrunmod(model) == 1;
        }
        finally
        {
          GC.KeepAlive(this);
        }
      }
    }

    /// <summary>
    /// Reset a model execution status.
    /// </summary>
    public void Reset()
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      if (IsRunning)
      {
        throw new XPRMException("Cannot reset model currently running");
      }
      DllImports.XPRMresetmod(model);
      execStatus = XPRMRunResult.RT_OK;
      result = 0;
      ExecParams = "";
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Get the exit code of the model.
    /// </summary>
    /// <returns>the exit code</returns>
    public int ExitCode
    {
      get
      {
        return result;
      }
    }

    /// <see cref="ExitCode"/>
    [Obsolete("use ExitCode instead")]
    public int Result
    {
      get
      {
        return result;
      }
    }

    /// <summary>
    /// Execution status.
    /// </summary>
    public XPRMRunResult ExecStatus
    {
      get
      {
        return execStatus;
      }
    }

    /// <summary>
    /// Problem status.
    /// </summary>
    public XPRMProblemStatus ProblemStatus
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        try
        {
          // Masks the status down to the result field (XPRM_PBRES).
          return (XPRMProblemStatus)(DllImports.XPRMgetprobstat(model) & DllImports.XPRM_PBRES);
        }
        finally
        {
          GC.KeepAlive(this);
        }
      }
    }

    /// <summary>
    /// Check the availability of a problem solution.
    /// </summary>
    /// <returns>true if some solution or some bounds are available from the 
    /// last solve using XPRM.</returns>
    public bool SolutionAvailable
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        try
        {
          // Bit 1 marks that some solution or bounds are available.
          return (DllImports.XPRMgetprobstat(model) & DllImports.XPRM_PBSOL) != 0;
        }
        finally
        {
          GC.KeepAlive(this);
        }
      }
    }

    /// <summary>
    /// Check the validity of a problem solution.
    /// </summary>
    /// <returns>whether there is valid solution in <c>probstatus</c></returns>
    public bool ProblemIsValid
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        try
        {
          // Valid here means neither the infeasible nor the unbounded bit (0x30) is set.
          return (DllImports.XPRMgetprobstat(model) & 0x30 /*XPRM_PROB_INFEAS|XPRM_PROB_UNBOUNDED*/ ) == 0;
        }
        finally
        {
          GC.KeepAlive(this);
        }
      }
    }

    /// <summary>
    /// Value of the objective function for the last optimization in XPRM.
    /// </summary>
    public double ObjectiveValue
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        try
        {
          return DllImports.XPRMgetobjval(model);
        }
        finally
        {
          GC.KeepAlive(this);
        }
      }
    }

    /// <summary>
    /// Get the name of the model.
    /// </summary>
    /// <returns>the name of the model</returns>
    public string Name
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_NAME, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get the 80-character comment given by the 'version' statement at the 
    /// beginning of the model.
    /// </summary>
    /// <returns>the 80-character comment given by the 'version' statement</returns>
    public string SysComment
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_SYSCOM, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get comment optionally generated by the 'comment' statement at the
    /// beginning of the model.
    /// </summary>
    /// <returns>the comment given by the 'comment' statement</returns>
    public string UserComment
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_USRCOM, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get the model number.
    /// </summary>
    /// <returns>the number of the model</returns>
    public int Number
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_ID, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);
        return v.integer;
      }
    }

    /// <summary>
    /// Get the number of active model instances.
    /// </summary>
    /// <returns>the number of active model instances</returns>
    public ulong Size
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_SIZE, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);
        return (UInt64)v.size;
      }
    }

    /// <summary>
    /// Get the date of the model compilation.
    /// </summary>
    /// <returns>the date of the model compilation</returns>
    public DateTime Date
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetmodprop(model, DllImports.XPRM_PROP_DATE, out v);
        if (rc != 0) throw new XPRMException("Unexpected failure getting information using XPRMgetmodprop");
        GC.KeepAlive(this);

        DateTime d = new DateTime(1970, 1, 1);
        // The compile date is stored as seconds since 1970-01-01; for example, 86400 gives
        // 1970-01-02.
        return d.AddSeconds((UInt64)v.size);
      }
    }

    /// <summary>
    /// Give all the identifiers in model.
    /// </summary>
    /// <returns>a list of instances of XPRMIdentifier</returns>
    public XPRMIdentifiers Identifiers
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        return new XPRMIdentifiersOfModel(this);
      }
    }

    /// <summary>
    /// Search object by name (identifiers only).
    /// </summary>
    /// <param name="name">name of the object</param>
    /// <returns>instance of <code>XPRMIdentifier</code> reflecting an 
    /// identifier in model; an exception is thrown if no such ident was found.</returns>
    public XPRMIdentifier FindIdentifier(string name)
    {
      XPRMIdentifier id = TryFindIdentifier(name);
      if (id == null)
      {
        throw new XPRMException("Unknown ident " + name);
      }
      return id;
    }

    /// <summary>
    /// Search object by name (identifiers only).
    /// </summary>
    /// <param name="name">$see cref="FindIdentifier(string)"/></param>
    /// <returns>the identifier, or <code>null</code> if no such ident was found.</returns>
    internal XPRMIdentifier TryFindIdentifier(string name)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
      int vtype = DllImports.XPRMfindident(model, name, out v);
      GC.KeepAlive(this);

      // A type code of 0 means the name was not found; FindIdentifier turns that into an
      // exception.
      if (vtype == 0)
        return null;

      // Procedures and memory blocks have their own wrappers; every other kind goes through
      // MakeValue.
      switch (DllImports.XPRM_STR(vtype))
      {
        case XPRMVarStruct.PROC:
          return new XPRMProcedure(this, v.proc, name);
        case XPRMVarStruct.MEM:
          return new XPRMMemBlock(this, name, vtype, v.memblk);
      }

      try
      {
        return (XPRMIdentifier)XPRMValue.MakeValue(this, name, vtype, v);
      }
      catch (Exception e)
      {
        throw new XPRMException("Error wrapping identifier '"
          + name + "': " + e.Message);
      }
    }

    /// <summary>
    /// Optimized alternative to FindIdentifier for variable type names 
    /// (which are the only ones that it supports).
    /// </summary>
    /// <param name="typenme">$see cref="XPRMType.getTypeName()"/></param>
    /// <returns>$see cref="XPRMType.getTypeName()"/></returns>
    public XPRMVarType FindTypeCode(string typenme)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      int VarTypeCode = DllImports.XPRMfindtypecode(model, typenme);
      GC.KeepAlive(this);
      // A negative code means the type name is unknown.
      if(VarTypeCode < 0)
        throw new XPRMException("Unknown typename " + typenme);

      return (XPRMVarType) VarTypeCode;
    }

    /// <summary>
    /// Give all the parameters that can change the model's behaviour.
    /// </summary>
    /// <returns>a list of instances of XPRMExecParam</returns>
    public XPRMParameters Parameters
    {
      get
      {
        return new XPRMParametersOfModel(this);
      }
    }

    /// <summary>
    /// Return annotation attribute/value pairs for all identifiers in
    /// model.
    /// </summary>
    /// <param name="prefix">only return annotations that start with
    ///  this prefix</param>
    /// <returns>a collection of XPRMAnnotation instances</returns>
    public XPRMAnnotations GetAnnotations(string prefix)
    {
      return GetAnnotations((string)null, prefix);
    }

    /// <summary>
    /// Return annotation attribute/value pairs for the specified
    /// identifier in model.
    /// </summary>
    /// <param name="ident">the identifier to return annotations for</param>
    /// <param name="prefix">only return annotations that start with
    ///  this prefix</param>
    /// <returns>a collection of XPRMAnnotation instances</returns>
    public XPRMAnnotations GetAnnotations(XPRMIdentifier ident, string prefix)
    {
      return GetAnnotations(ident.Name, prefix);
    }

    /// <summary>
    /// Return annotation attribute/value pairs for the specified
    /// identifier in model.
    /// </summary>
    /// <param name="ident">the identifier to return annotations for</param>
    /// <param name="prefix">only return annotations that start with
    ///  this prefix</param>
    /// <returns>a collection of XPRMAnnotation instances</returns>
    public XPRMAnnotations GetAnnotations(string ident, string prefix)
    {
      // A first call with no buffer returns the string count, which is two per annotation (name
      // and value).
      int nb = DllImports.XPRMgetannotations(model, ident, prefix, null, 0) / 2;
      // Sized for nb name/value pairs, e.g. a count of 6 gives nb = 3 pairs and a 6-slot buffer.
      IntPtr[] res = new IntPtr[nb * 2];
      DllImports.XPRMgetannotations(model, ident, prefix, res, nb * 2);
      GC.KeepAlive(this);

      string[] annos = AsUtf8.fromUtf8(res);
      var annos_list = from i in Enumerable.Range(0, nb)
                       select new XPRMAnnotation(
                          annos[i * 2], annos[i * 2 + 1]);
      return new XPRMAnnotations(annos_list.ToArray());
    }

    /// <summary>
    /// Give a list of all annotated identifiers for this model.
    /// </summary>
    /// <returns>a list of XPRMIdentifier instances</returns>
    /// <remarks>Use this method if you need to process all identifiers
    /// (e.g. when implementing a parameter editing user interface).
    /// Use the FindIdentifier method if you need to look up specific
    /// identifiers.</remarks>
    public XPRMIdentifiers AnnotatedIdentifiers
    {
      get
      {
        if (model == DllImports.NULL)
          throw new XPRMException("Model has been unloaded.");

        return new XPRMAnnotatedIdentifiersOfModel(this);
      }
    }

    public void ExportProblem(string options, string filename)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      // Codes 11 and 13 mean no problem and an I/O error; any other nonzero code is reported with
      // its raw value.
      int rc = DllImports.XPRMexportprob(model, options, filename, DllImports.XPRM_KEEPOBJ);

      GC.KeepAlive(this);
      if (rc == /*XPRM_NO_PROBLEM*/ 11)
        throw new XPRMException("Unable to export problem - no problem available");

      if (rc == /*XPRM_IO*/ 13)
        throw new XPRMException("Unable to export problem - I/O error");

      if (rc != 0)
        throw new XPRMException("Unable to export problem - XPRMexportprob returned unknown value " + rc);
    }

    /// <see cref="XPRM.SetDefaultStream(XPRMStreamType,string)" />
    public void SetDefaultStream(XPRMStreamType wmd, string filename)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      if (DllImports.XPRMsetdefstream(model, (int)wmd, filename) != 0)
      {
        throw new XPRMException("Unable to set default stream " 
          + wmd + " to '" + filename + "'");
      }
      GC.KeepAlive(this);
    }

    /// <see cref="SetDefaultStream(XPRMStreamType,string)" />
    public void SetDefaultStream(XPRMStreamType wmd, System.IO.TextWriter stream)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      // The name is unique per model handle and stream type, so each model and stream pairs with
      // its own binding; the name is remembered so Dispose can unbind it.
      string nme = string.Format(
        "com.torlemex.XPRM.model-{0}-{1}-stream", model, wmd
      );
      PrivateBoundNames.Add(nme);
      XPRM.GetXPRM(this).Bind(nme, stream);

      // The "dotnet:" prefix makes the native side resolve the name through the binding registry.
      string qualnme = "dotnet:" + nme;
      if (DllImports.XPRMsetdefstream(model, (int)wmd, qualnme) != 0)
      {
        throw new XPRMException("Unable to set default stream " 
          + wmd + " to '" + qualnme + "'");
      }
      GC.KeepAlive(this);
    }

    /// <see cref="SetDefaultStream(XPRMStreamType,string)" />
    public void SetDefaultStream(XPRMStreamType wmd, System.IO.TextReader stream)
    {
      if (model == DllImports.NULL)
        throw new XPRMException("Model has been unloaded.");

      string nme = string.Format(
        "com.torlemex.XPRM.model-{0}-{1}-stream", model, wmd
      );
      PrivateBoundNames.Add(nme);
      XPRM.GetXPRM(this).Bind(nme, stream);

      string qualnme = "dotnet:" + nme;
      if (DllImports.XPRMsetdefstream(model, (int)wmd, qualnme) != 0)
      {
        throw new XPRMException("Unable to set default stream " 
          + wmd + " to '" + qualnme + "'");
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Select main problem as operating problem for getting or setting 
    /// attributes.
    /// </summary>
    public void SelectMainProblem()
    {
      // Type 0 with a zero reference selects the main problem.
      int rc = DllImports.XPRMselectprob(model, 0, IntPtr.Zero);
      if (rc != 0)
        throw new XPRMException("Failed to select problem");
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Select problem object of a model as operating problem for getting 
    /// or setting attributes.
    /// </summary>
    /// <param name="prob">problem object, or null for the main problem</param>
    public void SelectProblem(XPRMProblem prob)
    {
      if (prob == null)
      {
        SelectMainProblem();
        return;
      }

      int rc = DllImports.XPRMselectprob(model, (int)prob.TypeCode, prob.Reference);
      if (rc != 0)
        throw new XPRMException("Failed to select problem");
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Select problem object of a model as operating problem for getting 
    /// or setting attributes.
    /// </summary>
    /// <param name="prob">problem object, or null for the main problem</param>
    public void SelectProblem(XPRMExternal prob)
    {
      if (prob == null)
      {
        SelectMainProblem();
        return;
      }

      int rc = DllImports.XPRMselectprob(model, (int)prob.TypeCode, prob.Reference);
      if (rc != 0)
        throw new XPRMException("Failed to select problem");
      GC.KeepAlive(this);
    }
  } //-> XPRMModel
} //namespace Mosel
