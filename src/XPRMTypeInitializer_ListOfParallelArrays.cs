using System;
using System.Collections;

namespace Mosel
{
    /// <summary>
    /// A special Mosel-to-dotnet type initializer that is used when we are initializing
    /// List(Array(I1, I2, ...), Array(I1, I2, ..), Array..(I1, I2, ...)) to a 
    /// .NET IEnumrable (array, IList, IEnumerable).
    /// 
    /// This is the type of list you recieve when you query a list of parallel arrays - e.g. as sometimes
    /// produced by Mosel Batch/IVE.
    /// </summary>
    internal class XPRMTypeInitializer_ListOfParallelArrays : XPRMTypeInitializer
    {
        /// <summary>
        /// Construct a new type initializer
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Type code of Mosel instance this value will be assigned to</param>
        protected internal XPRMTypeInitializer_ListOfParallelArrays(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags)
            : base(ctx, typecode, flags)
        {
        }

        /// <summary>
        /// Overriden from superclass; always true for lists of parallel arrays
        /// </summary>
        public override bool IsCollection
        {
            get { return true; }
        }

        /// <summary>
        /// Given a typecode and object, figure out whether the object is a list of parallel
        /// arrays that all are indexed by the same sets.
        /// 
        /// If this is the case, we want the dotnet transformation to indicate it only has
        /// array indices, and have to mix the array values with these array indices 
        /// when we assign them (=> this type initializer, rather than XPRMTypeInitializer_List)
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Typecode to examine</param>
        /// <param name="moselObj">Type object to examine</param>
        /// <returns></returns>
        public static bool IsListOfParallelArrays(IntPtr ctx, MoselTypeCode typecode, ref DllImports.XPRMalltypes moselObj)
        {
            // Only untyped lists qualify; a list with a fixed element type is handled by the plain
            // list initializer.
            if (typecode.StructCode != XPRMVarStruct.LIST) return false;
            if (typecode.VarTypeCode != XPRMVarType.NOT) return false;
            int listLen = DllImports.XPRMnifct_getlistsize(moselObj.list);
            // An empty list is never treated as parallel arrays.
            if (listLen < 1) return false;
            int arrTypeNumber; DllImports.XPRMalltypes val = new DllImports.XPRMalltypes();
            IntPtr lstelt = DllImports.XPRMnifct_getnextlistelt(moselObj.list, IntPtr.Zero, out arrTypeNumber, out val);
            if (lstelt == IntPtr.Zero) return false;
            MoselTypeCode arrTypeCode = new MoselTypeCode(ctx, arrTypeNumber);
            if (arrTypeCode.StructCode != XPRMVarStruct.ARRAY) return false;
            int nIndexSets = DllImports.XPRMnifct_getarrdim(val.array);
            IntPtr[] setRef = new IntPtr[nIndexSets];
            // The first array's index sets are the reference; every later element must be an array
            // with the same number of dimensions and the same set references.
            DllImports.XPRMnifct_getarrsets(val.array, setRef);
            while ((lstelt = DllImports.XPRMnifct_getnextlistelt(
                moselObj.list,
                lstelt,
                out int elemTypeNumber,
                out val)) != IntPtr.Zero)
            {
                MoselTypeCode elemType = new MoselTypeCode(ctx, elemTypeNumber);
                if (elemType.StructCode != XPRMVarStruct.ARRAY) return false;
                int dimCnt = DllImports.XPRMnifct_getarrdim(val.array);
                if (dimCnt != nIndexSets) return false;
                IntPtr[] elemSetRef = new IntPtr[dimCnt];
                DllImports.XPRMnifct_getarrsets(val.array, elemSetRef);
                for (int i = 0; i < dimCnt; i++)
                    if (elemSetRef[i] != setRef[i]) return false;
            }
            return true;
        }


