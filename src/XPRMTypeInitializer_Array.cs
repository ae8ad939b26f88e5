/*
 * Copies data between .NET collections and Mosel arrays in both directions. InitFrom walks a .NET
 * enumerable and, for each item, reads one value per index set plus one element value through
 * field accessors. It adds each index value to its Mosel index set and stores the element at the
 * resulting cell. InitNew creates a fresh Mosel array and fills it through InitFrom. InitTo walks
 * the Mosel array's cells in order and writes indices and values into consecutive slots of a
 * one-dimensional .NET array. Element conversion is delegated to an initializer built for the
 * array's element type.
 */
using System;
using System.Collections;

namespace Mosel
{
    /// <summary>
    ///  A type initializer for Mosel arrays.
    /// </summary>
    internal class XPRMTypeInitializer_Array : XPRMTypeInitializer
    {
        /// <summary>
        /// Converts each array element; it is built once from the element type and reused for every
        /// cell in both directions.
        /// </summary>
        private XPRMTypeInitializer elemInitializer;
        private MoselTypeCode elemTypeCode;

        /// <summary>
        /// Construct a new type initializer
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Type code of Mosel instance this value will be assigned to</param>
        protected internal XPRMTypeInitializer_Array(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags)
            : base(ctx, typecode, flags)
        {
            // The element type is derived from the array's VarTypeCode, so the nested initializer
            // matches whatever scalar or structured type the cells hold.
            elemInitializer = XPRMTypeInitializer.Create(ctx,
                elemTypeCode = new MoselTypeCode(ctx, typecode.VarTypeCode));
        }

        /// <summary>
        /// Overriden from superclass; always true for arrays
        /// </summary>
        public override bool IsCollection
        {
            get { return true; }
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a .NET array to a mosel array
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning to</param>
        /// <param name="rootObj">The .NET object containing the field to assign from</param>
        /// <param name="dnField">The .NET type describing the field to assign from</param>
        /// <returns></returns>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            // Pairs the Mosel array handle with its index sets and element initializer; the
            // dimension count and per-set initializers used below come from here.
            XPRMArrayInfo arrayInfo = new XPRMArrayInfo(ctx, moselObj.array, typecode, elemInitializer);
            IEnumerable dotnetObj = dnField.GetValue(rootObj) as IEnumerable;
            IList dotNetFields;
            ValueAccessor elemValueAccessor, indexValueAccessor;
            if (dotnetObj == null)
                throw new XPRMException("Mosel array can only be initialized from a .NET array or an object implementing IEnumerable.");
            // An empty source returns 0 before beginarrinit, so the Mosel array is left untouched.
            // This probe uses its own enumerator and the foreach below asks for another, so the
            // source must be enumerable more than once.
            if (!dotnetObj.GetEnumerator().MoveNext())
                return 0;
            dotNetFields = dnField.FieldAccessors;
            if (flags.noindex)
            {
                // With 'noindex' the item's position in the sequence becomes the index, which only
                // makes sense for a single integer index set.
                if (arrayInfo.ArrayDimensions != 1)
                    throw new XPRMException("'noindex' flag can only be used with 1-dimensional arrays");
                if (dotNetFields.Count > 1)
                    throw new XPRMException("Do not specify object fields for array indices when using 'noindex' flag");
                // Operator precedence groups this as (struct not NONE and not REF) or (type not
                // INT), so either condition rejects the set.
                if (arrayInfo.IndexSets[0].SetType.StructCode != XPRMVarStruct.NONE &&
                    arrayInfo.IndexSets[0].SetType.StructCode != XPRMVarStruct.REF ||
                    arrayInfo.IndexSets[0].SetType.VarTypeCode != XPRMVarType.INT)
                {
                    throw new XPRMException("'noindex' flag may only be used to initialize an array indexed by a single set of integers");
                }
                // With no field given, the whole item is the element value.
                elemValueAccessor = dotNetFields.Count > 0 ? (ValueAccessor)dotNetFields[0] : new ValueAccessor_This();
                indexValueAccessor = new ValueAccessor_Counter();
                // The field list is rebuilt as [index, element] so the loop below can use the same
                // layout as the indexed case: positions 0 to dims-1 hold indices and position dims
                // holds the element.
                dotNetFields = new ArrayList(); dotNetFields.Add(indexValueAccessor); dotNetFields.Add(elemValueAccessor);
            }
            else
            {
                if (dotNetFields.Count == 0)
                    throw new XPRMException("You must specify object fields in brackets after object name");
                // One accessor per index set plus one for the value is required; a two-dimensional
                // array needs exactly three fields.
                if (dotNetFields.Count != arrayInfo.ArrayDimensions + 1)
                    throw new XPRMException("You must specify an object field for each array index set, and one for array element value");
            }
            bool initializeElementsDirectly = arrayInfo.InitializeElementsDirectly;
            // Receives, per dimension, the position that addelset reports for the index value just
            // added; together these positions address the cell to set.
            int[] setval = new int[arrayInfo.ArrayDimensions];
            
            // Every successful beginarrinit is paired with the endarrinit in the finally block, so
            // the array's initialization is closed even when an item fails.
            if (DllImports.XPRMnifct_beginarrinit(ctx, moselObj.array) != 0)
                throw new XPRMException("beginarrinit unexpectedly failed");
            int cnt = 0;
            try
            {
                foreach (object val in dotnetObj)
                {
                    int j;
                    for (j = 0; j < arrayInfo.ArrayDimensions; j++)
                    {
                        // Builds a temporary Mosel value for index j from the current item through
                        // accessor j.
                        XPRMtypeval setElem = arrayInfo.IndexSets[j].SetElemInitializer.InitNew(ctx, val, (ValueAccessor)dotNetFields[j]);
                        try
                        {
                            // Adding a value already present in the set still yields its position,
                            // so repeated index tuples address the same cell.
                            if (DllImports.XPRMnifct_addelset(ctx, arrayInfo.IndexSets[j].SetRef, ref setElem.valStruct, out setval[j]) != 0)
                                throw new XPRMException("Error adding item to index set");
                        }
                        finally
                        {
                            // The temporary index value is released whether or not the add
                            // succeeded.
                            setElem.Dispose();
                        }
                    }
                    if (initializeElementsDirectly)
                    {
                        DllImports.XPRMalltypes newval = new DllImports.XPRMalltypes();
                        // In this branch setarrval is called with an empty value and must return
                        // 2. The element initializer then fills the cell in place through newval
                        // instead of copying a prebuilt value.
                        int result = DllImports.XPRMnifct_setarrval(ctx, moselObj.array, setval, ref newval);
                        if (result != 2)
                            throw new XPRMException("Error adding item to array (setarrval return code {0})", result);
                        elemInitializer.InitFrom(ctx, ref newval, val, (ValueAccessor)dotNetFields[arrayInfo.ArrayDimensions]);
                    }
                    else
                    {
                        // In this branch a complete element value is built first, stored with
                        // setarrval, which must return 0, and then released.
                        XPRMtypeval elemValue = elemInitializer.InitNew(ctx, val, (ValueAccessor)dotNetFields[arrayInfo.ArrayDimensions]);
                        try
                        {
                            if (DllImports.XPRMnifct_setarrval(ctx, moselObj.array, setval, ref elemValue.valStruct) != 0)
                                throw new XPRMException("Error adding item to array");
                        }
                        finally
                        {
                            elemValue.Dispose();
                        }
                    }
                    // Counts processed items rather than distinct cells, so duplicate index tuples
                    // are each counted.
                    cnt++;
                }
            }
            finally
            {
                DllImports.XPRMnifct_endarrinit(ctx, moselObj.array, 0);
            }
            return cnt;
        }

