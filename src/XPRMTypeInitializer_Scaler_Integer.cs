/*
 * Maps a Mosel integer scalar to and from a .NET int, using the base class helpers to resolve the
 * .NET field at most one accessor deep.
 */
using Mosel;

namespace Mosel
{
    /// <summary>
    /// Scaler initializer implementation for Integers
    /// </summary>
    internal class XPRMTypeInitializer_Scaler_Integer : XPRMTypeInitializer_Scaler
    {

        protected internal XPRMTypeInitializer_Scaler_Integer(System.IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
        }

        internal override int InitFrom(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            // Only a boxed int unboxes here; a boxed long, short or null throws.
            moselObj.integer = (int)GetScalerValue(rootObj, dnField);
            return 1;
        }

        internal override void InitTo(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, 
            ValueAccessor dnField)
        {
            // The value is boxed as int before assignment.
            SetScalerValue(rootObj, dnField, moselObj.integer);
        }
    }
}
