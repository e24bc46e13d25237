using System;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// The values kept in the unit's microphone storage, as ReadMicrophoneStatus reads them and
    /// WriteMicrophoneValue writes them, one slot at a time.
    /// </summary>
    public class MicrophoneStorageInfo
    {
        public string LeftSerialNumber { get; set; }
        public string RightSerialNumber { get; set; }
        public float LeftReferenceSensitivity { get; set; }
        public float LeftMeasurementSensitivity { get; set; }
        public float RightReferenceSensitivity { get; set; }
        public float RightMeasurementSensitivity { get; set; }
        public DateTime LeftCalibrationDate { get; set; }
        public DateTime RightCalibrationDate { get; set; }
        /// <summary>
        /// Kept in the right calibration-date slot; -1 when that slot holds a real date.
        /// </summary>
        public long RightFitTestCount { get; set; }
        public long FitTestCountOffset { get; set; }
    }
}
