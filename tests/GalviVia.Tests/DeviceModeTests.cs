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
            File.WriteAllText(ServiceFixture.GSensor, "2\n");
            Assert.Equal((int)DeviceMode.LAPTOP, client.DeviceMode);
            Assert.Equal("Laptop", client.GetDeviceModeName(client.DeviceMode));

            File.WriteAllText(ServiceFixture.GSensor, "1\n");
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnDeviceModeChanged(" + (int)DeviceMode.TABLET + ")"));
            Assert.Equal((int)DeviceMode.TABLET, client.DeviceMode);

            File.Delete(ServiceFixture.GSensor);
            Assert.Equal((int)DeviceMode.INVALID, client.DeviceMode);
            File.WriteAllText(ServiceFixture.GSensor, "2\n");
        }
    }
}
