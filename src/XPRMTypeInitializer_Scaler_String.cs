using System;
using System.Reflection;
using Mosel;

namespace Mosel
{
    /// <summary>
    /// Scaler initializer implementation for Strings, which uses .ToString() to map
    /// all its .NET objects to Mosel.
    /// </summary>
    internal class XPRMTypeInitializer_Scaler_String : XPRMTypeInitializer_Scaler
    {
        /// <summary>
        /// Taken from object, so the call dispatches virtually to any override on the actual .NET
        /// type.
        /// </summary>
        private MethodInfo ToStringMethod;

        /// <summary>
        /// Accepts a field of any .NET type on the way in and stores its ToString text.
        /// </summary>
        protected internal XPRMTypeInitializer_Scaler_String(System.IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
            /* Set ToString method. */
            ToStringMethod = typeof(object).GetMethod("ToString", new Type[] {});
        }

        /// <summary>
        /// Converts the .NET value to text and stores it in the engine string slot.
        /// </summary>
        internal override int InitFrom(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            /* Get .NET object and call .ToString() on it. */
            string newVal = (string)ToStringMethod.Invoke(GetScalerValue(rootObj, dnField), null);

            /* Store info into Mosel C object. */
            moselObj.SetString(ctx, newVal);

            // Always reports success; failures surface as exceptions.
            return 1;
        }

        /// <summary>
        /// The reverse direction always assigns a string, so the target .NET field must be
        /// string-typed even when InitFrom accepted another type.
        /// </summary>
        internal override void InitTo(System.IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj,
            ValueAccessor dnField)
        {
            /* Read Mosel C object as string, and assign to .NET object.
             */
            SetScalerValue(rootObj, dnField, moselObj.GetString());
        }
    }
}
