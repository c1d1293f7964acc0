// Stand-in for the DSP's control library (HiFiDAX2APILib, a device). Its modules are the devices
// of the current device list marked DSP, in file order (module GUID and device id = the device's
// GUID). Parameter values are kept per module for the whole process, so every instance sees
// what another one set; a value never set reads as 0, an array as null.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalviVia;

namespace HiFiDAX2APILib
{
    public class HiFiDAX2API : IHiFiDAX2API
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        // Module GUID -> parameter name -> value.
        private static readonly Dictionary<Guid, Dictionary<string, object>> values = new Dictionary<Guid, Dictionary<string, object>>();

        private Guid? selected;

        public int GetModuleCount()
        {
            return Modules().Count;
        }

        public void GetModuleInfo(uint moduleId, out Guid moduleGuid, out uint type, out string deviceId, out uint requestedMIPS)
        {
            AudioDevice module = Module((int)moduleId);
            moduleGuid = new Guid(module.Id);
            deviceId = module.Id;
            // The device list carries no module type or processing load.
            type = 0;
            requestedMIPS = 0;
        }

        public void SelectModule(int moduleId)
        {
            selected = new Guid(Module(moduleId).Id);
        }

        public void GetSystemGain(out int value)
        {
            value = Read<int>("SystemGain");
        }

        public void SetSystemGain(int value)
        {
            Write("SystemGain", value);
        }

        public void GetCalibrationBoost(out int value)
        {
            value = Read<int>("CalibrationBoost");
        }

        public void SetCalibrationBoost(int value)
        {
            Write("CalibrationBoost", value);
        }

        public void GetVolmaxBoost(out int value)
        {
            value = Read<int>("VolmaxBoost");
        }

        public void SetVolmaxBoost(int value)
        {
            Write("VolmaxBoost", value);
        }

        public void GetPregain(out int value)
        {
            value = Read<int>("Pregain");
        }

        public void SetPregain(int value)
        {
            Write("Pregain", value);
        }

        public void GetPostgain(out int value)
        {
            value = Read<int>("Postgain");
        }

        public void SetPostgain(int value)
        {
            Write("Postgain", value);
        }

        public void GetVolumeModelerCalibration(out int value)
        {
            value = Read<int>("VolumeModelerCalibration");
        }

        public void SetVolumeModelerCalibration(int value)
        {
            Write("VolumeModelerCalibration", value);
        }

        public void GetVolumeLevelerOutTarget(out int value)
        {
            value = Read<int>("VolumeLevelerOutTarget");
        }

        public void SetVolumeLevelerOutTarget(int value)
        {
            Write("VolumeLevelerOutTarget", value);
        }

        public void GetVolumeLevelerInTarget(out int value)
        {
            value = Read<int>("VolumeLevelerInTarget");
        }

        public void SetVolumeLevelerInTarget(int value)
        {
            Write("VolumeLevelerInTarget", value);
        }

        public void GetVolumeModelerEnable(out int value)
        {
            value = Read<int>("VolumeModelerEnable");
        }

        public void SetVolumeModelerEnable(int value)
        {
            Write("VolumeModelerEnable", value);
        }

        public void GetIeqEnable(out int value)
        {
            value = Read<int>("IeqEnable");
        }

        public void SetIeqEnable(int value)
        {
            Write("IeqEnable", value);
        }

        public void GetVolumeLevelerEnable(out int value)
        {
            value = Read<int>("VolumeLevelerEnable");
        }

        public void SetVolumeLevelerEnable(int value)
        {
            Write("VolumeLevelerEnable", value);
        }

        public void GetVolumeLevelerAmount(out int value)
        {
            value = Read<int>("VolumeLevelerAmount");
        }

        public void SetVolumeLevelerAmount(int value)
        {
            Write("VolumeLevelerAmount", value);
        }

        public void GetIeqAmount(out int value)
        {
            value = Read<int>("IeqAmount");
        }

        public void SetIeqAmount(int value)
        {
            Write("IeqAmount", value);
        }

        public void GetIeqBands(out uint bands, out uint[] centers, out int[] targets)
        {
            lock (values)
            {
                bands = Read<uint>("IeqBands.bands");
                centers = Read<uint[]>("IeqBands.centers");
                targets = Read<int[]>("IeqBands.targets");
            }
        }

        public void SetIeqBands(uint bands, uint[] centers, int[] targets)
        {
            lock (values)
            {
                Write("IeqBands.bands", bands);
                Write("IeqBands.centers", centers);
                Write("IeqBands.targets", targets);
            }
        }

        public void GetBassEnhancerEnable(out int value)
        {
            value = Read<int>("BassEnhancerEnable");
        }

