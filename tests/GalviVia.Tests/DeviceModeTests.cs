/*
 * Rewrites the file the g-sensor stub reads and checks that the client's DeviceMode, its
 * OnDeviceModeChanged callback and the internal speaker's tuning follow the number written; each
 * test writes 2 again at its end, the laptop mode the fixture starts in.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class DeviceModeTests
    {
        [Fact]
        public void DeviceModeFollowsTheGSensor()
        {
            GalviVia client = ServiceFixture.Client();
            var events = new Recorder<IGalviViaEvent>();
            client.RegisterCallback(events.Sink);
            // DeviceMode is asserted without waiting, so it must be read from the sensor on each
            // get.
            File.WriteAllText(ServiceFixture.GSensor, "2\n");
            Assert.Equal((int)DeviceMode.LAPTOP, client.DeviceMode);
            Assert.Equal("Laptop", client.GetDeviceModeName(client.DeviceMode));

            File.WriteAllText(ServiceFixture.GSensor, "1\n");
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnDeviceModeChanged(" + (int)DeviceMode.TABLET + ")"));
            Assert.Equal((int)DeviceMode.TABLET, client.DeviceMode);

            // With no file the stub gives no reading and GetUsageMode throws, which the client
            // must show as INVALID.
            File.Delete(ServiceFixture.GSensor);
            Assert.Equal((int)DeviceMode.INVALID, client.DeviceMode);
            File.WriteAllText(ServiceFixture.GSensor, "2\n");
        }

        [Fact]
        public void TheInternalSpeakerUsesTheTuningOfTheDeviceMode()
        {
            GalviVia client = ServiceFixture.Client();
            ServiceFixture.Execute("UPDATE TUNINGDATALIST SET Device_id = 'internal_speaker'");
            // the speaker's tuning turns the bass enhancer off when the device stands
            ServiceFixture.Execute("UPDATE TUNINGDATA SET intermediate_tuning_bass_enhancer_enable = 0 WHERE name = 'Speaker' AND operating_mode = 'Stand'");
            client.BassEnhancerEnable = 1;
            Assert.Equal(1, client.BassEnhancerEnable);

            // 4 must select the Stand row, the only one changed above, so the switch drops to 0.
            File.WriteAllText(ServiceFixture.GSensor, "4\n");
            ServiceFixture.WaitFor(() => client.BassEnhancerEnable == 0);
            File.WriteAllText(ServiceFixture.GSensor, "2\n");
            ServiceFixture.WaitFor(() => client.BassEnhancerEnable == 1);
            client.BassEnhancerEnable = 0;
        }
    }
}
