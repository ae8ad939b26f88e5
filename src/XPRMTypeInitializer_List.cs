using System;
using System.Collections;

namespace Mosel
{
    /// <summary>
    ///  A type initializer for Mosel lists.
    /// </summary>
    internal class XPRMTypeInitializer_List : XPRMTypeInitializer
    {
        /// <summary>
        /// Type initializer for initializing the list element type, or null if this list has a substructure
        /// </summary>
        private XPRMTypeInitializer listElemInitializer;
        /// <summary>
        /// Type code for the list elements, or null if this list has a substructure
        /// </summary>
        private MoselTypeCode listElemType;

        /// <summary>
        /// Construct a new type initializer
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Type code of Mosel instance this value will be assigned to</param>
        protected internal XPRMTypeInitializer_List(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags)
            : base(ctx, typecode, flags)
        {
            // A list with no element type can hold mixed element types, so the type is found for
            // each element as it is read.
            if (typecode.VarTypeCode == XPRMVarType.NOT)
            {
                listElemInitializer = null;
                listElemType = null;
            }else{
                listElemType = new MoselTypeCode(ctx, typecode.VarTypeCode);
                listElemInitializer = XPRMTypeInitializer.Create(ctx, listElemType);
            }
        }


        /// <summary>
        /// Overriden from superclass; always true for lists
        /// </summary>
        public override bool IsCollection
        {
            get { return true; }
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a .NET enumerable to a mosel list
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning to</param>
        /// <param name="rootObj">The .NET object containing the field or instance to assign from</param>
        /// <param name="dnField">The .NET type describing the field or instance we are assigning from</param>
        /// <returns></returns>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            IEnumerable dotnetObj = dnField.GetValue(rootObj) as IEnumerable;
            if (dotnetObj == null)
                throw new XPRMException("Mosel list can only be initialized from a .NET array or an object implementing IEnumerable.");
            if (!dotnetObj.GetEnumerator().MoveNext())
                return 0;
            {
                ValueAccessor elemValueAccessor;
                IList dotNetFields = dnField.FieldAccessors;
                if (dotNetFields.Count == 0)
                    elemValueAccessor = new ValueAccessor_This();
                else if (dotNetFields.Count > 1)
                    throw new XPRMException("You must only specify one object field for initializing a list");
                else
                    elemValueAccessor = (ValueAccessor)dotNetFields[0];

                int cnt = 0;
                // Without an element type, the existing Mosel list elements are overwritten in
                // order rather than new elements being appended.
                if (listElemInitializer == null)
                {
                    IntPtr lstelt = IntPtr.Zero;
                    DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
                    foreach (object lstElemObj in dotnetObj)
                    {
                        if ((lstelt = DllImports.XPRMnifct_getnextlistelt(
                            moselObj.list,
                            lstelt,
                            out int lstElemType,
                            out val)) == IntPtr.Zero)
                            throw new XPRMException("Insufficient elements in list");
                        MoselTypeCode type = new MoselTypeCode(ctx, lstElemType);
                        // A new initializer is built for each element, based on that element's own
                        // type.
                        XPRMTypeInitializer initializer = XPRMTypeInitializer.Create(ctx, type);
                        initializer.InitFrom(ctx, ref val, lstElemObj, elemValueAccessor);
                        cnt++;
                    }
                }else{
                    foreach (object lstElemObj in dotnetObj)
                    {
                        XPRMtypeval listElem = listElemInitializer.InitNew(ctx, lstElemObj, elemValueAccessor);
                        try
                        {
                            // Appends to the end of the list, so the source order is kept.
                            if (DllImports.XPRMnifct_addellist(ctx, moselObj.list, listElemType.TypeNumber, ref listElem.valStruct) != 0)
                                throw new XPRMException("Failed to add element to list");
                        }
                        finally
                        {
                            listElem.Dispose();
                        }
                        cnt++;
                    }
                }
                return cnt;
            }
        }


        /// <summary>
        /// Overriden from superclass; Creates and initializes a new Mosel list
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="rootObj">The .NET cobject containing the field to assign from</param>
        /// <param name="dnField">The value accessor describing the field in that object</param>
        /// <returns></returns>
        internal override XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            IntPtr ptr = DllImports.XPRMnifct_newref(ctx, typecode.TypeNumber, IntPtr.Zero);
            if (ptr == IntPtr.Zero)
                throw new XPRMException("Failed to create new list of type {0}", typecode);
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
        /// Overriden from superclass; Assigns from a Mosel list to .NET array
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning from</param>
        /// <param name="rootObj">The .NET object to be assigned to</param>
        /// <param name="dnField">The .NET type describing the field to assign to</param>
        internal override void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            Array dotnetObj = dnField.GetValue(rootObj) as Array;
            if (dotnetObj == null)
                throw new XPRMException("A Mosel list can only be initialized to a .NET array");
            if (dotnetObj.Rank != 1)
                throw new XPRMException("A Mosel list can only be initialized to a 1-dimensional .NET array");
            // An empty list returns at once and leaves the target array untouched.
            int lstLen = DllImports.XPRMnifct_getlistsize(moselObj.moselref);
            if (lstLen == 0) return;
            if (dotnetObj.Length < lstLen)
                throw new XPRMException("Cannot initialize .NET array of length {0} from Mosel list of length {1}; insufficient capacity",
                    dotnetObj.Length, lstLen);
            ValueAccessor elemValueAccessor = null;
            ValueAccessor_ArrayElement noindexValueAccessor = null;
            if (dnField.FieldAccessors.Count == 0)
                noindexValueAccessor = new ValueAccessor_ArrayElement();
            else if (dnField.FieldAccessors.Count == 1)
                elemValueAccessor = (ValueAccessor)dnField.FieldAccessors[0];
            else
                throw new XPRMException("When initializing a Mosel list to a .NET array, at most 1 object field can be specified in brackets after the object name");
            int arrayIndex = 0;
            IntPtr lstelt = IntPtr.Zero;
            // Passing a zero pointer starts the walk at the first element; a zero result ends it.
            while ((lstelt = DllImports.XPRMnifct_getnextlistelt(moselObj.moselref, lstelt, out int lstEltType, out DllImports.XPRMalltypes val)) != IntPtr.Zero)
            {
                XPRMTypeInitializer initializer;
                // For untyped lists the initializer is chosen per element, based on that element's
                // own type.
                if (listElemInitializer == null)
                    initializer = XPRMTypeInitializer.Create(ctx, new MoselTypeCode(ctx, lstEltType));
                else
                    initializer = listElemInitializer;
                if (noindexValueAccessor != null)
                {
                    noindexValueAccessor.ArrayIndex = arrayIndex;
                    initializer.InitTo(ctx, ref val, dotnetObj, noindexValueAccessor);
                }else{
                    initializer.InitTo(ctx, ref val, dotnetObj.GetValue(arrayIndex), elemValueAccessor);
                }
                arrayIndex++;
            }
        }
    }
}