        public void SetBassEnhancerEnable(int value)
        {
            Write("BassEnhancerEnable", value);
        }

        public void GetBassEnhancerBoost(out int value)
        {
            value = Read<int>("BassEnhancerBoost");
        }

        public void SetBassEnhancerBoost(int value)
        {
            Write("BassEnhancerBoost", value);
        }

        public void GetBassEnhancerCutoffFrequency(out uint value)
        {
            value = Read<uint>("BassEnhancerCutoffFrequency");
        }

        public void SetBassEnhancerCutoffFrequency(uint value)
        {
            Write("BassEnhancerCutoffFrequency", value);
        }

        public void GetBassEnhancerWidth(out int value)
        {
            value = Read<int>("BassEnhancerWidth");
        }

        public void SetBassEnhancerWidth(int value)
        {
            Write("BassEnhancerWidth", value);
        }

        public void GetAudioOptimizerBands(out uint bands, out uint[] freq, out int[] gains0, out int[] gains1, out int[] gains2, out int[] gains3, out int[] gains4, out int[] gains5, out int[] gains6, out int[] gains7)
        {
            lock (values)
            {
                bands = Read<uint>("AudioOptimizerBands.bands");
                freq = Read<uint[]>("AudioOptimizerBands.freq");
                gains0 = Read<int[]>("AudioOptimizerBands.gains0");
                gains1 = Read<int[]>("AudioOptimizerBands.gains1");
                gains2 = Read<int[]>("AudioOptimizerBands.gains2");
                gains3 = Read<int[]>("AudioOptimizerBands.gains3");
                gains4 = Read<int[]>("AudioOptimizerBands.gains4");
                gains5 = Read<int[]>("AudioOptimizerBands.gains5");
                gains6 = Read<int[]>("AudioOptimizerBands.gains6");
                gains7 = Read<int[]>("AudioOptimizerBands.gains7");
            }
        }

        public void SetAudioOptimizerBands(uint bands, uint[] freq, int[] gains0, int[] gains1, int[] gains2, int[] gains3, int[] gains4, int[] gains5, int[] gains6, int[] gains7)
        {
            lock (values)
            {
                Write("AudioOptimizerBands.bands", bands);
                Write("AudioOptimizerBands.freq", freq);
                Write("AudioOptimizerBands.gains0", gains0);
                Write("AudioOptimizerBands.gains1", gains1);
                Write("AudioOptimizerBands.gains2", gains2);
                Write("AudioOptimizerBands.gains3", gains3);
                Write("AudioOptimizerBands.gains4", gains4);
                Write("AudioOptimizerBands.gains5", gains5);
                Write("AudioOptimizerBands.gains6", gains6);
                Write("AudioOptimizerBands.gains7", gains7);
            }
        }

        public void GetAudioOptimizerEnable(out int value)
        {
            value = Read<int>("AudioOptimizerEnable");
        }

        public void SetAudioOptimizerEnable(int value)
        {
            Write("AudioOptimizerEnable", value);
        }

        public void GetGraphicEqualizerEnable(out int value)
        {
            value = Read<int>("GraphicEqualizerEnable");
        }

        public void SetGraphicEqualizerEnable(int value)
        {
            Write("GraphicEqualizerEnable", value);
        }

        public void GetGraphicEqualizerBands(out uint bands, out uint[] freq, out int[] gains)
        {
            lock (values)
            {
                bands = Read<uint>("GraphicEqualizerBands.bands");
                freq = Read<uint[]>("GraphicEqualizerBands.freq");
                gains = Read<int[]>("GraphicEqualizerBands.gains");
            }
        }

        public void SetGraphicEqualizerBands(uint bands, uint[] freq, int[] gains)
        {
            lock (values)
            {
                Write("GraphicEqualizerBands.bands", bands);
                Write("GraphicEqualizerBands.freq", freq);
                Write("GraphicEqualizerBands.gains", gains);
            }
        }

        public void GetRegulatorTuning(out uint bands, out uint[] bandCenters, out int[] lowThresholds, out int[] highThresholds, out int[] isolatedBands)
        {
            lock (values)
            {
                bands = Read<uint>("RegulatorTuning.bands");
                bandCenters = Read<uint[]>("RegulatorTuning.bandCenters");
                lowThresholds = Read<int[]>("RegulatorTuning.lowThresholds");
                highThresholds = Read<int[]>("RegulatorTuning.highThresholds");
                isolatedBands = Read<int[]>("RegulatorTuning.isolatedBands");
            }
        }

