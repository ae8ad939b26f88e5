using System;
using System.Collections;

namespace Mosel
{
	/// <summary>
	/// An annotations block.
	/// </summary>
	/// <remarks>
	/// The <I>DOC-</I> set of annotations uses its own specialized class.</remarks>
	public class XPRMAnnotations : IList
	{
		private XPRMAnnotation[] annotations;

		/// <summary>
		/// The array is kept as given, without a copy, so later changes by the caller show through
		/// this list.
		/// </summary>
		internal XPRMAnnotations(XPRMAnnotation[] content)
		{
			annotations = content;
		}
		/// <summary>
		/// Enumerate the annotations.
		/// </summary>
		/// <returns>An enumerator.</returns>
		public IEnumerator GetEnumerator()
		{
			return annotations.GetEnumerator();
		}
		/// <summary>
		/// Get the <I>i</I>th annotation.
		/// </summary>
		/// <param name="i">Index of annotation.</param>
		/// <returns>Value of annotation at <I>i</I>.</returns>
		public object this[int i]
		{
			get
			{
				return annotations[i];
			}
			set
			{
				throw new NotSupportedException("Collection is read-only");
			}
		}
		/// <summary>
		/// Get an annotation.
		/// </summary>
		/// <param name="name">Name of the annotation (case insensitive).</param>
		/// <returns>First annotation with name, <code>null</code> if there
		/// is no such annotation.</returns>
		public XPRMAnnotation this[string name]
		{
			get
			{
				for (int i = 0; i < annotations.Length; ++i)
					if (String.Equals(annotations[i].Name, name, StringComparison.OrdinalIgnoreCase))
						return annotations[i];
				// A missing name gives null rather than an exception, unlike the other named
				// collections.
				return null;
			}
			set
			{
				throw new NotSupportedException("Collection is read-only");
			}
		}
		/// <summary>
		/// Is the list fixed size?
		/// </summary>
		/// <returns>Always true.</returns>
		public bool IsFixedSize { get { return true; } }
		/// <summary>
		/// Is the list read-only?
		/// </summary>
		/// <returns>Always true.</returns>
		public bool IsReadOnly { get { return true; } }
		/// <summary>
		/// How many items in this collection?
		/// </summary>
		/// <returns>Number of items in this collection.</returns>
		public int Count { get { return annotations.Length; } }
		/// <summary>
		/// Is the list synchronized?
		/// </summary>
		/// <returns>Always true.</returns>
		public bool IsSynchronized { get { return true; } }
		/// <summary>
		/// Get the sync root.
		/// </summary>
		/// <returns>This.</returns>
		public object SyncRoot { get { return this; } }
		/// <summary>
		/// Copy into an array.
		/// </summary>
		/// <param name="array">Where to copy.</param>
		/// <param name="index">Index to start at.</param>
		public void CopyTo(Array array, int index)
		{
			// Delegates to Array.CopyTo, so its bounds and type checks apply.
			annotations.CopyTo(array,index);
		}
		/// <summary>
		/// Add an item.
		/// </summary>
		/// <param name="o">Object to add.</param>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public int Add(object o)
		{
			throw new NotSupportedException("Collection is read-only");
		}
		/// <summary>
		/// Insert an item.
		/// </summary>
		/// <param name="i">Index to insert at.</param>
		/// <param name="o">Object to insert.</param>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public void Insert(int i, object o)
		{
			throw new NotSupportedException("Collection is read-only");
		}
		/// <summary>
		/// Clear the collection.
		/// </summary>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public void Clear()
		{
			throw new NotSupportedException("Collection is read-only");
		}
		/// <summary>
		/// Is an item in this list?
		/// </summary>
		/// <param name="o">Object to look for.</param>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public bool Contains(object o)
		{
			// Throws even though the list is read-only and could be searched.
			throw new NotSupportedException("Contains(object) method not supported on XPRMObjectsList collections");
		}
		/// <summary>
		/// Get index of an item in this list.
		/// </summary>
		/// <param name="o">Object to look for.</param>
		/// <returns>Index of object <I>o</I> in the collection (or -1)</returns>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public int IndexOf(object o)
		{
			// Throws unconditionally, like Contains.
			throw new NotSupportedException("IndexOf(object) method not supported on XPRMObjectsList collections");
		}
		/// <summary>
		/// Remove an item.
		/// </summary>
		/// <param name="o">Object to remove.</param>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public void Remove(object o)
		{
			throw new NotSupportedException("Collection is read-only");
		}
		/// <summary>
		/// Remove an item.
		/// </summary>
		/// <param name="i">Index of object to remove.</param>
		/// <exception cref="System.NotSupportedException">Always.</exception>
		public void RemoveAt(int i)
		{
			throw new NotSupportedException("Collection is read-only");
		}
	}
}
