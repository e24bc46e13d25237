using System;
using System.Collections.Generic;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// The identity of the connected unit, as HAL.SpeakerInfo reports it. HAL fills it from the
    /// unit's CMD_GET_UNITID answer, or with fixed values when the simulator connects.
    /// </summary>
    public class SpeakerInformation
    {
        public bool IsConnected { get; set; }
        public bool IsSSL { get; set; }
        public string PCBSerialNumber { get; set; }
        public int FeatureBytes { get; set; }
        public string DSP_FirmwareVersion { get; set; }
        public string SSL_FirmwareVersion { get; set; }
        public string USB_FirmwareVersion { get; set; }
        public string DLLVersion { get; set; }
        /// <summary>
        /// Every fault bit the unit reports; ErrorCodes lists them one by one.
        /// </summary>
        public SystemErrorCodes SystemErrorState { get; set; }
        public List<SystemErrorCodes> ErrorCodes { get; set; }
        /// <summary>
        /// In local time.
        /// </summary>
        public DateTime InspectionDate { get; set; }
    }
}
