/*
 * Starts GalviVia.exe as a separate service under mono-service and stops it with kill, and checks
 * that the COM register and unregister functions write and then remove the LocalServer32 and AppID
 * keys.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsUnderMonoServiceWithTheListedDeviceAndStopsOnKill()
        {
            string deviceId = Guid.NewGuid().ToString("B").ToUpper();
            // A devices file of its own with a new id, so the row the test waits for can only come
            // from this process; the other variables are inherited from this one.
            string devices = Path.GetTempFileName();
            File.WriteAllText(devices, deviceId + ";1;2;1;1;0;2.1.1;Service Speakers\n");
            string lockFile = Path.Combine(Path.GetTempPath(), "galvivia-test-service.lock");
            File.Delete(lockFile);
            var start = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + AppDomain.CurrentDomain.BaseDirectory + " GalviVia.exe");
            start.UseShellExecute = false;
            start.EnvironmentVariables["GALVIVIA_DEVICES"] = devices;
            // The launcher exits while the service keeps running; its pid is read from the lock
            // file, deleted above so that only a new one counts.
            Process.Start(start).WaitForExit();

            ServiceFixture.WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "");
            string pid = File.ReadAllText(lockFile).Trim();
            ServiceFixture.WaitFor(() => File.Exists(ServiceFixture.Database) && ServiceFixture.Exists("SELECT id FROM DEVICEDATA WHERE id = @id", "@id", deviceId), 20000);
            // The pause lets a service that fails soon after starting exit before /proc is
            // checked.
            Thread.Sleep(500);
            Assert.True(Directory.Exists("/proc/" + pid));

            Process.Start("kill", pid).WaitForExit();
            ServiceFixture.WaitFor(() => !Directory.Exists("/proc/" + pid), 10000);
        }

        [Fact]
        public void RegisterWritesLocalServerAndAppIdAndUnregisterRemovesThem()
        {
            string clsid = "CLSID\\" + typeof(GalviVia).GUID.ToString("B");
            string appId = new Guid(GalviVia.AppId).ToString("B");
            // regasm's part, before it calls the register function
            Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32").Close();

            GalviVia.Register(typeof(GalviVia));
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
            {
                // Register must replace InprocServer32 with a LocalServer32 pointing at the
                // assembly, and add an AppID whose LocalService is the service name.
                Assert.Null(key.OpenSubKey("InprocServer32"));
                Assert.Equal(typeof(GalviVia).Assembly.Location, key.OpenSubKey("LocalServer32").GetValue(""));
                Assert.Equal(appId, key.GetValue("AppID"));
            }
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("AppID\\" + appId))
                Assert.Equal(GalviVia.ServiceName, key.GetValue("LocalService"));

            GalviVia.Unregister(typeof(GalviVia));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("AppID\\" + appId));
        }
    }
}
