// Stand-in for the DSP's control library (HiFiDAX2APILib, a device): its control interface.
// Modules are the listed devices marked DSP; every Get/Set acts on the selected module.
namespace HiFiDAX2APILib
{
    public interface IHiFiDAX2API
    {
        int GetModuleCount();
        void GetModuleInfo(uint moduleId, out System.Guid moduleGuid, out uint type, out string deviceId, out uint requestedMIPS);
        void SelectModule(int moduleId);

        void GetSystemGain(out int value);
        void SetSystemGain(int value);
        void GetCalibrationBoost(out int value);
        void SetCalibrationBoost(int value);
        void GetVolmaxBoost(out int value);
        void SetVolmaxBoost(int value);
        void GetPregain(out int value);
        void SetPregain(int value);
        void GetPostgain(out int value);
        void SetPostgain(int value);
        void GetVolumeModelerCalibration(out int value);
        void SetVolumeModelerCalibration(int value);
        void GetVolumeLevelerOutTarget(out int value);
        void SetVolumeLevelerOutTarget(int value);
        void GetVolumeLevelerInTarget(out int value);
        void SetVolumeLevelerInTarget(int value);
        void GetVolumeModelerEnable(out int value);
        void SetVolumeModelerEnable(int value);
        void GetIeqEnable(out int value);
        void SetIeqEnable(int value);
        void GetVolumeLevelerEnable(out int value);
        void SetVolumeLevelerEnable(int value);
        void GetVolumeLevelerAmount(out int value);
        void SetVolumeLevelerAmount(int value);
        void GetIeqAmount(out int value);
        void SetIeqAmount(int value);
        void GetIeqBands(out uint bands, out uint[] centers, out int[] targets);
        void SetIeqBands(uint bands, uint[] centers, int[] targets);
        void GetBassEnhancerEnable(out int value);
        void SetBassEnhancerEnable(int value);
        void GetBassEnhancerBoost(out int value);
        void SetBassEnhancerBoost(int value);
        void GetBassEnhancerCutoffFrequency(out uint value);
        void SetBassEnhancerCutoffFrequency(uint value);
        void GetBassEnhancerWidth(out int value);
        void SetBassEnhancerWidth(int value);
        void GetAudioOptimizerBands(out uint bands, out uint[] freq, out int[] gains0, out int[] gains1, out int[] gains2, out int[] gains3, out int[] gains4, out int[] gains5, out int[] gains6, out int[] gains7);
        void SetAudioOptimizerBands(uint bands, uint[] freq, int[] gains0, int[] gains1, int[] gains2, int[] gains3, int[] gains4, int[] gains5, int[] gains6, int[] gains7);
        void GetAudioOptimizerEnable(out int value);
        void SetAudioOptimizerEnable(int value);
        void GetGraphicEqualizerEnable(out int value);
        void SetGraphicEqualizerEnable(int value);
        void GetGraphicEqualizerBands(out uint bands, out uint[] freq, out int[] gains);
        void SetGraphicEqualizerBands(uint bands, uint[] freq, int[] gains);
        void GetRegulatorTuning(out uint bands, out uint[] bandCenters, out int[] lowThresholds, out int[] highThresholds, out int[] isolatedBands);
        void SetRegulatorTuning(uint bands, uint[] bandCenters, int[] lowThresholds, int[] highThresholds, int[] isolatedBands);
        void GetRegulatorEnable(out int value);
        void SetRegulatorEnable(int value);
        void GetRegulatorSpeakerDistortionEnable(out int value);
        void SetRegulatorSpeakerDistortionEnable(int value);
        void GetRegulatorRelaxationAmount(out int value);
        void SetRegulatorRelaxationAmount(int value);
        void GetRegulatorTimbrePreservation(out int value);
        void SetRegulatorTimbrePreservation(int value);
        void GetRegulatorOverdrive(out int value);
        void SetRegulatorOverdrive(int value);
        void GetVirtualizerHeadphoneReverbGain(out int value);
        void SetVirtualizerHeadphoneReverbGain(int value);
        void GetVirtualizerSpeakerAngle(out uint value);
        void SetVirtualizerSpeakerAngle(uint value);
        void GetVirtualizerSpeakerStartFreq(out uint value);
        void SetVirtualizerSpeakerStartFreq(uint value);
        void GetSurroundDecoderEnable(out int value);
        void SetSurroundDecoderEnable(int value);
        void GetSurroundBoost(out int value);
        void SetSurroundBoost(int value);
        void GetOutputMode(out int value);
        void SetOutputMode(int value);
    }
}
