/*
 * Maps a Mosel boolean scalar to and from a .NET bool, storing 1 or 0 in the value union and
 * resolving the .NET field through the base class helpers.
 */
using Mosel;

namespace Mosel
{
    /// <summary>
    /// Scaler initializer implementation for Booleans
    /// </summary>
    internal class XPRMTypeInitializer_Scaler_Boolean : XPRMTypeInitializer_Scaler
    {

        protected internal XPRMTypeInitializer_Scaler_Boolean(System.IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
        }

        internal override int InitFrom(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            // Unboxing needs a boxed bool, so a null or differently typed field throws.
            moselObj.boolean = (bool)GetScalerValue(rootObj, dnField) ? 1 : 0;
            return 1;
        }

        internal override void InitTo(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            // Any nonzero Mosel value becomes true.
            SetScalerValue(rootObj, dnField, moselObj.boolean != 0);
        }
    }
}
