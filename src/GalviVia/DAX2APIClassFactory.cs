/*
 * Serves as the COM class object for GalviVia. CreateInstance refuses aggregation, looks up the
 * requested IID among GalviVia's interfaces, and hands back a pointer to a new object.
 */
using System;
using System.Runtime.InteropServices;

namespace GalviVia
{
	[ComImport]
	[Guid("00000001-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IClassFactory
	{
		[PreserveSig]
		int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

		[PreserveSig]
		int LockServer(bool fLock);
	}

	/// <summary>
	/// The class object that COMService registers: each CreateInstance hands out a new GalviVia
	/// object for the interface asked.
	/// </summary>
	internal class DAX2APIClassFactory : IClassFactory
	{
		private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
		private const int E_NOINTERFACE = unchecked((int)0x80004002);
		private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

		public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			if (pUnkOuter != IntPtr.Zero)
				return CLASS_E_NOAGGREGATION;

			// IUnknown is not among the managed interfaces, so it is accepted separately below. If
			// two interfaces share a GUID, the last one wins.
			Type asked = null;
			foreach (Type itf in typeof(GalviVia).GetInterfaces())
				if (itf.GUID == riid)
					asked = itf;
			if (asked == null && riid != IID_IUnknown)
				return E_NOINTERFACE;

			GalviVia obj = new GalviVia();
			// Both Marshal calls return a pointer that has been AddRef'd, and the caller owns that
			// reference.
			ppvObject = asked != null ? Marshal.GetComInterfaceForObject(obj, asked) : Marshal.GetIUnknownForObject(obj);
			return 0;
		}

		/// <summary>
		/// Keeps no lock count and always succeeds.
		/// </summary>
		public int LockServer(bool fLock)
		{
			return 0;
		}
	}
}
