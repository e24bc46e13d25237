using System;
using System.Collections.Generic;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// This interface does not inherit IDisposable, so a using block cannot release an
    /// implementation; Dispose must be called explicitly.
    /// </summary>
    public interface IAmHAL
    {
        EARFitHardwareType DeviceType { get; }
        List<string> InternalPointers { get; }
        int NumberOfNonOctaveBandSamples { get; set; }
        int ReceivePacketSize { get; set; }
        int SendPacketSize { get; set; }
        SpeakerInformation SpeakerInfo { get; }

        HardwareStatusResult Connect();
        HardwareStatusResult Connect(EARFitHardwareType desiredHardwareType);
        void Disconnect();
        void Dispose();
        HardwareStatusResult DownloadFirmware(string firmwareData, ShowDownloadProgressCallback callback);
        HardwareStatusResult DownloadFirmwareFromFile(string filename, ShowDownloadProgressCallback callback);
        HardwareStatusResult EnterBSLMode();
        HardwareStatusResult GetAudioParameters(AudioParameters parameters);
        HardwareStatusResult GetPointerData();
        HardwareStatusResult GetUnitID();
        bool HandleDeviceStateChange();
        bool HasEARfitHardwareChanged();
        /// <summary>
        /// The measured value comes back through measuredSensitivity; the return value only reports
        /// the hardware status.
        /// </summary>
        HardwareStatusResult MeasureMicrophoneSensitivity(MicrophoneMeasureSensitivityCommand cmd, int numberOfSteps, ref double measuredSensitivity);
        HardwareStatusResult ReadMemory(AudioSequence sequence);
        /// <summary>
        /// The array is passed by ref, so an implementation may replace it with a new array of a
        /// different length rather than fill the one supplied.
        /// </summary>
        HardwareStatusResult ReadMemory(ReadMemLocation location, ref byte[] data);
        /// <summary>
        /// The storage info is passed by ref, so the implementation may hand back a different
        /// instance.
        /// </summary>
        HardwareStatusResult ReadMicrophoneStatus(ref MicrophoneStorageInfo microphoneInfo);
        HardwareStatusResult ResetCommunications();
        HardwareStatusResult RunSequence(AudioSequence sequence);
        HardwareStatusResult Sequence(AudioSequence sequence);
        HardwareStatusResult SetAudioParameters(AudioParameters parameters);
        HardwareStatusResult SetBoneData(float[] data);
        HardwareStatusResult SetLeftBaselineData(float[] data);
        HardwareStatusResult SetLeftCompensationData(float[] data);
        HardwareStatusResult SetRightBaselineData(float[] data);
        HardwareStatusResult SetRightCompensationData(float[] data);
        HardwareStatusResult SetSequenceCompensation(SequenceCompensation comp);
        HardwareStatusResult StartAudioLab();
        HardwareStatusResult StopAudio();
        HardwareStatusResult WriteMicrophoneValue(WriteMicrophoneSettingCommand cmd, MicrophoneStorageInfo info);
        HardwareStatusResult WritePCBInspectionDate(DateTime inspectionDate);
        HardwareStatusResult WritePCBSerialNumber(string serialNumber);
    }

    /// <summary>
    /// The kind of unit HAL drives. Unknown is zero, so it is what an unset field holds.
    /// </summary>
    public enum EARFitHardwareType : int
    {
        Unknown = 0,
        EARfit5,
        Simulator
    }

    /// <summary>
    /// The outcome of a command. Success is zero.
    /// </summary>
    public enum HardwareStatusResult : int
    {
        Success = 0,
        UnknownError,
        NoDriverFound,
        FailedToOpenDriver,
        FailedToSendCommand,
        CommandTimeout,
        CommandUnknown,
        NotReady,
        InvalidParameter,
        InvalidResponse,
        InvalidResponseLength,
        UserCancelled,
        OneWireFail,
        OneWireChecksumFail,
        SensitivityFail,
        RecordStartCodeFail,
        RecordTypeFail,
        RecordChecksumFail,
        RecordTimeout,
        ImageError,
        FlashEraseError,
        InvalidSensitivity,
        InvalidSerialNumber,
        InvalidCalibrationDate,
        InvalidFitTestCount
    }

    /// <summary>
    /// Disabled is zero, so it is the value an uninitialised field of this type holds.
    /// </summary>
    public enum MicrophoneMeasureSensitivityCommand : int
    {
        Disabled = 0,
        ReadLeftMeasurement = 1,
        ReadLeftReference = 2,
        ReadRightMeasurement = 3,
        ReadRightReference = 4
    }

    /// <summary>
    /// The values are device memory addresses, not ordinal positions; the gaps (0x03 to 0x0B, 0x12
    /// to 0x14) are deliberate, so members must not be renumbered or reordered by value.
    /// </summary>
    public enum ReadMemLocation : int
    {
        B_BUFFRDY = 0x02,   // Status register - Buffer Ready
        EF4_EPSM1 = 0x0C,   // Audiogram level SPL data
        EF4_EPSM2 = 0x0D,   // Audiogram data error flag
        EF4_ECS = 0x0E ,    // Audiogram data checksum
        B_LEFT_LPSM1 = 0x0F, // Low pressure sample
        B_LEFT_LPSM2 = 0x10, // Low pressure sample
        EF4_LCS = 0x11,
        B_LEFT_COH = 0x15,  // Multirate Coherence (left)
        EF4_PFH1 = 0x16,    // Pure tone freq and amp high (controls the pure tone generator on each sw rev)
        EF4_PFH2 = 0x17,    // 32000 data = pure tone out / 0000 data = noise/babble out
        B_LEFT_PFH3 = 0x18, // Left DUT Pressure (multirate)
        B_RIGHT_LPSM1 = 0x19, // Low pressure sample
        B_RIGHT_LPSM2 = 0x1A, // Low pressure sample
        B_RIGHT_COH = 0x1B,  // Multirate Coherence (right)
        B_RIGHT_PFH3 = 0x1C, // Right DUT Pressure (multirate)
        L_REF_OB = 0x1D,     // Left reference single sample
        L_MEAS_OB = 0x1E,    // Left measure single sample
        R_REF_OB = 0x1F,     // Right reference single sample
        R_MEAS_OB = 0x20,    // Right measure single sample
        L_H3_OB = 0x21,      // Left DUT single sample
        R_H3_OB = 0x22,      // Right DUT single sample
        L_PAR_OB = 0x23,
        R_PAR_OB = 0x24,
        B_LEFT_RMS_SPLX_Z = 0x25, // measure left unweighted channel 1
        B_LEFT_RMS_SPLY_Z = 0x26, // measure left unweighted channel 2
        B_RIGHT_RMS_SPLX_Z = 0x27, // measure right unweighted channel 1
        B_RIGHT_RMS_SPLY_Z = 0x28, // measure right unweighted channel 2
        B_LEFT_RMS_SPLX_A = 0x29, // measure left A weighted channel 1
        B_LEFT_RMS_SPLY_A = 0x2A, // measure left A weighted channel 2
        B_RIGHT_RMS_SPLX_A = 0x2B, // measure right A weighted channel 1
        B_RIGHT_RMS_SPLY_A = 0x2C, // measure right A weighted channel 2
        B_LEFT_RMS_SPLX_C = 0x2D, // measure left C weighted channel 1
        B_LEFT_RMS_SPLY_C = 0x2E, // measure left C weighted channel 2
        B_RIGHT_RMS_SPLX_C = 0x2F, // measure right C weighted channel 1
        B_RIGHT_RMS_SPLY_C = 0x30, // measure right C weighted channel 2
    }

    /// <summary>
    /// Each code other than AllPassed is a distinct single bit, so several faults can be combined
    /// in one value; a new code must take an unused bit such as 0x001000.
    /// </summary>
    public enum SystemErrorCodes : Int64
    {
        /// <summary>
        /// Zero means no bit is set, so a result equal to AllPassed carries no fault.
        /// </summary>
        AllPassed = 0x0000,
        FlashImage = 0x0001,
        FlashProgram = 0x000002,
        FlashErase = 0x000004,
        RecordError = 0x000008,
        LeftMicrophoneDisconnected = 0x000010,
        RightMicrophoneDisconnected = 0x000020,
        LeftMicrophoneError = 0x000040,
        RightMicrophoneError = 0x000080,
        LeftReferenceMicrophoneBlank = 0x000100,
        LeftMeasurementMicrophoneBlank = 0x000200,
        RightReferenceMicrophoneBlank = 0x000400,
        RightMeasurementMicrophoneBlank = 0x000800
    }

    /// <summary>
    /// progressLevel is reported as a double, and the callback returns a bool to the caller running
    /// the download.
    /// </summary>
    public delegate bool ShowDownloadProgressCallback(double progressLevel);

    public delegate void ShowMessageCallback(string message);

    /// <summary>
    /// These values are explicit and fixed, so any code that passes them to the hardware keeps
    /// working only while existing numbers stay unchanged; new commands go after 8.
    /// </summary>
    public enum WriteMicrophoneSettingCommand : int
    {
        LeftReference = 0,
        LeftMeasurement = 1,
        RightReference = 2,
        RightMeasurement = 3,
        LeftSerialNumber = 4,
        RightSerialNumber = 5,
        LeftCalDate = 6,
        RightCalDate = 7,
        RightFitTestCount = 8
    };
}
