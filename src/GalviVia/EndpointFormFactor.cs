/*
 * Lists endpoint form factors with implicit values from 0 to 13; the final member, valued 14,
 * equals the count of those before it.
 */
using System.Runtime.InteropServices;

namespace GalviVia
{
    [ComVisible(false)]
    public enum EndpointFormFactor
    {
        RemoteNetworkDevice,
        Speakers,
        LineLevel,
        Headphones,
        Microphone,
        Headset,
        Handset,
        UnknownDigitalPassthrough,
        SPDIF,
        DigitalAudioDisplayDevice,
        UnknownFormFactor,
        hdmi,
        usb,
        bluetooth,
        EndpointFormFactor_enum_count,
    }
}
