using System;

namespace Modest
{
	/// <summary>
	/// Uses an array as a growing list whose used length is kept by the caller.
	/// </summary>
	public static class ArrayAsList
	{
		/// <summary>
		/// Stores item at index count, doubling the array first when it is full.
		/// </summary>
		public static void Add<T>(ref T[] array, T item, int count)
		{
			if (count >= array.Length)
				Array.Resize(ref array, Math.Max(4, array.Length * 2));
			array[count] = item;
		}

		/// <summary>
		/// Cuts the unused slots (default values) off the end of the array.
		/// </summary>
		public static void Trim<T>(ref T[] array) where T : class
		{
			var length = array.Length;
			while (length > 0 && array[length - 1] == null)
				--length;
			if (length != array.Length)
				Array.Resize(ref array, length);
		}
	}
}
