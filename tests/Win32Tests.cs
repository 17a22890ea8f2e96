/*
 * Exercises Win32 from resolving base key names through opening, closing, writing, reading and
 * converting values, checking both the results and the messages of the RegistryToolkitException
 * thrown on failure. Tests that open keys go through OpenNewKey, which first makes a folder under
 * registry for the key. Each test uses a key name of its own, so no test sees another's values.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ComponentSpace.RegistryToolkit.Tests
{
	/// <summary>
	/// Tests of Win32 through the stand-in for advapi32.dll, each with a key folder of its own
	/// under HKEY_CURRENT_USER\Software\RegistryToolkitTests.
	/// </summary>
	public class Win32Tests
	{
		/// <summary>
		/// Make the key's folder, as regedit would make the key, and open it.
		/// </summary>
		private static IntPtr OpenNewKey(string keyName, uint accessMode)
		{
			// CreateDirectory makes any missing parent folders and does nothing if the folder
			// already exists, so reruns don't fail.
			Directory.CreateDirectory(Path.Combine("registry", "HKEY_CURRENT_USER", "Software", "RegistryToolkitTests", keyName));
			return Win32.OpenKey(Win32.HKEY_CURRENT_USER, "Software\\RegistryToolkitTests\\" + keyName, accessMode);
		}

		[Fact]
		public void BaseKeyNamesResolve()
		{
			string[] names = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS",
				"HKEY_PERFORMANCE_DATA", "HKEY_CURRENT_CONFIG", "HKEY_DYN_DATA" };

			for (uint i = 0; i < names.Length; i++)
			{
				// 0x80000000 is past int.MaxValue, so the unchecked cast wraps; for i = 2
				// (HKEY_LOCAL_MACHINE) the expected handle 0x80000002 is held as the int
				// -2147483646.
				Assert.Equal(new IntPtr(unchecked((int)(0x80000000 + i))), Win32.GetBaseKey(names[i]));
			}
		}

		[Fact]
		public void UnknownBaseKeyNameThrows()
		{
			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.GetBaseKey("HKEY_NOWHERE"));
			Assert.Equal("The base key \"HKEY_NOWHERE\" is unknown.", exception.Message);
		}

		[Fact]
		public void KeyAndSubkeyOpenAndClose()
		{
			// The Sub folder is made first; OpenNewKey then finds the Open folder already present.
			Directory.CreateDirectory(Path.Combine("registry", "HKEY_CURRENT_USER", "Software", "RegistryToolkitTests", "Open", "Sub"));
			IntPtr hKey = OpenNewKey("Open", Win32.KEY_READ);
			IntPtr hSubKey = Win32.OpenKey(hKey, "Sub", Win32.KEY_READ);

			Assert.NotEqual(hKey, hSubKey);
			Win32.CloseKey(hSubKey);
			Win32.CloseKey(hKey);
		}

		[Fact]
		public void OpeningMissingKeyIsTracedAndThrows()
		{
			StringWriter writer = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(writer);
			// Trace.Listeners is shared by the whole process, so the listener is removed in
			// finally even when an assertion fails.
			Trace.Listeners.Add(listener);

			try
			{
				RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(
					() => Win32.OpenKey(Win32.HKEY_CURRENT_USER, "Software\\RegistryToolkitTests\\Missing", Win32.KEY_READ));

				Assert.StartsWith("RegOpenKeyEx failed with return code 2 - ", exception.Message);
				// Flush pushes buffered text into the StringWriter before it is searched for the
				// traced message.
				listener.Flush();
				Assert.Contains(exception.Message, writer.ToString());
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
		}

		[Fact]
		public void ClosingKeyTwiceThrows()
		{
			IntPtr hKey = OpenNewKey("CloseTwice", Win32.KEY_READ);
			Win32.CloseKey(hKey);

			// The handle was already closed, so the second CloseKey is expected to fail with
			// return code 6.
			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.CloseKey(hKey));
			Assert.StartsWith("RegCloseKey failed with return code 6 - ", exception.Message);
		}

		[Fact]
		public void ValuesReadBackAsWritten()
		{
			IntPtr hKey = OpenNewKey("Values", Win32.KEY_ALL);
			uint valueType;

			Win32.SetValueData(hKey, "String", Win32.REG_SZ, "Registry Toolkit");
			Win32.SetValueData(hKey, "Little", Win32.REG_DWORD, 0x12345678);
			Win32.SetValueData(hKey, "Big", Win32.REG_DWORD_BIG_ENDIAN, 0x12345678);
			Win32.SetValueData(hKey, "Multi", Win32.REG_MULTI_SZ, new string[] { "one", "two" });
			Win32.SetValueData(hKey, "Binary", Win32.REG_BINARY, new byte[] { 1, 2, 3 });

			byte[] text = Win32.GetValueData(hKey, "String", out valueType);
			Assert.Equal((uint)Win32.REG_SZ, valueType);
			Assert.Equal("Registry Toolkit", Win32.ConvertValueData(valueType, text));

			byte[] little = Win32.GetValueData(hKey, "Little", out valueType);
			Assert.Equal((uint)Win32.REG_DWORD, valueType);
			// REG_DWORD data comes back least significant byte first, so 0x12345678 reads as 78 56
			// 34 12.
			Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, little);
			// The expected value is a uint, so ConvertValueData must return a boxed uint; a boxed
			// int of equal value would not be equal.
			Assert.Equal(0x12345678u, Win32.ConvertValueData(valueType, little));

			byte[] big = Win32.GetValueData(hKey, "Big", out valueType);
			Assert.Equal((uint)Win32.REG_DWORD_BIG_ENDIAN, valueType);
			// Big-endian data keeps the written order 12 34 56 78, yet converts to the same
			// 0x12345678u.
			Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, big);
			Assert.Equal(0x12345678u, Win32.ConvertValueData(valueType, big));

			byte[] multi = Win32.GetValueData(hKey, "Multi", out valueType);
			// Only the converted strings are checked here, not the value type.
			Assert.Equal(new string[] { "one", "two" }, Win32.ConvertValueData(valueType, multi));

			byte[] binary = Win32.GetValueData(hKey, "Binary", out valueType);
			Assert.Equal((uint)Win32.REG_BINARY, valueType);
			Assert.Equal(new byte[] { 1, 2, 3 }, Win32.ConvertValueData(valueType, binary));

			Win32.CloseKey(hKey);
		}

		[Fact]
		public void WritingThroughReadOnlyKeyThrows()
		{
			IntPtr hKey = OpenNewKey("ReadOnly", Win32.KEY_READ);

			// The key was opened with KEY_READ only, so the write is expected to fail with return
			// code 5.
			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.SetValueData(hKey, "Value", Win32.REG_SZ, "text"));
			Assert.StartsWith("RegSetValueEx failed with return code 5 - ", exception.Message);
			Win32.CloseKey(hKey);
		}

		[Fact]
		public void ReadingMissingValueThrows()
		{
			IntPtr hKey = OpenNewKey("MissingValue", Win32.KEY_READ);
			uint valueType;

			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.GetValueData(hKey, "Missing", out valueType));
			Assert.StartsWith("RegQueryValueEx failed with return code 2 - ", exception.Message);
			Win32.CloseKey(hKey);
		}

		[Fact]
		public void StringValueOfWrongTypeThrows()
		{
			// The cast makes the data argument an object, and the message names value type 1 and
			// the data's runtime type Int32.
			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.ConvertValueData(Win32.REG_SZ, (object)42));
			Assert.Equal("Failed to convert data - value type = 1, value data type = Int32", exception.Message);
		}

		[Fact]
		public void ShortDwordThrows()
		{
			// Two bytes are fewer than the four a DWORD needs, and the count appears in the
			// message.
			RegistryToolkitException exception = Assert.Throws<RegistryToolkitException>(() => Win32.ConvertValueData(Win32.REG_DWORD, new byte[] { 1, 2 }));
			Assert.Equal("2 bytes is not enough bytes for an integer", exception.Message);
		}
	}
}
