using System;
using System.Collections;
using Mosel;

namespace Mosel
{

    /// <summary>
    /// XPRMTypeInitializer implementation for Mosel record objects. 
    /// </summary>
    internal class XPRMTypeInitializer_Record : XPRMTypeInitializer
    {

        /// <summary>
        /// Information on each field of the record that is to be mapped. 
        /// </summary>
        private struct RecordFieldInfo
        {
            /// <summary>
            /// Engine member number of the field, passed to getfieldval and setfieldval; it is not
            /// the position in the fields array.
            /// </summary>
            public int                      number;         /* member number */
            /// <summary>
            /// Per-field converter, chosen from the field's own engine type, so nested records and
            /// scalars are handled recursively.
            /// </summary>
            public XPRMTypeInitializer      initializer;    /* initializer for member */
        }

        /// <summary>
        /// One entry per record field, in the engine's field enumeration order; .NET accessors are
        /// matched to these by position.
        /// </summary>
        private RecordFieldInfo[]           fields;
        
        /// <summary>
        /// A record is one value rather than a collection, so an enclosing record writes it back
        /// after initialising it.
        /// </summary>
        public override bool IsCollection
        {
            get
            {
                return false;
            }
            
        }
        /// <summary>
        /// Enumerates the record type's fields twice: once to size the array, once to fill it.
        /// </summary>
        protected internal XPRMTypeInitializer_Record(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags) :
            base(ctx, typecode, flags)
        {
            /* Count fields of the record so that we can allocate enough space.
             */
            string name;        /* dummy */
            // Only needed to build the field's initializer; the field name is not kept.
            int internal_type;  /* dummy */
            int number;         /* member number */
            int i = 0;
            IntPtr next = IntPtr.Zero;
            // The loop ends when getnextfield returns zero, which leaves next at zero for the
            // second pass.
            while ((next = DllImports.XPRMnifct_getnextfield(ctx, next,
                typecode.TypeNumber, out name, out internal_type, out number)) != IntPtr.Zero)
            {
                i++;
            }

            /* Allocate MemInfo space. 
             */
            fields = new RecordFieldInfo[i];

            /* Iterate over fields, save info.
             */
            int j = 0;
            // Because next is zero again, this pass restarts from the first field and visits the
            // same fields in the same order as the counting pass.
            while ((next = DllImports.XPRMnifct_getnextfield(ctx, next,
                typecode.TypeNumber, out name, out internal_type, out number)) != IntPtr.Zero)
            {
                fields[j].number = number;
                // Creating the initializer can recurse into this constructor for nested record
                // types.
                fields[j].initializer = XPRMTypeInitializer.Create(ctx, new MoselTypeCode(ctx, internal_type));
                j++;
            }
        }

        /// <summary>
        /// Copies each field of the .NET object into the engine record, one .NET accessor per
        /// record field in declaration order. For example, a three-field record needs exactly three
        /// accessors. Returns 1 on success; a mismatch or a failed write throws.
        /// </summary>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            /* First, we have to locate the .NET record object from which we are 
             * initializing. */
            object obj = dnField.GetValue(rootObj);

            /* A list of attribute accessors, used to resolve fields of the record
             * object.
             */
            IList fieldAccessors = dnField.FieldAccessors;

            /* We need exactly one attribute accessor per record field. */
            if (fieldAccessors.Count != fields.Length)
                throw new XPRMException("You must specify {0} object fields in brackets after the object name, one for each record field (found {1})", fields.Length, fieldAccessors.Count);

            /* Iterate over fields. */
            for (int i = 0; i < fields.Length; i++)
            {
                /* Get Mosel value. */
                DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
                // Fetches the current field value so that the field's initializer can fill it in
                // place.
                DllImports.XPRMnifct_getfieldval(ctx, typecode.TypeNumber, moselObj.moselref, fields[i].number, out val);

                /* Initialize. */
                fields[i].initializer.InitFrom(ctx, ref val, obj, (ValueAccessor)fieldAccessors[i]);

                /* Write back unless the field is a collection.
                 */
                if (!fields[i].initializer.IsCollection)
                {
                    // Collections are filled through the value fetched above and are not written
                    // back. Scalars and nested records are copied into val, so they must be stored
                    // again or the change is lost.
                    if (DllImports.XPRMnifct_setfieldval(ctx, typecode.TypeNumber, moselObj.moselref, fields[i].number, ref val) != 0)
                        throw new XPRMException("Failure returned by setfieldval");
                }
            }

            // Returns 1 on success; every failure throws instead of returning a code.
            return 1;
        }

        /// <summary>
        /// Allocates a fresh engine record and fills it from the .NET object. The caller owns the
        /// returned value.
        /// </summary>
        internal override XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            /* Create new record. */
            IntPtr val = DllImports.XPRMnifct_newref(ctx, typecode.TypeNumber, IntPtr.Zero);

            // A zero reference means the engine could not allocate the record; nothing needs
            // releasing at this point.
            if (val == IntPtr.Zero)
                throw new XPRMException("Failed to create new record of type {0}", typecode.TypeNumber);

            /* Encapsulate into typed value, take over ownership. */
            XPRMtypeval mostype = new XPRMtypeval_referenced(ctx, typecode.TypeNumber, val);

            /* Initialize values. */
            try
            {
                // From here on, mostype owns the record, so any failure below must dispose it
                // before rethrowing, or the engine record would leak.
                this.InitFrom(ctx, ref mostype.valStruct, rootObj, dnField);
            }
            catch (Exception)
            {
                /* Tidy up if an error occurred. */
                mostype.Dispose();
                // Rethrows with the original stack trace after releasing the half-initialised
                // record.
                throw;
            }

            // Ownership of the record passes to the caller.
            return mostype;
        }

        /// <summary>
        /// Copies the engine record back into the .NET object, field by field. It uses the same
        /// positional accessor rule as InitFrom but never writes to the engine.
        /// </summary>
        internal override void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, 
            object rootObj, ValueAccessor dnField)
        {
            /* First, we have to locate the .NET record object from which we are 
             * initializing. */
            object obj = dnField.GetValue(rootObj);

            /* We need exactly one attribute accessor per record field. */
            if (dnField.FieldAccessors.Count != fields.Length)
                throw new XPRMException("You must specify {0} object fields in brackets after the object name, one for each record field (found {1})", fields.Length, dnField.FieldAccessors.Count);

            /* Iterate over fields. */
            for (int i = 0; i < fields.Length; i++)
            {
                /* Get Mosel value. */
                DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
                // The field value is only read here; each field initializer stores it into its own
                // .NET accessor.
                DllImports.XPRMnifct_getfieldval(ctx, typecode.TypeNumber, moselObj.moselref, fields[i].number, out val);

                /* Initialize. */
                fields[i].initializer.InitTo(ctx, ref val, obj, (ValueAccessor)dnField.FieldAccessors[i]);
            }
        }
    }
}
