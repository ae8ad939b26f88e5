using System;
using System.Collections;

namespace Mosel
{
    /// <summary>
    ///  A type initializer for Mosel sets.
    /// </summary>
    internal class XPRMTypeInitializer_Set : XPRMTypeInitializer
    {
        /// <summary>
        /// A type initializer for setting a single index set's element values
        /// </summary>
        private XPRMTypeInitializer setElemInitializer;

        /// <summary>
        /// Type code of the index set
        /// </summary>
        private MoselTypeCode setElemType;


        /// <summary>
        /// Construct a new type initializer
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Type code of Mosel instance this value will be assigned to</param>
        protected internal XPRMTypeInitializer_Set(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags)
            : base(ctx, typecode, flags)
        {
            // The element type is the set's own value type, used to convert each element in both
            // directions.
            setElemType = new MoselTypeCode(ctx, typecode.VarTypeCode);
            setElemInitializer = XPRMTypeInitializer.Create(ctx, setElemType);
        }

        /// <summary>
        /// Overriden from superclass; always true for sets
        /// </summary>
        public override bool IsCollection
        {
            get { return true; }
        }


        /// <summary>
        /// Overriden from superclass; Assigns from a .NET enumerable to a mosel set
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning to</param>
        /// <param name="rootObj">The .NET object containing the field or instance to assign from</param>
        /// <param name="dnField">The .NET type describing the field or instance we are assigning from</param>
        /// <returns></returns>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            int cnt = 0;
            IEnumerable dotnetObj;
            IList dotNetFields;
            ValueAccessor elemValueAccessor;
            XPRMtypeval setElem;
            int newIndex;
            DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
            try
            {
                dotnetObj = dnField.GetValue(rootObj) as IEnumerable;
                if (dotnetObj == null)
                    throw new XPRMException("Mosel set can only be initialized from a .NET array or an object implementing IEnumerable.");
                // An empty source adds nothing and returns before the finally block, so the
                // autofinalization check is skipped as well.
                if (!dotnetObj.GetEnumerator().MoveNext())
                    return 0;
                dotNetFields = dnField.FieldAccessors;
                if (dotNetFields.Count == 0)
                    elemValueAccessor = new ValueAccessor_This();
                else if (dotNetFields.Count > 1)
                    throw new XPRMException("You must only specify one object field for initializing a set");
                else
                    elemValueAccessor = (ValueAccessor)dotNetFields[0];
                foreach (object setElemObj in dotnetObj)
                {
                    // A duplicate value is passed to addelset like any other; cnt still counts it.
                    setElem = setElemInitializer.InitNew(ctx, setElemObj, elemValueAccessor);
                    try
                    {
                        if (DllImports.XPRMnifct_addelset(ctx, moselObj.moselset, ref setElem.valStruct, out newIndex) != 0)
                            throw new XPRMException("Failed to add element to set");
                    }
                    finally
                    {
                        setElem.Dispose();
                    }
                    cnt++;
                }
            }
            finally
            {
                // Runs even after a failure: parameter 7 is read as the autofinalization flag, and
                // the set is finalized when it is true.
                if (DllImports.XPRMnifct_getparam(ctx, 7, out val) != 0)
                    throw new XPRMException("FAILED to read autofinalization parameter");
                if (val.Bool) DllImports.XPRMnifct_fnlset(ctx, moselObj.moselset);
            }

            return cnt;
        }


        /// <summary>
        /// Overriden from superclass; Creates and initializes a new Mosel set
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="rootObj">The .NET cobject containing the field to assign from</param>
        /// <param name="dnField">The value accessor describing the field in that object</param>
        /// <returns></returns>
        internal override XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            IntPtr ptr = DllImports.XPRMnifct_newref(ctx, typecode.TypeNumber, IntPtr.Zero);
            if (ptr == IntPtr.Zero)
                throw new XPRMException("Failed to create new set of type {0}", typecode);
            XPRMtypeval moselObj = new XPRMtypeval_referenced(ctx, typecode.TypeNumber, ptr);
            try
            {
                InitFrom(ctx, ref moselObj.valStruct, rootObj, dnField);
            }
            catch (Exception)
            {
                moselObj.Dispose();
                throw;
            }
            return moselObj;
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a Mosel set to .NET array
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning from</param>
        /// <param name="rootObj">The .NET object to be assigned to</param>
        /// <param name="dnField">The .NET type describing the field to assign to</param>
        internal override void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            Array dotnetObj = dnField.GetValue(rootObj) as Array;
            if (dotnetObj == null)
                throw new XPRMException("A Mosel set can only be initialized to a .NET array");
            if (dotnetObj.Rank != 1)
                throw new XPRMException("A Mosel set can only be initialized to a 1-dimensional .NET array");
            // An empty set returns at once and leaves the target array untouched.
            int setLen = DllImports.XPRMnifct_getsetsize(moselObj.moselset);
            if (setLen == 0) return;
            if (dotnetObj.Length < setLen)
                throw new XPRMException("Cannot initialize .NET array of length {0} from Mosel set of length {1}; insufficient capacity",
                    dotnetObj.Length, setLen);
            ValueAccessor elemValueAccessor = null;
            ValueAccessor_ArrayElement noindexValueAccessor = null;
            if (dnField.FieldAccessors.Count == 0)
                noindexValueAccessor = new ValueAccessor_ArrayElement();
            else if (dnField.FieldAccessors.Count == 1)
                elemValueAccessor = (ValueAccessor)dnField.FieldAccessors[0];
            else
                throw new XPRMException("When initializing a Mosel set to a .NET array, at most 1 object field can be specified in brackets after the object name");
            // Set positions run from the first to the last index inclusive; a position whose
            // lookup returns zero is skipped and does not advance arrayIndex.
            int fstIndex = DllImports.XPRMnifct_getfirstsetndx(moselObj.moselset);
            int lstIndex = DllImports.XPRMnifct_getlastsetndx(moselObj.moselset);
            int arrayIndex = 0;
            for (int setIndex = fstIndex; setIndex <= lstIndex; setIndex++)
            {
                DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
                if (DllImports.XPRMnifct_getelsetval(ctx, moselObj.moselset, setIndex, out val) != IntPtr.Zero)
                {
                    if(noindexValueAccessor != null)
                    {
                        noindexValueAccessor.ArrayIndex = arrayIndex;
                        setElemInitializer.InitTo(ctx, ref val, dotnetObj, noindexValueAccessor);
                    }else{
                        setElemInitializer.InitTo(ctx, ref val, dotnetObj.GetValue(arrayIndex), elemValueAccessor);
                    }
                    arrayIndex++;
                }
            }
        }
    }
}
