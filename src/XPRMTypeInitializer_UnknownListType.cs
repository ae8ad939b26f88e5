using System;

namespace Mosel
{
    /// <summary>
    ///  A type initializer for Mosel lists which case we don't know
    ///  how to map to DotNet types (Set of Integer).
    /// 
    ///  We actually generate a type initializer based on the real list
    ///  type when we receive an initializer from the server.
    /// </summary>
    internal class XPRMTypeInitializer_UnknownListType : XPRMTypeInitializer
    {
        /// <summary>
        /// Construct a new type initializer
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="typecode">Type code of Mosel instance this value will be assigned to</param>
        protected internal XPRMTypeInitializer_UnknownListType(IntPtr ctx, MoselTypeCode typecode, DotNetRawFlags flags)
            : base(ctx, typecode, flags)
        {
        }

        /// <summary>
        /// Overriden from superclass; always true for lists
        /// </summary>
        public override bool IsCollection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Get the type initializer for a received Mosel value
        /// </summary>
        /// <param name="ctx">current Mosel context</param>
        /// <param name="listObj">The Mosel instance information</param>
        /// <returns></returns>
        internal XPRMTypeInitializer GetInitializer(IntPtr ctx, ref DllImports.XPRMalltypes listObj)
        {
            // The list's contents decide the initializer, so the same declared type can map to
            // either form.
            if (XPRMTypeInitializer_ListOfParallelArrays.IsListOfParallelArrays(ctx, typecode, ref listObj))
                return new XPRMTypeInitializer_ListOfParallelArrays(ctx, typecode, flags);
            else
                return new XPRMTypeInitializer_List(ctx, typecode, flags);
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a .NET enumerable to a mosel list of arrays.
        /// 
        ///  This instance (X_UnknownListType) will be used to generate an actual initializer,
        ///  which performs the actual work.
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning to</param>
        /// <param name="rootObj">The .NET object containing the field or instance to assign from</param>
        /// <param name="dnField">The .NET type describing the field or instance we are assigning from</param>
        /// <returns>Number of elements added</returns>
        internal override int InitFrom(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            XPRMTypeInitializer initializer = GetInitializer(ctx, ref moselObj);
            return initializer.InitFrom(ctx, ref moselObj, rootObj, dnField);
        }


        /// <summary>
        /// Overriden from superclass; Creates and initializes a new Mosel list.
        /// 
        /// This actually generates and uses a real list initializer of the right type.
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="rootObj">The .NET cobject containing the field to assign from</param>
        /// <param name="dnField">The value accessor describing the field in that object</param>
        /// <returns></returns>
        internal override XPRMtypeval InitNew(IntPtr ctx, object rootObj, ValueAccessor dnField)
        {
            // Creating a new list has no existing contents to inspect, so the plain list
            // initializer is always used.
            XPRMTypeInitializer initializer = new XPRMTypeInitializer_List(ctx, typecode, flags);
            return initializer.InitNew(ctx, rootObj, dnField);
        }

        /// <summary>
        /// Overriden from superclass; Assigns from a Mosel list to .NET array.
        /// 
        /// This actually generates and uses a real list initializer of the right type.
        /// </summary>
        /// <param name="ctx">Current Mosel model context</param>
        /// <param name="moselObj">Mosel instance we are assigning from</param>
        /// <param name="rootObj">The .NET object to be assigned to</param>
        /// <param name="dnField">The .NET type describing the field to assign to</param>
        internal override void InitTo(IntPtr ctx, ref DllImports.XPRMalltypes moselObj, object rootObj, ValueAccessor dnField)
        {
            XPRMTypeInitializer initializer = GetInitializer(ctx, ref moselObj);
            initializer.InitTo(ctx, ref moselObj, rootObj, dnField);
        }
    }
}