        /// <summary>
        /// Overriden from superclass; Creates and initializes a new Mosel array
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="rootObj">The .NET cobject containing the field to assign from</param>
        /// <param name="dnField">The value accessor describing the field in that object</param>
        /// <returns></returns>
        internal override XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            // The reference is created for this initializer's own array type; the caller owns the
            // returned value.
            IntPtr ptr = DllImports.XPRMnifct_newref(ctx, typecode.TypeNumber, IntPtr.Zero);
            if (ptr == IntPtr.Zero)
                throw new XPRMException("Failed to create new array of type {0}", typecode);
            XPRMtypeval moselObj = new XPRMtypeval_referenced(ctx, typecode.TypeNumber, ptr);
            try
            {
                InitFrom(ctx, ref moselObj.valStruct, rootObj, dnField);
            }
            catch (Exception)
            {
                // On any failure the half-built array is released before the exception propagates,
                // so nothing leaks.
                moselObj.Dispose();
                throw;
            }
            return moselObj;
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a mosel array to .NET array
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning from</param>
        /// <param name="rootObj">The .NET object to be assigned to</param>
        /// <param name="dnField">The .NET type describing the field to assign to</param>
        internal override void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            XPRMArrayInfo arrayInfo = new XPRMArrayInfo(ctx, moselObj.array, typecode, elemInitializer);
            Array dotnetObj = dnField.GetValue(rootObj) as Array;
            if (dotnetObj == null)
                throw new XPRMException("A Mosel set can only be initialized to a .NET array");
            if (dotnetObj.Rank != 1)
                throw new XPRMException("A Mosel set can only be initialized to a 1-dimensional .NET array");
            // The number of cells that will be visited, used only to check the target's capacity.
            int arraySize; 
            if (flags.all)
            {
                // With 'all', every combination of index-set members is visited. For example, sets
                // of sizes 3 and 4 give 12 cells, whether or not values are stored there.
                arraySize = 1;
                foreach (XPRMSetInfo set in arrayInfo.IndexSets)
                    arraySize *= DllImports.XPRMnifct_getsetsize(set.SetRef);
            }
            else
            {
                arraySize = DllImports.XPRMnifct_getarrsize(moselObj.array);
            }
            // Surplus .NET slots beyond the visited cells are left unchanged.
            if (dotnetObj.Length < arraySize)
                throw new XPRMException("Cannot initalize .NET array of length {0} from this Mosel array; require at least capacity {1}", dotnetObj.Length, arraySize);
            ValueAccessor_ArrayElement noindexValueAccessor = null;
            ValueAccessor[] indexValueAccessor = new ValueAccessor[arrayInfo.ArrayDimensions];
            ValueAccessor elemValueAccessor;
            if (flags.noindex)
            {
                // With no field, element values are written straight into the .NET array's slots;
                // with one field, they go into that field of the object already in each slot.
                if (dnField.FieldAccessors.Count == 0)
                {
                    noindexValueAccessor = new ValueAccessor_ArrayElement();
                    elemValueAccessor = noindexValueAccessor;
                }else if(dnField.FieldAccessors.Count == 1)
                {
                    elemValueAccessor = (ValueAccessor)dnField.FieldAccessors[0];
                }else{
                    throw new XPRMException("When using 'noindex' flag for array initialization, you must specify at most 1 object field in brackets after the object name.");
                }
            }
            else
            {
                // A two-dimensional array needs three fields: two for indices, one for the value.
                if (dnField.FieldAccessors.Count != arrayInfo.ArrayDimensions + 1)
                    throw new XPRMException("When initializing to this array, you must specify {0} field names in brackets after the object name, one for each index set and one for the element value", arrayInfo.ArrayDimensions + 1);

                for (int i = 0; i < arrayInfo.ArrayDimensions; i++)
                    indexValueAccessor[i] = (ValueAccessor)dnField.FieldAccessors[i];
                elemValueAccessor = (ValueAccessor)dnField.FieldAccessors[arrayInfo.ArrayDimensions];
            }
            DllImports.XPRMalltypes moselElem = new DllImports.XPRMalltypes();
            int[] setVal = new int[arrayInfo.ArrayDimensions];
            int arrayIndex = 0;
            // With 'all', every cell is visited; otherwise only cells that hold a stored value are
            // visited. setVal receives the index tuple of each cell; an array with no entries
            // copies nothing.
            if ((flags.all ? 
                DllImports.XPRMnifct_getfirstarrentry(moselObj.array, setVal) :
                DllImports.XPRMnifct_getfirstarrtruentry(moselObj.array, setVal)) != 0)
                return;
            do
            {
                if (!flags.noindex)
                {
                    // The slot must already hold an object, because index and element fields are
                    // written into it rather than replacing it.
                    object val = dotnetObj.GetValue(arrayIndex);
                    for (int i = 0; i < arrayInfo.ArrayDimensions; i++)
                    {
                        // Turns the stored set position back into the set's element value before
                        // handing it to the set's initializer.
                        if (DllImports.XPRMnifct_getelsetval(ctx, arrayInfo.IndexSets[i].SetRef, setVal[i], out moselElem) == IntPtr.Zero)
                            throw new XPRMException("Unexpected failure returned by XPRMnifct_getelsetval during index set lookup");
                        arrayInfo.IndexSets[i].SetElemInitializer.InitTo(ctx, ref moselElem, val, indexValueAccessor[i]);
                    }
                }
                if (DllImports.XPRMnifct_getarrval(moselObj.array, setVal, out moselElem) != 0)
                    throw new XPRMException("Unexpected failure returned by XPRMnifct_getarrval");
                if (noindexValueAccessor != null)
                {
                    // The accessor is repositioned for each cell so that the element initializer
                    // writes into slot arrayIndex of dotnetObj itself.
                    noindexValueAccessor.ArrayIndex = arrayIndex;
                    elemInitializer.InitTo(ctx, ref moselElem, dotnetObj, noindexValueAccessor);
                }else{
                    elemInitializer.InitTo(ctx, ref moselElem, dotnetObj.GetValue(arrayIndex), elemValueAccessor);
                }
                // Slots are filled from 0 upward in the order cells are visited, independent of
                // the Mosel index values.
                arrayIndex++;
            } while ((flags.all ?
                 DllImports.XPRMnifct_getnextarrentry(moselObj.array, setVal) :
                 DllImports.XPRMnifct_getnextarrtruentry(moselObj.array, setVal)) == 0
                );
        }
    }
}
