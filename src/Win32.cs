/*
 * Wraps the registry and event functions of advapi32 and kernel32 behind static helpers that turn
 * every nonzero Win32 return code into a RegistryToolkitException, after passing the message to
 * RegistryToolkit.Trace. A caller resolves a base key name with GetBaseKey and opens a subkey with
 * OpenKey. It then reads or writes values with GetValueData or SetValueData, and finally releases
 * the handle with CloseKey. The two ConvertValueData overloads move data between .NET objects and
 * the registry's byte layouts: strings, unsigned 32-bit integers, string arrays or raw bytes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// Win32 defines the interface to the Win32 API.
	/// </summary>
	public class Win32
	{
		// Registry base keys.

		internal static readonly IntPtr HKEY_CLASSES_ROOT	= new IntPtr(unchecked((int)0x80000000));
		/// <summary>
		/// Each base key comes from an unchecked int cast, so the value is negative (0x80000001
		/// becomes -2147483647). IntPtr(int) then sign-extends it in 64-bit processes, which
		/// matches how Windows defines the predefined keys.
		/// </summary>
		internal static readonly IntPtr HKEY_CURRENT_USER	= new IntPtr(unchecked((int)0x80000001));
		internal static readonly IntPtr HKEY_LOCAL_MACHINE	= new IntPtr(unchecked((int)0x80000002));
		internal static readonly IntPtr HKEY_USERS			= new IntPtr(unchecked((int)0x80000003));
		internal static readonly IntPtr HKEY_PERFORMANCE_DATA	= new IntPtr(unchecked((int)0x80000004));
		internal static readonly IntPtr HKEY_CURRENT_CONFIG	= new IntPtr(unchecked((int)0x80000005));
		internal static readonly IntPtr HKEY_DYN_DATA		= new IntPtr(unchecked((int)0x80000006));

		// Registry subkey access modes.

		internal const uint KEY_BEST_AVAILABLE	= 0;
		/// <summary>
		/// These masks reach RegOpenKeyEx as samDesired through OpenKey's accessMode. KEY_READ and
		/// KEY_EXECUTE carry the same value, so either name grants the same access.
		/// </summary>
		internal const uint KEY_ALL				= 0x000F003F;
		internal const uint KEY_CREATE_LINK		= 0x00000020;
		internal const uint KEY_CREATE_SUB_KEYS	= 0x00000004;
		internal const uint KEY_ENUM_SUB_KEYS	= 0x00000008;
		internal const uint KEY_EXECUTE			= 0x00020019;
		internal const uint KEY_NOTIFY			= 0x00000010;
		internal const uint KEY_QUERY_VALUE		= 0x00000001;
		internal const uint KEY_READ			= 0x00020019;
		internal const uint KEY_SET_VALUE		= 0x00000002;
		internal const uint KEY_WRITE			= 0x00020006;

		// Registry value types.

		public const int REG_NONE				= 0;
		public const int REG_SZ					= 1;
		public const int REG_EXPAND_SZ			= 2;
		public const int REG_BINARY				= 3;
		public const int REG_DWORD				= 4;
		/// <summary>
		/// The aliases share values with REG_DWORD and REG_QWORD, so the switches below can name
		/// only one of each pair; duplicate case labels would not compile.
		/// </summary>
		public const int REG_DWORD_LITTLE_ENDIAN = 4;
		public const int REG_DWORD_BIG_ENDIAN	= 5;
		public const int REG_LINK				= 6;
		public const int REG_MULTI_SZ			= 7;
		public const int REG_RESOURCE_LIST		= 8;
		public const int REG_FULL_RESOURCE_DESCRIPTOR = 9;
		public const int REG_RESOURCE_REQUIREMENTS_LIST = 10;
		public const int REG_QWORD				= 11;
		public const int REG_QWORD_LITTLE_ENDIAN = 11;
    
		// Event notification modes.

		internal const uint REG_NOTIFY_CHANGE_NAME		 = 1;
		/// <summary>
		/// The flags are distinct bits, so they can be OR-ed into RegNotifyChangeKeyValue's
		/// dwNotifyFilter, for example NAME or LAST_SET giving 5.
		/// </summary>
		internal const uint REG_NOTIFY_CHANGE_ATTRIBUTES = 2;
		internal const uint REG_NOTIFY_CHANGE_LAST_SET	 = 4;
		internal const uint REG_NOTIFY_CHANGE_SECURITY	 = 8;

		// Miscellaneous values.

		internal const uint INFINITE = 0xFFFFFFFF;

		// P/Invoke declarations

		[DllImport("advapi32.dll", EntryPoint="RegOpenKeyEx", CharSet=CharSet.Auto)]
		internal static extern int RegOpenKeyEx(
			IntPtr				hKey,
			string				lpSubKey,
			uint				ulOptions,
			uint				samDesired,
			out IntPtr			phKey);

		[DllImport("advapi32.dll", EntryPoint="RegCloseKey", CharSet=CharSet.Auto)]
		internal static extern int RegCloseKey(
			IntPtr				hKey);

		/// <summary>
		/// CharSet.Auto picks the wide-character entry points on NT-based Windows, so string data
		/// is UTF-16, as ConvertValueData produces, and cbData is a byte count.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="RegSetValueEx", CharSet=CharSet.Auto)]
		internal static extern int RegSetValueEx(
			IntPtr				hKey,
			string				lpValueName,
			uint				Reserved,
			uint				dwType,
			byte[]				lpData,
			uint				cbData);

		/// <summary>
		/// lpData may be null, which lets GetValueData ask for the size first; lpcbData is read as
		/// the buffer size and written back with the size needed or used.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="RegQueryValueEx", CharSet=CharSet.Auto)]
		internal static extern int RegQueryValueEx(
			IntPtr				hKey,
			string				lpValueName,
			IntPtr				lpReserved,
			out uint			lpType,
		    byte[]				lpData,
			ref	uint			lpcbData);

		[DllImport("advapi32.dll", EntryPoint="RegNotifyChangeKeyValue", CharSet=CharSet.Auto)]
		internal static extern int RegNotifyChangeKeyValue(
			IntPtr				hKey,
			bool				bWatchSubtree,
			uint				dwNotifyFilter,
			IntPtr				hEvent,
			bool				fAsynchronous);

		[DllImport("kernel32.dll", EntryPoint="CreateEvent", CharSet=CharSet.Auto)]
		internal static extern IntPtr CreateEvent(
			IntPtr				lpEventAttributes,
			bool				bManualReset,
			bool				bInitialState,
			string				lpName);

		[DllImport("kernel32.dll", EntryPoint="SetEvent", CharSet=CharSet.Auto)]
		internal static extern int SetEvent(
			IntPtr				hEvent);

		[DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto)]
		internal static extern int CloseHandle(
			IntPtr				hObject);

		[DllImport("kernel32.dll", EntryPoint="WaitForSingleObject", CharSet=CharSet.Auto)]
		internal static extern int WaitForSingleObject(
			IntPtr				hHandle,
			uint				dwMilliseconds);

		/// <summary>
		/// This is a static class.
		/// </summary>
		private Win32()
		{
		}

		/// <summary>
		/// Get the registry base key based on its name.
		/// </summary>
		/// <param name="baseKeyName">Base key name.</param>
		/// <returns>Base key handle.</returns>
		internal static IntPtr GetBaseKey(string baseKeyName)
		{
			// Matching is exact and case-sensitive, so lowercase or abbreviated names, and null,
			// reach the throw below.
			switch (baseKeyName)
			{
				case "HKEY_LOCAL_MACHINE"	: return Win32.HKEY_LOCAL_MACHINE;
				case "HKEY_CLASSES_ROOT"	: return Win32.HKEY_CLASSES_ROOT;
				case "HKEY_CURRENT_USER"	: return Win32.HKEY_CURRENT_USER;
				case "HKEY_USERS"			: return Win32.HKEY_USERS;
				case "HKEY_CURRENT_CONFIG"	: return Win32.HKEY_CURRENT_CONFIG;
				case "HKEY_DYN_DATA"		: return Win32.HKEY_DYN_DATA;
				case "HKEY_PERFORMANCE_DATA": return Win32.HKEY_PERFORMANCE_DATA;
			}

			throw new RegistryToolkitException("The base key \"" + baseKeyName + "\" is unknown.");
		}

		/// <summary>
		/// Open the registry key.
		/// </summary>
		/// <param name="hBaseKey">Registry base key.</param>
		/// <param name="subKeyName">Subkey name.</param>
		/// <param name="accessMode">Access level.</param>
		/// <returns>Subkey handle.</returns>
		internal static IntPtr OpenKey(IntPtr hBaseKey, string subKeyName, uint accessMode)
		{
			IntPtr hSubKey;

			// KEY_BEST_AVAILABLE (0) fills the ulOptions slot, not the access mask. The returned
			// handle belongs to the caller, who must release it with CloseKey.
			int result = RegOpenKeyEx(
				hBaseKey, 
				subKeyName,
				KEY_BEST_AVAILABLE,
				accessMode,
				out hSubKey);

			if (result != 0)
			{
				// Win32Exception built from the return code supplies the system's text for that
				// error, which goes into both the trace and the thrown message.
				Win32Exception exception = new Win32Exception(result);
				string message = "RegOpenKeyEx failed with return code " + result + " - " + exception.Message;
				RegistryToolkit.Trace(message);
				throw new RegistryToolkitException(message);
			}

			return hSubKey;
		}

		/// <summary>
		/// Close the registry key.
		/// </summary>
		/// <param name="hKey">Subkey handle.</param>
		internal static void CloseKey(IntPtr hKey)
		{
			int result = RegCloseKey(hKey);

			if (result != 0)
			{
				Win32Exception exception = new Win32Exception(result);
				string message = "RegCloseKey failed with return code " + result + " - " + exception.Message;
				RegistryToolkit.Trace(message);
				throw new RegistryToolkitException(message);
			}
		}

		/// <summary>
		/// Set the registry value from .NET objects.
		/// </summary>
		/// <param name="hKey">Subkey handle.</param>
		/// <param name="valueName">Value name.</param>
		/// <param name="valueType">Value type.</param>
		/// <param name="valueData">Value data.</param>
		internal static void SetValueData(IntPtr hKey, string valueName, uint valueType, object valueData)
		{
			// ConvertValueData returns byte[], so this call binds to the byte[] overload rather
			// than recursing. An object that is already a byte[] still passes through conversion
			// here, because overloads are chosen by the static type.
			SetValueData(hKey, valueName, valueType, ConvertValueData(valueType, valueData));
		}

		/// <summary>
		/// Set the registry value.
		/// </summary>
		/// <param name="hKey">Subkey handle.</param>
		/// <param name="valueName">Value name.</param>
		/// <param name="valueType">Value type.</param>
		/// <param name="valueData">Value data.</param>
		internal static void SetValueData(IntPtr hKey, string valueName, uint valueType, byte[] valueData)
		{
			// The byte count is taken from the array, so valueData must be non-null.
			int result = RegSetValueEx(
				hKey,
				valueName,
				0,
				valueType,
				valueData,
				(uint)valueData.Length);

			if (result != 0)
			{
				Win32Exception exception = new Win32Exception(result);
				string message = "RegSetValueEx failed with return code " + result + " - " + exception.Message;
				RegistryToolkit.Trace(message);
				throw new RegistryToolkitException(message);
			}
		}

		/// <summary>
		/// Get the registry value.
		/// </summary>
		/// <param name="hKey">Subkey handle.</param>
		/// <param name="valueName">Value name.</param>
		/// <param name="valueType">Value type.</param>
		/// <returns>Value data.</returns>
		internal static byte[] GetValueData(IntPtr hKey, string valueName, out uint valueType)
		{
			// Uses a two-call pattern: the first query, with a null buffer and length 0, only
			// reports the type and the size needed. A missing value therefore throws here, before
			// any buffer is made.
			uint valueDataLength = 0;

			int result = RegQueryValueEx(
				hKey,
				valueName,
				IntPtr.Zero,
				out valueType,
				null, 
				ref valueDataLength);

			if (result != 0)
			{
				Win32Exception exception = new Win32Exception(result);
				string message = "RegQueryValueEx failed with return code " + result + " - " + exception.Message;
				RegistryToolkit.Trace(message);
				throw new RegistryToolkitException(message);
			}

			// The array keeps this first-reported size even if the second call writes fewer bytes,
			// so unused trailing bytes stay zero. The string readers stop at NUL partly for this
			// reason.
			byte [] valueData = new byte[valueDataLength];

			// If the value grew between the two calls, this call fails with a nonzero code and
			// throws rather than returning truncated data.
			result = RegQueryValueEx(
				hKey,
				valueName,
				IntPtr.Zero,
				out valueType,
				valueData,
				ref valueDataLength);
			
			if (result != 0)
			{
				Win32Exception exception = new Win32Exception(result);
				string message = "RegQueryValueEx failed with return code " + result + " - " + exception.Message;
				RegistryToolkit.Trace(message);
				throw new RegistryToolkitException(message);
			}

			return valueData;
		}

		/// <summary>
		/// Convert the object into a value, in preparation for a registry set.
		/// </summary>
		/// <param name="valueType">Value type.</param>
		/// <param name="valueData">Value data.</param>
		/// <returns>Value data.</returns>
		internal static byte[] ConvertValueData(uint valueType, object valueData)
		{
			// Only InvalidCastException is wrapped. Convert.ToUInt32 can still throw its own
			// exceptions, such as OverflowException for a negative number, and those propagate
			// unchanged.
			try
			{
				switch(valueType)
				{
					case Win32.REG_SZ			:
					case Win32.REG_EXPAND_SZ	:
					// Encoded as UTF-16LE with no terminating NUL, two bytes per char, so "ab"
					// becomes 4 bytes.
					case Win32.REG_LINK			: return Encoding.Unicode.GetBytes((string)valueData);
					case Win32.REG_DWORD		: 
					{
						// Least significant byte first: 0x12345678 is stored as 78 56 34 12. Each
						// byte cast keeps only the low 8 bits of the shifted value.
						uint intData = Convert.ToUInt32(valueData);
						byte [] bytes = new byte[4];

						bytes[0] = (byte)(intData & 0x000000FF);
						bytes[1] = (byte)((intData & 0x0000FFFF) >> 8);
						bytes[2] = (byte)((intData & 0x00FFFFFF) >> 16);
						bytes[3] = (byte)((intData & 0xFFFFFFFF) >> 24);

						return bytes;
					}

					case Win32.REG_DWORD_BIG_ENDIAN:
					{
						// Most significant byte first: 0x12345678 is stored as 12 34 56 78.
						uint intData = Convert.ToUInt32(valueData);
						byte [] bytes = new byte[4];

						bytes[0] = (byte)((intData & 0xFFFFFFFF) >> 24);
						bytes[1] = (byte)((intData & 0x00FFFFFF) >> 16);
						bytes[2] = (byte)((intData & 0x0000FFFF) >> 8);
						bytes[3] = (byte)(intData & 0x000000FF);

						return bytes;
					}

					case Win32.REG_MULTI_SZ:
					{
						// The layout is each string's UTF-16 bytes plus a 2-byte NUL, then a final
						// 2-byte NUL. For {"a","bc"} that is (2+2)+(4+2)+2 = 12 bytes, and an
						// empty array gives 2 bytes.
						string [] valueStrings = (string[])valueData;
						byte [][] bytesArray = new byte[valueStrings.Length][];

						int totalBytes = 0;

						for (int s = 0; s < valueStrings.Length; s++)
						{
							bytesArray[s] = Encoding.Unicode.GetBytes(valueStrings[s]);
							totalBytes += bytesArray[s].Length + 2;
						}

						totalBytes += 2;
						byte [] bytes = new byte[totalBytes];
		
						int index = 0;

						for (int b = 0; b < bytesArray.Length; b++)
						{
							System.Array.Copy(bytesArray[b], 0, bytes, index, bytesArray[b].Length);
							
							index += bytesArray[b].Length;
							bytes[index++] = 0;
							bytes[index++] = 0;
						}

						bytes[index++] = 0;
						bytes[index++] = 0;

						return bytes;
					}
			
					// Any other type, including REG_BINARY, REG_QWORD and REG_NONE, must already
					// be a byte[]; anything else fails the cast and is wrapped below.
					default						: return (byte[])valueData;
				}
			}
			catch (System.InvalidCastException exception)
			{
				RegistryToolkit.Trace(exception.ToString());
				throw new RegistryToolkitException("Failed to convert data - value type = " + valueType + ", value data type = " + valueData.GetType().Name, exception);
			}
		}
	
		/// <summary>
		/// Convert the byte array into a .NET object, after a registry query.
		/// </summary>
		/// <param name="valueType">Value type.</param>
		/// <param name="valueData">Value data.</param>
		/// <returns>converted data.</returns>
		internal static object ConvertValueData(uint valueType, byte[] valueData)
		{
			switch(valueType)
			{
				case Win32.REG_SZ			:
				case Win32.REG_EXPAND_SZ	:
				case Win32.REG_LINK			:
				{
					try
					{
						StringBuilder stringBuilder = new StringBuilder();
						char[] chars = Encoding.Unicode.GetChars(valueData);

						// Copying stops at the first NUL char, which drops the terminator and any
						// zero padding left by GetValueData's buffer.
						for (int i = 0; i < chars.Length && chars[i] != 0; i++)
						{
							stringBuilder.Append(chars[i]);
						}

						return stringBuilder.ToString();
					}
					catch (System.Exception exception)
					{
						RegistryToolkit.Trace(exception.ToString());
						throw new RegistryToolkitException("Failed to convert data to unicode string", exception);
					}
				}

				case Win32.REG_BINARY		:
				case Win32.REG_RESOURCE_LIST:
				case Win32.REG_FULL_RESOURCE_DESCRIPTOR:
				case Win32.REG_RESOURCE_REQUIREMENTS_LIST:
				// REG_QWORD is handed back as its raw 8 bytes, not as a number.
				case Win32.REG_QWORD		: return valueData;

				case Win32.REG_DWORD		:
				{
					// Any bytes beyond the fourth are ignored; fewer than four cannot form a
					// value.
					if (valueData.Length < 4)
					{
						throw new RegistryToolkitException(string.Format("{0} bytes is not enough bytes for an integer", valueData.Length));
					}

					// Rebuilds little-endian, so 78 56 34 12 yields 0x12345678, returned as a
					// boxed uint.
					return valueData[0] +
						((uint)valueData[1] << 8) +
						((uint)valueData[2] << 16) +
						((uint)valueData[3] << 24);
				}

				case Win32.REG_DWORD_BIG_ENDIAN:
				{
					if (valueData.Length < 4)
					{
						throw new RegistryToolkitException(string.Format("{0} bytes is not enough bytes for an integer", valueData.Length));
					}

					// Rebuilds big-endian, so 12 34 56 78 yields 0x12345678.
					return ((uint)valueData[0] << 24) +
						((uint)valueData[1] << 16) +
						((uint)valueData[2] << 8) +
						(uint)valueData[3];
				}

				case Win32.REG_MULTI_SZ			:
				{
					ArrayList strings = new ArrayList();
					char[] chars;

					try
					{
						chars = Encoding.Unicode.GetChars(valueData);
					}

					catch (System.Exception exception)
					{
						RegistryToolkit.Trace(exception.ToString());
						throw new RegistryToolkitException("Failed to convert data to unicode characters", exception);
					}

					StringBuilder stringBuilder = new StringBuilder();

					// Each NUL closes the current segment, and empty segments are skipped, so the
					// terminator pairs yield no empty entries. Characters after the last NUL are
					// not added.
					for (int i = 0; i < chars.Length; i++)
					{
						if (chars[i] != 0)
						{
							stringBuilder.Append(chars[i]);
						}
						else
						{
							if (stringBuilder.Length > 0)
							{
								strings.Add(stringBuilder.ToString());
								stringBuilder.Length = 0;
							}
						}
					}

					// Returns a string[] typed as object, which is zero-length when no segment was
					// found.
					return strings.ToArray(typeof(string));
				}

				// Types not listed, such as REG_NONE, come back as the unchanged byte array.
				default							: return valueData;
			}
		}
   }
}
