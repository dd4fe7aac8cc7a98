/*
 * Keeps NxParameter objects in a list whose order is the binding order. Every way of putting a
 * parameter in (Add, Insert and the indexer setters) sets its Parent to this collection. Lookups
 * by name go through IndexOf, and CheckedIndex turns a miss into an exception for the name
 * indexers, RemoveAt and SetParameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// The parameters of an NxCommand, in the order they are bound.
	/// </summary>
	public class NxParameterCollection : DbParameterCollection, ICloneable
	{
		private readonly List<NxParameter> fItems = new List<NxParameter>();
		/// <summary>
		/// The owning command, passed on unchanged to clones.
		/// </summary>
		private readonly NxCommand fCommand;

		public NxParameterCollection(NxCommand aCommand)
		{
			fCommand = aCommand;
		}

		public new NxParameter this[int index]
		{
			get { return fItems[index]; }
			set { SetParameter(index, value); }
		}

		public new NxParameter this[string parameterName]
		{
			get { return fItems[CheckedIndex(parameterName)]; }
			set { SetParameter(parameterName, value); }
		}

		public NxParameter Add(string parameterName, object value)
		{
			NxParameter p = new NxParameter(parameterName, value);
			Add(p);
			return p;
		}

		public override int Add(object value)
		{
			// Anything other than an NxParameter fails this cast with an InvalidCastException.
			NxParameter p = (NxParameter)value;
			p.Parent = this;
			fItems.Add(p);
			// Returns the new parameter's position, which is also its place in the binding order.
			return fItems.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public override void Clear()
		{
			fItems.Clear();
		}

		public object Clone()
		{
			NxParameterCollection clone = new NxParameterCollection(fCommand);
			foreach (NxParameter p in fItems)
				clone.Add(p.Clone());
			return clone;
		}

		public override bool Contains(object value)
		{
			// An object that is not an NxParameter becomes null through 'as' and is reported as
			// absent.
			return fItems.Contains(value as NxParameter);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)fItems).CopyTo(array, index);
		}

		public override int Count
		{
			get { return fItems.Count; }
		}

		public override IEnumerator GetEnumerator()
		{
			return fItems.GetEnumerator();
		}

		protected override DbParameter GetParameter(int index)
		{
			return fItems[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			return fItems[CheckedIndex(parameterName)];
		}

		public override int IndexOf(object value)
		{
			return fItems.IndexOf(value as NxParameter);
		}

		/// <summary>
		/// Names match without case and with or without the leading ':'.
		/// </summary>
		public override int IndexOf(string parameterName)
		{
			// TrimStart drops every leading ':', so ':type', 'TYPE' and 'type' all find the same
			// entry; if several match, the first one wins.
			string name = parameterName.TrimStart(':');
			return fItems.FindIndex(p => string.Equals(p.ParameterName.TrimStart(':'), name, StringComparison.OrdinalIgnoreCase));
		}

		private int CheckedIndex(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
				throw new IndexOutOfRangeException("Parameter not found: " + parameterName);
			return index;
		}

		public override void Insert(int index, object value)
		{
			NxParameter p = (NxParameter)value;
			p.Parent = this;
			fItems.Insert(index, p);
		}

		public override bool IsFixedSize
		{
			get { return false; }
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override bool IsSynchronized
		{
			get { return false; }
		}

		public override void Remove(object value)
		{
			// Removing a parameter that is not in the list changes nothing.
			fItems.Remove((NxParameter)value);
		}

		public override void RemoveAt(int index)
		{
			fItems.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			fItems.RemoveAt(CheckedIndex(parameterName));
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			((NxParameter)value).Parent = this;
			fItems[index] = (NxParameter)value;
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			SetParameter(CheckedIndex(parameterName), value);
		}

		public override object SyncRoot
		{
			get { return ((ICollection)fItems).SyncRoot; }
		}
	}
}
