namespace Mosel
{
  /// <summary>Types for external Mosel types.</summary>
  public enum    XPRMVarType { NOT=0, INT, REAL, STRING, BOOL, MPVAR, LINCTR,
                               /// <summary>
                               /// ARRAY and SET are pinned to 7 and 8, continuing the implicit run;
                               /// EXTN sits well apart.
                               /// </summary>
                               ARRAY=7, SET=8, EXTN=0xfff };

  /// <summary>
  /// Implicit values give NOCHK 1 and WRITE 2.
  /// </summary>
  enum                       XPRM_RCHK { READ=0, NOCHK, WRITE };

  /// <summary>Mosel version IDs.</summary>
  public enum    XPRMVersionType { MOSEL, BIM, NI };
}