        /// <summary>
        /// Get an array of XPRMArrayInfo instances describing each element in the list
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel list we are referring to</param>
        /// <returns></returns>
        private XPRMArrayInfo[] GetArrays(IntPtr ctx, ref DllImports.XPRMalltypes moselObj)
        {
            int listSize = DllImports.XPRMnifct_getlistsize(moselObj.list);
            // One entry per list element; this assumes every element is an array, as
            // IsListOfParallelArrays checks.
            XPRMArrayInfo[] result = new XPRMArrayInfo[listSize];
            int arrayCnt = 0;
            IntPtr lstelt = IntPtr.Zero;
            while ((lstelt = DllImports.XPRMnifct_getnextlistelt(
                moselObj.list,
                lstelt,
                out int typeNumber,
                out DllImports.XPRMalltypes val)) != IntPtr.Zero)
            {
                result[arrayCnt] = new XPRMArrayInfo(ctx, val.array);
                arrayCnt++;
            }
            return result;
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a .NET enumerable to a mosel list of arrays
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning to</param>
        /// <param name="rootObj">The .NET object containing the field or instance to assign from</param>
        /// <param name="dnField">The .NET type describing the field or instance we are assigning from</param>
        /// <returns>Number of elements added</returns>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            IEnumerable dotnetObj = dnField.GetValue(rootObj) as IEnumerable;
            if (dotnetObj == null)
                throw new XPRMException("Mosel list can only be initialized from a .NET array or an object implementing IEnumerable.");
            if (!dotnetObj.GetEnumerator().MoveNext())
                return 0;
            XPRMArrayInfo[] arrays = GetArrays(ctx, ref moselObj);
            if (arrays.Length == 0) return 0;
            IList dotNetFields = dnField.FieldAccessors;
            if (dotNetFields.Count == 0)
                throw new XPRMException("You must specify object fields in brackets after object name");
            // The field layout is the shared index fields first, then one value field per array;
            // for example, 2 sets and 3 arrays need 5 fields.
            if (dotNetFields.Count != arrays[0].IndexSets.Length + arrays.Length)
                throw new XPRMException("You must specify an object field for each array index set, then one for array element value");
            int[] setval = new int[arrays[0].ArrayDimensions];
            
            // Every array is opened before any data is added, and every one is closed in the
            // finally block.
            foreach (XPRMArrayInfo arrayInfo in arrays)
            {
                if (DllImports.XPRMnifct_beginarrinit(ctx, arrayInfo.ArrayRef) != 0)
                    throw new XPRMException("beginarrinit unexpectedly failed");
            }
            int cnt = 0;
            try
            {
                foreach (object val in dotnetObj)
                {
                    int i, j;
                    for (i = 0; i < arrays.Length; i++)
                    {
                        XPRMArrayInfo arrayInfo = arrays[i];
                        for (j = 0; j < arrayInfo.ArrayDimensions; j++)
                        {
                            // Index fields are shared, so the same index values are added to each
                            // array's sets; for the same sets this gives the same positions.
                            XPRMtypeval setElem = arrayInfo.IndexSets[j].SetElemInitializer.InitNew(ctx, val, (ValueAccessor)dotNetFields[j]);
                            try
                            {
                                if (DllImports.XPRMnifct_addelset(ctx, arrayInfo.IndexSets[j].SetRef, ref setElem.valStruct, out setval[j]) != 0)
                                    throw new XPRMException("Error adding item to index set");
                            }
                            finally
                            {
                                setElem.Dispose();
                            }
                        }
                        if (arrayInfo.InitializeElementsDirectly)
                        {
                            DllImports.XPRMalltypes newval = new DllImports.XPRMalltypes();
                            int result = DllImports.XPRMnifct_setarrval(ctx, arrayInfo.ArrayRef, setval, ref newval);
                            if (result != 2)
                                throw new XPRMException("Error adding item to array (setarrval return code {0})", result);
                            // Value field for array i sits after all index fields, at
                            // ArrayDimensions + i.
                            arrayInfo.ArrayElemInitializer.InitFrom(ctx, ref newval, val, (ValueAccessor)dotNetFields[arrayInfo.ArrayDimensions + i]);
                        }
                        else
                        {
                            XPRMtypeval elemValue = arrayInfo.ArrayElemInitializer.InitNew(ctx, val,
                                (ValueAccessor)dotNetFields[arrayInfo.ArrayDimensions + i]);
                            try
                            {
                                if (DllImports.XPRMnifct_setarrval(ctx, arrayInfo.ArrayRef, setval, ref elemValue.valStruct) != 0)
                                    throw new XPRMException("Error adding item to array");
                            }
                            finally
                            {
                                elemValue.Dispose();
                            }
                        }
                    }
                    cnt++;
                }
            }
            finally
            {
                foreach (XPRMArrayInfo arrayInfo in arrays)
                {
                    DllImports.XPRMnifct_endarrinit(ctx, arrayInfo.ArrayRef, 0);
                }
            }
            return cnt;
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
            XPRMArrayInfo[] arrays = GetArrays(ctx, ref moselObj);
            if (arrays.Length == 0) return;
            IList dotNetFields = dnField.FieldAccessors;
            if (dotNetFields.Count == 0)
                throw new XPRMException("You must specify object fields in brackets after object name");
            if (dotNetFields.Count != arrays[0].IndexSets.Length + arrays.Length)
                throw new XPRMException("You must specify an object field for each array index set, then one for array element value");

            XPRMSetInfo[] setInfo = arrays[0].IndexSets;
            for (int i = 0; i < setInfo.Length; i++)
                if (DllImports.XPRMnifct_getsetsize(setInfo[i].SetRef) == 0) return;
        

            //At this point, we have everything we need to know to initialize this list; the next step
            //is to figure out which row is for which entities (rows may be missing!).  We go through the arrays
            //in the list rather than the list itself, because the arrays all contain information about the
            //index sets.  We determine the set of rows by populating an indexed map, allowing us to remember
            //on a per-row basis which arrays contain each row.
            System.Collections.Hashtable indices = new System.Collections.Hashtable(new IndexSetEqualityComparer());
            int[] cell = new int[arrays[0].ArrayDimensions];
            for (int i = 0; i < arrays.Length; i++)
            {
                if ((flags.all ?
                     DllImports.XPRMnifct_getfirstarrentry(arrays[i].ArrayRef, cell) :
                     DllImports.XPRMnifct_getfirstarrtruentry(arrays[i].ArrayRef, cell)) == 0)
                {
                    do
                    {
                        // Cells are used as keys by value through the comparer; the tuple is
                        // cloned when stored because cell is overwritten by each step of the walk.
                        bool[] rowUsage = (bool[])indices[cell];
                        if (rowUsage == null)
                        {
                            rowUsage = new bool[arrays.Length];
                            for (int j = 0; j < arrays.Length; j++)
                                rowUsage[j] = false;
                            indices[cell.Clone()] = rowUsage;
                        }
                        // Marks that array i has an entry at this row, so rows missing from some
                        // arrays leave those value fields unset.
                        rowUsage[i] = true;
                    } while ((flags.all ?
                        DllImports.XPRMnifct_getnextarrentry(arrays[i].ArrayRef, cell) :
                        DllImports.XPRMnifct_getnextarrtruentry(arrays[i].ArrayRef, cell)) == 0
                        );
                }
            }

            int arrayIndex = 0;
            DllImports.XPRMalltypes setVal = new DllImports.XPRMalltypes();
            // Hashtable order is not fixed, so the order of rows written to the .NET array need
            // not follow set order.
            foreach (System.Collections.DictionaryEntry entry in indices)
            {
                int[] setRow = (int[])entry.Key;
                bool[] rowUsage = (bool[])entry.Value;
                // Each slot must already hold an object; there must be as many slots as distinct
                // rows, since no capacity check is made.
                object rowObj = dotnetObj.GetValue(arrayIndex);
                for (int i = 0; i < setInfo.Length; i++)
                {
                    if (DllImports.XPRMnifct_getelsetval(ctx, setInfo[i].SetRef, setRow[i], out setVal) == IntPtr.Zero)
                        throw new XPRMException("Unexpected failure from XPRMnifct_getelsetval");
                    setInfo[i].SetElemInitializer.InitTo(ctx, ref setVal, rowObj, (ValueAccessor)dotNetFields[i]);
                }
                for (int i = 0; i < arrays.Length; i++)
                {
                    if (rowUsage[i])
                    {
                        if (DllImports.XPRMnifct_getarrval(arrays[i].ArrayRef, setRow, out setVal) != 0)
                            throw new XPRMException("Unexpected failure from XPRMnifct_getarrval");
                        arrays[i].ArrayElemInitializer.InitTo(ctx, ref setVal, rowObj, (ValueAccessor)dotNetFields[setInfo.Length + i]);
                    }
                }
                arrayIndex++;
            }
        }

        /// <summary>
        /// This class is used to detect different .NET References to equivalent
        /// Mosel set indices, allowing us to efficiently group .NET objects by them.
        /// </summary>
        private class IndexSetEqualityComparer : IEqualityComparer
        {
            public bool Equals(object o1, object o2)
            {
                int[] i1 = (int[])o1;
                int[] i2 = (int[])o2;
                if (i1.Length != i2.Length) return false;
                // Index tuples are compared by Mosel's own index comparison, with 0 meaning equal.
                return DllImports.XPRMnifct_cmpindices(i1.Length, i1, i2) == 0;
            }

            public int GetHashCode(object obj)
            {
                int[] i = (int[])obj;
                int resultHash = 0;
                for (int j = 0; j < i.Length; j++)
                    resultHash = resultHash ^ (i[j] << j);
                return resultHash;
            }
        }
    }
}
