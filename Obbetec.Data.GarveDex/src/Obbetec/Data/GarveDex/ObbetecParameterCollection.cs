/*
 * Keeps a command's parameters in a list, in the order they were added, and serves them by
 * position or by name to the DbParameterCollection base class. Lookups by name drop one leading
 * '@' from the requested name and then compare it exactly with each ParameterName, so stored
 * parameters are expected to carry no '@'. The typed indexers, GetParameter, SetParameter,
 * RemoveAt(string) and Contains(string) all go through IndexOf(string). The object-based members
 * cast to ObbetecParameter, so any other type throws InvalidCastException. A parameter added with
 * no name is given its list position as its name.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;


namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Represents a collection of parameters associated with a ObbetecCommand and optionally 
    /// their mappings to DataSet columns.
    /// </summary>
    public class ObbetecParameterCollection : DbParameterCollection
    {
		/// <summary>
		/// The list's order is the parameter order, and a parameter's position in it is what every
		/// IndexOf overload returns.
		/// </summary>
		private List<ObbetecParameter> parameters;

		public ObbetecParameterCollection()
		{
			parameters = new List<ObbetecParameter>();
		}

		/// <summary>
		/// Gets the <see cref="ObbetecParameter"/> at the specified index.
		/// </summary>
        /// <value>Name of the ObbetecParameter.</value>
        public virtual new ObbetecParameter this[int index]
		{
			get
			{
				// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the list
				// itself.
				return parameters[index];
			}

			set
			{
				parameters[index] = value;
			}
		}

		/// <summary>
		/// Gets the <see cref="ObbetecParameter"/> at the specified name.
		/// </summary>
		/// <value>Name of the ObbetecParameter.</value>
        public virtual new ObbetecParameter this[string parameterName]
		{
			get
			{
				// An unknown name makes IndexOf return -1, so this getter throws
				// ArgumentOutOfRangeException instead of returning null.
				return parameters[IndexOf(parameterName)];
			}
			set
			{
				// The setter only replaces a parameter that already has this name. It cannot add a
				// new one, and an unknown name throws.
				parameters[IndexOf(parameterName)] = value;
			}
		}

		/// <summary>
		/// Gets the number of <see cref="ObbetecParameter"/> in the <see cref="ObbetecParameterCollection"/>.
		/// </summary>
		/// <value>An <see cref="ObbetecParameter"/> is the managed representation of the parameter.</value>
        public override int Count
		{
			get
			{
				return parameters.Count;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="ObbetecParameterCollection"/> has a fixed size.
		/// </summary>
        public override bool IsFixedSize
		{
			get
			{
				// A List<T> seen through IList reports false here and for IsReadOnly, so the
				// collection always accepts adds and removes.
				return ((IList)parameters).IsFixedSize;
			}
		}

		/// <summary>
		/// Gets a value indicating whether an Object is read-only.
		/// </summary>
		public override bool IsReadOnly
		{
			get
			{
				return ((IList)parameters).IsReadOnly;
			}
		}

		/// <summary>
		/// Gets a value indicating whether access to the ICollection is synchronized (thread-safe).
		/// </summary>
		public override bool IsSynchronized
		{
			get
			{
				// The list does no locking of its own. Callers that need thread safety must lock
				// SyncRoot themselves.
				return ((ICollection)parameters).IsSynchronized;
			}
		}

		/// <summary>
		/// Gets an Object that can be used to synchronize access to the ICollection.
		/// </summary>
		public override object SyncRoot
		{
			get
			{
				return ((ICollection)parameters).SyncRoot;
			}
		}

		/// <summary>
		/// Returns true with the parameter is in the <see cref="ObbetecParameterCollection"/>
		/// </summary>
		/// <param name="param"></param>
		public virtual bool Contains(ObbetecParameter param)
		{
			// Matches by the list's equality check on the parameter object, not by name.
			return parameters.Contains(param);
		}

		/// <summary>
		/// Determines whether the <see cref="ObbetecParameter"/> belong to the <see cref="ObbetecParameterCollection"/>.
		/// </summary>
		/// <param name="object">Parameter.</param>
        /// <returns>[True] if the <see cref="ObbetecParameter"/> belongs to the <see cref="ObbetecParameterCollection"/>, [False] if not.</returns>
		public override bool Contains(object @object)
		{
			return parameters.Contains((ObbetecParameter)@object);
		}

		/// <summary>
		/// Gets a value indicating whether an <see cref="ObbetecParameter"/> exists in the <see cref="ObbetecParameterCollection"/> 
		/// with the specified parameter name.
		/// </summary>
		/// <param name="name">Name of the ObbetecParameter.</param>
        /// <returns>[True] if the <see cref="ObbetecParameter"/> belongs to the <see cref="ObbetecParameterCollection"/>, [False] if not.</returns>
		public override bool Contains(string name)
		{
			// True when some parameter has this name, with or without a leading '@'.
			return (IndexOf(name) != -1);
		}

		/// <summary>
		/// Determines the zero-based index of a specified parameter in the collection.
		/// </summary>
		/// <param name="name">The ObbetecParameter object.</param>
		public virtual int IndexOf(ObbetecParameter name)
		{
			return parameters.IndexOf(name);
		}

		/// <summary>
		/// Returns the zero-based index of the specified <see cref="ObbetecParameter"/> object.
		/// </summary>
        /// <returns>The zero-based location of the specified parameter in the parameter collection. Returns -1 when the object does not exist in the <see cref="ObbetecParameterCollection"/>.</returns>
		public override int IndexOf(object name)
		{
			return parameters.IndexOf((ObbetecParameter)name);
		}

		/// <summary>
		/// Returns the zero-based index of the specified <see cref="ObbetecParameter"/> object using the parameter name.
		/// </summary>
        /// <returns>The zero-based location of the specified parameter in the parameter collection. Returns -1 when the object does not exist in the <see cref="ObbetecParameterCollection"/>.</returns>
		public override int IndexOf(string name)
		{
			// Only one '@' is removed, so both "@p210" and "p210" find a parameter named "p210". A
			// null name throws NullReferenceException here.
			if(name.Length > 0 && name[0] == '@')
			{
				name = name.Substring(1);
			}

			for(int i=0; i < parameters.Count; i++)
			{
				// String == is an ordinal, case-sensitive comparison. With duplicate names, the
				// first match wins.
				if(parameters[i].ParameterName == name)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Removes the specified <see cref="ObbetecParameter"/> object from the collection.
		/// </summary>
		/// <overloads>Removes the specified <see cref="ObbetecParameter"/> object from the collection.</overloads>
		/// <param name="name">The name of the parameter to remove from the collection.</param>
		public override void RemoveAt(string name)
		{
			// An unknown name yields -1, which RemoveAt(int) rejects with
			// IndexOutOfRangeException.
			RemoveAt(IndexOf(name));
		}

		/// <summary>
		/// Removes the specified <see cref="ObbetecParameter"/> object from the collection.
		/// </summary>
		/// <overloads>Removes the specified <see cref="ObbetecParameter"/> object from the collection.</overloads>
		/// <param name="index">The index.</param>
		public override void RemoveAt(int index)
		{
			// The bounds check comes before List.RemoveAt, so an out-of-range index throws
			// IndexOutOfRangeException and not ArgumentOutOfRangeException.
			if (index < 0 || index >= Count)
				throw new IndexOutOfRangeException("The specified index does not exist.");

			parameters.RemoveAt(index);
		}

		/// <summary>
		/// Copies the items of the collection to an array, starting at the specified index.
		/// </summary>
		/// <overloads>CopyTo copies the contents of a collection to an array, starting 
		/// at the specified index.</overloads>
		/// <param name="index"></param>
		/// <param name="arr"></param>
		public override void CopyTo(Array arr, int index)
		{
			// A null array, a negative index or too little room returns without copying anything
			// and without throwing.
			if (arr == null || index < 0 || arr.Length - index < parameters.Count)
				return;
			((ICollection)parameters).CopyTo(arr, index);
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		/// <overloads>Clear removes all parameters from the collection.</overloads> 
		public override void Clear()
		{
			parameters.Clear();
		}


		/// <summary>
		/// Returns an enumerator that can iterate through the collection.
		/// </summary>
		public override IEnumerator GetEnumerator()
		{
			// Enumerates in list order. Changing the collection during enumeration makes the
			// list's enumerator throw InvalidOperationException.
			return ((IEnumerable)parameters).GetEnumerator();
		}

		/// <summary>
		/// Returns a sequence of type DbParameter with the specified index from the collection.
		/// </summary>
		protected override DbParameter GetParameter(int index)
		{
			return this[index];
		}

		/// <summary>
		/// Returns a sequence of type DbParameter with the specified name from the collection.
		/// </summary>
		protected override DbParameter GetParameter(string parameterName)
		{
			// The string indexer calls IndexOf, which strips a leading '@' again, so "@@p1" also
			// resolves to "p1".
			if (parameterName.Length > 0 && parameterName[0] == '@')
				parameterName = parameterName.Substring(1);

			return this[parameterName];
		}

		/// <summary>
		/// Sets a ObbetecParameter to a specific position within the collection.
		/// </summary>
		protected override void SetParameter(string parameterName, DbParameter value)
		{
			if (parameterName.Length > 0 && parameterName[0] == '@')
				parameterName = parameterName.Substring(1);

			// Goes through the string indexer, so the name must already exist in the collection.
			this[parameterName] = (ObbetecParameter)value;
		}

		/// <summary>
		/// Sets a ObbetecParameter to a specific position within the collection.
		/// </summary>
		protected override void SetParameter(int index, DbParameter value)
		{
			this[index] = (ObbetecParameter)value;
		}


		/// <summary>
		/// Adds the specified ObbetecParameter object to the collection. 
		/// </summary>
		/// <param name="parameter">A ObbetecParameter object.</param>
        /// <returns>The original ObbetecParameter.</returns>
		public ObbetecParameter Add(ObbetecParameter parameter)
		{
			// A null parameter throws ArgumentException before the list is touched.
			if (parameter == null)
				throw new ArgumentException("The value parameter is null.");

			parameters.Add(parameter);

			// The name is given after the add, so Count - 1 is the new parameter's own position.
			// For example, a third unnamed parameter is named "2".
			if(parameter.ParameterName == null || parameter.ParameterName.Length == 0)
			{
				parameter.ParameterName = String.Format("{0}", this.parameters.Count - 1);
			}
			return parameter;
		}

		/// <summary>
		/// Adds the specified ObbetecParameter object to the collection.
		/// </summary>
        /// <returns>The new ObbetecParameter with the parameter name specified specified.</returns>
		public ObbetecParameter Add(string name, ObbetecDbType obbetecType)
		{
			// This overload does no null check, no duplicate check and no naming. It returns the
			// instance just appended.
			parameters.Add(new ObbetecParameter(name, obbetecType));
			return this[parameters.Count - 1];
		}

		/// <summary>
		/// Adds the specified ObbetecParameter object to the collection.
		/// </summary>
        /// <returns>The index of the new ObbetecParameter.</returns>
		public override int Add(object obj)
		{
			// The returned position comes from an equality search. If the same parameter was
			// already in the list, the earlier position is returned.
			return IndexOf(Add((ObbetecParameter)obj));
		}

		/// <summary>
		/// Adds an array of items with the specified values to the collection.
		/// </summary>
		/// <param name="arr">An Array, containing the values to add to the collection.</param>
		public override void AddRange(Array arr)
		{
			// Every element goes through Add(object). A non-parameter element throws
			// InvalidCastException, and unnamed elements are named by position.
			foreach (object parameter in arr)
			{
				Add(parameter);
			}
		}

		/// <summary>
		/// Inserts the specified index of the ObbetecParameter object with the specified name into the collection at the specified index.
		/// </summary>
		public override void Insert(int index, object value)
		{
			// Insert gives no name and shifts later items. Names given earlier by position then no
			// longer match their index.
			parameters.Insert(index, (ObbetecParameter)value);
		}

		/// <summary>
		/// Removes the specified ObbetecParameter object from the collection.
		/// </summary>
		public override void Remove(object value)
		{
			// Removing a parameter that isn't present does nothing.
			parameters.Remove((ObbetecParameter)value);
		}
    }
}
