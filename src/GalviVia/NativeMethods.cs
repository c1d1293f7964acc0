using System;
using System.Runtime.InteropServices;

namespace GalviVia
{
	internal enum RPC_C_AUTHN_LEVEL
	{
		NONE = 1,
	}

	internal enum RPC_C_IMP_LEVEL
	{
		IDENTIFY = 2,
	}

	internal enum EOLE_AUTHENTICATION_CAPABILITIES
	{
		NONE = 0,
	}

	internal enum CLSCTX
	{
		LOCAL_SERVER = 4,
	}

	internal enum REGCLS
	{
		MULTIPLEUSE = 1,
	}

	internal static class NativeMethods
	{
		[DllImport("ole32.dll")]
		public static extern int CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
			RPC_C_AUTHN_LEVEL dwAuthnLevel, RPC_C_IMP_LEVEL dwImpLevel, IntPtr pAuthList,
			EOLE_AUTHENTICATION_CAPABILITIES dwCapabilities, IntPtr pReserved3);

		[DllImport("ole32.dll")]
		public static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk,
			CLSCTX dwClsContext, REGCLS flags, out int lpdwRegister);

		[DllImport("ole32.dll")]
		public static extern int CoRevokeClassObject(int dwRegister);
	}
}
