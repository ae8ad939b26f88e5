/*
 * Record field that adds to the typed identifier the field number reported by the native field
 * iterator.
 */
namespace Mosel {
  /// <summary>
  /// Represents a record field.
  /// </summary>
  
  public class XPRMRecordField : XPRMTypedIdentifier {
    private int number;

    internal XPRMRecordField(XPRMObject model, string name, int number,int type) 
      :base(model,name,type){
      this.number = number;
    }

    public int Number {get{return number;}}
  }
}
