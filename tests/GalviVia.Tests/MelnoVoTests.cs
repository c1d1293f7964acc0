/*
 * Drives the MelnoVo side through DAXAPO: Initialize must add the device and an APOLIST slot to
 * the service's database and Uninitialize remove the slot, changes made through a client must
 * reach the registered IDAXAPOEvents callback, and they must be written to the log that
 * LogConfig.txt names.
 */
using MelnoVo;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class MelnoVoTests
    {
        [Fact]
        public void InitializeRegistersTheDeviceAndASlotThatUninitializeRemoves()
        {
            // A new id, so Initialize must add a DEVICEDATA row; form factor 3 is expected to give
            // the Headphone tuning.
            string deviceId = Guid.NewGuid().ToString("B").ToUpper();
            GalviVia client = ServiceFixture.Client();
            client.BassEnhancerEnable = 0;
            var apo = new DAXAPO();
            Assert.True(apo.Initialize(deviceId, 3, "Headphones (Test)", "2.1.1"));
            Assert.True(ServiceFixture.Exists("SELECT id FROM DEVICEDATA WHERE id = @id AND tuning_name = @tuning", "@id", deviceId, "@tuning", "Headphone"));
            Assert.True(ServiceFixture.Exists("SELECT Id FROM APOLIST WHERE Endpoint = @endpoint", "@endpoint", 1));
            var events = new Recorder<IDAXAPOEvents>();
            apo.RegisterCallback(events.Sink);

            apo.Uninitialize();
            Assert.False(ServiceFixture.Exists("SELECT Id FROM APOLIST"));
            client.BassEnhancerEnable = 1;
            // An absent call cannot be waited for, so the test sleeps before checking that nothing
            // reached the removed slot.
            Thread.Sleep(300);
            Assert.Empty(events.Calls);
            client.BassEnhancerEnable = 0;
        }

        [Fact]
        public void AServiceChangeReachesTheCallbackWithAllAndWithTheDeviceSelected()
        {
            GalviVia client = ServiceFixture.Client();
            client.BassEnhancerEnable = 0;
            var apo = new DAXAPO();
            Assert.True(apo.Initialize(ServiceFixture.SpeakerId, 1, "Speakers (Test)", "2.1.1"));
            var events = new Recorder<IDAXAPOEvents>();
            apo.RegisterCallback(events.Sink);

            client.BassEnhancerEnable = 1;
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnChangeBassEnhancerEnable(1)"));
            // Once endpoint 0, the speaker this APO was initialized for, is selected, the change
            // must still arrive and the APO's own property must show it.
            client.SelectedEndpoint = 0;
            client.BassEnhancerEnable = 0;
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnChangeBassEnhancerEnable(0)"));
            Assert.Equal(0, apo.BassEnhancerEnable);
            apo.Uninitialize();
        }

        [Fact]
        public void ChangesAreLoggedToTheFileThatLogConfigNames()
        {
            GalviVia client = ServiceFixture.Client();
            client.VolumeLevelerEnable = 0;
            var apo = new DAXAPO();
            Assert.True(apo.Initialize(ServiceFixture.SpeakerId, 1, "Speakers (Test)", "2.1.1"));
            apo.RegisterCallback(new Recorder<IDAXAPOEvents>().Sink);

            client.VolumeLevelerEnable = 1;
            // The test waits for a line ending in the setting's name and new value, in the form "#
            // VolumeLevelerEnableLowLevel # 1".
            ServiceFixture.WaitFor(() => File.Exists(ServiceFixture.MelnoVoLog)
                && File.ReadAllLines(ServiceFixture.MelnoVoLog).Any(line => line.EndsWith("# VolumeLevelerEnableLowLevel # 1")));
            apo.Uninitialize();
            client.VolumeLevelerEnable = 0;
        }
    }
}
