/*
 * Maps a Mosel real scalar to and from a .NET double, using the base class helpers to resolve the
 * .NET field at most one accessor deep.
 */
using Mosel;

namespace Mosel
{
    /// <summary>
    /// Scaler initializer implementation for Reals
    /// </summary>
    internal class XPRMTypeInitializer_Scaler_Real : XPRMTypeInitializer_Scaler
    {

        protected internal XPRMTypeInitializer_Scaler_Real(System.IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
        }

        internal override int InitFrom(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            // Only a boxed double unboxes: a field holding 3 as int throws, while 3.0 works.
            moselObj.real = (double)GetScalerValue(rootObj, dnField);
            return 1;
        }

        internal override void InitTo(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            // The value is boxed as double before assignment.
            SetScalerValue(rootObj, dnField, moselObj.real);
        }
    }
}
