using System;

namespace Mosel{
/// <summary>
/// Represents a named Mosel set.
/// </summary>
  internal class XPRMSetIdentifier: XPRMSet, XPRMIdentifier {
    /// <summary>
    /// Name under which the set is declared in the model.
    /// </summary>
    private string name;
    internal XPRMSetIdentifier(XPRMObject owner, string name, int type, IntPtr sref) 
      : base(owner,type,sref) {
      this.name = name;
    }

    public string Name { get { return name; } }

    public override string ToString() {
      // Prefixes the set's own text with its name, giving "name={...}".
      return Name+"="+base.ToString();
    }
  }
}
