// Stand-in for the Windows audio endpoint API's (MMDevice API) data types: EDataFlow, ERole,
// DEVICE_STATE_*, VARENUM, PROPERTYKEY and the endpoint property keys, PROPVARIANT, BLOB and
// WAVEFORMATEX, with the Windows values.
using System;

namespace GalviVia
{
    public enum DataFlow
    {
        eRender = 0,
        eCapture = 1,
        eAll = 2
    }

    public enum Role
    {
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    [Flags]
    public enum DeviceState
    {
        DEVICE_STATE_ACTIVE = 1,
        DEVICE_STATE_DISABLED = 2,
        DEVICE_STATE_NOTPRESENT = 4,
        DEVICE_STATE_UNPLUGGED = 8
    }

    public enum VARENUM : ushort
    {
        VT_EMPTY = 0,
        VT_UI4 = 19,
        VT_LPWSTR = 31,
        VT_BLOB = 65
    }

    public struct PropertyKey
    {
        public Guid fmtid;
        public uint pid;

        public PropertyKey(Guid fmtid, uint pid)
        {
            this.fmtid = fmtid;
            this.pid = pid;
        }
    }

    public static class PropertyKeys
    {
        // Not readonly: callers pass them by ref, as to IPropertyStore::GetValue.
        public static PropertyKey PKEY_AudioEndpoint_FormFactor = new PropertyKey(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 0);
        public static PropertyKey PKEY_AudioEndpoint_GUID = new PropertyKey(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 4);
        public static PropertyKey PKEY_AudioEndpoint_JackSubType = new PropertyKey(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"), 8);
        public static PropertyKey PKEY_Device_FriendlyName = new PropertyKey(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), 14);
        public static PropertyKey PKEY_AudioEngine_DeviceFormat = new PropertyKey(new Guid("F19F064D-082C-4E27-BC73-6882A1BB8E4C"), 0);
        // The real key is not public; this value is the stand-in's own.
        public static PropertyKey PKEY_DAX2_EP_DAPV2_Version_String = new PropertyKey(new Guid("197218DC-943F-498F-89FE-D9404E1AB08C"), 1);
    }

    // A PROPVARIANT reduced to its type tag and the managed value it holds (string, uint or Blob).
    public struct PropVariant
    {
        public VARENUM vt;
        public object unionValue;
    }

    public struct Blob
    {
        public byte[] Data;
    }

    public struct WaveFormatEx
    {
        public ushort nChannels;

        // Reads a WAVEFORMATEX held in a blob; nChannels is the ushort at byte 2.
        public static WaveFormatEx FromBlob(Blob blob)
        {
            WaveFormatEx format = new WaveFormatEx();
            format.nChannels = BitConverter.ToUInt16(blob.Data, 2);
            return format;
        }
    }
}
