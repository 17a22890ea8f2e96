namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// RegistryToolkit holds what the toolkit's classes share.
	/// </summary>
	public class RegistryToolkit
	{
		/// <summary>
		/// Trace the message through System.Diagnostics.Trace.
		/// </summary>
		/// <param name="message">Message.</param>
		internal static void Trace(string message)
		{
			// Failure messages reach every registered Trace listener, which is how tests capture
			// them.
			System.Diagnostics.Trace.WriteLine(message);
		}
	}
}
