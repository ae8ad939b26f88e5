using Mosel;

namespace Mosel
{
    /// <summary>
    /// Internal XPRMTypeInitializer implementation for Mosel scaler types. 
    /// </summary>
    internal abstract class XPRMTypeInitializer_Scaler : XPRMTypeInitializer
    {
        /// <summary>
        /// Scalars are single values; record initializers rely on this to decide whether to write a
        /// field back.
        /// </summary>
        public override bool IsCollection
        {
            get
            {
                return false;
            }
            
        }


        /// <summary>
        /// Base for integer, real, boolean and string conversions; subclasses supply InitFrom and
        /// InitTo.
        /// </summary>
        protected internal XPRMTypeInitializer_Scaler(System.IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
        }


        /// <summary>
        /// Scalars need no engine allocation. The value is built in a plain typed value and filled
        /// by the subclass's InitFrom.
        /// </summary>
        internal override XPRMtypeval InitNew(System.IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            // For scalars, the engine value lives entirely inside valStruct.
            XPRMtypeval val = new XPRMtypeval();
            // Any conversion failure in InitFrom propagates here; there is nothing to release.
            this.InitFrom(ctx, ref val.valStruct, rootObj, dnField);
            // Caller receives a value holding the converted scalar.
            return val;
        }


        /// <summary>
        /// Helper function for deciphering what the scaler's object field looks
        /// like and then getting its value.
        /// </summary>
        /// <param name="rootObj">The root .NET object from which the field is to
        ///    be resolved</param>
        /// <param name="dnField">The root .NET field</param>
        /// <returns>The .NET object representation of the scaler, e.g. Int32 - may
        ///    be null if the field is null. </returns>
        protected internal object GetScalerValue(object rootObj, ValueAccessor dnField)
        {
            /* Resolve the root field.
             */
            object accessorObj = dnField.GetValue(rootObj);

            /* If this accessor has no sub accessors, then that's the final one,
             * so use it.
             */
            if (dnField.FieldAccessors.Count == 0)
                return accessorObj;

            /* If this accessor has more than one sub accessors, something is wrong.
             * We only support one level.
             */
            if (dnField.FieldAccessors.Count > 1)
                throw new XPRMException("Scaler must be initialized with the content of at most 1 .NET object field");

            /* Resolve:  the object that contains the field is the object denoted
             * by the actual root object.
             */
            return ((ValueAccessor)dnField.FieldAccessors[0]).GetValue(accessorObj);
        }


        /// <summary>
        /// Helper function for deciphering what the scaler's object field looks
        /// like and then configuring it.
        /// </summary>
        /// <param name="rootObj">The root .NET object</param>
        /// <param name="dnField">The root .NET field, must start with our scaler field
        ///    or, if the scaler is the content of an object varying field, with the
        ///    latter's field</param>
        /// <param name="newVal">The new value for the field</param>
        protected internal void SetScalerValue(object rootObj, ValueAccessor dnField, object newVal)
        {
            /* If this accessor has one sub accessor, then we have accessed the main attribute
             * (e.g. bounds) from the object field ("varying")  - use the sub accessor, and the
             * object field to resolve the ultimate environment object.
             */
            ValueAccessor configAccessor = dnField;
            // With no sub-accessor, dnField itself is set directly on rootObj.
            object accessorObj = rootObj;
            // Exactly one sub-accessor means dnField names an intermediate object, and the
            // sub-accessor sets the field on that object. Two or more sub-accessors are ignored
            // here, unlike GetScalerValue, which throws.
            if (dnField.FieldAccessors.Count == 1)
            {
                // The sub-accessor is applied to the intermediate object, not to rootObj.
                configAccessor = (ValueAccessor)dnField.FieldAccessors[0];
                // Resolve the intermediate object first; the value is set on it, and dnField
                // itself is left unchanged.
                accessorObj = dnField.GetValue(rootObj);
            }
            
            // newVal is boxed; the target field type must accept it, or SetValue throws.
            configAccessor.SetValue(accessorObj, newVal);
        }

    }
}
