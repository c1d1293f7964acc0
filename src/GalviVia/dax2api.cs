using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace GalviVia
{
	/// <summary>
	/// Hidden from COM so this holder stays a managed-only type and is not exposed through the COM
	/// type library even if the assembly is COM-visible.
	/// </summary>
	[ComVisible(false)]
	public class APOInfo
    {
		public int id;					// endpoint controller device id.
		public string notifyEventName;	// the event name the API should fire when the endpoint settings change
		public int endpointId;			// the id of the endpoint which should be toggled on and off by the API.
    }

	/// <summary>
	/// Also hidden from COM; gain and excitation arrays are plain fields, so callers share the same
	/// array instances unless they copy them.
	/// </summary>
	[ComVisible(false)]
	public class VisualizationInfo
    {
		public int endpoint;			// the id of the endpoint to fetch the visualization info for
		public float[] gain;			// gain information
		public float[] excitation;		// excitation information
    }

	/// <summary>
	/// Each value is the DEVICEMODE row id of that mode; INVALID is stored as no mode.
	/// </summary>
	public enum DeviceMode
	{
		INVALID = -1,
		LAPTOP = 0,
		VERTICAL = 1,
		FLAT = 2,
		TABLET = 3,
	}

	[ComVisible(false)]
	public class PeripheralData
	{
		public string brand;
		public string model;
		public byte[] deviceBitmap;
	}
}
