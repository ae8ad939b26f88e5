using System;

namespace Mosel
{
  #region XPRMProblem
  /// <summary>
  /// Represents a Mosel problem instance.
  /// </summary>
  public class XPRMProblem : XPRMValue, XPRMTyped
  {
    private IntPtr probRef;
    internal XPRMProblem(XPRMObject owner, int type, IntPtr reference) : base(owner, type)
    {
      this.probRef = reference;
    }

    internal IntPtr Reference
    {
      get { return this.probRef; }
    }
    
    #region XPRMValue overrides
    /// <summary>
    /// Only a nonzero native reference counts as an initialised problem.
    /// </summary>
    public override XPRMProblem AsProblem()
    {
      return this;
    }
    #endregion
    #region XPRMValue Members
    /// <summary>
    /// Whether this problem refers to an existing problem instance.
    /// </summary>
    public override bool IsInitialised
    {
      get { return probRef != IntPtr.Zero; }
    }
    /// <summary>
    /// If this value is an XPRMProblem, return "problem" as per the Mosel Language Reference.
    /// </summary>
    public override string StructName
    {
      get { return "problem"; }
    }
    public override string ToString()
    {
      if (IsInitialised)
        return string.Format("(problem{0})", this.probRef);
      else
        return "(problem)";
    }
    #endregion

    /// <summary>
    /// The components of a Mosel problem. See "Modeling Component, the Data type problem" in the Mosel Language Reference
    /// </summary>
    /// <seealso cref="Mosel.XPRMProblemComponents"/>
    public XPRMProblemComponents Components
    {
      // A new components view is built on every read.
      get { return new XPRMProblemComponents(this); }
    }

  }
  #endregion
  #region XPRMProblemIdentifier
  internal class XPRMProblemIdentifier : XPRMProblem, XPRMIdentifier
  {
    private string name;
    internal XPRMProblemIdentifier(XPRMObject owner, string name, int type, IntPtr moselref) : base(owner, type, moselref)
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
}
