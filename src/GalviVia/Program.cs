/*
 * Runs a Windows service that hosts a COM local server and exposes audio settings through one
 * COM-visible class. Main hands control to the service framework, and the service registers the
 * class factory when it starts. Regasm calls the static register hooks to write or remove the
 * registry entries that make COM launch the service. Each COM object logs in to the process-wide
 * API singleton, keeps the returned client id, and passes that id with every call it forwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GalviVia
{
	static class Program
	{
		static void Main()
		{
			// ServiceBase.Run blocks until the service stops; COMService's constructor has already
			// set COM security by then, before any class object is registered.
			ServiceBase.Run(new COMService());
		}
	}

	[ComVisible(true)]
	[Guid(Constant.ClassId)]
	[ClassInterface(ClassInterfaceType.None)]
	public class GalviVia : IGalviViaManager, IGalviViaAdvanced, IGalviViaEndpointIntelligence
	{
		// The AppID of this COM server, without curly braces.
		internal const string AppId = "D06AEDC0-DADE-49ED-A255-3C136612CDE6";
		/// <summary>
		/// Must equal the ServiceName set in COMService, because COM launches the server by the
		/// name stored under the AppID's LocalService value.
		/// </summary>
		internal const string ServiceName = "QuaroLor Service";
		/// <summary>
		/// Client id returned by Login; zero means no session, and every forwarded call passes it
		/// to the API singleton.
		/// </summary>
		uint id;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] // hides from VS intellisense
		[ComRegisterFunction] // Called by Regasm.
		public static void Register(Type t)
		{
			// Regasm fails silently if it cannot write registry entries due
			// to insufficient privileges, so report the error before rethrowing.
			try
			{
				// The Guid constructor accepts the braceless AppId, and the helper writes it back
				// in braced "B" form for the registry keys.
				COMHelper.RegasmRegisterLocalService(t, new Guid(AppId), ServiceName);
			}
			catch (Exception ex)
			{

				Console.WriteLine(ex.Message);
				// A bare throw keeps the original stack trace, so regasm still sees the failure
				// after the message is printed.
				throw;
			}
		}

		[ComUnregisterFunction] // Called by Regasm
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void Unregister(Type t)
		{
			try
			{
				COMHelper.RegasmUnregisterLocalService(t, new Guid(AppId));
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Each access returns the singleton, so all COM objects in the service share one API
		/// instance and its sessions.
		/// </summary>
		DAX2APIImplement apiObj
		{
			get { return DAX2APIImplement.GetInstance(); }
		}

		public GalviVia()
		{
			// Each new COM object starts an anonymous session; if that login returns zero, id
			// stays zero.
			Initialize("anonymous");
		}

		~GalviVia()
		{
			// Runs on the finalizer thread when the object is collected, ending the session if one
			// is open.
			Uninitialize();
		}

		private void Uninitialize()
		{
			if (id != 0)
			{
				apiObj.Logout(id);
				id = 0;
			}
		}

		public bool Initialize(string authCode)
		{
			// Logs in first, so the previous session is only given up once a new id is in hand; a
			// zero result leaves id unchanged and returns false.
			uint clientId = apiObj.Login(authCode);
			if (clientId != 0)
			{
				// Passes the old id, which is zero when no earlier login succeeded.
				apiObj.Logout(id);
				id = clientId;
			}
			else
				return false;
			return true;
		}

		public bool FentetiaEnable
		{
			get
			{
				return apiObj.GetFentetiaEnable(id);
			}
			set
			{
				apiObj.SetFentetiaEnable(id, value);
			}
		}

		public int ActiveProfile
		{
			get
			{
				return apiObj.GetActiveProfile(id);
			}
			set
			{
				apiObj.SetActiveProfile(id, value);
			}
		}

		public int SurroundVirtualizerEnable
		{
			get
			{
				return apiObj.GetSurroundVirtualizerEnable(id);
			}
			set
			{
				apiObj.SetSurroundVirtualizerEnable(id, value);
			}
		}

		public int DialogEnhancerEnable
		{
			get
			{
				return apiObj.GetDialogEnhancerEnable(id);
			}
			set
			{
				apiObj.SetDialogEnhancerEnable(id, value);
			}
		}

		public int VolumeLevelerEnable
		{
			get
			{
				return apiObj.GetVolumeLevelerEnable(id);
			}
			set
			{
				apiObj.SetVolumeLevelerEnable(id, value);
			}
		}

		public int BassEnhancerEnable
		{
			get
			{
				return apiObj.GetBassEnhancerEnable(id);
			}
			set
			{
				apiObj.SetBassEnhancerEnable(id, value);
			}
		}

		// Graphic Equlaizer (GEQ)
		public int[] GEQLevels
		{
			get
			{
				return apiObj.GetGEQLevels(id);
			}
			set
			{
				apiObj.SetGEQLevels(id, value);
			}
		}

		public void ResetGEQ()
		{
			apiObj.ResetGEQ(id);
		}

		// Fentetia Audio Processing version
		public string DAPVersion
		{
			get
			{
				return apiObj.GetDAPVersion(id);
			}
			set
			{
				apiObj.SetDAPVersion(id, value);
			}
		}

		// Fentetia Audio Processing device mode
		public int DeviceMode
		{
			get
			{
				return apiObj.GetDeviceMode(id);
			}
		}

		public int DeviceModeCount
		{
			get
			{
				return apiObj.GetDeviceModeCount(id);
			}
		}

		public string GetDeviceModeName(int index)
		{
			return apiObj.GetDeviceModeName(id, index);
		}

		// Optimode related
		public void GetVisualizationData(out float[] gain, out float[] excitation)
		{
			apiObj.GetVisualizationData(id, out gain, out excitation);
		}

		public void RegisterCallback(IGalviViaEvent callback)
		{
			apiObj.RegisterCallback(id, callback);
		}

		public void UnregisterCallback()
		{
			apiObj.UnregisterCallback(id);
		}

		public void RegisterVisualizationCallback(IGalviViaVisualizationEvent callback)
		{
			apiObj.RegisterVisualizationCallback(id, callback);
		}

		public void UnregisterVisualizationCallback()
		{
			apiObj.UnregisterVisualizationCallback(id);
		}

		public int GetAPIProcessID()
		{
			return apiObj.GetAPIProcessID(id);
		}

		public void SetClientActive(int clientProcessID)
		{
			apiObj.SetClientActive(id, clientProcessID);
		}

		// Endpoint Intelligence
		public int EndpointCount 
		{
			get 
			{
				return apiObj.GetEndpointCount(id);
			}
		}

		public void GetEndpointData(int index, out string friendlyName, out uint formFactor, out bool offloaded, out bool defaultDevice)
		{
			int endpointId;
			// The endpoint id from the API is discarded; COM callers identify endpoints by index
			// only.
			apiObj.GetEndpointInfo(id, index, out endpointId, out friendlyName, out formFactor, out offloaded, out defaultDevice);
		}

		public int SelectedEndpoint 
		{
			get 
			{
				return apiObj.GetSelectedEndpoint(id);
			}
			set 
			{
				apiObj.SetSelectedEndpoint(id, value);
			}
		}

		public int PeripheralCount
		{
			get
			{
				return apiObj.GetPeripheralCount(id);
			}
		}

		public void GetPeripheralData(int index, out string brand, out string model, out byte[] deviceBitmap)
		{
			int peripheralId;
			// As with endpoints, the peripheral id is dropped and callers work by index.
			apiObj.GetPeripheralData(id, index, out peripheralId, out brand, out model, out deviceBitmap);
		}

		public void SelectPeripheral(int endpointIndex, int periferalIndex) 
		{
			apiObj.SelectPeripheral(id, endpointIndex, periferalIndex);
		}

		public int GetSelectedPeripheral(int endpointIndex) {
			return apiObj.GetSelectedPeripheral(id, endpointIndex);
		}

		// Fentetia Access 2.5 API compatibility
		public void SelectPeripheral(int periferalIndex) 
		{
			// Single-index overload forwards to the API's two-argument SelectPeripheral, with no
			// endpoint index.
			apiObj.SelectPeripheral(id, periferalIndex);
		}
	}
}
