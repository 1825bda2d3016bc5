/*
 * Collects reported errors under one lock, so threads can add and drain concurrently. GetNewErrors
 * returns the batch gathered since its last call and starts an empty one. HasError stays true
 * after draining once any Error-severity entry has arrived.
 */
using System;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
	/// <summary>Stores the errors and reports
	/// if errors have occurred.</summary>
	internal sealed class ProgressErrorHandler : IErrorHandler
	{
		private readonly object lockObj = new object();
		private IError[] errors = new IError[0];
		private int errorCount;
		private bool hasError;

		public void Add(IError error)
		{
			lock (lockObj)
			{
				ArrayAsList.Add(ref errors, error, errorCount);
				++errorCount;

				if (error.Severity == Severity.Error)
					hasError = true;
			}
		}

		public IError[] GetNewErrors()
		{
			lock (lockObj)
			{
				ArrayAsList.Trim(ref errors);
				IError[] returnValue = errors;
				errors = new IError[0];
				errorCount = 0;
				return returnValue;
			}
		}

		public bool HasError
		{
			get
			{
				lock (lockObj)
					return hasError;
			}
		}
	}

}
