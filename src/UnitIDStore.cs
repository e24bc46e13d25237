using System;
using System.Collections.Generic;
using System.Text;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// The unit's identity, parsed from the CMD_GET_UNITID answer. HAL copies it into
    /// SpeakerInfo.
    /// </summary>
    internal class UnitIDStore
    {
        internal string SerialNumber;
        internal int FeatureList;
        internal string DspFirmwareVersion;
        internal string SslFirmwareVersion;
        internal string UsbFirmwareVersion;
        internal DateTime InspectionDateUTC;
        internal SystemErrorCodes SystemErrorState;
        internal List<SystemErrorCodes> ErrorCodes = new List<SystemErrorCodes>();

        /// <summary>
        /// The answer, all big-endian: the PCB serial number as the 20 space-padded ASCII bytes
        /// CMD_STORE_PCB_SERIAL sends (bytes 0-19), the 32-bit feature list (20-23), the DSP, SSL
        /// and USB firmware versions as a major and a minor byte each (24-29), the inspection date
        /// as the 64-bit UTC ticks CMD_STORE_INSPECTION_DATE sends (30-37), and the system error
        /// state as a 64-bit SystemErrorCodes bit set (38-45). A shorter answer throws.
        /// </summary>
        internal void PopulateData(byte[] data)
        {
            SerialNumber = Encoding.ASCII.GetString(data, 0, 20).Trim();
            FeatureList = (int) ReadBigEndian(data, 20, 4);
            DspFirmwareVersion = string.Format("{0}.{1}", data[24], data[25]);
            SslFirmwareVersion = string.Format("{0}.{1}", data[26], data[27]);
            UsbFirmwareVersion = string.Format("{0}.{1}", data[28], data[29]);
            InspectionDateUTC = new DateTime(ReadBigEndian(data, 30, 8), DateTimeKind.Utc);
            SystemErrorState = (SystemErrorCodes) ReadBigEndian(data, 38, 8);
            ErrorCodes.Clear();
            foreach (SystemErrorCodes code in Enum.GetValues(typeof(SystemErrorCodes)))
            {
                if ((code != SystemErrorCodes.AllPassed) && SystemErrorState.HasFlag(code))
                {
                    ErrorCodes.Add(code);
                }
            }
        }

        private static long ReadBigEndian(byte[] data, int position, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[position + i];
            }
            return value;
        }
    }
}
