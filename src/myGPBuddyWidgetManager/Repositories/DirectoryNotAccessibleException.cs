/*
 * Signals an unusable directory, keeping the underlying failure as the inner exception.
 */
using System;

namespace myGPBuddyWidgetManager.Repositories
{
	public class DirectoryNotAccessibleException : Exception
	{
		public DirectoryNotAccessibleException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
