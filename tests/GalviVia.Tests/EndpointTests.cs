/*
 * Checks the endpoint list that the service builds from the fixture's devices file, the events
 * raised when SetDevices rewrites that file, and that settings of an offloaded endpoint reach the
 * DSP module read through HiFiDAX2API.
 */
using HiFiDAX2APILib;
using System.Linq;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class EndpointTests
    {
        [Fact]
        public void EndpointsAreListedSelectedAndWatched()
        {
            GalviVia client = ServiceFixture.Client();
            var events = new Recorder<IGalviViaEvent>();
            client.RegisterCallback(events.Sink);

            Assert.Equal(1, client.EndpointCount);
            string name;
            uint formFactor;
            bool offloaded, isDefault;
            client.GetEndpointData(0, out name, out formFactor, out offloaded, out isDefault);
            Assert.Equal("Speakers (Test)", name);
            Assert.Equal(1u, formFactor);
            Assert.True(isDefault);

            client.SelectedEndpoint = 0;
            Assert.Equal(0, client.SelectedEndpoint);
            // -1 is accepted and kept, as well as a real index.
            client.SelectedEndpoint = -1;
            Assert.Equal(-1, client.SelectedEndpoint);

            // With the third number of the line changed from 1 to 8 the speaker must leave the
            // list, raising OnActiveEndpointChanged(0,False); restoring the line must bring it
            // back with True.
            ServiceFixture.SetDevices(ServiceFixture.Speaker.Replace(";1;2;1;1;", ";1;2;8;1;"));
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnActiveEndpointChanged(0,False)"));
            Assert.Equal(0, client.EndpointCount);
            ServiceFixture.SetDevices(ServiceFixture.Speaker);
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnActiveEndpointChanged(0,True)"));
            Assert.Equal(1, client.EndpointCount);

            // Clearing the speaker's fourth number and adding a headphone line with 1 there must
            // move the default; only the event's name is checked, not its arguments.
            ServiceFixture.SetDevices(ServiceFixture.Speaker.Replace(";1;2;1;1;", ";1;2;1;0;"), "{0B5C2D0E-7A41-4F6A-9D1B-3C2E4F5A6B70};3;2;1;1;0;2.1.1;Headphones (Test)");
            ServiceFixture.WaitFor(() => events.Calls.Any(c => c.StartsWith("OnDefaultEndpointChanged(")));
            ServiceFixture.SetDevices(ServiceFixture.Speaker);
        }

        [Fact]
        public void SettingsArePushedToTheDspModuleOfAnOffloadedEndpoint()
        {
            GalviVia client = ServiceFixture.Client();
            string name;
            uint formFactor;
            bool offloaded, isDefault;
            client.GetEndpointData(0, out name, out formFactor, out offloaded, out isDefault);
            Assert.True(offloaded);

            IHiFiDAX2API module = new HiFiDAX2API();
            module.SelectModule(0);
            int value;
            client.ActiveProfile = 0;
            client.BassEnhancerEnable = 1;
            module.GetBassEnhancerEnable(out value);
            Assert.Equal(1, value);

            client.SurroundVirtualizerEnable = 1;
            // Worked values: with the surround virtualizer on, the module's output mode must read
            // 7, and with it off, 1.
            module.GetOutputMode(out value);
            Assert.Equal(7, value);
            client.SurroundVirtualizerEnable = 0;
            module.GetOutputMode(out value);
            Assert.Equal(1, value);
            client.BassEnhancerEnable = 0;
        }
    }
}
