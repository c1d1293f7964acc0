// Stand-in for the machine's audio devices: reads the device list file named by the environment
// variable GALVIVIA_DEVICES. One render device per line, fields separated by ';':
//   id GUID in braces; form factor; channel count; state (DEVICE_STATE_*); default 1/0;
//   DSP 1/0; version string (empty for no processing); friendly name (rest of the line).
// Blank lines are skipped. A missing file means no devices.
using System;
using System.Collections.Generic;
using System.IO;

namespace GalviVia
{
    internal class AudioDevice
    {
        public string Id;
        public uint FormFactor;
        public ushort Channels;
        public DeviceState State;
        public bool IsDefault;
        public bool Dsp;
        public string Version;
        public string FriendlyName;

        // The device as it is after leaving the list.
        public AudioDevice Gone()
        {
            AudioDevice device = (AudioDevice)MemberwiseClone();
            device.State = DeviceState.DEVICE_STATE_NOTPRESENT;
            device.IsDefault = false;
            return device;
        }
    }

    internal static class AudioDeviceList
    {
        // Every device this process has seen in the file, so a device that left it is still known.
        private static readonly Dictionary<string, AudioDevice> known = new Dictionary<string, AudioDevice>(StringComparer.OrdinalIgnoreCase);

        public static string ReadText()
        {
            string path = Environment.GetEnvironmentVariable("GALVIVIA_DEVICES");
            if (path == null || !File.Exists(path))
            {
                return "";
            }
            return File.ReadAllText(path);
        }

        public static List<AudioDevice> Read()
        {
            return Parse(ReadText());
        }

        public static List<AudioDevice> Parse(string text)
        {
            List<AudioDevice> devices = new List<AudioDevice>();
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split(new char[] { ';' }, 8);
                if (fields.Length < 8)
                {
                    throw new FormatException("Device line needs 8 fields: " + line);
                }
                AudioDevice device = new AudioDevice();
                device.Id = fields[0];
                device.FormFactor = uint.Parse(fields[1]);
                device.Channels = ushort.Parse(fields[2]);
                device.State = (DeviceState)int.Parse(fields[3]);
                device.IsDefault = fields[4] == "1";
                device.Dsp = fields[5] == "1";
                device.Version = fields[6];
                device.FriendlyName = fields[7];
                devices.Add(device);
            }
            lock (known)
            {
                foreach (AudioDevice device in devices)
                {
                    known[device.Id] = device;
                }
            }
            return devices;
        }

        // The listed device with this id, or a device that has left the list as NOTPRESENT, or null.
        public static AudioDevice Find(string id)
        {
            foreach (AudioDevice device in Read())
            {
                if (string.Equals(device.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return device;
                }
            }
            AudioDevice gone;
            lock (known)
            {
                if (!known.TryGetValue(id, out gone))
                {
                    return null;
                }
            }
            return gone.Gone();
        }

        // The default render device (the same for every role): the first active device marked default.
        public static AudioDevice Default(List<AudioDevice> devices)
        {
            foreach (AudioDevice device in devices)
            {
                if (device.IsDefault && device.State == DeviceState.DEVICE_STATE_ACTIVE)
                {
                    return device;
                }
            }
            return null;
        }
    }
}
