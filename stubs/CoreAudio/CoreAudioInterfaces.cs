// Stand-in for the Windows audio endpoint API's (MMDevice API) interfaces: IMMDeviceEnumerator,
// IMMDeviceCollection, IMMDevice, IPropertyStore and IMMNotificationClient. Methods that return
// int return an HRESULT.
namespace GalviVia
{
    /// <summary>
    /// The interfaces are trimmed: IMMDevice keeps only OpenPropertyStore, while Windows also has
    /// Activate, GetId and GetState. IPropertyStore keeps only GetValue.
    /// </summary>
    public interface IDeviceEnumeration
    {
        int EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask, out IMMDeviceCollection devices);
        int GetDefaultAudioEndpoint(DataFlow dataFlow, Role role, out IMMDevice device);
        int GetDevice(string id, out IMMDevice device);
        int RegisterEndpointNotificationCallback(INotificationClient client);
        int UnregisterEndpointNotificationCallback(INotificationClient client);
    }

    public interface IMMDeviceCollection
    {
        int GetCount(out int count);
        int Item(int index, out IMMDevice device);
    }

    public interface IMMDevice
    {
        int OpenPropertyStore(int stgmAccess, out IPropertyStore properties);
    }

    public interface IPropertyStore
    {
        int GetValue(ref PropertyKey key, out PropVariant value);
    }

    public interface INotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string deviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string deviceId, PropertyKey key);
    }
}