        public void SetRegulatorTuning(uint bands, uint[] bandCenters, int[] lowThresholds, int[] highThresholds, int[] isolatedBands)
        {
            lock (values)
            {
                Write("RegulatorTuning.bands", bands);
                Write("RegulatorTuning.bandCenters", bandCenters);
                Write("RegulatorTuning.lowThresholds", lowThresholds);
                Write("RegulatorTuning.highThresholds", highThresholds);
                Write("RegulatorTuning.isolatedBands", isolatedBands);
            }
        }

        public void GetRegulatorEnable(out int value)
        {
            value = Read<int>("RegulatorEnable");
        }

        public void SetRegulatorEnable(int value)
        {
            Write("RegulatorEnable", value);
        }

        public void GetRegulatorSpeakerDistortionEnable(out int value)
        {
            value = Read<int>("RegulatorSpeakerDistortionEnable");
        }

        public void SetRegulatorSpeakerDistortionEnable(int value)
        {
            Write("RegulatorSpeakerDistortionEnable", value);
        }

        public void GetRegulatorRelaxationAmount(out int value)
        {
            value = Read<int>("RegulatorRelaxationAmount");
        }

        public void SetRegulatorRelaxationAmount(int value)
        {
            Write("RegulatorRelaxationAmount", value);
        }

        public void GetRegulatorTimbrePreservation(out int value)
        {
            value = Read<int>("RegulatorTimbrePreservation");
        }

        public void SetRegulatorTimbrePreservation(int value)
        {
            Write("RegulatorTimbrePreservation", value);
        }

        public void GetRegulatorOverdrive(out int value)
        {
            value = Read<int>("RegulatorOverdrive");
        }

        public void SetRegulatorOverdrive(int value)
        {
            Write("RegulatorOverdrive", value);
        }

        public void GetVirtualizerHeadphoneReverbGain(out int value)
        {
            value = Read<int>("VirtualizerHeadphoneReverbGain");
        }

        public void SetVirtualizerHeadphoneReverbGain(int value)
        {
            Write("VirtualizerHeadphoneReverbGain", value);
        }

        public void GetVirtualizerSpeakerAngle(out uint value)
        {
            value = Read<uint>("VirtualizerSpeakerAngle");
        }

        public void SetVirtualizerSpeakerAngle(uint value)
        {
            Write("VirtualizerSpeakerAngle", value);
        }

        public void GetVirtualizerSpeakerStartFreq(out uint value)
        {
            value = Read<uint>("VirtualizerSpeakerStartFreq");
        }

        public void SetVirtualizerSpeakerStartFreq(uint value)
        {
            Write("VirtualizerSpeakerStartFreq", value);
        }

        public void GetSurroundDecoderEnable(out int value)
        {
            value = Read<int>("SurroundDecoderEnable");
        }

        public void SetSurroundDecoderEnable(int value)
        {
            Write("SurroundDecoderEnable", value);
        }

        public void GetSurroundBoost(out int value)
        {
            value = Read<int>("SurroundBoost");
        }

        public void SetSurroundBoost(int value)
        {
            Write("SurroundBoost", value);
        }

        public void GetOutputMode(out int value)
        {
            value = Read<int>("OutputMode");
        }

        public void SetOutputMode(int value)
        {
            Write("OutputMode", value);
        }
        private static List<AudioDevice> Modules()
        {
            List<AudioDevice> modules = new List<AudioDevice>();
            foreach (AudioDevice device in AudioDeviceList.Read())
            {
                if (device.Dsp)
                {
                    modules.Add(device);
                }
            }
            return modules;
        }

        private static AudioDevice Module(int moduleId)
        {
            List<AudioDevice> modules = Modules();
            if (moduleId < 0 || moduleId >= modules.Count)
            {
                throw new COMException("No module " + moduleId, E_INVALIDARG);
            }
            return modules[moduleId];
        }

        private Dictionary<string, object> SelectedValues()
        {
            if (selected == null)
            {
                throw new COMException("No module selected", E_INVALIDARG);
            }
            Dictionary<string, object> module;
            if (!values.TryGetValue(selected.Value, out module))
            {
                module = new Dictionary<string, object>();
                values[selected.Value] = module;
            }
            return module;
        }

        // Arrays are copied in and out, as they would be across the device boundary.
        private T Read<T>(string name)
        {
            lock (values)
            {
                object value;
                if (!SelectedValues().TryGetValue(name, out value))
                {
                    return default(T);
                }
                Array array = value as Array;
                return (T)(array != null ? array.Clone() : value);
            }
        }

        private void Write(string name, object value)
        {
            lock (values)
            {
                Array array = value as Array;
                SelectedValues()[name] = array != null ? array.Clone() : value;
            }
        }
    }
}
