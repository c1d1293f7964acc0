// Stand-in for the Windows audio endpoint API's device enumerator (MMDeviceEnumerator) and the
// devices, collections and property stores it hands out, over the device list file (see
// AudioDeviceList.cs). While a notification client is registered the file is polled, and its
// changes are reported as device state and default device changes.
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalviVia
{
    /// <summary>
    /// Unlike Windows, every device is read from the list file and treated as a render device.
    /// Changes are found by polling while a client is registered, and a device object keeps the
    /// values it was created with.
    /// </summary>
    public class DeviceEnumeration : IDeviceEnumeration
    {
        internal const int S_OK = 0;
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_NOTFOUND = unchecked((int)0x80070490);

        private const int PollInterval = 100; // ms

        private readonly List<INotificationClient> clients = new List<INotificationClient>();
        private ManualResetEvent stopWatching;

        /// <summary>
        /// eAll gives only the listed render devices, and eCapture gives an empty collection.
        /// stateMask is not checked for valid bits.
        /// </summary>
        public int EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask, out IMMDeviceCollection devices)
        {
            List<IMMDevice> found = new List<IMMDevice>();
            // Every listed device is a render device.
            if (dataFlow != DataFlow.eCapture)
            {
                foreach (AudioDevice device in AudioDeviceList.Read())
                {
                    if ((device.State & stateMask) != 0)
                    {
                        found.Add(new Device(device));
                    }
                }
            }
            devices = new DeviceCollection(found);
            return S_OK;
        }

        /// <summary>
        /// role is ignored. Windows can have a different default device for each role.
        /// </summary>
        public int GetDefaultAudioEndpoint(DataFlow dataFlow, Role role, out IMMDevice device)
        {
            device = null;
            if (dataFlow != DataFlow.eRender)
            {
                return E_NOTFOUND;
            }
            AudioDevice found = AudioDeviceList.Default(AudioDeviceList.Read());
            if (found == null)
            {
                return E_NOTFOUND;
            }
            device = new Device(found);
            return S_OK;
        }

        public int GetDevice(string id, out IMMDevice device)
        {
            device = null;
            AudioDevice found = AudioDeviceList.Find(id);
            if (found == null)
            {
                return E_NOTFOUND;
            }
            device = new Device(found);
            return S_OK;
        }

        public int RegisterEndpointNotificationCallback(INotificationClient client)
        {
            lock (clients)
            {
                clients.Add(client);
                if (stopWatching == null)
                {
                    // The file as it is now is what later changes are compared against.
                    string text = AudioDeviceList.ReadText();
                    List<AudioDevice> devices = AudioDeviceList.Parse(text);
                    ManualResetEvent stop = new ManualResetEvent(false);
                    Thread watcher = new Thread(() => Watch(stop, text, devices));
                    watcher.IsBackground = true;
                    watcher.Name = "CoreAudio device watcher";
                    watcher.Start();
                    stopWatching = stop;
                }
            }
            return S_OK;
        }

        public int UnregisterEndpointNotificationCallback(INotificationClient client)
        {
            lock (clients)
            {
                clients.Remove(client);
                if (clients.Count == 0 && stopWatching != null)
                {
                    stopWatching.Set();
                    stopWatching = null;
                }
            }
            return S_OK;
        }

        private void Watch(ManualResetEvent stop, string text, List<AudioDevice> devices)
        {
            while (!stop.WaitOne(PollInterval))
            {
                string newText;
                List<AudioDevice> newDevices;
                try
                {
                    newText = AudioDeviceList.ReadText();
                    if (newText == text)
                    {
                        continue;
                    }
                    newDevices = AudioDeviceList.Parse(newText);
                }
                catch (Exception)
                {
                    // A file caught half written: look again on the next poll.
                    continue;
                }
                Notify(devices, newDevices);
                text = newText;
                devices = newDevices;
            }
            stop.Close();
        }

        /// <summary>
        /// Only state and default device changes are reported. Added or removed lines come through
        /// as OnDeviceStateChanged to or from NOTPRESENT, and a changed name, form factor or
        /// version sends nothing. Windows also calls OnDeviceAdded, OnDeviceRemoved and
        /// OnPropertyValueChanged.
        /// </summary>
        private void Notify(List<AudioDevice> before, List<AudioDevice> after)
        {
            INotificationClient[] targets;
            lock (clients)
            {
                targets = clients.ToArray();
            }

            // A device missing from a list counts as NOTPRESENT there.
            Dictionary<string, DeviceState> oldStates = new Dictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
            List<string> ids = new List<string>();
            foreach (AudioDevice device in before)
            {
                oldStates[device.Id] = device.State;
                ids.Add(device.Id);
            }
            Dictionary<string, DeviceState> newStates = new Dictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase);
            foreach (AudioDevice device in after)
            {
                newStates[device.Id] = device.State;
                if (!oldStates.ContainsKey(device.Id))
                {
                    ids.Add(device.Id);
                }
            }
            foreach (string id in ids)
            {
                DeviceState oldState;
                DeviceState newState;
                if (!oldStates.TryGetValue(id, out oldState))
                {
                    oldState = DeviceState.DEVICE_STATE_NOTPRESENT;
                }
                if (!newStates.TryGetValue(id, out newState))
                {
                    newState = DeviceState.DEVICE_STATE_NOTPRESENT;
                }
                if (oldState != newState)
                {
                    foreach (INotificationClient client in targets)
                    {
                        try
                        {
                            client.OnDeviceStateChanged(id, newState);
                        }
                        catch (Exception)
                        {
                            // COM would turn the exception into an HRESULT the caller ignores.
                        }
                    }
                }
            }

            // One default device serves all three roles, so they change together.
            AudioDevice oldDefault = AudioDeviceList.Default(before);
            AudioDevice newDefault = AudioDeviceList.Default(after);
            string oldId = oldDefault == null ? null : oldDefault.Id;
            string newId = newDefault == null ? null : newDefault.Id;
            if (!string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
            {
                foreach (Role role in new Role[] { Role.eConsole, Role.eMultimedia, Role.eCommunications })
                {
                    foreach (INotificationClient client in targets)
                    {
                        try
                        {
                            client.OnDefaultDeviceChanged(DataFlow.eRender, role, newId);
                        }
                        catch (Exception)
                        {
                            // COM would turn the exception into an HRESULT the caller ignores.
                        }
                    }
                }
            }
        }
    }

    internal class DeviceCollection : IMMDeviceCollection
    {
        private readonly List<IMMDevice> devices;

        public DeviceCollection(List<IMMDevice> devices)
        {
            this.devices = devices;
        }

        public int GetCount(out int count)
        {
            count = devices.Count;
            return DeviceEnumeration.S_OK;
        }

        public int Item(int index, out IMMDevice device)
        {
            if (index < 0 || index >= devices.Count)
            {
                device = null;
                return DeviceEnumeration.E_INVALIDARG;
            }
            device = devices[index];
            return DeviceEnumeration.S_OK;
        }
    }

    internal class Device : IMMDevice
    {
        private readonly AudioDevice device;

        public Device(AudioDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// stgmAccess is ignored. The store reads the AudioDevice captured when this Device was
        /// made, so later edits to the file don't show up in it.
        /// </summary>
        public int OpenPropertyStore(int stgmAccess, out IPropertyStore properties)
        {
            properties = new PropertyStore(device);
            return DeviceEnumeration.S_OK;
        }
    }

    internal class PropertyStore : IPropertyStore
    {
        private readonly AudioDevice device;

        public PropertyStore(AudioDevice device)
        {
            this.device = device;
        }

        public int GetValue(ref PropertyKey key, out PropVariant value)
        {
            value = new PropVariant();
            value.vt = VARENUM.VT_EMPTY;
            if (Is(key, PropertyKeys.PKEY_AudioEndpoint_GUID))
            {
                value.vt = VARENUM.VT_LPWSTR;
                value.unionValue = device.Id;
            }
            else if (Is(key, PropertyKeys.PKEY_AudioEndpoint_FormFactor))
            {
                value.vt = VARENUM.VT_UI4;
                value.unionValue = device.FormFactor;
            }
            else if (Is(key, PropertyKeys.PKEY_Device_FriendlyName))
            {
                value.vt = VARENUM.VT_LPWSTR;
                value.unionValue = device.FriendlyName;
            }
            else if (Is(key, PropertyKeys.PKEY_AudioEngine_DeviceFormat))
            {
                value.vt = VARENUM.VT_BLOB;
                value.unionValue = DeviceFormat(device.Channels);
            }
            else if (Is(key, PropertyKeys.PKEY_DAX2_EP_DAPV2_Version_String) && device.Version.Length > 0)
            {
                value.vt = VARENUM.VT_LPWSTR;
                value.unionValue = device.Version;
            }
            // Any other key, the jack subtype among them, is empty.
            return DeviceEnumeration.S_OK;
        }

        private static bool Is(PropertyKey a, PropertyKey b)
        {
            return a.fmtid == b.fmtid && a.pid == b.pid;
        }

        // A WAVEFORMATEX for 16-bit PCM at 48000 Hz with the given channel count.
        private static Blob DeviceFormat(ushort channels)
        {
            ushort blockAlign = (ushort)(channels * 2);
            byte[] data = new byte[18];
            BitConverter.GetBytes((ushort)1).CopyTo(data, 0);         // wFormatTag: WAVE_FORMAT_PCM
            BitConverter.GetBytes(channels).CopyTo(data, 2);          // nChannels
            BitConverter.GetBytes((uint)48000).CopyTo(data, 4);       // nSamplesPerSec
            BitConverter.GetBytes((uint)(48000 * blockAlign)).CopyTo(data, 8); // nAvgBytesPerSec
            BitConverter.GetBytes(blockAlign).CopyTo(data, 12);       // nBlockAlign
            BitConverter.GetBytes((ushort)16).CopyTo(data, 14);       // wBitsPerSample
            BitConverter.GetBytes((ushort)0).CopyTo(data, 16);        // cbSize
            Blob blob = new Blob();
            blob.Data = data;
            return blob;
        }
    }
}
