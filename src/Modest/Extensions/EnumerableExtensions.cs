/*
 * Lazily filters null items out of a sequence through LINQ's Where.
 */
using System.Collections.Generic;
using System.Linq;

namespace Modest.Extensions
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source) where T : class
		{
			return source.Where(item => item != null);
		}
	}
}
