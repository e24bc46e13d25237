/*
 * Runs each HAL job against the single USBDevice unit, or HAL's simulator, and checks the status
 * returned and the data that comes back. The unit's memory outlives Connect, Disconnect and
 * Dispose, so one test sees what another stored. Tests that pull the unit out plug it back in a
 * finally block, and tests that read microphone storage write every slot first. Helpers connect a
 * HAL, write all slots from one MicrophoneStorageInfo, build a sequence with every result array
 * and gather the first value of each result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The stand-in is one unit per process, so no two tests may drive it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EARfit5.HardwareAbstractionLayer.Tests
{
    /// <summary>
    /// Each job of the library, through HAL and the stand-in unit (or HAL's simulator).
    /// </summary>
    public class HALTests
    {
        /// <summary>
        /// Each record starts with ':' and ends with a carriage return and line feed. USBDevice
        /// refuses a record that doesn't open with ':' and takes a piece ending in '\r' as the end
        /// of a record.
        /// </summary>
        private const string Firmware = ":100000000C9434000C9446000C9446000C9446006A\r\n:00000001FF\r\n";

        /// <summary>
        /// Uses USB rather than the simulator and drops HAL's messages; fails the calling test if
        /// no unit connects.
        /// </summary>
        private static HAL ConnectedHal()
        {
            var hal = new HAL(message => { });
            Assert.Equal(HardwareStatusResult.Success, hal.Connect());
            return hal;
        }

        /// <summary>
        /// Writes in enum order, so where two commands share a slot the later one decides what it
        /// holds, as the right calibration date and the fit-test count do.
        /// </summary>
        private static void WriteAll(HAL hal, MicrophoneStorageInfo info)
        {
            foreach (WriteMicrophoneSettingCommand cmd in Enum.GetValues(typeof(WriteMicrophoneSettingCommand)))
            {
                Assert.Equal(HardwareStatusResult.Success, hal.WriteMicrophoneValue(cmd, info));
            }
        }

        /// <summary>
        /// PH3 arrays hold twice the 1024 non-octave-band samples the tests restore, the other
        /// curves hold 1024 and each octave-band array holds seven.
        /// </summary>
        private static AudioSequence FullSequence(uint steps)
        {
            return new AudioSequence
            {
                NbSteps = steps,
                L_PH3 = new float[2048], L_COH = new float[1024], L_LPSM1 = new float[1024], L_LPSM2 = new float[1024],
                R_PH3 = new float[2048], R_COH = new float[1024], R_LPSM1 = new float[1024], R_LPSM2 = new float[1024],
                L_REF_OB = new float[7], L_MEAS_OB = new float[7], R_REF_OB = new float[7], R_MEAS_OB = new float[7],
                L_H3_OB = new float[7], R_H3_OB = new float[7], L_PAR_OB = new float[7], R_PAR_OB = new float[7]
            };
        }

        /// <summary>
        /// Sixteen first array values, then twelve RMS levels: 28 values in a fixed order, so two
        /// sequences compare value by value.
        /// </summary>
        private static List<float> FirstResults(AudioSequence s)
        {
            var arrays = new[] { s.L_PH3, s.L_COH, s.L_LPSM1, s.L_LPSM2, s.R_PH3, s.R_COH, s.R_LPSM1, s.R_LPSM2,
                                 s.L_REF_OB, s.L_MEAS_OB, s.R_REF_OB, s.R_MEAS_OB, s.L_H3_OB, s.R_H3_OB, s.L_PAR_OB, s.R_PAR_OB };
            var results = arrays.Select(array => array[0]).ToList();
            results.AddRange(new[] { s.L_RMS_SPLX_Z, s.L_RMS_SPLY_Z, s.R_RMS_SPLX_Z, s.R_RMS_SPLY_Z,
                                     s.L_RMS_SPLX_A, s.L_RMS_SPLY_A, s.R_RMS_SPLX_A, s.R_RMS_SPLY_A,
                                     s.L_RMS_SPLX_C, s.L_RMS_SPLY_C, s.R_RMS_SPLX_C, s.R_RMS_SPLY_C });
            return results;
        }

        /// <summary>
        /// USBDevice answers every firmware version as major 1, minor 0, and the error state as
        /// eight zero bytes, which the test expects to read as AllPassed.
        /// </summary>
        [Fact]
        public void ConnectReadsTheUnitIdentityUntilDisconnect()
        {
            var hal = new HAL(message => { });
            Assert.Equal(HardwareStatusResult.Success, hal.Connect(EARFitHardwareType.EARfit5));
            Assert.Equal(EARFitHardwareType.EARfit5, hal.DeviceType);
            Assert.True(hal.SpeakerInfo.IsConnected);
            Assert.Equal(HardwareStatusResult.Success, hal.GetUnitID());
            Assert.Equal("1.0", hal.SpeakerInfo.USB_FirmwareVersion);
            Assert.Equal(SystemErrorCodes.AllPassed, hal.SpeakerInfo.SystemErrorState);
            hal.Disconnect();
            Assert.Equal(EARFitHardwareType.Unknown, hal.DeviceType);
            hal.Dispose();
        }

        [Fact]
        public void ConnectWithoutAUnitFindsNoDriverAndCommandsThrow()
        {
            var hal = new HAL(message => { });
            Assert.Throws<InvalidOperationException>(() => hal.GetUnitID());
            // A HAL built without the simulator flag doesn't find the simulator either.
            Assert.Equal(HardwareStatusResult.NoDriverFound, hal.Connect(EARFitHardwareType.Simulator));
            // While unplugged, GetAvailableDevices returns an empty list, so Connect finds no
            // driver and HAL stays unconnected.
            USBDevice.PluggedIn = false;
            try
            {
                Assert.Equal(HardwareStatusResult.NoDriverFound, hal.Connect());
                Assert.Throws<InvalidOperationException>(() => hal.StopAudio());
            }
            finally
            {
                // PluggedIn is static and shared by every test, so it is restored even when an
                // assertion fails.
                USBDevice.PluggedIn = true;
            }
        }

        [Fact]
        public void SimulatorAnswersWithoutAUnit()
        {
            // The second argument selects the simulator, which answers without USBDevice: a fixed
            // identity, InvalidFitTestCount in the right fit-test slot, a sequence run with no
            // arrays, and CommandTimeout for the inspection-date write and the bootloader.
            var hal = new HAL(message => { }, true);
            Assert.Equal(HardwareStatusResult.Success, hal.Connect());
            Assert.Equal(EARFitHardwareType.Simulator, hal.DeviceType);
            Assert.Equal(HAL.SimulatedPcbSerialNumber, hal.SpeakerInfo.PCBSerialNumber);
            var info = new MicrophoneStorageInfo();
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMicrophoneStatus(ref info));
            Assert.Equal(EARfitHardwareConstants.InvalidFitTestCount, info.RightFitTestCount);
            Assert.Equal(HardwareStatusResult.Success, hal.RunSequence(new AudioSequence()));
            Assert.Equal(HardwareStatusResult.CommandTimeout, hal.WritePCBInspectionDate(DateTime.Now));
            Assert.Equal(HardwareStatusResult.CommandTimeout, hal.EnterBSLMode());
        }

        [Fact]
        public void UnpluggingDropsTheUnitUntilItIsBack()
        {
            var hal = ConnectedHal();
            // HasEARfitHardwareChanged turns true as soon as PluggedIn goes false.
            // HandleDeviceStateChange returns false while the unit is gone, and true once it is
            // back, leaving DeviceType EARfit5 and commands working again.
            Assert.False(hal.HasEARfitHardwareChanged());
            USBDevice.PluggedIn = false;
            try
            {
                Assert.True(hal.HasEARfitHardwareChanged());
                Assert.False(hal.HandleDeviceStateChange());
                Assert.Throws<InvalidOperationException>(() => hal.GetUnitID());
            }
            finally
            {
                USBDevice.PluggedIn = true;
            }
            Assert.True(hal.HandleDeviceStateChange());
            Assert.Equal(EARFitHardwareType.EARfit5, hal.DeviceType);
            Assert.Equal(HardwareStatusResult.Success, hal.GetUnitID());
        }

        [Fact]
        public void ReadMemoryReadsEachLocationInPacketSizedChunks()
        {
            var hal = ConnectedHal();
            // USBDevice answers 29 addresses, area k at k * 0x10000, so the hex after "0x" differs
            // in every line.
            Assert.Equal(HardwareStatusResult.Success, hal.GetPointerData());
            Assert.Equal(29, hal.InternalPointers.Select(line => line.Split("0x")[1]).Distinct().Count());
            // A run clears the ready word, so result words read afterwards hold levels rather than
            // zeros.
            Assert.Equal(HardwareStatusResult.Success, hal.RunSequence(new AudioSequence { NbSteps = 1 }));

            byte[] whole = null;
            hal.ReceivePacketSize = 1024;
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(ReadMemLocation.B_LEFT_LPSM1, ref whole));
            byte[] chunked = null;
            hal.ReceivePacketSize = 100;
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(ReadMemLocation.B_LEFT_LPSM1, ref chunked));
            Assert.Equal(whole, chunked);
            // Word i of result area k holds level * k + i, so all 1024 words of the curve differ.
            Assert.Equal(1024, Enumerable.Range(0, 1024).Select(i => BitConverter.ToInt32(chunked, i * 4)).Distinct().Count());

            try
            {
                // Non-octave-band reads follow this count and PH3 reads are twice it, while
                // octave-band reads stay at seven words: 300 words make 1200 bytes and 600 words
                // make 2400.
                hal.NumberOfNonOctaveBandSamples = 300;
                Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(ReadMemLocation.B_RIGHT_COH, ref chunked));
                Assert.Equal(300 * 4, chunked.Length);
                Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(ReadMemLocation.B_RIGHT_PFH3, ref chunked));
                Assert.Equal(600 * 4, chunked.Length);
                Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(ReadMemLocation.R_PAR_OB, ref chunked));
                Assert.Equal(7 * 4, chunked.Length);
            }
            finally
            {
                hal.NumberOfNonOctaveBandSamples = 1024;
            }
        }

        [Fact]
        public void AudioParametersOutsideTheVolumeRangeAreNotSent()
        {
            var hal = ConnectedHal();
            // Both ends, 49 and 128, are accepted, and 100 is sent last, which is what the final
            // read expects.
            foreach (byte volume in new byte[] { 49, 128, 100 })
            {
                Assert.Equal(HardwareStatusResult.Success, hal.SetAudioParameters(new AudioParameters { VolumeSpeaker = volume }));
            }
            // Values just outside the range and a null parameter are refused; the final read still
            // gives 100, so none of them reached the unit.
            Assert.Equal(HardwareStatusResult.InvalidParameter, hal.SetAudioParameters(new AudioParameters { VolumeSpeaker = 48 }));
            Assert.Equal(HardwareStatusResult.InvalidParameter, hal.SetAudioParameters(new AudioParameters { VolumeSpeaker = 129 }));
            Assert.Equal(HardwareStatusResult.InvalidParameter, hal.SetAudioParameters(null));
            var read = new AudioParameters();
            Assert.Equal(HardwareStatusResult.Success, hal.GetAudioParameters(read));
            Assert.Equal(100, read.VolumeSpeaker);
        }

        [Fact]
        public void EveryCalibrationUploadReachesTheUnit()
        {
            var hal = ConnectedHal();
            // The first upload sends the same array as left, right and bone compensation.
            var uploads = new Func<float[], HardwareStatusResult>[]
                {
                    data => hal.SetSequenceCompensation(new SequenceCompensation { L_Compensation = data, R_Compensation = data, BoneCompensation = data }),
                    hal.SetLeftBaselineData, hal.SetRightBaselineData, hal.SetLeftCompensationData,
                    hal.SetRightCompensationData, hal.SetBoneData
                };
            // Zeroing every upload first makes the level depend only on the step count and this
            // test's data, whatever earlier tests left in USBDevice.
            foreach (var upload in uploads)
            {
                Assert.Equal(HardwareStatusResult.Success, upload(new float[] { 0, 0 }));
            }
            var sequence = new AudioSequence { NbSteps = 1 };
            Assert.Equal(HardwareStatusResult.Success, hal.RunSequence(sequence));
            // USBDevice keeps the last data of each upload command and adds its sum to the step
            // count to get the level. With every upload at zero and one step, the level is 1, so
            // word 0 of area k reads k. Raising any one upload raises the level and must change
            // L_RMS_SPLX_Z.
            foreach (var upload in uploads)
            {
                float before = sequence.L_RMS_SPLX_Z;
                Assert.Equal(HardwareStatusResult.Success, upload(new float[] { 1.5f, 2 }));
                Assert.Equal(HardwareStatusResult.Success, hal.RunSequence(sequence));
                Assert.NotEqual(before, sequence.L_RMS_SPLX_Z);
            }
        }

        [Fact]
        public void SequenceResultsComeFromTheirOwnLocations()
        {
            var hal = ConnectedHal();
            // Two steps give each area a different first value; 28 distinct values show each
            // result is read from its own area.
            var run = FullSequence(2);
            Assert.Equal(HardwareStatusResult.Success, hal.RunSequence(run));
            Assert.Equal(28, FirstResults(run).Distinct().Count());

            // With no run in between, ReadMemory returns what the run above left, and the step
            // count of zero plays no part.
            var read = FullSequence(0);
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMemory(read));
            Assert.Equal(FirstResults(run), FirstResults(read));
            Assert.Equal(run.R_PH3, read.R_PH3);

            var again = FullSequence(3);
            // Three steps change the level, so Sequence must have run again, not only read.
            Assert.Equal(HardwareStatusResult.Success, hal.Sequence(again));
            Assert.NotEqual(run.L_RMS_SPLX_Z, again.L_RMS_SPLX_Z);
            Assert.Equal(HardwareStatusResult.InvalidParameter, hal.RunSequence(new AudioSequence { NbSteps = 0 }));

            // A 2048-word reply overflows the receive frame, so the first read times out.
            hal.NumberOfNonOctaveBandSamples = 2048;
            hal.ReceivePacketSize = 2048;
            try
            {
                Assert.Equal(HardwareStatusResult.CommandTimeout, hal.ReadMemory(new AudioSequence { L_LPSM1 = new float[2048] }));
            }
            finally
            {
                hal.NumberOfNonOctaveBandSamples = 1024;
            }
        }

        [Fact]
        public void AudioLabStartsAndStops()
        {
            var hal = ConnectedHal();
            // USBDevice answers the start-audio and stop-audio commands with an empty payload.
            Assert.Equal(HardwareStatusResult.Success, hal.StartAudioLab());
            Assert.Equal(HardwareStatusResult.Success, hal.StopAudio());
        }

        [Fact]
        public void MicrophoneStorageKeepsWhatIsWritten()
        {
            var hal = ConnectedHal();
            var calibrated = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            var written = new MicrophoneStorageInfo
                {
                    LeftSerialNumber = "1234", RightSerialNumber = "42",
                    LeftReferenceSensitivity = 11.5f, LeftMeasurementSensitivity = 12.25f,
                    RightReferenceSensitivity = 13.5f, RightMeasurementSensitivity = 14.75f,
                    LeftCalibrationDate = calibrated, RightCalibrationDate = calibrated, RightFitTestCount = 25
                };
            WriteAll(hal, written);
            var read = new MicrophoneStorageInfo();
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMicrophoneStatus(ref read));
            // Serial numbers come back padded with zeros to six digits.
            Assert.Equal(new[] { "001234", "000042" }, new[] { read.LeftSerialNumber, read.RightSerialNumber });
            Assert.Equal(new[] { 11.5f, 12.25f, 13.5f, 14.75f },
                         new[] { read.LeftReferenceSensitivity, read.LeftMeasurementSensitivity,
                                 read.RightReferenceSensitivity, read.RightMeasurementSensitivity });
            Assert.Equal(calibrated, read.LeftCalibrationDate);
            // The fit-test count shares the right calibration-date slot and is written after the
            // date, so the date reads as MinSqlDateLocal.
            Assert.Equal(25, read.RightFitTestCount);
            Assert.Equal(EARfitHardwareConstants.MinSqlDateLocal, read.RightCalibrationDate);

            // Writing only the date puts it back in that slot, and the count then reads -1.
            Assert.Equal(HardwareStatusResult.Success, hal.WriteMicrophoneValue(WriteMicrophoneSettingCommand.RightCalDate, written));
            Assert.Equal(HardwareStatusResult.Success, hal.ReadMicrophoneStatus(ref read));
            Assert.Equal(calibrated, read.RightCalibrationDate);
            Assert.Equal(-1, read.RightFitTestCount);
        }

        [Fact]
        public void StoredValuesOutOfRangeAreReported()
        {
            var hal = ConnectedHal();
            var good = new MicrophoneStorageInfo { LeftSerialNumber = "7", RightSerialNumber = "8", RightFitTestCount = 3 };
            // Each write succeeds; only ReadMicrophoneStatus reports the bad value: a NaN
            // sensitivity, a negative serial number, or a right calibration date read back as
            // InvalidFitTestCount.
            var cases = new[]
                {
                    (WriteMicrophoneSettingCommand.LeftReference, new MicrophoneStorageInfo { LeftReferenceSensitivity = float.NaN }, HardwareStatusResult.InvalidSensitivity),
                    (WriteMicrophoneSettingCommand.RightSerialNumber, new MicrophoneStorageInfo { RightSerialNumber = "-7" }, HardwareStatusResult.InvalidSerialNumber),
                    (WriteMicrophoneSettingCommand.RightCalDate, new MicrophoneStorageInfo { RightCalibrationDate = new DateTime(5000, 1, 1, 0, 0, 0, DateTimeKind.Utc) }, HardwareStatusResult.InvalidFitTestCount)
                };
            foreach (var (cmd, bad, expected) in cases)
            {
                // Good values go back first, so only this case's slot is out of range.
                WriteAll(hal, good);
                Assert.Equal(HardwareStatusResult.Success, hal.WriteMicrophoneValue(cmd, bad));
                var read = new MicrophoneStorageInfo();
                Assert.Equal(expected, hal.ReadMicrophoneStatus(ref read));
            }
            // Leaves valid storage for tests that run later on the same unit.
            WriteAll(hal, good);
        }

        [Fact]
        public void SensitivityIsMeasuredOnTheMicrophoneAskedFor()
        {
            var hal = ConnectedHal();
            // Two different sensitivities are stored, so reading the wrong slot would not give
            // 21.5.
            var info = new MicrophoneStorageInfo { LeftMeasurementSensitivity = 21.5f, RightReferenceSensitivity = 9.25f };
            WriteAll(hal, info);
            double measured = 0;
            // USBDevice maps each measure mode to the slot holding its sensitivity and answers
            // that slot's first four bytes after the status.
            Assert.Equal(HardwareStatusResult.Success,
                         hal.MeasureMicrophoneSensitivity(MicrophoneMeasureSensitivityCommand.ReadLeftMeasurement, 4, ref measured));
            Assert.Equal(21.5, measured);
            Assert.Equal(HardwareStatusResult.SensitivityFail,
                         hal.MeasureMicrophoneSensitivity(MicrophoneMeasureSensitivityCommand.Disabled, 4, ref measured));
        }

        [Fact]
        public void PcbIdentityIsStoredOnTheUnit()
        {
            var hal = ConnectedHal();
            var inspected = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Local);
            Assert.Equal(HardwareStatusResult.Success, hal.WritePCBSerialNumber("PCB-0042"));
            Assert.Equal(HardwareStatusResult.Success, hal.WritePCBInspectionDate(inspected));
            // A second HAL reads both values back through CMD_GET_UNITID because USBDevice keeps
            // them past Dispose. The date is stored as UTC ticks and reported in local time, so it
            // equals the local value written.
            hal.Dispose();

            var again = ConnectedHal();
            Assert.Equal("PCB-0042", again.SpeakerInfo.PCBSerialNumber);
            Assert.Equal(inspected, again.SpeakerInfo.InspectionDate);
        }

        [Fact]
        public void FirmwareDownloadsFromAFile()
        {
            var hal = ConnectedHal();
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, Firmware);
                // Starts below any real progress, so the assertion shows a report actually reached
                // 100; the callback returns true to keep going.
                double last = -1;
                Assert.Equal(HardwareStatusResult.Success,
                             hal.DownloadFirmwareFromFile(path, progress => { last = progress; return true; }));
                Assert.Equal(100, last, 6);
            }
            finally
            {
                File.Delete(path);
            }
            Assert.True(hal.SpeakerInfo.IsConnected);
        }

        [Fact]
        public void FirmwareDownloadReportsCancelAndRefusedRecords()
        {
            var hal = ConnectedHal();
            // The callback returns false once progress reaches 50, which cancels the download.
            Assert.Equal(HardwareStatusResult.UserCancelled, hal.DownloadFirmware(Firmware, progress => progress < 50));
            // The first record doesn't start with ':', so USBDevice answers RECORDSTARTCODE,
            // reported as RecordStartCodeFail.
            Assert.Equal(HardwareStatusResult.RecordStartCodeFail, hal.DownloadFirmware("S00F000068656C6C6F\r\n" + Firmware, progress => true));
        }

        [Fact]
        public void BootloaderAndLinkResetAreAnswered()
        {
            var hal = ConnectedHal();
            Assert.Equal(HardwareStatusResult.Success, hal.ResetCommunications());
            // USBDevice answers CMD_BSL with an empty payload.
            Assert.Equal(HardwareStatusResult.Success, hal.EnterBSLMode());
        }
    }
}
