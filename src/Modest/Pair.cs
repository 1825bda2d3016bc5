namespace Modest
{
	/// <summary>
	/// An immutable pair of values.
	/// </summary>
	public struct Pair<T1, T2>
	{
		public Pair(T1 item1, T2 item2)
		{
			Item1 = item1;
			Item2 = item2;
		}

		public T1 Item1 { get; }

		public T2 Item2 { get; }
	}

	public static class Pair
	{
		/// <summary>
		/// Lets the type arguments be inferred: Pair.Create(1, "a").
		/// </summary>
		public static Pair<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
		{
			return new Pair<T1, T2>(item1, item2);
		}
	}
}
