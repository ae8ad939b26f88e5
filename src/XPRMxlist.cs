using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
    /// Wrapper for Mosel lists.
    /// </summary>
	public class XPRMList : XPRMValue,ICollection
	{
		internal IntPtr lstRef;


		/// <summary>
		/// An initialised list takes its type from the native list, and typecode is used only when
		/// lstRef is null.
		/// </summary>
		internal XPRMList(XPRMObject owner, int typecode, IntPtr lstRef)
			: base(owner, lstRef != IntPtr.Zero
				? DllImports.XPRMgetlisttype(lstRef)
				: typecode)
		{
			this.lstRef = lstRef;
		}
	
		/// <summary>
		/// Returns <c>true</c> if this Mosel list is a dynamic list.
		/// </summary>
		/// <seealso cref="XPRMCallbacks">
		/// Callbacks, for a description of how dynamic lists are updated</seealso>
		public bool IsDynamic { get {return (Type & (int)XPRMStorageState.GRP_DYN) != 0;} }
	
		/// <summary>
		/// Checks whether this Mosel list is empty (it might contain 'empty' values)
		/// </summary>
		/// <value>true iff the list is empty</value>
		public bool IsEmpty {get{return this.Count == 0;}}


		#region ICollection Members

		/// <summary>
		/// Returns the number of elements in this Mosel list
		/// </summary>
		/// <returns>the number of elements in this Mosel list</returns>
		public int Count
		{
			get {
				try 
				{
					return DllImports.XPRMgetlistsize(lstRef);
				} 
				finally
				{
					// keeps reference to owner object alive at least this long (bug Mosel/1479)
					GC.KeepAlive(Model);
				}
			}
		}

		/// <summary>
		/// Mosel lists are not synchronized (currently)
		/// </summary>
		/// <value><c>false</c>.</value>
		public bool IsSynchronized { get { return false;} }
		
		/// <summary>
		/// Object to synchronize enumeration
		/// </summary>
		public object SyncRoot { get {return this;} }
		
		/// <summary>
		/// Copies the elements of this Mosel list to the supplied array (ICollection).
		/// </summary>
		/// <param name="array">The array which should receive the copied elements of this
		/// Mosel list.</param>
		/// <param name="index">The start index in the target array at which
		/// copying shoud begin.</param>
		public void CopyTo(Array array, int index)
		{
			// currently slow, but simple.
			foreach (XPRMValue mv in this)
			{
				array.SetValue(mv, index);
				index++;
			}
		}
		
		#endregion
	
		#region XPRMValue overrides

		/// <summary>
		/// Checks whether this Mosel list is initialised
		/// </summary>
		/// <value>true iff the list is initialised</value>
		public override bool IsInitialised { get {return lstRef != DllImports.NULL;} }

		/// <summary>
		/// This value as a list.
		/// </summary>
		public override XPRMList AsList() { return this; }

		/// <summary>
		/// Strings contents of this Mosel list in the Mosel syntax
		/// </summary>
		/// <returns>contents of this Mosel list in the Mosel syntax</returns>
		public override string ToString()
		{
			if(!IsInitialised) return "[(uninitialized)]";
			string str="[";
			int i=0;
			foreach(XPRMValue mv in this)
			{
				if(i++>0) str += ",";
				str += mv.ToString();
			}
			return str+"]";
		}

		#endregion
		#region IEnumerable Members
		/// <summary>
		/// Returns an enumerator for the Mosel list. Additional elements added to the
		/// respective Mosel list must not be considered in the enumeration.
		/// </summary>
		/// <returns>An enumerator for the Mosel list. Additional elements added to the
		/// respective Mosel list must not be considered in the enumeration.</returns>
		public IEnumerator GetEnumerator()
		{
			return new XPRMListEnumerator(this);
		}

		/// <summary>
		/// Enumerator for Mosel list (similar to XPRMMpsEnum)
		/// </summary>
		internal class XPRMListEnumerator : IEnumerator
		{
			private bool atEndOfList; private IntPtr reference;
			private XPRMList lst; private XPRMValue currentValue;

		
			/// <summary>
			/// Bakes an enumerator for the Mosel list
			/// </summary>
			/// <param name="lst">list to enumerate</param>
			internal XPRMListEnumerator(XPRMList lst)
			{
				this.lst = lst;
				Reset();
			}
		
			#region IEnumerator Members

			public object Current
			{
				get
				{
					if(atEndOfList) throw new System.InvalidOperationException("At end of list!");
					// A null currentValue before any MoveNext means Current is being read before
					// the first element.
					if(currentValue==null) throw new System.InvalidOperationException("Before start of list!");
					return currentValue;
				}
			}

			public void Reset()
			{
				// A zero reference makes the next XPRMgetnextlistelt call begin at the head of the
				// list.
				reference = IntPtr.Zero;
				currentValue = null;
				atEndOfList = false;
			}
		
			public bool MoveNext()
			{	// IEnumerator design: anything outside the enumeration should be secure
				// Once the end has been reached it stays there until Reset, so the native iterator
				// is never called again with a zero reference, which would restart the list.
				if(atEndOfList) return false;
				// otherwise
				int mmtp;
				DllImports.XPRMalltypes alltyp;
				reference = DllImports.XPRMgetnextlistelt(lst.lstRef, reference,
					out mmtp,out alltyp);
				GC.KeepAlive(lst.Model);	// keeps reference to owner object alive at least this long (bug Mosel/1479)
				if(reference==IntPtr.Zero)
				{	// reached END of LIST
					atEndOfList=true;
					currentValue = null; return false;
				}
				// otherwise: new value found
				currentValue = MakeValue(lst, mmtp, alltyp);
				return true;	// value found
			}
			#endregion
		}
		#endregion
	}

	/// <summary>
	/// Represents a named list.
	/// </summary>
	internal class XPRMListIdentifier : XPRMList,XPRMIdentifier
	{
		private string name;
		internal XPRMListIdentifier(XPRMObject owner, string name,
			int typecode, IntPtr lstref) : base(owner, typecode,lstref)
		{
			this.name=name;
		}
	
		/// <summary>
		/// Returns the name of the Mosel list (or "" if the list is not named)
		/// </summary>
		/// <returns>the name of the Mosel list (or "" if the list is not named), as a string</returns>
		public string Name { get { return name; } }
		/// <summary>
		/// Returns the name of the Mosel list concatenated with "=" and with
		/// the actual elements of the list (in a nested form)
		/// </summary>
		/// <returns>the name of the Mosel list concatenated with "=" and with
		/// the actual elements of the list (in a nested form)</returns>
		public override string ToString()
		{
			return this.Name+"="+base.ToString();
		}
	}
}
