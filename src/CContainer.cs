using System;
using System.Collections.Generic;
using System.Linq;

namespace RENVOTIX
{
	/// <summary>
	/// Map ordered by key.
	/// </summary>
	public class CSkipList<K ,V> : SortedDictionary<K ,V>
	{
	}

	/// <summary>
	/// Array indexed from 0 that grows when an index past its end is set.
	/// </summary>
	public class CVector<T>
	{
		private T[] m_aItems = Array.Empty<T>();

		/// <summary>
		/// An index that was never set gives default.
		/// </summary>
		public T At( int i )
		{
			return i < m_aItems.Length ? m_aItems[i] : default;
		}

		public T this[int i]
		{
			get => m_aItems[i];
			set
			{
				if( i >= m_aItems.Length )
				{
					Array.Resize( ref m_aItems ,i + 1 );
				}
				m_aItems[i] = value;
			}
		}
	}

	public static class CDictionaryExtension
	{
		/// <summary>
		/// The entries for which cbPredicate holds, in a new dictionary.
		/// </summary>
		public static void Map<K ,V>( this Dictionary<K ,V> oSource ,Func<KeyValuePair<K ,V> ,bool> cbPredicate ,out Dictionary<K ,V> oResult )
		{
			oResult = oSource.Where( cbPredicate ).ToDictionary( p => p.Key ,p => p.Value );
		}
	}
}
