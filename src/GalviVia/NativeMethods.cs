/*
 * Declares the ole32 and advapi32 calls used to set process-wide COM security and to register or
 * revoke a class object. The enums hold only the Windows values that are needed.
 * AbsoluteSecurityDescriptor turns SDDL text into the absolute security descriptor that
 * CoInitializeSecurity takes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace GalviVia
{
	internal enum RPC_C_AUTHN_LEVEL
	{
		PKT_PRIVACY = 6,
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

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool MakeAbsoluteSD(byte[] pSelfRelativeSD, IntPtr pAbsoluteSD, ref int lpdwAbsoluteSDSize,
			IntPtr pDacl, ref int lpdwDaclSize, IntPtr pSacl, ref int lpdwSaclSize, IntPtr pOwner, ref int lpdwOwnerSize,
			IntPtr pPrimaryGroup, ref int lpdwPrimaryGroupSize);

		/// <summary>
		/// The security descriptor that sddl describes, in the absolute form that CoInitializeSecurity takes.
		/// It has no SACL, and it is kept for the life of the process.
		/// </summary>
		public static IntPtr AbsoluteSecurityDescriptor(string sddl)
		{
			RawSecurityDescriptor sd = new RawSecurityDescriptor(sddl);
			byte[] selfRelative = new byte[sd.BinaryLength];
			sd.GetBinaryForm(selfRelative, 0);
			int sdSize = 0, daclSize = 0, saclSize = 0, ownerSize = 0, groupSize = 0;
			// This first call has no buffers. Its result is ignored; it serves only to fill in the
			// sizes that each part needs.
			MakeAbsoluteSD(selfRelative, IntPtr.Zero, ref sdSize, IntPtr.Zero, ref daclSize, IntPtr.Zero, ref saclSize,
				IntPtr.Zero, ref ownerSize, IntPtr.Zero, ref groupSize);
			IntPtr absolute = Marshal.AllocHGlobal(sdSize);
			// The absolute form holds pointers into these DACL, owner and group buffers, so they
			// are never freed either. The SACL stays IntPtr.Zero.
			if (!MakeAbsoluteSD(selfRelative, absolute, ref sdSize, Marshal.AllocHGlobal(daclSize), ref daclSize, IntPtr.Zero, ref saclSize,
				Marshal.AllocHGlobal(ownerSize), ref ownerSize, Marshal.AllocHGlobal(groupSize), ref groupSize))
				throw new Win32Exception();
			return absolute;
		}
	}
}
