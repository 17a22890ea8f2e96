using System;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// RegistryToolkitException is thrown when a registry operation fails.
	/// </summary>
	public class RegistryToolkitException : Exception
	{
		/// <summary>
		/// Create the exception.
		/// </summary>
		/// <param name="message">Error message.</param>
		public RegistryToolkitException(string message) : base(message)
		{
		}

		/// <summary>
		/// Create the exception.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="innerException">Exception that caused it.</param>
		public RegistryToolkitException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
