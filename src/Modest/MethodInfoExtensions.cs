using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Modest
{
	public static class MethodInfoExtensions
	{
		/// <summary>
		/// Invokes the method and rethrows the exception that the method itself threw, instead of
		/// a TargetInvocationException around it.
		/// </summary>
		public static object InvokeDirect(this MethodInfo method, object target, object[] args)
		{
			try
			{
				return method.Invoke(target, args);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}
