/*
 * Record value that also carries a name; its text form prefixes the record's own string with the
 * name and an equals sign.
 */
using System;

namespace Mosel {

  internal class XPRMRecordIdentifier : XPRMRecord, XPRMIdentifier {
    private string name;

    internal XPRMRecordIdentifier(XPRMObject owner, string name,int type, IntPtr moselref)
      : base(owner,type,moselref) {
      this.name = name;
    }

    public string Name { get { return name; } }

    public override string ToString() {
      return Name+"="+base.ToString();
    }
  }
}
