using System;

namespace Mosel
{
  /// <summary>
  /// Instances of this class represent linked modules.
  /// </summary>
  public class XPRMModule : XPRMObjectBase, XPRMNamed
  {
    /// <summary>
    /// Raw native module handle; this class never frees it.
    /// </summary>
    IntPtr dsoref; // mosel_dso_t reference

    internal XPRMModule(IntPtr dsoref, XPRMObject owner) : base(owner)
    {
      this.dsoref = dsoref;
    }

    /// <summary>
    /// Get the name of the module.
    /// </summary>
    /// <returns>the name of the module</returns>
    public string Name
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_NAME, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        // Keeps the owning model reachable until the native call returns, so it cannot be
        // finalized while the module handle is in use.
        GC.KeepAlive(Model);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get the module number.
    /// </summary>
    /// <returns>the number of the module</returns>
    /// <remarks>replaces deprecated <c>getId()</c></remarks>
    public int Number
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_ID, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return v.integer;
      }
    }

    /// <summary>
    /// Get the version number of the module.
    /// </summary>
    /// <returns>the version number of the module</returns>
    public XPRMVersion Version
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_VERSION, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return new XPRMVersion(v.integer);
      }
    }

    /// <summary>
    /// Get the number of linked instances.
    /// </summary>
    /// <returns>the number of linked instances</returns>
    public int NumberOfReferences
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        // Refcount uses property 6 here, while XPRMModel.Size uses 5 for the model property set.
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_NBREF, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return v.integer;
      }
    }

    /// <summary>
    /// Get the certificate of the module.
    /// </summary>
    /// <returns>the certificate read from file <c>mosel.cdc</c></returns>
    public string Certificate
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, /*XPRM_MODPROP_CERTIF*/ 3, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get the absolute path of the module.
    /// </summary>
    /// <returns>the absolute path of the module</returns>
    public string Path
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_PATH, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return v.GetString();
      }
    }

    /// <summary>
    /// Get the priority of the module.
    /// </summary>
    /// <returns>the priority of the module</returns>
    public int Priority
    {
      get
      {
        DllImports.XPRMalltypes v = new DllImports.XPRMalltypes();
        int rc = DllImports.XPRMgetdsoprop(dsoref, DllImports.XPRM_PROP_PRIORITY, out v);
        if (rc != 0) throw new XPRMException("FAILED to get information using XPRMgetdsoprop");
        GC.KeepAlive(Model);
        return v.integer;
      }
    }

    /// <summary>
    /// Get the actual reference handler (mosel_dso_t).
    /// </summary>
    /// <returns>the actual reference handler.</returns>
    internal IntPtr Reference
    {
      get
      {
        return dsoref;
      }
    }

    /// <summary>
    /// Give all the procedures and functions of this module.
    /// </summary>
    /// <returns>a list of instances of XPRMProcedure</returns>
    public XPRMProcedures Procedures
    {
      get
      {
        return new XPRMProceduresOfModule(this);
      }
    }

    /// <summary>
    /// Give all the constants of this module.
    /// </summary>
    /// <returns>a list of instances of XPRMConstant </returns>
    public XPRMConstants Constants
    {
      get
      {
        return new XPRMConstantsOfModule(this);
      }
    }

    /// <summary>
    /// Give all the native types exported by this module.
    /// </summary>
    /// <returns>a list of instances of XPRMNativeType</returns>
    public XPRMNativeTypes Types
    {
      get
      {
        return new XPRMNativeTypes(this);
      }
    }

    /// <summary>
    /// Returns all the parameters that this module may use.
    /// </summary>
    /// <returns>a list of instances of XPRMExecParam</returns>
    public XPRMParameters Parameters
    {
      get
      {
        return new XPRMParametersOfModule(this);
      }
    }

    /// <summary>
    /// Returns all IO drivers in this module.
    /// </summary>
    /// <returns>a list of IO drivers</returns>
    public XPRMIODrivers IODrivers
    {
      get
      {
        return new XPRMIODrivers(this);
      }
    }

    /// <see cref="Object.ToString" />
    public override string ToString()
    {
      // Each placeholder reads a separate native property, and any failed read throws from
      // ToString.
      return string.Format("{0}(version={1}, number={2}, nbref={3}, certif={4})",
        Name, Version, Number, NumberOfReferences, Certificate);
    }
  } //-> XPRMModule
} //namespace Mosel
