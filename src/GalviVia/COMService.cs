using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace GalviVia
{
	/// <summary>
	/// Hosts the COM class factory inside a Windows service, so clients reach the API out of
	/// process.
	/// </summary>
	public class COMService : ServiceBase
	{
		private int _cookie;
		private System.ComponentModel.IContainer components;

		public COMService()
		{
			InitializeComponent();

			// Initialize security: only local calls from authenticated users and SYSTEM, each one authenticated.
			IntPtr secDesc = IntPtr.Zero;
			// Security is set in the constructor so it is in place before OnStart registers the
			// class object; on other platforms a null descriptor is passed.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				secDesc = NativeMethods.AbsoluteSecurityDescriptor("O:SYG:SYD:(A;;0x3;;;AU)(A;;0x3;;;SY)");
			int hr = NativeMethods.CoInitializeSecurity(
				secDesc,
				-1,
				IntPtr.Zero,
				IntPtr.Zero,
				RPC_C_AUTHN_LEVEL.PKT_PRIVACY,
				RPC_C_IMP_LEVEL.IDENTIFY,
				IntPtr.Zero,
				EOLE_AUTHENTICATION_CAPABILITIES.NONE,
				IntPtr.Zero);

			if (hr != 0)
			{
				throw new ApplicationException("CoIntializeSecurity failed w/err 0x" + hr.ToString("X"));
			}
		}

		protected override void OnStart(string[] args)
		{
			//START API server
			DAX2APIImplement.GetInstance();

			//Register COM server with SCM that the service is ready to take requests
			Guid clsid = new Guid(Constant.ClassId);
			// MULTIPLEUSE lets one factory serve every activation; the cookie is kept so OnStop
			// can revoke it.
			int res = NativeMethods.CoRegisterClassObject(ref clsid, new DAX2APIClassFactory(), CLSCTX.LOCAL_SERVER, REGCLS.MULTIPLEUSE, out _cookie);

			if (res != 0)
			{
				throw new ApplicationException("CoRegisterClassObject failed w/err 0x" + res.ToString("X"));
			}
		}

		/// <summary>
		/// Revoking first stops new activations while the UI processes are killed and the API
		/// instance is disposed.
		/// </summary>
		protected override void OnStop()
		{
			// Revoke the class registration
			if (_cookie != 0)
				NativeMethods.CoRevokeClassObject(_cookie);

			// This will kill any open ControlPanel and TrayIcon as well.
			Process[] controlPanelProc = Process.GetProcessesByName("GalviVia2DesktopUI");
			foreach (Process pro in controlPanelProc)
			{
				pro.Kill();
			}

			{
				// Check for and kill any DAX2TrayIcon Process
				Process[] trayIconProc = Process.GetProcessesByName("GalviVia2TrayIcon");
				foreach (Process pro in trayIconProc)
				{
					pro.Kill();
				}
				DAX2APIImplement.GetInstance().Dispose();
				GC.Collect();
			}

		}

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "QuaroLor Service";
        }
    }
}
