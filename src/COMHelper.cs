using System;
using System.Reflection;
using Microsoft.Win32;

internal class COMHelper
{
	/// <summary>
	/// Turns a class already registered by regasm into an out-of-process server launched as a
	/// Windows service; the CLSID key must already exist.
	/// </summary>
	public static void RegasmRegisterLocalService(Type t, Guid appId, string serviceName)
	{
		// Open the CLSID key, which provides CLSID-specific info.
		GuardNullType(t, "t");
		GuardAppID(appId);
		GuardServiceName(serviceName);
		// The "B" format writes the GUID in braces, the form COM expects under CLSID and AppID.
		using (RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + t.GUID.ToString("B"), true))
		{
			// Remove the in-process server key that regasm creates.
			clsidKey.DeleteSubKeyTree("InprocServer32");

			// Create or open the LocalServer32, which tells COM what to execute.
			using (RegistryKey localServerKey = clsidKey.CreateSubKey("LocalServer32"))
			{
				// Explicit path to executing assembly listed in LocalServer32 as path to local service.
				localServerKey.SetValue("", Assembly.GetExecutingAssembly().Location, RegistryValueKind.String);
			}

			// Link AppID subkey to specific assembly ID.
			clsidKey.SetValue("AppID", appId.ToString("B"), RegistryValueKind.String);

		}

		// Create the App ID key, which provides app-wide information.
		using (RegistryKey appIDKey = Registry.ClassesRoot.CreateSubKey("AppID\\" + appId.ToString("B")))
		{
			// Set the service name (corresponding to the ServiceName property of the installer)
			appIDKey.SetValue("", serviceName, RegistryValueKind.String);

			// Tells COM to launch the server as the named Windows service.
			appIDKey.SetValue("LocalService", serviceName, RegistryValueKind.String);
		}
	}

	public static void RegasmUnregisterLocalService(Type t, Guid appId)
	{
		// Just delete the stuff we created in RegasmRegisterLocalService.
		GuardNullType(t, "t");
		GuardAppID(appId);
		// Removes the whole CLSID tree, including keys regasm wrote, not only those added during
		// registration.
		Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + t.GUID.ToString("B"));
		Registry.ClassesRoot.DeleteSubKeyTree("AppID\\" + appId.ToString("B"));
	}

	static void GuardNullType(Type t, string param)
	{
		if (t == null)
		{
			throw new ArgumentException("The CLR type must be specified.", param);
		}
	}

	private static void GuardAppID(Guid appId)
	{
	}

	private static void GuardServiceName(string serviceName)
	{
		// Null and empty names are rejected; a whitespace-only name passes.
		if (string.IsNullOrEmpty(serviceName))
			throw new ArgumentException("Service name must be valid.");
	}
}
