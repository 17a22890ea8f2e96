/*
 * Opens HKEY_CURRENT_USER\Software\RegistryToolkit\Example with full access, writes a string, a
 * DWORD and a multi-string value, then reads each one back, converts it and prints its name, type
 * and value; a RegistryToolkitException from any step is caught and its message printed.
 */
using System;

namespace ComponentSpace.RegistryToolkit.Example
{
	/// <summary>
	/// Writes three values to HKEY_CURRENT_USER\Software\RegistryToolkit\Example and reads them back.
	/// </summary>
	class Program
	{
		static void Main()
		{
			try
			{
				IntPtr hKey = Win32.OpenKey(Win32.GetBaseKey("HKEY_CURRENT_USER"), "Software\\RegistryToolkit\\Example", Win32.KEY_ALL);

				Win32.SetValueData(hKey, "Name", Win32.REG_SZ, "Registry Toolkit");
				Win32.SetValueData(hKey, "Count", Win32.REG_DWORD, 42);
				Win32.SetValueData(hKey, "Items", Win32.REG_MULTI_SZ, new string[] { "one", "two" });

				foreach (string valueName in new string[] { "Name", "Count", "Items" })
				{
					uint valueType;
					byte[] valueData = Win32.GetValueData(hKey, valueName, out valueType);
					object value = Win32.ConvertValueData(valueType, valueData);

					// A multi-string converts to a string array, so it is joined with commas;
					// printed as is, only the array's type name would appear.
					Console.WriteLine("{0} (type {1}) = {2}", valueName, valueType, value is string[] ? string.Join(", ", (string[])value) : value);
				}

				Win32.CloseKey(hKey);
			}
			catch (RegistryToolkitException exception)
			{
				Console.WriteLine(exception.Message);
			}
		}
	}
}
