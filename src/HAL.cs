/*
 * Wraps at most one EARfitHardware object behind the IAmHAL calls, and adds a simulator mode in
 * which almost every call returns a fixed status without touching a device. Connect detects the
 * device, builds the hardware object and connects it. SetupHardwareData then reads the unit
 * identity into the shared SpeakerInformation and, for non-SSL units, the memory pointers, with
 * retries. Most command methods follow one pattern: a simulator shortcut, then an
 * InvalidOperationException if no hardware object exists, then delegation. Plug and unplug
 * notifications go through HasEARfitHardwareChanged and HandleDeviceStateChange, which rebuild or
 * drop the hardware object, guided by the _desiredHardwareType that Connect stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EARfit5.HardwareAbstractionLayer
{
    public class HAL : IDisposable, IAmHAL
    {
        /// <summary>
        /// SetupHardwareData makes up to 4 attempts, while HandleDeviceStateChange loops at most
        /// MaxRetries - 1 = 3 times.
        /// </summary>
        private const int MaxRetries = 4;
        /// <summary>
        /// Stays null until BuildHardware creates it. Every command method throws when it is null,
        /// so a caller must first have Connect or HandleDeviceStateChange succeed.
        /// </summary>
        private EARfitHardware _hardware;
        private ShowMessageCallback _callback;
        /// <summary>
        /// Mutated in place by identity reads and successful writes, but replaced with a new object
        /// by simulator Connect. A reference taken from SpeakerInfo before that replacement stops
        /// seeing updates.
        /// </summary>
        private SpeakerInformation _speakerInfo = new SpeakerInformation();
        private bool _isSimulator;
        /// <summary>
        /// Set only by the Connect overloads and defaulting to Unknown. Later detection in
        /// HasEARfitHardwareChanged and HandleDeviceStateChange reuses it.
        /// </summary>
        private EARFitHardwareType _desiredHardwareType;

        /// <summary>
        /// Read only on the simulator Connect path, to fill SpeakerInformation. Both fields are
        /// public static and writable, so they apply to every HAL instance.
        /// </summary>
        public static string SimulatedPcbSerialNumber = "5068";
        public static string SimulatedVersion = "Simulator";

        /// <summary>
        /// Chains to the real-hardware constructor and then probes for a device. The probe result
        /// is not stored, so _hardware stays null until Connect or HandleDeviceStateChange builds
        /// it.
        /// </summary>
        public HAL(ShowMessageCallback callback)
            :this(callback,false)
        {

            DetectHardware(EARFitHardwareType.Unknown);
        }
        /// <summary>
        /// Touches no device. It only records the callback and the mode and marks the speaker as
        /// not connected.
        /// </summary>
        public HAL(ShowMessageCallback callback, bool isSimulator)
        {
            _callback = callback;
            _isSimulator = isSimulator;
            _speakerInfo.IsConnected = false;
            _hardware = null;
        }
        #region Properties
        /// <summary>
        /// Reports the hardware's type only while SpeakerInfo says connected and a hardware object
        /// exists, and otherwise reports Unknown. HasEARfitHardwareChanged uses this as its before
        /// value.
        /// </summary>
        public EARFitHardwareType DeviceType
        {
            get
            {
                EARFitHardwareType result = EARFitHardwareType.Unknown;

                if (_isSimulator)
                {
                    result = EARFitHardwareType.Simulator;
                }
                else if ((_speakerInfo != null) && _speakerInfo.IsConnected && (_hardware != null))
                {
                    result = _hardware.DeviceType;
                }
                return result;
            }
        }
        public SpeakerInformation SpeakerInfo
        {
            get
            {
                return _speakerInfo;
            }
        }
        /// <summary>
        /// With no hardware object the list comes from a fresh BufferPointer, so every entry reads
        /// 0x0000.
        /// </summary>
        public List<string> InternalPointers
        {
            get
            {
                var pointers = new BufferPointer(); // Just in case...

                if (_hardware != null)
                {
                    pointers = _hardware.MemoryPointerData;
                }
                return pointers.Values;
            }
        }
        /// <summary>
        /// Returns -1 when no hardware object exists, and the setter does nothing in that case.
        /// SendPacketSize and ReceivePacketSize follow the same rule.
        /// </summary>
        public int NumberOfNonOctaveBandSamples
        {
            get
            {
                int result = -1;

                if (_hardware != null)
                {
                    result = _hardware.NumberOfNonOctaveBandSamples;
                }
                return result;
            }
            set
            {
                if (_hardware != null)
                {
                    _hardware.NumberOfNonOctaveBandSamples = value;
                }
            }
        }
        public int SendPacketSize
        {
            get
            {
                int result = -1;

                if (_hardware != null)
                {
                    result = _hardware.SendPacketSize;
                }
                return result;
            }
            set
            {
                if (_hardware != null)
                {
                    _hardware.SendPacketSize = value;
                }
            }
        }
        public int ReceivePacketSize
        {
            get
            {
                int result = -1;

                if (_hardware != null)
                {
                    result = _hardware.ReceivePacketSize;
                }
                return result;
            }
            set
            {
                if (_hardware != null)
                {
                    _hardware.ReceivePacketSize = value;
                }
            }
        }
        #endregion Properties

        #region IAmHAL

        /// <summary>
        /// Resets the desired type to Unknown, so whichever supported device is detected is
        /// accepted.
        /// </summary>
        public HardwareStatusResult Connect()
        {
            _desiredHardwareType = EARFitHardwareType.Unknown;
            return Connect(_desiredHardwareType);
        }
        /// <summary>
        /// Steps run in order: drop any old object, take the simulator shortcut, open, connect,
        /// then set up data. The first failing step's status is returned and later steps are
        /// skipped.
        /// </summary>
        public HardwareStatusResult Connect(EARFitHardwareType desiredHardwareType)
        {
            _desiredHardwareType = desiredHardwareType;
            if (_hardware != null)
            {
                // Disconnect also clears IsConnected, so DeviceType reads Unknown until setup
                // succeeds again.
                Disconnect();
                _hardware = null;
            }
            if (_isSimulator)
            {
                // Replaces the whole SpeakerInformation with fixed values. InspectionDate is one
                // month before now, and DLLVersion is this assembly's version.
                _speakerInfo = new SpeakerInformation()
                {
                    IsConnected = true,
                    PCBSerialNumber = SimulatedPcbSerialNumber,
                    FeatureBytes = 0,
                    DSP_FirmwareVersion = SimulatedVersion,
                    SSL_FirmwareVersion = SimulatedVersion,
                    USB_FirmwareVersion = SimulatedVersion,
                    SystemErrorState = 0,
                    DLLVersion = GetType().Assembly.GetName().Version.ToString(),
                    InspectionDate = DateTime.Now.AddMonths(-1)
                };

                return HardwareStatusResult.Success;
            }
            // Returns NoDriverFound when detection finds no EARfit5, or when the desired type is
            // anything other than Unknown or EARfit5.
            HardwareStatusResult status = OpenDevice(desiredHardwareType);
            if (status == HardwareStatusResult.Success && _hardware != null)
            {
                status = _hardware.Connect();
                if (status == HardwareStatusResult.Success)
                {
                    // On success this also sets SpeakerInfo.IsConnected to true. A pure hardware
                    // Connect does not.
                    status = SetupHardwareData();
                }
            }

            return status;
        }
        /// <summary>
        /// _hardware is kept, so command methods still delegate to it after this call; Connect,
        /// OpenDevice, HandleDeviceStateChange and Dispose are what drop it.
        /// </summary>
        public void Disconnect()
        {
            _speakerInfo.IsConnected = false;

            if (_hardware != null)
            {
                _hardware.Disconnect();
            }
        }


        /// <summary>
        /// Invoke this method to check whether the USB device state has changed. Call it automatically when an USB device changes state notification is received.
        /// </summary>
        /// <returns>true if the USB device has been connected or disconnected, false otherwise</returns>
        public bool HasEARfitHardwareChanged()
        {
            // Changes no state itself. For example, with an EARfit5 connected and then unplugged,
            // DeviceType gives EARfit5 and detection gives Unknown, so the result is true. A
            // device plugged in but not yet connected reads Unknown then EARfit5, which is also
            // true. In simulator mode both sides read Simulator, so the result is false.
            EARFitHardwareType currentDeviceType = DeviceType;

            EARFitHardwareType newDeviceType = DetectHardware(_desiredHardwareType);

            return (currentDeviceType != newDeviceType);
        }

        public HardwareStatusResult GetPointerData()
        {
            // As in the methods below, simulator mode reports Success without reading or writing
            // any data.
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- GetPointerData");
            }
            return _hardware.GetPointerData();
        }

        public HardwareStatusResult GetAudioParameters(AudioParameters parameters)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- GetAudioParameters");
            }
            return _hardware.GetAudioParameters(parameters);
        }

        public HardwareStatusResult SetAudioParameters(AudioParameters parameters)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetAudioParameters");
            }

            // Validation runs only on the hardware path, so simulator mode accepts any value, even
            // null. On hardware, volume 48 or 129 returns InvalidParameter, while 49 and 128 pass.
            if (!EARfitHardwareUtils.ValidateAudioParameters(parameters))
            {
                return HardwareStatusResult.InvalidParameter;
            }

            return _hardware.SetAudioParameters(parameters);
        }

        public HardwareStatusResult SetSequenceCompensation(SequenceCompensation comp)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetSequenceCompensation");
            }
            return _hardware.SetSequenceCompensation(comp);
        }

        /// <summary>
        /// The file is read before the simulator check, so a missing or unreadable file throws its
        /// IO exception even in simulator mode.
        /// </summary>
        public HardwareStatusResult DownloadFirmwareFromFile(string filename, ShowDownloadProgressCallback callback)
        {
            string firmwareData = File.ReadAllText( filename );

            return DownloadFirmware(firmwareData, callback);
        }

        public HardwareStatusResult DownloadFirmware(string firmwareData, ShowDownloadProgressCallback callback)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetSequenceCompensation");
            }

            HardwareStatusResult status = HardwareStatusResult.Success;

            // The update runs in three steps: start, send, terminate. TerminateUpgrade runs
            // whenever the start succeeded, and is told whether sending worked. A send that
            // failed or was cancelled returns its own status.
            status = _hardware.StartFirmwareUpdate();
            // If the start step fails, its status is returned directly and TerminateUpgrade is
            // never called.
            if (status == HardwareStatusResult.Success)
            {
                status = _hardware.SendFirmware(firmwareData, callback);

                var success = false;
                if (status == HardwareStatusResult.Success)
                {
                    success = true;
                }

                var sendStatus = status;
                status = _hardware.TerminateUpgrade(success);
                // Trace: a send Success with a terminate CommandTimeout yields Success. A send
                // failure X yields X whatever terminate returns. A send Success with some other
                // terminate error returns that error, yet the data setup below still runs.
                if (status == HardwareStatusResult.CommandTimeout)
                {
                    status = HardwareStatusResult.Success;  // Device doesn't respond to TERMINATE Command
                }
                if (!success)
                {
                    status = sendStatus;
                }

                // Restore data settings...
                if (success)
                {
                    // Waits 2 s before re-reading identity and pointers. The setup result is not
                    // used, so the returned status does not reflect it.
                    Thread.Sleep(2000);
                    SetupHardwareData();
                }
            }

            return status;
        }

        public HardwareStatusResult ReadMicrophoneStatus(ref MicrophoneStorageInfo microphoneInfo)
        {
            // Fills the caller's object with fixed values. RightCalibrationDate is MinSqlDate and
            // RightFitTestCount is InvalidFitTestCount (-1).
            if ( _isSimulator )
            {
                microphoneInfo.LeftSerialNumber = "Sim_L8";
                microphoneInfo.RightSerialNumber = "Sim_R8";
                microphoneInfo.LeftMeasurementSensitivity = 13f;
                microphoneInfo.LeftReferenceSensitivity = 13f;
                microphoneInfo.RightMeasurementSensitivity = 13f;
                microphoneInfo.RightReferenceSensitivity = 13f;
                microphoneInfo.LeftCalibrationDate = DateTime.Now.AddMonths(-1);
                microphoneInfo.RightCalibrationDate = EARfitHardwareConstants.MinSqlDate;
                microphoneInfo.RightFitTestCount = EARfitHardwareConstants.InvalidFitTestCount;
                microphoneInfo.FitTestCountOffset = EARfitHardwareConstants.FitTestCountOffset;
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- ReadMicrophoneStatus");
            }

            return _hardware.ReadMicrophoneStatus(ref microphoneInfo);
        }

        public HardwareStatusResult MeasureMicrophoneSensitivity(MicrophoneMeasureSensitivityCommand cmd, int numberOfSteps, ref double measuredSensitivity)
        {
            // In simulator mode measuredSensitivity is returned unchanged.
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- MeasureMicrophoneSensitivity");
            }

            return _hardware.MeasureMicrophoneSensitivity(cmd, numberOfSteps, ref measuredSensitivity);
        }

        public HardwareStatusResult WriteMicrophoneValue(WriteMicrophoneSettingCommand cmd, MicrophoneStorageInfo info)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- MeasureMicrophoneSensitivity");
            }

            return _hardware.WriteMicrophoneValue(cmd, info);
        }

        public HardwareStatusResult WritePCBSerialNumber(string serialNumber)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- WritePCBSerialNumber");
            }

            var result = _hardware.WritePCBSerialNumber(serialNumber);
            // Updating the cached serial keeps SpeakerInfo in step with the device without a fresh
            // identity read. The inspection date below works the same way.
            if (result == HardwareStatusResult.Success)
            {
                _speakerInfo.PCBSerialNumber = serialNumber;
            }

            return result;
        }

        public HardwareStatusResult WritePCBInspectionDate(DateTime inspectionDate)
        {
            if ( _isSimulator  )
            {
                // Unlike most methods here, simulator mode returns CommandTimeout for this call
                // and for EnterBSLMode.
                return HardwareStatusResult.CommandTimeout;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- WritePCBInspectionDate");
            }

            var result = _hardware.WritePCBInspectionDate(inspectionDate);

            if (result == HardwareStatusResult.Success)
            {
                _speakerInfo.InspectionDate = inspectionDate;
            }

            return result;
        }

        public HardwareStatusResult EnterBSLMode()
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.CommandTimeout;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- EnterBSLMode");
            }

            return _hardware.EnterBSLMode();
        }

        public HardwareStatusResult ResetCommunications()
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- ResetCommunications");
            }

            return _hardware.ResetCommunications();
        }

        /// <summary>
        /// Sequence below delegates to this same hardware RunSequence call.
        /// </summary>
        public HardwareStatusResult RunSequence(AudioSequence sequence)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- RunSequence");
            }

            return _hardware.RunSequence(sequence);
        }

        public HardwareStatusResult SetLeftBaselineData(float[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetLeftBaselineData");
            }

            return _hardware.SetLeftBaselineData(data);
        }

        public HardwareStatusResult SetRightBaselineData(float[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetRightBaselineData");
            }

            return _hardware.SetRightBaselineData(data);
        }

        public HardwareStatusResult SetLeftCompensationData(float[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetLeftCompensationData");
            }

            return _hardware.SetLeftCompensationData(data);
        }

        public HardwareStatusResult SetRightCompensationData(float[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetRightCompensationData");
            }

            return _hardware.SetRightCompensationData(data);
        }

        public HardwareStatusResult SetBoneData(float[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- SetBoneData");
            }

            return _hardware.SetBoneData(data);
        }

        public HardwareStatusResult StartAudioLab()
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- StartAudioLab");
            }

            return _hardware.StartAudioLab();
        }

        public HardwareStatusResult StopAudio()
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- StopAudio");
            }

            return _hardware.StopAudio();
        }

        public HardwareStatusResult Sequence(AudioSequence sequence)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- Sequence");
            }

            return _hardware.RunSequence(sequence);
        }

        /// <summary>
        /// Refreshes the cached SpeakerInfo through GetSpeakerInfo but does not change IsConnected.
        /// </summary>
        public HardwareStatusResult GetUnitID()
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- GetUnitID");
            }

            return GetSpeakerInfo();
        }

        public HardwareStatusResult ReadMemory(ReadMemLocation location, ref byte[] data)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- ReadMemory");
            }

            // The caller's array reference is replaced by whatever the hardware returns. In
            // simulator mode it is left untouched.
            return _hardware.ReadMemory(location, out data);
        }

        public HardwareStatusResult ReadMemory(AudioSequence sequence)
        {
            if ( _isSimulator  )
            {
                return HardwareStatusResult.Success;
            }

            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- ReadMemory with AudioSequence");
            }

            return _hardware.ReadMemory(sequence);
        }

        /// <summary>
        /// Invoke this method to, potentially, change the USB device state -- plugged in, removed, etc. Call it automatically when an USB device changes state notification is received.
        /// </summary>
        /// <returns>true if the USB device has been connected, false otherwise</returns>
        public bool HandleDeviceStateChange()
        {
            // Trace with no hardware object and an EARfit5 present: pass 1 detects and builds it,
            // count goes 3→2, and pass 2 disconnects it, lets it handle the change and breaks. If
            // nothing is detected, all 3 passes build nothing, with no delay between them.
            int count = MaxRetries - 1;
            while (count > 0)
            {
                if ( _hardware != null)
                {
                    _hardware.Disconnect();

                    // On failure SpeakerInfo is marked not connected and the object is dropped. In
                    // both outcomes the loop ends at the break.
                    var success = _hardware.HandleDeviceStateChange();
                    
                    if( ! success)
                    {
                        if(SpeakerInfo != null)
                        {
                            SpeakerInfo.IsConnected = false;
                        }
                        _hardware = null;    // Disable hardware until the software user re-connects to it
                    }
                    break;
                }
                else
                {
                    var deviceType = DetectHardware(_desiredHardwareType);

                    BuildHardware(deviceType);
                }
                count--;
            }

            if( _hardware != null)
            {
                // A rebuilt device must pass identity and pointer setup, or it is closed and
                // dropped. The return value then reports not connected.
                HardwareStatusResult status = SetupHardwareData();
                if (status != HardwareStatusResult.Success)
                {
                    _hardware.Dispose();
                    _hardware = null;
                }

            }

            return (_hardware != null);
        }
        #endregion IAmHAL

        #region Support

        /// <summary>
        /// Only EARfit5 is ever probed. A desired type other than Unknown or EARfit5 yields Unknown
        /// without probing, and simulator mode always yields Simulator.
        /// </summary>
        private EARFitHardwareType DetectHardware(EARFitHardwareType desiredHardwareType)
        {
            if(_isSimulator)
            {
                return EARFitHardwareType.Simulator;
            }

            EARFitHardwareType result = EARFitHardwareType.Unknown;

            if ( ( desiredHardwareType == EARFitHardwareType.Unknown ) ||
                 ( desiredHardwareType == EARFitHardwareType.EARfit5 ) )
            {
                if (EARfitHardware.DetectHardware())
                {
                    result = EARFitHardwareType.EARfit5;
                }
            }

            return result;
        }

        /// <summary>
        /// Makes up to 4 attempts and returns the last attempt's status. After each failed attempt,
        /// including the last, it flushes buffers and sleeps 250 ms, so a full failure costs about
        /// 1 s.
        /// </summary>
        private HardwareStatusResult SetupHardwareData()
        {
            int count = 0;
            HardwareStatusResult result = HardwareStatusResult.Success;

            while (count < MaxRetries)
            {
                try
                {
                    // Any exception from the identity read, including the null-hardware
                    // InvalidOperationException, becomes NotReady, and the loop retries.
                    result = GetSpeakerInfo();
                }
                catch
                {
                    result = HardwareStatusResult.NotReady;
                }
                if (result == HardwareStatusResult.Success)
                {
                    // IsConnected becomes true as soon as identity is read. It stays true even if
                    // every later pointer read fails.
                    _speakerInfo.IsConnected = true;
                    // SSL units skip the pointer read, so for them identity alone is enough to
                    // succeed.
                    if ((!_speakerInfo.IsSSL))
                    {
                        result = _hardware.GetPointerData();
                    }
                }

                if ( result == HardwareStatusResult.Success )
                {
                    break;  // We are good to proceed...
                }

                // Empty possible buffers...
                if (_hardware != null)
                {
                    _hardware.FlushBuffers();
                }
                Thread.Sleep( 250 );
                count++;
            }
            return result;
        }

        /// <summary>
        /// An existing object is reused and its device types are set up again. Any other type sets
        /// _hardware to null. The callers shown check _hardware rather than this return value.
        /// </summary>
        private bool BuildHardware(EARFitHardwareType desiredHardwareType)
        {
            if (desiredHardwareType == EARFitHardwareType.EARfit5)
            {
                if (_hardware == null)
                {
                    _hardware = new EARfitHardware(_callback);
                }
                _hardware.SetupDeviceTypes();
            }
            else
            {
                _hardware = null;
            }

            return (_hardware != null);
        }

        private HardwareStatusResult OpenDevice(EARFitHardwareType desiredHardwareType)
        {
            HardwareStatusResult status = HardwareStatusResult.Success;

            // Any previous object is disconnected and dropped before detection, so a failed
            // detection leaves _hardware null.
            if (_hardware != null)
            {
                _hardware.Disconnect();
                _hardware = null;
            }

            var hardwareType = DetectHardware(desiredHardwareType);
            BuildHardware(hardwareType);

            if (_hardware == null)
            {
                status = HardwareStatusResult.NoDriverFound;
            }

            return status;
        }

        /// <summary>
        /// Fields are copied into the cached info only on success. After a failure the previous
        /// values remain.
        /// </summary>
        private HardwareStatusResult GetSpeakerInfo()
        {
            if (_hardware == null)
            {
                throw new InvalidOperationException("Hardware has not been setup -- GetSpeakerInfo");
            }

            var store = new UnitIDStore();
            var result = _hardware.GetUnitID(store);
            if (result == HardwareStatusResult.Success)
            {
                _speakerInfo.PCBSerialNumber = store.SerialNumber;
                _speakerInfo.FeatureBytes = store.FeatureList;
                _speakerInfo.DSP_FirmwareVersion = store.DspFirmwareVersion;
                _speakerInfo.SSL_FirmwareVersion = store.SslFirmwareVersion;
                _speakerInfo.USB_FirmwareVersion = store.UsbFirmwareVersion;
                _speakerInfo.InspectionDate = store.InspectionDateUTC.ToLocalTime(); // Normally data returned in UTC;
                _speakerInfo.SystemErrorState = store.SystemErrorState;
                _speakerInfo.ErrorCodes = store.ErrorCodes;
                _speakerInfo.DLLVersion = GetType().Assembly.GetName().Version.ToString();
            }

            return result;
        }

        #endregion Support

        #region IDisposable Support

        /// <summary>
        /// After the first Dispose, later calls do nothing.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disconnect runs first, so IsConnected is false before the hardware object is
                    // disposed and released.
                    Disconnect();
                    if (_hardware != null)
                    {
                        _hardware.Dispose();
                    }
                    _hardware = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
