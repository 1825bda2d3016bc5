/*
 * Pairs a hash dictionary for lookups with a key list that fixes the order. Writes update both,
 * and Keys, Values, enumeration and CopyTo follow the list's order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Modest
{
	/// <summary>
	/// A dictionary that keeps its entries in insertion order; Move changes that order.
	/// </summary>
	public class IndexedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
		/// <summary>
		/// Holds each key once, in display order; Count and IndexOf come from it.
		/// </summary>
		private readonly List<TKey> keys = new List<TKey>();

		public TValue this[TKey key]
		{
			get { return dictionary[key]; }
			set
			{
				// Only a new key is appended, so overwriting an existing key keeps its position.
				if (!dictionary.ContainsKey(key))
					keys.Add(key);
				dictionary[key] = value;
			}
		}

		public ICollection<TKey> Keys => keys.AsReadOnly();

		/// <summary>
		/// Builds a fresh list in key order on each call.
		/// </summary>
		public ICollection<TValue> Values => keys.Select(key => dictionary[key]).ToList();

		public int Count => keys.Count;

		public bool IsReadOnly => false;

		public int IndexOf(TKey key)
		{
			return keys.IndexOf(key);
		}

		public void Move(TKey key, int newIndex)
		{
			// The new index counts after removal: keys a, b, c with Move(a, 2) give b, c, a.
			keys.Remove(key);
			keys.Insert(newIndex, key);
		}

		public void Add(TKey key, TValue value)
		{
			// Dictionary.Add throws on a duplicate before the key list is touched, so both
			// collections stay in step.
			dictionary.Add(key, value);
			keys.Add(key);
		}

		public bool Remove(TKey key)
		{
			return dictionary.Remove(key) && keys.Remove(key);
		}

		public bool ContainsKey(TKey key) => dictionary.ContainsKey(key);

		public bool TryGetValue(TKey key, out TValue value) => dictionary.TryGetValue(key, out value);

		public void Clear()
		{
			dictionary.Clear();
			keys.Clear();
		}

		public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

		public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item);

		public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return keys.Select(key => new KeyValuePair<TKey, TValue>(key, dictionary[key])).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
