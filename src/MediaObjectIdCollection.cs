/*
 * Append-only list of media object ids that exposes only Add and enumeration, generic and
 * non-generic, over one inner list in insertion order. Add performs no checks, so null entries are
 * kept.
 */
using System.Collections;
using System.Collections.Generic;
using Ellemex.Framework.SmmContracts;


namespace Ellemex.Framework.ObjectIdPathMapper
{
	internal class MediaObjectIdCollection : IEnumerable<MediaObjectId>
	{
		#region Data members

		private readonly List<MediaObjectId> list = new List<MediaObjectId>();

		#endregion

		#region Public methods

		public void Add(MediaObjectId obj)
		{
			list.Add(obj);
		}

		#region IEnumerable Implementation

		public IEnumerator<MediaObjectId> GetEnumerator()
		{
			return list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return list.GetEnumerator();
		}

		#endregion

		#endregion
	}
}
