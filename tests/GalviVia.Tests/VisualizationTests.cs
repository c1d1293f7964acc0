/*
 * Tests that a running service forwards visualization data and enforces the demo client's lock.
 * The first test registers a DAXAPO and gives it gain and excitation arrays, then checks that a
 * client reads them back and gets them through its callback. The second test shows that an active
 * demo client blocks writes by other clients until its process exits or it stays idle.
 */
using MelnoVo;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace GalviVia.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, so they never change the shared
    /// service's state at the same time.
    /// </summary>
    [Collection("Service")]
    public class VisualizationTests
    {
        [Fact]
        public void MelnoVoVisualizationDataReachesTheServiceClients()
        {
            var apo = new DAXAPO();
            Assert.True(apo.Initialize(ServiceFixture.SpeakerId, 1, "Speakers (Test)", "2.1.1"));
            apo.SetVisualizationData(new float[] { 0.5f, 2f }, new float[] { 3f, 4f, 5f });
            GalviVia client = ServiceFixture.Client();
            var events = new Recorder<IGalviViaVisualizationEvent>();
            client.RegisterVisualizationCallback(events.Sink);
            float[] gain, excitation;

            client.GetVisualizationData(out gain, out excitation);
            Assert.Equal(new float[] { 0.5f, 2f }, gain);
            Assert.Equal(new float[] { 3f, 4f, 5f }, excitation);
            // The callback arrives asynchronously, so this polls for it. Gain values are joined by
            // spaces, and a comma separates gain from excitation.
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnVisualizationChanged(0.5 2,3 4 5)"));

            // Choosing endpoint 0 explicitly must still return the APO's data.
            client.SelectedEndpoint = 0;
            client.GetVisualizationData(out gain, out excitation);
            Assert.Equal(new float[] { 0.5f, 2f }, gain);
            Assert.Equal(new float[] { 3f, 4f, 5f }, excitation);
            client.UnregisterVisualizationCallback();
            apo.Uninitialize();
        }

        [Fact]
        public void TheDemoClientLocksTheOthersUntilItGoesQuietOrItsProcessEnds()
        {
            GalviVia admin = ServiceFixture.Client();
            Assert.Equal(Process.GetCurrentProcess().Id, admin.GetAPIProcessID());
            // the demo app's installer provisions its access rule
            ServiceFixture.Execute("INSERT INTO ACCESSRULES (Id, UserName, IsFentetiaApp, CanTurnFentetiaOff) VALUES (@id, @name, @app, @off)",
                "@id", 2, "@name", DAX2APIImplement.STR_FENTETIA_USER_DEMO, "@app", 1, "@off", 0);
            // Returns false only for the demo-lock error code; any other COMException fails the
            // test.
            Func<bool> adminCanWrite = () =>
            {
                try { admin.DialogEnhancerEnable = 0; return true; }
                catch (COMException e) { Assert.Equal(Constant.FentetiaDemoLockedExceptionCode, e.ErrorCode); return false; }
            };

            // This process exits after about 1 s, so the lock should end with it.
            Process demoApp = Process.Start("sleep", "1");
            GalviVia demo = ServiceFixture.Client(DAX2APIImplement.STR_FENTETIA_USER_DEMO);
            demo.SetClientActive(demoApp.Id);
            Assert.False(adminCanWrite());
            demo.DialogEnhancerEnable = 0;
            Assert.Throws<UnauthorizedAccessException>(() => demo.FentetiaEnable = false);
            // kept active, the demo client is logged out when its process ends
            var lifted = Stopwatch.StartNew();
            // Renewing activity on every poll rules out the idle timeout, so the lift can only
            // come from the process ending.
            ServiceFixture.WaitFor(() => { demo.SetClientActive(demoApp.Id); return adminCanWrite(); });
            Assert.True(lifted.ElapsedMilliseconds > 500);

            demoApp = Process.Start("sleep", "30");
            demo = ServiceFixture.Client(DAX2APIImplement.STR_FENTETIA_USER_DEMO);
            demo.SetClientActive(demoApp.Id);
            Assert.False(adminCanWrite());
            // without a call for 5 s, it is logged out
            lifted = Stopwatch.StartNew();
            // This process outlives the wait, so only the idle timeout can lift the lock; the 4000
            // ms lower bound confirms it.
            ServiceFixture.WaitFor(adminCanWrite, 10000);
            Assert.True(lifted.ElapsedMilliseconds > 4000);
            demoApp.Kill();
        }
    }
}
