/*
 * Drives an EARfit USB device through a request/reply protocol. Each command method builds a
 * big-endian payload. SendBuffer frames it with a wakeup byte, a header byte, a frame counter, a
 * length, the command word, byte stuffing and a closing pair. GetResponse then waits for the reply
 * whose command word has bit 15 set. Incoming bytes reach CapturePacket through the queue handed
 * to the device in Connect, and a parser whose state is kept in fields strips the framing.
 * Sequence runs need GetPointerData first to load device addresses into _memoryPointer;
 * RunSequence then starts the run, polls the ready word and reads the results through ReadMemory,
 * whose word counts come from a static table that the NumberOfNonOctaveBandSamples setter rewrites
 * for all instances.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// A send and its reply share _insideMethod, _parserState, _packetLength and _receiveBuffer, so
    /// overlapping calls on one instance would interleave their parsing.
    /// </summary>
    internal class EARfitHardware : IDisposable
    {
        /// <summary>
        /// Command words go out as two big-endian bytes right after the frame length. A reply
        /// echoes the same value with ANSWER_MASK (bit 15) set; for example, CMD_READ_MEMORY 0x0005
        /// is answered by 0x8005.
        /// </summary>
        private enum Command : UInt16
        {
            CMD_GET_POINTER = 0x0001,
            CMD_START_SEQUENCE = 0x0002,
            CMD_SET_COMP = 0x0003,
            CMD_READ_MEMORY = 0x0005,
            CMD_SIMPLIFIED_SEQ = 0x0006,
            CMD_SET_L_BASELINE = 0x0007,
            CMD_SET_R_BASELINE = 0x0008,
            CMD_SET_L_COMP = 0x0009,
            CMD_INIT_UPGRADE_EF4 = 0x0007,
            CMD_SEND_RECORD_EF4 = 0x0008,
            CMD_TERM_UPGRADE_EF4 = 0x0009,
            CMD_SET_R_COMP = 0x000A,
            CMD_SET_BONE = 0x000B,
            CMD_SET_AUDIOPARAM = 0x000C,
            CMD_GET_AUDIOPARAM = 0x000D,
            CMD_STOP_AUDIO = 0x000E,
            CMD_START_AUDIO = 0x000F,
            CMD_SWITCH_MODE = 0x0010,
            CMD_GET_UNITID = 0x0011,
            CMD_INIT_UPGRADE_EF5 = 0x0012,
            CMD_SEND_RECORD_EF5 = 0x0013,
            CMD_STORE_IMAGE_EF5 = 0x0014,
            CMD_MEASURE_SENSITIVITY = 0x0015,
            CMD_MICROPHONE_INFO = 0x0016,
            CMD_TERM_UPGRADE_EF5 = 0x0017,
            CMD_STORE_PCB_SERIAL = 0x0018,
            CMD_STORE_INSPECTION_DATE = 0x0019,
            CMD_DOWNLOAD_SSL = 0x001a,
            CMD_BSL = 0x001e
        };

        /// <summary>
        /// Status word that several replies carry in their first two bytes. Zero means the command
        /// succeeded, and ConvertErrorCodeToHardwareStatus maps the other values.
        /// </summary>
        private enum ErrorCodes : int
        {
            CMD_UNKNOWN = 0x0FFF,
            CMD_SUCCEED = 0x0000,
            ONEWIREFAIL = 0x0001,
            ONEWIRECSUMFAIL = 0x0002,
            SENSITIVITYFAIL = 0x0003,
            RECORDSTARTCODE = 0x0004,
            RECORDTYPE = 0x0005,
            RECORDCHECKSUM = 0x0006,
            RECORDTIMEOUT = 0x0007,
            IMAGE_ERROR = 0x0008,
            FLASH_ERASE_ERROR = 0x0009
        }

        /// <summary>
        /// Subcommand sent as a four-byte big-endian integer at the start of a CMD_MICROPHONE_INFO
        /// payload; each write value is its read value plus one.
        /// </summary>
        private enum MicrophoneSettingCommand
        {
            ReadLeftReference = 0,
            WriteLeftReference = 1,
            ReadLeftMeasurement = 2,
            WriteLeftMeasurement = 3,
            ReadRightReference = 4,
            WriteRightReference = 5,
            ReadRightMeasurement = 6,
            WriteRightMeasurement = 7,
            ReadLeftSerialNumber = 8,
            WriteLeftSerialNumber = 9,
            ReadRightSerialNumber = 10,
            WriteRightSerialNumber = 11,
            ReadLeftCalDate = 12,
            WriteLeftCalDate = 13,
            ReadRightCalDate = 14,
            WriteRightCalDate = 15
        }

        /// <summary>
        /// States of CapturePacket's byte parser: waiting for the wakeup byte, waiting for the
        /// header byte, storing frame bytes, and deciding what a wakeup byte inside a frame means.
        /// </summary>
        private enum ProtocolParserState
        {
            PCPST_HEADER1 = 0,
            PCPST_HEADER2 = 1,
            PCPST_DATA = 2,
            PCPST_CLOSURE2 = 3
        };

        // Some numbers are changed depending whether we're operating in polar or non-polar mode. 
        private static int[] _nonOctaveBandIndiciesNonPolar = {12, 13, 15, 16, 21, 25, 26, 27};
        /// <summary>
        /// Both arrays hold 1-based positions in _readMemorySizes. SetBufferSize writes the sample
        /// count to the non-polar positions and twice the count to these polar ones.
        /// </summary>
        private static int[] _nonOctaveBandIndiciesPolar = { 14, 17, 22, 23, 24, 28}; 

        /// <summary>
        /// Words to read for each ReadMemLocation, indexed by the location's numeric value minus
        /// one, with 48 entries. The array is static, so SetBufferSize changes it for every
        /// instance; the 1024 and 2048 values at the listed positions hold only until the first
        /// resize.
        /// </summary>
        private static ushort[] _readMemorySizes =
            {
                1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1024, 1024, 2048, 1024, 1024, 2048, 1, 1, 1, 1024, 2048, 2048, 2048,
                1024, 1024, 1024, 2048, 7, 7, 7, 7, 7, 7, 7, 7, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1
            };

        /// <summary>
        /// Byte widths used to step through replies and size buffers: 2 for 16-bit values, 4 for
        /// 32-bit values and floats, 8 for 64-bit values.
        /// </summary>
        private static readonly int SizeofInt16 = Marshal.SizeOf(typeof(Int16));
        private static readonly int SizeofUInt16 = Marshal.SizeOf(typeof(UInt16));
        private static readonly int SizeofInt32 = Marshal.SizeOf(typeof(Int32));
        private static readonly int SizeofUInt32= Marshal.SizeOf(typeof(UInt32));
        private static readonly int SizeofInt64 = Marshal.SizeOf(typeof(Int64));
        private static readonly int SizeofUInt64= Marshal.SizeOf(typeof(UInt64));
        private static readonly int SizeofSingle = Marshal.SizeOf(typeof(float));


        // GUID for EARfit devices
        private static readonly Guid EARfit5Guid = new Guid("156B731A-DBBB-4b29-B29E-C4B36286F728");

        // Constants
        private const int MaxPacketLength = 8192;
        /// <summary>
        /// Milliseconds per sequence step. ProcessSequenceData sleeps this times the step count,
        /// and MeasureMicrophoneSensitivity adds it per step to its reply timeout.
        /// </summary>
        private const int SEQUENCE_TIME_PER_STEP = 70;
        /// <summary>
        /// Fixed extra milliseconds added to the sensitivity measurement timeout.
        /// </summary>
        private const int ONE_WIRE_OVERHEAD = 500;
        /// <summary>
        /// Timeouts in milliseconds passed to GetResponse: the first for the reset probe, the
        /// second for ordinary commands, and ReadMemoryTimeout for each ReadMemory chunk.
        /// </summary>
        private const int ResetCommandTimeout = 1500;
        private const int CommandTimeout = 4000;
        private const int ReadMemoryTimeout = 6000; // increased from 4 secs so it didn't timeout with the larger number of non-octave-band samples 
        /// <summary>
        /// Largest number of bytes requested from the device in one Read call from ReadBuffer.
        /// </summary>
        private const int MAX_READ_BUFFER = 2048;
        private const int MAX_WRITE_BUFFER = 128;
        private const int OCTAVE_SIZE = 7;

        /// <summary>
        /// A frame starts with 0x55 0x7E and ends with 0x55 0xE7. Any 0x55 in the counter, length
        /// or payload is followed by a 0x00 stuffing byte, so the receiver can tell data from
        /// framing.
        /// </summary>
        private const byte PCP_WAKEUP_BYTE = 0x55;
        private const byte PCP_HEADER_BYTE = 0x7E;
        private const byte PCP_CLOSURE_BYTE = 0xE7;
        private const byte STUFFING_BYTE = 0x00;
        /// <summary>
        /// Set in the command word of every reply that GetResponse accepts.
        /// </summary>
        private const ushort ANSWER_MASK = 0x8000;
        /// <summary>
        /// SendBuffer tries a write up to MAX_RETRIES + 1 times, that is, three attempts.
        /// </summary>
        private const int MAX_RETRIES = 2;
        private const int SleepyTimeIdle = 1;

        // fields
        private EARFitHardwareType _earfitDeviceType;
        /// <summary>
        /// Chosen by SetupDeviceTypes. It stays non-null after Disconnect, so Connect can reopen
        /// the same device.
        /// </summary>
        private USBDevice _device;
        private ShowMessageCallback _callback;
        /// <summary>
        /// Byte queue handed to the device in Connect; CapturePacket drains it one byte at a time.
        /// </summary>
        private CircularBuffer _messageQueue = new CircularBuffer();

        private ushort _packetCounter; // PCP2 frames' index

        /// <summary>
        /// Number of bytes stored in _receiveBuffer for the frame being parsed, stuffing bytes
        /// included.
        /// </summary>
        private int _packetLength;
        /// <summary>
        /// Parser state lives in fields, so a frame split across several CapturePacket calls is
        /// resumed where it stopped; GetResponse resets it before each wait.
        /// </summary>
        private ProtocolParserState _parserState;
        /// <summary>
        /// Device addresses for each result location, loaded by GetPointerData and read by
        /// FindAddressOfLocation. Until that succeeds, ReadMemory uses whatever a newly constructed
        /// BufferPointer holds.
        /// </summary>
        private BufferPointer _memoryPointer = new BufferPointer();
        /// <summary>
        /// Default matches the 1024 entries in _readMemorySizes; setting the property rewrites that
        /// table.
        /// </summary>
        private int _numberOfNonOctaveBandSamples = 1024;
        /// <summary>
        /// Holds one frame's bytes between the header and the closure, 8192 bytes at most.
        /// </summary>
        private byte[] _receiveBuffer = new byte[MaxPacketLength];
        /// <summary>
        /// Set by SendBuffer and cleared by GetResponse or ResetCommunications. It therefore stays
        /// set when a send fails and no reply is awaited.
        /// </summary>
        private bool _insideMethod;

        /// <summary>
        /// SendPacketSize is the firmware chunk size in bytes. ReceivePacketSize is the number of
        /// words per memory read: 1024 / 4 = 256.
        /// </summary>
        internal EARfitHardware(ShowMessageCallback callback)
        {
            _callback = callback;
            _earfitDeviceType = EARFitHardwareType.Unknown;
            SendPacketSize = 256;
            ReceivePacketSize = 1024/DataSize;
        }

        /// <summary>
        /// Setting this rewrites the shared word-count table. Later ReadMemory calls for the
        /// non-octave-band locations then fetch that many words, or twice as many for the polar
        /// ones.
        /// </summary>
        internal int NumberOfNonOctaveBandSamples
        {
            get { return _numberOfNonOctaveBandSamples; }
            set
            {
                _numberOfNonOctaveBandSamples = value;
                SetBufferSize(_numberOfNonOctaveBandSamples);
            }
        }

        internal int SendPacketSize { get; set; }

        internal int ReceivePacketSize { get; set; }

        internal EARFitHardwareType DeviceType
        {
            get { return _earfitDeviceType; }
        }

        internal BufferPointer MemoryPointerData
        {
            get { return _memoryPointer; }
        }

        /// <summary>
        /// Reports whether at least one device with the EARfit GUID is present, without opening it.
        /// </summary>
        internal static bool DetectHardware()
        {
            List<USBDevice> result = USBDevice.GetAvailableDevices(EARfit5Guid);
            Trace.WriteLine("[" + DateTime.Now.ToString("H:mm:ss.ffff") +
                            " EARfit5.HardwareAbstractionLarer.DetectHardware()]  EARfit devices found:  " +
                            result.Count);
            return (result.Count > 0);
        }

        /// <summary>
        /// Clamps to the range [MinStoredFitTestCount, MaxStoredFitTestCount]; for example, a value
        /// above the maximum returns the maximum.
        /// </summary>
        public static long RangeCheckFitTestCount(long fitTestCount)
        {
            return Math.Max(Math.Min(fitTestCount, EARfitHardwareConstants.MaxStoredFitTestCount),
                            EARfitHardwareConstants.MinStoredFitTestCount);
        }

        /// <summary>
        /// True once a device object has been chosen, whether or not it is currently open.
        /// </summary>
        protected bool IsHardwareStillValid
        {
            get { return (_device != null); }
        }

        /// <summary>
        /// Width of one memory word in bytes (4); ReadMemory sizes its output as words times this.
        /// </summary>
        protected int DataSize
        {
            get { return SizeofInt32; }
        }

        #region sequence commands

        /// <summary>
        /// Positions in the index arrays are 1-based, hence index - 1. For example, 512 samples
        /// sets positions 12, 13, 15, 16, 21, 25, 26 and 27 to 512, and positions 14, 17, 22, 23,
        /// 24 and 28 to 1024. The ushort cast keeps only the low 16 bits, so counts past 65535
        /// wrap, or past 32767 for the doubled entries.
        /// </summary>
        protected void SetBufferSize(int numberOfNonOctaveBandSamples)
        {
            // update non-polar commands
            foreach (int index in _nonOctaveBandIndiciesNonPolar)
                _readMemorySizes[index - 1] = (ushort) numberOfNonOctaveBandSamples;

            // update polar commands
            foreach (int index in _nonOctaveBandIndiciesPolar)
                _readMemorySizes[index - 1] = (ushort) (numberOfNonOctaveBandSamples*2);
        }

        /// <summary>
        /// Sends an empty CMD_GET_POINTER and, on success, loads the 29 returned addresses into
        /// _memoryPointer. Every ReadMemory by location uses these addresses, including the
        /// ready-flag poll, so this must succeed before RunSequence.
        /// </summary>
        internal HardwareStatusResult GetPointerData()
        {
            Command cmd = Command.CMD_GET_POINTER;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            // Once the send succeeds, the old pointers are replaced by a new BufferPointer before
            // waiting. A failed reply therefore leaves none of the previous addresses.
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                _memoryPointer = new BufferPointer();
                byte[] ret = null;
                result = GetResponse(cmd, CommandTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    UpdateBufferPointers(ret);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the audio settings; only the first reply byte is used, as the speaker volume.
        /// </summary>
        internal HardwareStatusResult GetAudioParameters(AudioParameters parameters)
        {
            Command cmd = Command.CMD_GET_AUDIOPARAM;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                result = GetResponse(cmd, CommandTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    PopulateAudioParameters(ret, parameters);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the speaker volume as a single byte and waits for the acknowledgement; the reply
        /// body is not inspected.
        /// </summary>
        internal HardwareStatusResult SetAudioParameters(AudioParameters parameters)
        {
            Command cmd = Command.CMD_SET_AUDIOPARAM;
            byte[] cmdBuff = BuildSetAudioParametersBuffer(parameters);

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                result = GetResponse(cmd, CommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// Empty payload; success only means the device answered with CMD_START_AUDIO plus bit 15.
        /// </summary>
        internal HardwareStatusResult StartAudioLab()
        {
            Command cmd = Command.CMD_START_AUDIO;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                result = GetResponse(cmd, CommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// Empty payload; only the matching acknowledgement is awaited.
        /// </summary>
        internal HardwareStatusResult StopAudio()
        {
            Command cmd = Command.CMD_STOP_AUDIO;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                result = GetResponse(cmd, CommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// The payload is the left, right and bone compensation floats back to back, four
        /// big-endian bytes each. There is no length prefix, so the array sizes alone decide where
        /// one list ends.
        /// </summary>
        internal HardwareStatusResult SetSequenceCompensation(SequenceCompensation comp)
        {
            Command cmd = Command.CMD_SET_COMP;
            List<byte> tempData = new List<byte>();
            tempData.AddRange(ConvertFloatListToBytes(comp.L_Compensation));
            tempData.AddRange(ConvertFloatListToBytes(comp.R_Compensation));
            tempData.AddRange(ConvertFloatListToBytes(comp.BoneCompensation));
            byte[] cmdBuff = tempData.ToArray();

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                result = GetResponse(cmd, CommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// Shared by the baseline, compensation and bone setters. It sends each float as four
        /// big-endian bytes and succeeds once the matching reply arrives; the reply body is
        /// ignored.
        /// </summary>
        private HardwareStatusResult SendDataToHardware(Command command, float[] data)
        {
            List<byte> tempData = new List<byte>();
            tempData.AddRange(ConvertFloatListToBytes(data));
            byte[] cmdBuff = tempData.ToArray();

            // send command
            HardwareStatusResult result = SendBuffer(command, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                result = GetResponse(command, CommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// Sends the step count and waits for the acknowledgement. ProcessSequenceData then blocks
        /// for the length of the run and reads the results into sequence.
        /// </summary>
        internal HardwareStatusResult RunSequence(AudioSequence sequence)
        {
            if (sequence.NbSteps < 1)
            {
                return HardwareStatusResult.InvalidParameter;
            }
            Command cmd = Command.CMD_SIMPLIFIED_SEQ;
            // Step count as two big-endian bytes; for example, 300 steps gives 0x01 0x2C. Only the
            // low 16 bits of NbSteps are sent.
            List<byte> cmdBuffList = new List<byte> {(byte) ((sequence.NbSteps >> 8) & 0xFF), (byte) (sequence.NbSteps & 0xFF)};

            byte[] cmdBuff = cmdBuffList.ToArray();

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                result = GetResponse(cmd, CommandTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    result = ProcessSequenceData(ref sequence);
                }
            }
            return result;
        }

        internal HardwareStatusResult SetLeftBaselineData(float[] data)
        {
            return SendDataToHardware(Command.CMD_SET_L_BASELINE, data);
        }

        internal HardwareStatusResult SetRightBaselineData(float[] data)
        {
            return SendDataToHardware(Command.CMD_SET_R_BASELINE, data);
        }

        internal HardwareStatusResult SetLeftCompensationData(float[] data)
        {
            return SendDataToHardware(Command.CMD_SET_L_COMP, data);
        }

        internal HardwareStatusResult SetRightCompensationData(float[] data)
        {
            return SendDataToHardware(Command.CMD_SET_R_COMP, data);
        }

        internal HardwareStatusResult SetBoneData(float[] data)
        {
            return SendDataToHardware(Command.CMD_SET_BONE, data);
        }

        /// <summary>
        /// Reads every result the sequence has room for; see ReadResults.
        /// </summary>
        internal HardwareStatusResult ReadMemory(AudioSequence sequence)
        {
            return ReadResults(sequence);
        }

        /// <summary>
        /// Reads a location's words in chunks of ReceivePacketSize words, 256 by default. For
        /// example, 1024 words take four requests, each copying 256 × 4 = 1024 bytes into data at
        /// destOffset × 4. data always holds totalCount × 4 bytes; if a chunk fails, the loop stops
        /// and the rest stays zero.
        /// </summary>
        internal HardwareStatusResult ReadMemory(ReadMemLocation location, out byte[] data)
        {
            var packetSize = (ushort) ReceivePacketSize;
            // Six bytes of the reply body come before the 16-bit sample count, so the count sits
            // at offset 6 and the samples start at offset 8.
            int preambleSize = 3*SizeofUInt16;
            UInt16 totalCount = FindWordSizeForLocation(location);
            uint startAddress = FindAddressOfLocation(location);
            data = new byte[totalCount*DataSize];
            HardwareStatusResult result = HardwareStatusResult.Success;

            Command cmd = Command.CMD_READ_MEMORY;
            int destOffset = 0;

            while ((totalCount > 0) && (result == HardwareStatusResult.Success))
            {
                // The last chunk takes the remainder; for example, 300 words at 256 per chunk are
                // read as 256 and then 44.
                ushort nbSamples = (totalCount > packetSize) ? packetSize : totalCount;

                // Request body: two zero bytes, then the 32-bit start address and the 16-bit word
                // count, all big-endian.
                byte[] cmdBuff = new byte[]
                    {
                        0x00, 0x00, (byte) ((startAddress >> 24) & 0xFF), (byte) ((startAddress >> 16) & 0xFF),
                        (byte) ((startAddress >> 8) & 0xFF), (byte) (startAddress & 0xFF),
                        (byte) ((nbSamples >> 8) & 0xFF), (byte) (nbSamples & 0xFF)
                    };

                result = SendBuffer(cmd, cmdBuff);
                byte[] ret = null;
                if (result == HardwareStatusResult.Success)
                {
                    // Memory reads use the longer ReadMemoryTimeout of 6000 ms.
                    result = GetResponse(cmd, ReadMemoryTimeout, out ret);
                    if (result != HardwareStatusResult.Success)
                    {
                        break;
                    }
                    // The device must echo the requested count; any other value ends the read with
                    // InvalidResponseLength.
                    int dataLength = (ret[preambleSize] << 8) + ret[preambleSize + 1];
                    if (dataLength != nbSamples)
                    {
                        result = HardwareStatusResult.InvalidResponseLength;
                        break;
                    }
                    if ((preambleSize + SizeofUInt16 + dataLength * DataSize) > ret.Length)
                    {
                        Console.WriteLine("Fooey");
                    }
                    Buffer.BlockCopy(ret, preambleSize + SizeofUInt16, data, destOffset*DataSize, dataLength*DataSize);
                }

                // The address advances by ReceivePacketSize, which equals nbSamples for every
                // chunk but the last.
                totalCount -= nbSamples;
                destOffset += nbSamples;
                startAddress += packetSize;
            }

            return result;
        }

        #endregion

        #region single commands

        /// <summary>
        /// Sends the reset probe, then clears _insideMethod whatever the outcome, because a failed
        /// send leaves it set.
        /// </summary>
        internal HardwareStatusResult ResetCommunications()
        {
            HardwareStatusResult result = ResetCommunicationsChildProcess();
            _insideMethod = false;
            return result;
        }

        /// <summary>
        /// Takes the first matching device. If none is present, _device and DeviceType keep their
        /// earlier values.
        /// </summary>
        internal void SetupDeviceTypes()
        {
            List<USBDevice> result = USBDevice.GetAvailableDevices(EARfit5Guid);
            if (result.Count > 0)
            {
                _device = result[0];
                _earfitDeviceType = EARFitHardwareType.EARfit5;
            }
        }

        /// <summary>
        /// Returns NoDriverFound when no device has been chosen and FailedToOpenDriver when Open
        /// returns false. The queue passed to Open is the one CapturePacket reads from.
        /// </summary>
        internal HardwareStatusResult Connect()
        {
            HardwareStatusResult result = HardwareStatusResult.FailedToOpenDriver;

            if (_device == null)
            {
                result = HardwareStatusResult.NoDriverFound;
            }
            else if (_device.Open(_messageQueue))
            {
                result = HardwareStatusResult.Success;
            }
            return result;
        }

        /// <summary>
        /// Re-enumerates devices but reconnects the already chosen _device rather than the listed
        /// one. With none listed, it closes the device and returns false.
        /// </summary>
        internal bool HandleDeviceStateChange()
        {
            bool ret = false;
            List<USBDevice> deviceList = USBDevice.GetAvailableDevices(EARfit5Guid);
            if (deviceList.Count > 0)
            {
                ret = (Connect() == HardwareStatusResult.Success);
            }
            else
            {
                Disconnect();
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Drops any received bytes not yet parsed, so a stale reply cannot be taken for the next
        /// command's reply.
        /// </summary>
        internal void FlushBuffers()
        {
            _messageQueue.Clear();
        }

        /// <summary>
        /// Closes the device but keeps the object, so IsHardwareStillValid stays true and Connect
        /// can reopen it.
        /// </summary>
        internal HardwareStatusResult Disconnect()
        {
            HardwareStatusResult result = HardwareStatusResult.FailedToOpenDriver;

            if (_device == null)
            {
                result = HardwareStatusResult.NoDriverFound;
            }
            else
            {
                _device.CloseDevice();
                result = HardwareStatusResult.Success;
            }
            return result;
        }

        #endregion

        #region firmware upgrade commands

        /// <summary>
        /// Starts a firmware upgrade. The reply's first word is a status, and an empty reply counts
        /// as success.
        /// </summary>
        internal HardwareStatusResult StartFirmwareUpdate()
        {
            Command cmd = Command.CMD_INIT_UPGRADE_EF5;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                int currentPos = 0;
                result = GetResponse(cmd, CommandTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    if (currentPos < ret.Length)
                    {
                        int status = GetWordValue(ret, ref currentPos);
                        if (status != (int) ErrorCodes.CMD_SUCCEED)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends S-record text one record at a time, splitting each record into SendPacketSize-byte
        /// packets (256 by default) that each need an acknowledgement. Progress goes to the
        /// callback as a percentage, and a false return stops the upload with UserCancelled.
        /// srecordData must not be empty, because its last character is indexed.
        /// </summary>
        internal HardwareStatusResult SendFirmware(string srecordData, ShowDownloadProgressCallback callback)
        {
            Command cmd = Command.CMD_SEND_RECORD_EF5;

            // Line feeds are removed and a carriage return is ensured at the end, so records are
            // separated by CR alone.
            string srecords = srecordData.Replace("\n", "");
            if (srecords[srecords.Length - 1] != '\r')
            {
                srecords += "\r";
            }
            byte[] bufferToSend = Encoding.ASCII.GetBytes(srecords);

            int currentPos = 0;
            HardwareStatusResult result = HardwareStatusResult.Success;
            double reportedSoFar = 0;
            // Percent per byte; for example, a 1000-byte image gives 0.1, so a full 256-byte
            // packet adds 25.6.
            double ratio = 100.0/bufferToSend.Length;

            if (!SendClientDownloadProgress(callback, reportedSoFar))
            {
                return HardwareStatusResult.UserCancelled;
            }

            bool areMoreRecords = true;
            while (areMoreRecords)
            {
                // A record runs up to the next ':' after its own first byte. The search starts at
                // currentPos + 1 so that the ':' opening the current record is not found. For
                // example, ":A<CR>:B<CR>" yields ":A<CR>" and then ":B<CR>".
                int subLength = Array.IndexOf(bufferToSend, (byte) ':', currentPos + 1);
                if (subLength < 0)
                {
                    subLength = bufferToSend.Length;
                    areMoreRecords = false;
                }

                int leftToSend = subLength - currentPos;

                int subPos = 0;
                while (subPos < leftToSend)
                {
                    int lenToSend = Math.Min(SendPacketSize, leftToSend - subPos);
                    byte[] toSend = new byte[lenToSend];
                    Buffer.BlockCopy(bufferToSend, currentPos + subPos, toSend, 0, lenToSend);
                    result = SendBuffer(cmd, toSend);
                    // Progress counts the packet whether or not it was accepted, and the callback
                    // runs before the result is checked.
                    reportedSoFar += (toSend.Length*ratio);
                    if (result == HardwareStatusResult.Success)
                    {
                        // wait for a response
                        byte[] ret = null;
                        result = GetResponse(cmd, CommandTimeout, out ret);
                        int recordStatus = 0;
                        if (result == HardwareStatusResult.Success)
                        {
                            // The first reply word is the record status; a nonzero value maps to a
                            // HardwareStatusResult and ends the upload.
                            if (ret.Length >= 2)
                            {
                                recordStatus = GetWordValue(ret, ref recordStatus);
                                if (recordStatus != (int) ErrorCodes.CMD_SUCCEED)
                                {
                                    result = ConvertErrorCodeToHardwareStatus(recordStatus);
                                }
                            }
                        }
                    }
                    if (!SendClientDownloadProgress(callback, reportedSoFar))
                    {
                        return HardwareStatusResult.UserCancelled;
                    }
                    if (result != HardwareStatusResult.Success)
                    {
                        areMoreRecords = false;
                        break;
                    }
                    subPos += lenToSend;
                }
                // currentPos moves to the next record even when the inner loop stopped early;
                // areMoreRecords being false then ends the outer loop.
                currentPos += leftToSend;
            }
            return result;
        }

        /// <summary>
        /// After a good download, the image is stored with five times the usual timeout (20000 ms);
        /// otherwise the upgrade is simply ended. Either way, the first reply word, when present,
        /// is checked as a status.
        /// </summary>
        internal HardwareStatusResult TerminateUpgrade(bool firmwareSuccessfullyDownloaded)
        {
            Command cmd = firmwareSuccessfullyDownloaded ? Command.CMD_STORE_IMAGE_EF5 : Command.CMD_TERM_UPGRADE_EF5;

            int timeout = firmwareSuccessfullyDownloaded ? CommandTimeout*5 : CommandTimeout;

            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                int currentPos = 0;
                result = GetResponse(cmd, timeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    if (ret.Length >= 2)
                    {
                        int status = GetWordValue(ret, ref currentPos);
                        if (status != (int) ErrorCodes.CMD_SUCCEED)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The serial is padded with spaces to exactly 20 ASCII bytes. A serial longer than 20
        /// characters makes the padding count negative, and new string throws
        /// ArgumentOutOfRangeException; non-ASCII characters are encoded as '?'.
        /// </summary>
        internal HardwareStatusResult WritePCBSerialNumber(string serialNumber)
        {
            var paddedString = serialNumber + new string(' ', 20 - serialNumber.Length);
            byte[] buf = Encoding.ASCII.GetBytes(paddedString);

            Command cmd = Command.CMD_STORE_PCB_SERIAL;
            int timeout = CommandTimeout;
            byte[] cmdBuff = buf;

            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;

            if (result == HardwareStatusResult.Success)
            {
                int currentPos = 0;
                result = GetResponse(cmd, timeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    if (ret.Length >= 2)
                    {
                        int status = GetWordValue(ret, ref currentPos);
                        if (status != (int) ErrorCodes.CMD_SUCCEED)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the date as UTC ticks in eight big-endian bytes, the same encoding the microphone
        /// calibration dates use.
        /// </summary>
        internal HardwareStatusResult WritePCBInspectionDate(DateTime inspectionDate)
        {
            Command cmd = Command.CMD_STORE_INSPECTION_DATE;
            int timeout = CommandTimeout;
            byte[] cmdBuff = ConvertToLongArray(inspectionDate.ToUniversalTime().Ticks);

            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;

            if (result == HardwareStatusResult.Success)
            {
                int currentPos = 0;
                result = GetResponse(cmd, timeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    if (ret.Length >= 2)
                    {
                        int status = GetWordValue(ret, ref currentPos);
                        if (status != (int) ErrorCodes.CMD_SUCCEED)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                    }
                }
            }
            return result;
        }

        #endregion

        #region firmware download commands

        /// <summary>
        /// Sends CMD_BSL with an empty payload and only waits for the acknowledgement.
        /// </summary>
        internal HardwareStatusResult EnterBSLMode()
        {
            Command cmd = Command.CMD_BSL;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                result = GetResponse(cmd, CommandTimeout, out ret);
            }
            return result;
        }

        #endregion

        #region microphone commands

        /// <summary>
        /// Sends 2059 zero bytes under CMD_GET_UNITID with the short ResetCommandTimeout. The reply
        /// body is ignored; only whether a matching reply arrived decides the result.
        /// </summary>
        internal HardwareStatusResult ResetCommunicationsChildProcess()
        {
            Command cmd = Command.CMD_GET_UNITID; // we don't really care
            byte[] cmdBuff = new byte[2059];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                result = GetResponse(cmd, ResetCommandTimeout, out ret);
            }
            return result;
        }

        /// <summary>
        /// The payload is the mode as four big-endian bytes plus the step count as two. The wait
        /// scales with the run, at 70 ms per step plus 500 ms; for example, 100 steps give 7500 ms.
        /// The reply holds a status word and, if it is at least six bytes long, a big-endian float
        /// sensitivity at offset 2, which is stored even when the status is nonzero.
        /// </summary>
        internal HardwareStatusResult MeasureMicrophoneSensitivity(MicrophoneMeasureSensitivityCommand mode,
                                                                   int numberOfSteps, ref double measuredSensitivity)
        {
            measuredSensitivity = 0;

            Command cmd = Command.CMD_MEASURE_SENSITIVITY;
            List<byte> tempData = new List<byte>();
            tempData.AddRange(ConvertToIntegerBytes((int) mode));
            tempData.AddRange(ConvertToWordBytes(numberOfSteps));
            byte[] cmdBuff = tempData.ToArray();

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                byte[] ret = null;
                int readTimeout = (SEQUENCE_TIME_PER_STEP*numberOfSteps) + ONE_WIRE_OVERHEAD;
                result = GetResponse(cmd, readTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    int currentPos = 0;
                    if ((ret != null) && (ret.Length >= 2))
                    {
                        int status = GetWordValue(ret, ref currentPos);
                        if (status != (int) ErrorCodes.CMD_SUCCEED)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                        if (ret.Length >= 6)
                        {
                            measuredSensitivity = GetFloatValue(ret, ref currentPos);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads eight stored values in a fixed order, one CMD_MICROPHONE_INFO round trip each,
        /// filling microphoneInfo as it goes. A send or receive failure, or an invalid value, stops
        /// the loop and is returned. A nonzero device status is recorded only if no earlier item
        /// set one, and reading then continues with the next item.
        /// </summary>
        internal HardwareStatusResult ReadMicrophoneStatus(ref MicrophoneStorageInfo microphoneInfo)
        {
            MicrophoneSettingCommand[] infoCommands =
                {
                    MicrophoneSettingCommand.ReadLeftSerialNumber,
                    MicrophoneSettingCommand.ReadRightSerialNumber,
                    MicrophoneSettingCommand.ReadLeftReference, MicrophoneSettingCommand.ReadLeftMeasurement,
                    MicrophoneSettingCommand.ReadRightReference, MicrophoneSettingCommand.ReadRightMeasurement,
                    MicrophoneSettingCommand.ReadLeftCalDate, MicrophoneSettingCommand.ReadRightCalDate
                };
            HardwareStatusResult result = HardwareStatusResult.Success;
            foreach (MicrophoneSettingCommand currentCommand in infoCommands)
            {
                Command cmd = Command.CMD_MICROPHONE_INFO;
                byte[] cmdBuff = ConvertToIntegerBytes((int) currentCommand);
                HardwareStatusResult commandResult = SendBuffer(cmd, cmdBuff);
                if (commandResult != HardwareStatusResult.Success)
                {
                    result = commandResult;
                    break;
                }

                // wait for a response
                byte[] ret = null;
                commandResult = GetResponse(cmd, CommandTimeout, out ret);
                if (commandResult != HardwareStatusResult.Success)
                {
                    result = commandResult;
                    break;
                }
                int currentPos = 0;
                if (ret != null)
                {
                    // Each reply starts with a status word, and the value follows at offset 2.
                    int status = GetWordValue(ret, ref currentPos);
                    if (status == (int) ErrorCodes.CMD_SUCCEED)
                    {
                        commandResult = HardwareStatusResult.Success;
                        switch (currentCommand)
                        {
                            case MicrophoneSettingCommand.ReadLeftReference:
                                float leftReference = GetFloatValue(ret, ref currentPos);
                                if (float.IsNaN(leftReference))
                                {
                                    commandResult = HardwareStatusResult.InvalidSensitivity;
                                }
                                else
                                {
                                    microphoneInfo.LeftReferenceSensitivity = leftReference;
                                }
                                break;
                            case MicrophoneSettingCommand.ReadLeftMeasurement:
                                float leftCal = GetFloatValue(ret, ref currentPos);
                                if (float.IsNaN(leftCal))
                                {
                                    commandResult = HardwareStatusResult.InvalidSensitivity;
                                }
                                else
                                {
                                    microphoneInfo.LeftMeasurementSensitivity = leftCal;
                                }
                                break;
                            case MicrophoneSettingCommand.ReadRightReference:
                                float rightReference = GetFloatValue(ret, ref currentPos);
                                if (float.IsNaN(rightReference))
                                {
                                    commandResult = HardwareStatusResult.InvalidSensitivity;
                                }
                                else
                                {
                                    microphoneInfo.RightReferenceSensitivity = rightReference;
                                }
                                break;
                            case MicrophoneSettingCommand.ReadRightMeasurement:
                                float rightCal = GetFloatValue(ret, ref currentPos);
                                if (float.IsNaN(rightCal))
                                {
                                    commandResult = HardwareStatusResult.InvalidSensitivity;
                                }
                                else
                                {
                                    microphoneInfo.RightMeasurementSensitivity = rightCal;
                                }
                                break;
                            case MicrophoneSettingCommand.ReadLeftSerialNumber:
                                int leftSerial = GetIntegralValue(ret, ref currentPos);
                                // GetIntegralValue yields a negative int when the top byte is 0x80
                                // or above, and such a value is rejected here.
                                if (leftSerial < 0)
                                {
                                    commandResult = HardwareStatusResult.InvalidSerialNumber;
                                }
                                else
                                {
                                    microphoneInfo.LeftSerialNumber = ConvertSerialNumberToString(leftSerial);
                                }
                                break;
                            case MicrophoneSettingCommand.ReadRightSerialNumber:
                                int rightSerial = GetIntegralValue(ret, ref currentPos);
                                if (rightSerial < 0)
                                {
                                    commandResult = HardwareStatusResult.InvalidSerialNumber;
                                }
                                else
                                {
                                    microphoneInfo.RightSerialNumber = ConvertSerialNumberToString(rightSerial);
                                }
                                break;
                            case MicrophoneSettingCommand.ReadLeftCalDate:
                                long leftCalTicks = GetLongValue(ret, ref currentPos);
                                // Ticks outside the accepted window are rejected; valid ticks are
                                // read as UTC and converted to local time.
                                if ((leftCalTicks < EARfitHardwareConstants.MIN_TICK_VALUE) ||
                                    (leftCalTicks > EARfitHardwareConstants.MAX_TICK_VALUE))
                                {
                                    commandResult = HardwareStatusResult.InvalidCalibrationDate;
                                }
                                else
                                {
                                    microphoneInfo.LeftCalibrationDate = new DateTime(leftCalTicks).ToLocalTime();
                                }
                                break;
                            case MicrophoneSettingCommand.ReadRightCalDate:
                                long rightCalTicks = GetLongValue(ret, ref currentPos);
                                // The right date slot holds either a date or a fit-test count.
                                // After the tick window check, a value below MinStoredFitTestCount
                                // is read as a date, and a value in [MinStoredFitTestCount,
                                // MaxStoredFitTestCount) as a count stored with FitTestCountOffset
                                // added. Anything else is an error.
                                if ((rightCalTicks < EARfitHardwareConstants.MIN_TICK_VALUE) ||
                                    (rightCalTicks > EARfitHardwareConstants.MAX_TICK_VALUE))
                                {
                                    commandResult = HardwareStatusResult.InvalidCalibrationDate;
                                }
                                else if (rightCalTicks < EARfitHardwareConstants.MinStoredFitTestCount)
                                {
                                    microphoneInfo.RightCalibrationDate = new DateTime(rightCalTicks).ToLocalTime();
                                    // InvalidFitTestCount marks a real date with no stored fit-test count.
                                    microphoneInfo.RightFitTestCount = EARfitHardwareConstants.InvalidFitTestCount;
                                }
                                else if (rightCalTicks >= EARfitHardwareConstants.MinStoredFitTestCount &&
                                         rightCalTicks < EARfitHardwareConstants.MaxStoredFitTestCount)
                                {
                                    // A stored count carries no date, so the date is set to
                                    // MinSqlDateLocal and the offset is removed from the count.
                                    microphoneInfo.RightCalibrationDate =
                                        EARfitHardwareConstants.MinSqlDateLocal;
                                    microphoneInfo.RightFitTestCount = rightCalTicks -
                                                                       EARfitHardwareConstants.
                                                                       FitTestCountOffset;
                                }
                                else
                                {
                                    commandResult = HardwareStatusResult.InvalidFitTestCount;
                                    Trace.WriteLine(string.
                                                        Format(
                                                            "Error reading right cal date or fit-test count.  Value read = {0}",
                                                            rightCalTicks));
                                }
                                break;
                            default:
                                continue;
                        }
                        // Only the item-specific checks stop the loop here; items read
                        // successfully before it stay in microphoneInfo.
                        if (commandResult != HardwareStatusResult.Success)
                        {
                            result = commandResult;
                            Trace.WriteLine(string.Format("Error reading microphone info.  Result = {0}", commandResult));
                            break;
                        }
                    }
                    else
                    {
                        if (result == HardwareStatusResult.Success)
                        {
                            result = ConvertErrorCodeToHardwareStatus(status);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The payload is the write subcommand as four big-endian bytes, followed by the value: a
        /// big-endian float for sensitivities, a four-byte integer for serials, or eight bytes of
        /// UTC ticks for dates. A cmd value that is not listed sends an empty payload.
        /// </summary>
        internal HardwareStatusResult WriteMicrophoneValue(WriteMicrophoneSettingCommand cmd,
                                                           MicrophoneStorageInfo info)
        {
            const Command command = Command.CMD_MICROPHONE_INFO;
            List<byte> tempData = new List<byte>();

            switch (cmd)
            {
                case WriteMicrophoneSettingCommand.LeftReference:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteLeftReference));
                    tempData.AddRange(ConvertSingleToBuffer(info.LeftReferenceSensitivity));
                    break;
                case WriteMicrophoneSettingCommand.LeftMeasurement:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteLeftMeasurement));
                    tempData.AddRange(ConvertSingleToBuffer(info.LeftMeasurementSensitivity));
                    break;
                case WriteMicrophoneSettingCommand.RightReference:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteRightReference));
                    tempData.AddRange(ConvertSingleToBuffer(info.RightReferenceSensitivity));
                    break;
                case WriteMicrophoneSettingCommand.RightMeasurement:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteRightMeasurement));
                    tempData.AddRange(ConvertSingleToBuffer(info.RightMeasurementSensitivity));
                    break;
                case WriteMicrophoneSettingCommand.LeftSerialNumber:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteLeftSerialNumber));
                    // ConvertStringToSerialNumber yields 0 for text that is not an integer, so 0
                    // is what gets stored.
                    tempData.AddRange(ConvertToIntegerBytes(ConvertStringToSerialNumber(info.LeftSerialNumber)));
                    break;
                case WriteMicrophoneSettingCommand.RightSerialNumber:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteRightSerialNumber));
                    tempData.AddRange(ConvertToIntegerBytes(ConvertStringToSerialNumber(info.RightSerialNumber)));
                    break;
                case WriteMicrophoneSettingCommand.LeftCalDate:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteLeftCalDate));
                    tempData.AddRange(ConvertToLongArray(info.LeftCalibrationDate.ToUniversalTime().Ticks));
                    break;
                case WriteMicrophoneSettingCommand.RightCalDate:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteRightCalDate));
                    tempData.AddRange(ConvertToLongArray(info.RightCalibrationDate.ToUniversalTime().Ticks));
                    break;
                // The fit-test count shares the right calibration date slot. The count plus
                // FitTestCountOffset, clamped by RangeCheckFitTestCount, is written in place of
                // the ticks, and ReadMicrophoneStatus tells the two apart by range.
                case WriteMicrophoneSettingCommand.RightFitTestCount:
                    tempData.AddRange(ConvertToIntegerBytes((int) MicrophoneSettingCommand.WriteRightCalDate));
                    long rightFitTestCount = RangeCheckFitTestCount(info.RightFitTestCount +
                                                                    EARfitHardwareConstants.FitTestCountOffset);
                    tempData.AddRange(ConvertToLongArray(rightFitTestCount));
                    break;
            }

            byte[] cmdBuff = tempData.ToArray();

            // send command
            HardwareStatusResult result = SendBuffer(command, cmdBuff);
            if (result != HardwareStatusResult.Success)
            {
                return result;
            }

            // wait for a response
            byte[] ret = null;
            result = GetResponse(command, CommandTimeout, out ret);
            if (result != HardwareStatusResult.Success)
            {
                return result;
            }

            int currentPos = 0;
            // When there is a reply body, its first word is the device status; a nonzero value
            // maps to a HardwareStatusResult.
            if (ret != null)
            {
                int status = GetWordValue(ret, ref currentPos);
                if (status != (int) ErrorCodes.CMD_SUCCEED)
                {
                    result = ConvertErrorCodeToHardwareStatus(status);
                }
            }

            return result;
        }

        /// <summary>
        /// Sends an empty CMD_GET_UNITID and hands the raw reply body to store for parsing.
        /// </summary>
        internal HardwareStatusResult GetUnitID(UnitIDStore store)
        {
            Command cmd = Command.CMD_GET_UNITID;
            byte[] cmdBuff = new byte[0];

            // send command
            HardwareStatusResult result = SendBuffer(cmd, cmdBuff);
            byte[] ret = null;
            if (result == HardwareStatusResult.Success)
            {
                // wait for a response
                result = GetResponse(cmd, CommandTimeout, out ret);
                if (result == HardwareStatusResult.Success)
                {
                    // read and parse the data
                    store.PopulateData(ret);
                }
            }

            return result;
        }

        internal bool IsFitTestCount(ref long ticks)
        {
            return false;
        }

        #endregion

        #region data setup and population methods

        /// <summary>
        /// Callers pass only nonzero statuses. Listed codes map one to one, 0x0FFF gives
        /// CommandUnknown, and any other value gives UnknownError.
        /// </summary>
        private HardwareStatusResult ConvertErrorCodeToHardwareStatus(int status)
        {
            HardwareStatusResult result = HardwareStatusResult.UnknownError;

            switch ((ErrorCodes) status)
            {
                case ErrorCodes.CMD_SUCCEED:
                    result = HardwareStatusResult.CommandUnknown;
                    break;
                case ErrorCodes.ONEWIREFAIL:
                    result = HardwareStatusResult.OneWireFail;
                    break;
                case ErrorCodes.ONEWIRECSUMFAIL:
                    result = HardwareStatusResult.OneWireChecksumFail;
                    break;
                case ErrorCodes.SENSITIVITYFAIL:
                    result = HardwareStatusResult.SensitivityFail;
                    break;
                case ErrorCodes.RECORDSTARTCODE:
                    result = HardwareStatusResult.RecordStartCodeFail;
                    break;
                case ErrorCodes.RECORDTYPE:
                    result = HardwareStatusResult.RecordTypeFail;
                    break;
                case ErrorCodes.RECORDCHECKSUM:
                    result = HardwareStatusResult.RecordChecksumFail;
                    break;
                case ErrorCodes.RECORDTIMEOUT:
                    result = HardwareStatusResult.RecordTimeout;
                    break;
                case ErrorCodes.IMAGE_ERROR:
                    result = HardwareStatusResult.ImageError;
                    break;
                case ErrorCodes.FLASH_ERASE_ERROR:
                    result = HardwareStatusResult.FlashEraseError;
                    break;
                default:
                {
                    if (status == (int) ErrorCodes.CMD_UNKNOWN)
                    {
                        result = HardwareStatusResult.CommandUnknown;
                    }
                }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Zero-pads to six digits, so 42 becomes "000042"; longer numbers keep all their digits.
        /// </summary>
        private string ConvertSerialNumberToString(int serialNumber)
        {
            return string.Format("{0:D6}", serialNumber);
        }

        /// <summary>
        /// Returns 0 when the text does not parse as an int, because TryParse sets its output to
        /// zero on failure.
        /// </summary>
        private int ConvertStringToSerialNumber(string serialNumber)
        {
            int serial;
            int.TryParse(serialNumber, out serial);
            return serial;
        }

        /// <summary>
        /// Reads 29 consecutive big-endian 32-bit addresses, 116 bytes in all. Each read advances
        /// position by four, so the assignment order must match the device's reply layout.
        /// </summary>
        protected void UpdateBufferPointers(byte[] buffer)
        {
            int position = 0;
            _memoryPointer.BuffRdy = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_LPSM1 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_LPSM2 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_COH = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_PFH3 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_LPSM1 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_LPSM2 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_COH = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_PFH3 = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_REF_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_MEAS_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_REF_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_MEAS_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_H3_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_H3_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_PAR_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_PAR_OCT = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLX_Z = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLY_Z = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLX_Z = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLY_Z = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLX_A = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLY_A = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLX_A = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLY_A = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLX_C = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.L_RMS_SPLY_C = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLX_C = (uint) GetIntegralValue(buffer, ref position);
            _memoryPointer.R_RMS_SPLY_C = (uint) GetIntegralValue(buffer, ref position);
        }

        /// <summary>
        /// Builds the same two-byte big-endian step count that RunSequence builds inline.
        /// </summary>
        protected byte[] BuildRunSequenceCommand(AudioSequence sequence)
        {
            return new List<byte> {(byte) ((sequence.NbSteps >> 8) & 0xFF), (byte) (sequence.NbSteps & 0xFF)}.ToArray();
        }

        protected void PopulateAudioParameters(byte[] buffer, AudioParameters parameters)
        {
            int position = 0;
            parameters.VolumeSpeaker = buffer[position++];
        }

        protected byte[] BuildSetAudioParametersBuffer(AudioParameters parameters)
        {
            return new List<byte> {parameters.VolumeSpeaker}.ToArray();
        }

        /// <summary>
        /// Looks up the word count by the location's numeric value; locations past the 48 table
        /// entries read a single word.
        /// </summary>
        protected UInt16 FindWordSizeForLocation(ReadMemLocation location)
        {
            UInt16 wordSize = 1;

            // Value v reads entry v - 1 of the table.
            int index = ((int) location) - 1;
            if (index < _readMemorySizes.Length)
            {
                wordSize = _readMemorySizes[index];
            }

            return wordSize;
        }

        /// <summary>
        /// Maps a location to the address loaded by GetPointerData; a location not listed yields
        /// address 0.
        /// </summary>
        protected UInt32 FindAddressOfLocation(ReadMemLocation location)
        {
            UInt32 address = 0;

            switch (location)
            {
                case ReadMemLocation.B_BUFFRDY:
                    address = _memoryPointer.BuffRdy;
                    break;
                case ReadMemLocation.B_LEFT_LPSM1:
                    address = _memoryPointer.L_LPSM1;
                    break;
                case ReadMemLocation.B_LEFT_LPSM2:
                    address = _memoryPointer.L_LPSM2;
                    break;
                case ReadMemLocation.B_LEFT_COH:
                    address = _memoryPointer.L_COH;
                    break;
                case ReadMemLocation.B_LEFT_PFH3:
                    address = _memoryPointer.L_PFH3;
                    break;
                case ReadMemLocation.B_RIGHT_LPSM1:
                    address = _memoryPointer.R_LPSM1;
                    break;
                case ReadMemLocation.B_RIGHT_LPSM2:
                    address = _memoryPointer.R_LPSM2;
                    break;
                case ReadMemLocation.B_RIGHT_COH:
                    address = _memoryPointer.R_COH;
                    break;
                case ReadMemLocation.B_RIGHT_PFH3:
                    address = _memoryPointer.R_PFH3;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLX_Z:
                    address = _memoryPointer.L_RMS_SPLX_Z;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLY_Z:
                    address = _memoryPointer.L_RMS_SPLY_Z;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLX_Z:
                    address = _memoryPointer.R_RMS_SPLX_Z;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLY_Z:
                    address = _memoryPointer.R_RMS_SPLY_Z;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLX_A:
                    address = _memoryPointer.L_RMS_SPLX_A;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLY_A:
                    address = _memoryPointer.L_RMS_SPLY_A;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLX_A:
                    address = _memoryPointer.R_RMS_SPLX_A;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLY_A:
                    address = _memoryPointer.R_RMS_SPLY_A;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLX_C:
                    address = _memoryPointer.L_RMS_SPLX_C;
                    break;
                case ReadMemLocation.B_LEFT_RMS_SPLY_C:
                    address = _memoryPointer.L_RMS_SPLY_C;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLX_C:
                    address = _memoryPointer.R_RMS_SPLX_C;
                    break;
                case ReadMemLocation.B_RIGHT_RMS_SPLY_C:
                    address = _memoryPointer.R_RMS_SPLY_C;
                    break;
                case ReadMemLocation.L_REF_OB:
                    address = _memoryPointer.L_REF_OCT;
                    break;
                case ReadMemLocation.R_REF_OB:
                    address = _memoryPointer.R_REF_OCT;
                    break;
                case ReadMemLocation.L_MEAS_OB:
                    address = _memoryPointer.L_MEAS_OCT;
                    break;
                case ReadMemLocation.R_MEAS_OB:
                    address = _memoryPointer.R_MEAS_OCT;
                    break;
                case ReadMemLocation.L_H3_OB:
                    address = _memoryPointer.L_H3_OCT;
                    break;
                case ReadMemLocation.R_H3_OB:
                    address = _memoryPointer.R_H3_OCT;
                    break;
                case ReadMemLocation.L_PAR_OB:
                    address = _memoryPointer.L_PAR_OCT;
                    break;
                case ReadMemLocation.R_PAR_OB:
                    address = _memoryPointer.R_PAR_OCT;
                    break;
                default:
                    address = 0;
                    break;
            }

            return address;
        }

        /// <summary>
        /// Always false, so ProcessSequenceData sleeps once for the whole run and then polls.
        /// </summary>
        protected bool PollReadyAtEachSample
        {
            get { return false; }
        }

        protected HardwareStatusResult ReadExponentialResults(AudioSequence sequence)
        {
            HardwareStatusResult result = HardwareStatusResult.Success;

            return result;
        }

        /// <summary>
        /// Reads each result array the sequence has allocated, in a fixed order, stopping at the
        /// first failed read. Each array is filled with data.Length big-endian floats, so it must
        /// be no longer than the word count configured for its location. The twelve RMS values are
        /// read whether or not any arrays are allocated.
        /// </summary>
        protected HardwareStatusResult ReadResults(AudioSequence sequence)
        {
            byte[] buffer = null;
            HardwareStatusResult result = HardwareStatusResult.Success;
            float[] data;
            // Scratch bytes reused by every ConvertBufferToSingle call for the RMS values.
            byte[] floatBuffer = new byte[SizeofSingle];

            if ((result == HardwareStatusResult.Success) && (sequence.L_LPSM1 != null))
            {
                result = ReadMemory(ReadMemLocation.B_LEFT_LPSM1, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_LPSM1;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_LPSM1 != null))
            {
                result = ReadMemory(ReadMemLocation.B_RIGHT_LPSM1, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_LPSM1;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_LPSM2 != null))
            {
                result = ReadMemory(ReadMemLocation.B_LEFT_LPSM2, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_LPSM2;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_LPSM2 != null))
            {
                result = ReadMemory(ReadMemLocation.B_RIGHT_LPSM2, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_LPSM2;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_REF_OB != null))
            {
                result = ReadMemory(ReadMemLocation.L_REF_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_REF_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_REF_OB != null))
            {
                result = ReadMemory(ReadMemLocation.R_REF_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_REF_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_MEAS_OB != null))
            {
                result = ReadMemory(ReadMemLocation.L_MEAS_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_MEAS_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_MEAS_OB != null))
            {
                result = ReadMemory(ReadMemLocation.R_MEAS_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_MEAS_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_H3_OB != null))
            {
                result = ReadMemory(ReadMemLocation.L_H3_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_H3_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_H3_OB != null))
            {
                result = ReadMemory(ReadMemLocation.R_H3_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_H3_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_PAR_OB != null))
            {
                result = ReadMemory(ReadMemLocation.L_PAR_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_PAR_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_PAR_OB != null))
            {
                result = ReadMemory(ReadMemLocation.R_PAR_OB, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_PAR_OB;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            // Like the arrays, each RMS value is read only while every read before it succeeded,
            // so the first failure is the status returned.
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLX_Z, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                // Only the first float of each RMS buffer is used.
                sequence.L_RMS_SPLX_Z = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLY_Z, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.L_RMS_SPLY_Z = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLX_Z, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLX_Z = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLY_Z, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLY_Z = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLX_A, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.L_RMS_SPLX_A = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLY_A, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.L_RMS_SPLY_A = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLX_A, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLX_A = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLY_A, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLY_A = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLX_C, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.L_RMS_SPLX_C = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_LEFT_RMS_SPLY_C, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.L_RMS_SPLY_C = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLX_C, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLX_C = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }
            result = (result == HardwareStatusResult.Success) ? ReadMemory(ReadMemLocation.B_RIGHT_RMS_SPLY_C, out buffer) : result;
            if (result == HardwareStatusResult.Success)
            {
                sequence.R_RMS_SPLY_C = ConvertBufferToSingle(buffer, floatBuffer, 0);
            }

            // The phase and coherence arrays come last, after the RMS values.
            if ((result == HardwareStatusResult.Success) && (sequence.L_PH3 != null))
            {
                result = ReadMemory(ReadMemLocation.B_LEFT_PFH3, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_PH3;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.L_COH != null))
            {
                result = ReadMemory(ReadMemLocation.B_LEFT_COH, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.L_COH;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_PH3 != null))
            {
                result = ReadMemory(ReadMemLocation.B_RIGHT_PFH3, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_PH3;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            if ((result == HardwareStatusResult.Success) && (sequence.R_COH != null))
            {
                result = ReadMemory(ReadMemLocation.B_RIGHT_COH, out buffer);
                if (result == HardwareStatusResult.Success)
                {
                    data = sequence.R_COH;
                    ConvertBufferToFloatArray(buffer, data);
                }
            }

            return result;
        }

        /// <summary>
        /// Asks the device for up to 2048 bytes and returns the count it reports; CapturePacket
        /// then takes bytes from _messageQueue.
        /// </summary>
        protected UInt32 ReadBuffer()
        {
            return _device.Read(MAX_READ_BUFFER);
        }

        /// <summary>
        /// Succeeds only when the device reports writing exactly length bytes. A short write counts
        /// as FailedToSendCommand and triggers SendBuffer's reconnect and retry.
        /// </summary>
        protected HardwareStatusResult WriteData(byte[] buffer, int length)
        {
            HardwareStatusResult result = HardwareStatusResult.UnknownError;

            if (_device == null)
            {
                result = HardwareStatusResult.NoDriverFound;
            }
            else
            {
                result = HardwareStatusResult.FailedToSendCommand;

                UInt32 dwWritten = _device.Write(buffer);
                if (dwWritten == (UInt32) length)
                {
                    result = HardwareStatusResult.Success;
                }
            }

            return result;
        }

        /// <summary>
        /// Big-endian 32-bit read: bytes 00 00 01 02 give 258. Shifting the first byte left by 24
        /// sets the sign, so a first byte of 0x80 or above gives a negative value. Advances
        /// position by 4.
        /// </summary>
        protected int GetIntegralValue(byte[] buffer, ref int position)
        {
            int val = (buffer[position] << 24) + (buffer[position + 1] << 16) + (buffer[position + 2] << 8) +
                      (buffer[position + 3]);
            position = position + DataSize;
            return val;
        }

        /// <summary>
        /// Same as GetIntegralValue; ReadReadyFlag reads the ready word through it.
        /// </summary>
        protected int ConvertData(byte[] buffer, ref int bufPos)
        {
            return GetIntegralValue(buffer, ref bufPos);
        }

        /// <summary>
        /// Four big-endian bytes; for example, 258 gives 00 00 01 02.
        /// </summary>
        private byte[] ConvertToIntegerBytes(int val)
        {
            return
                new[]
                    {
                        (byte) ((val >> 24) & 0xFF),
                        (byte) ((val >> 16) & 0xFF),
                        (byte) ((val >> 8) & 0xFF),
                        (byte) ((val >> 0) & 0xFF)
                    };
        }

        /// <summary>
        /// Big-endian unsigned 16-bit read, 0 to 65535; advances position by 2.
        /// </summary>
        private int GetWordValue(byte[] buffer, ref int position)
        {
            int val = (buffer[position] << 8) + (buffer[position + 1]);
            position = position + SizeofInt16;
            return val;
        }

        /// <summary>
        /// Eight big-endian bytes, most significant first, matching GetLongValue.
        /// </summary>
        private byte[] ConvertToLongArray(long val)
        {
            return
                new[]
                    {
                        (byte) ((val >> 56) & 0xFF),
                        (byte) ((val >> 48) & 0xFF),
                        (byte) ((val >> 40) & 0xFF),
                        (byte) ((val >> 32) & 0xFF),
                        (byte) ((val >> 24) & 0xFF),
                        (byte) ((val >> 16) & 0xFF),
                        (byte) ((val >> 8) & 0xFF),
                        (byte) ((val >> 0) & 0xFF)
                    };
        }

        /// <summary>
        /// Assembles the eight bytes as an unsigned value so no byte is sign-extended, then
        /// reinterprets it as a long. Advances position by 8.
        /// </summary>
        private long GetLongValue(byte[] buffer, ref int position)
        {
            ulong val = ((ulong) buffer[position] << 56) + ((ulong) buffer[position + 1] << 48) +
                        ((ulong) buffer[position + 2] << 40) + ((ulong) buffer[position + 3] << 32) +
                        ((ulong) buffer[position + 4] << 24) + ((ulong) buffer[position + 5] << 16) +
                        (((ulong) buffer[position + 6]) << 8) + (((ulong) buffer[position + 7]));
            position = position + SizeofInt64;
            return (long) val;
        }

        /// <summary>
        /// Reads the ready word through ReadMemory at BuffRdy. Zero means the device is ready
        /// (Success), nonzero gives NotReady, and a failed read returns its own status.
        /// </summary>
        private HardwareStatusResult ReadReadyFlag()
        {
            byte[] buffer;
            HardwareStatusResult result = ReadMemory(ReadMemLocation.B_BUFFRDY, out buffer);
            if (result == HardwareStatusResult.Success)
            {
                int bufPos = 0;
                if (ConvertData(buffer, ref bufPos) != 0)
                {
                    result = HardwareStatusResult.NotReady;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the low 16 bits, big-endian; for example, 300 gives 01 2C and 70000 gives 11 70.
        /// </summary>
        private byte[] ConvertToWordBytes(uint val)
        {
            return new[] { (byte)((val >> 8) & 0xFF), (byte)((val >> 0) & 0xFF) };
        }

        private byte[] ConvertToWordBytes(int val)
        {
            return new[] { (byte)((val >> 8) & 0xFF), (byte)((val >> 0) & 0xFF) };
        }

        /// <summary>
        /// Frame layout: 55 7E, counter (2 bytes), length (2), command (2), payload, 55 E7. The
        /// length counts the payload plus the two command bytes. Counter, length and payload go
        /// through AddStuffingData, but the command bytes do not. For example, an empty
        /// CMD_GET_UNITID with counter 5 is 55 7E 00 05 00 02 00 11 55 E7.
        /// </summary>
        private HardwareStatusResult SendBuffer(Command command, byte[] buffer)
        {
            if (_insideMethod)
            {
                Console.Write("oops");
            }
            _insideMethod = true;
            List<byte> list = new List<byte> {PCP_WAKEUP_BYTE, PCP_HEADER_BYTE};

            int payloadLength = buffer.Length + 2;
            AddStuffingData(list, (byte)((_packetCounter >> 8) & 0xFF));
            AddStuffingData(list, (byte)(_packetCounter & 0xFF));
            AddStuffingData(list, (byte)((payloadLength >> 8) & 0xFF));
            AddStuffingData(list, (byte)(payloadLength & 0xFF));
            // The counter advances once per frame, not once per retry, and wraps from 65535 to 0.
            _packetCounter++;
            list.Add((byte)(((UInt16) command >> 8) & 0xFF));
            list.Add((byte)((UInt16) command & 0xFF));

            foreach (byte by in buffer)
            {
                AddStuffingData(list, by);
            }
            list.Add(PCP_WAKEUP_BYTE);
            list.Add(PCP_CLOSURE_BYTE);

            byte[] array = list.ToArray();

            int numRetries = 0;
            HardwareStatusResult result = HardwareStatusResult.NotReady;

            while (result != HardwareStatusResult.Success && numRetries <= MAX_RETRIES)
            {
                result = WriteData(array, array.Length);
                if (result != HardwareStatusResult.Success)
                {
                    Disconnect();
                    Thread.Sleep(100 + 150);
                    // Connect's result is not checked; the next WriteData attempt shows whether
                    // reopening worked.
                    Connect();
                    numRetries++;
                }
            }
            return result;
        }

        /// <summary>
        /// Waits up to timeoutInMs for one complete frame. After unstuffing, the reply must carry
        /// command | 0x8000 as its command word, and data receives everything after it. The first
        /// complete frame decides the result: a different command word returns InvalidResponse at
        /// once, without waiting further. A timeout leaves data null and returns CommandTimeout.
        /// </summary>
        private HardwareStatusResult GetResponse(Command command, int timeoutInMs, out byte[] data)
        {
            data = null;
            HardwareStatusResult result = HardwareStatusResult.CommandTimeout;

            List<byte> rcvBuffer = new List<byte>();
            _parserState = ProtocolParserState.PCPST_HEADER1;
            _packetLength = 0;
            long ticks;
            DateTime currentTime = DateTime.Now;
            // DateTime ticks are 100 ns, so 1 ms is 10000 ticks; for example, 4000 ms adds
            // 40,000,000.
            ticks = currentTime.Ticks + (timeoutInMs*10000L);

            while (currentTime.Ticks < ticks)
            {
                // Skips the echoed counter and length fields, four bytes in all.
                int currentInx = SizeofInt16*2; // skip seq
                if (CapturePacket(rcvBuffer))
                {
                    HardwareStatusResult cmdResponse;
                    UInt16 ackReceived = (UInt16) ((rcvBuffer[currentInx] << 8) + rcvBuffer[currentInx + 1]);
                    currentInx += SizeofUInt16;
                    if (ackReceived != ((UInt16) command | ANSWER_MASK))
                    {
                        cmdResponse = HardwareStatusResult.InvalidResponse;
                    }
                    else
                    {
                        // The reply body starts right after the command word.
                        data = rcvBuffer.GetRange(currentInx, rcvBuffer.Count - currentInx).ToArray();
                        cmdResponse = HardwareStatusResult.Success;
                    }
                    result = cmdResponse;
                    break;
                }
                // give up the cycles so the thread gets a chance to do its thing -- we were locking up otherwise
                Thread.Sleep(0);
                // The deadline is checked only between CapturePacket calls, each of which returns
                // as soon as the queue is empty.
                currentTime = DateTime.Now;
            }
            _insideMethod = false;
            return result;
        }

        /// <summary>
        /// Fills data.Length floats from consecutive big-endian four-byte groups, so buffer must
        /// hold at least 4 × data.Length bytes.
        /// </summary>
        private void ConvertBufferToFloatArray(byte[] buffer, float[] data)
        {
            byte[] storage = new byte[SizeofSingle];
            int position = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float val = ConvertBufferToSingle(buffer, storage, position);
                position += SizeofSingle;
                data[i] = val;
            }
        }

        private List<byte> ConvertFloatListToBytes(float[] data)
        {
            List<byte> tempData = new List<byte>();
            foreach (float val in data)
            {
                tempData.AddRange(ConvertSingleToBuffer(val));
            }
            return tempData;
        }

        private float GetFloatValue(byte[] buffer, ref int position)
        {
            byte[] tempBytes = new byte[SizeofSingle];
            float val = ConvertBufferToSingle(buffer, tempBytes, position);
            position = position + SizeofSingle;
            return val;
        }

        /// <summary>
        /// Reverses BitConverter's bytes so the float goes out most significant byte first on a
        /// little-endian host, matching ConvertBufferToSingle.
        /// </summary>
        private byte[] ConvertSingleToBuffer(float val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            byte[] cmdBuff = new byte[SizeofSingle];
            cmdBuff[0] = bytes[3];
            cmdBuff[1] = bytes[2];
            cmdBuff[2] = bytes[1];
            cmdBuff[3] = bytes[0];
            return cmdBuff;
        }

        /// <summary>
        /// A missing callback means continue, and an exception thrown by the callback is caught and
        /// also counts as continue.
        /// </summary>
        private bool SendClientDownloadProgress(ShowDownloadProgressCallback callback, double value)
        {
            bool returnValue = true;
            if (callback != null)
            {
                try
                {
                    returnValue = callback(value);
                }
                catch
                {
                }
            }
            return returnValue;
        }

        #endregion

        #region parsing helper methods

        /// <summary>
        /// Reverses the four big-endian bytes at bufPos into stor and reads them with BitConverter.
        /// stor is caller-supplied scratch, so loops avoid allocating.
        /// </summary>
        private static float ConvertBufferToSingle(byte[] buffer, byte[] stor, int bufPos)
        {
            stor[0] = buffer[bufPos + 3];
            stor[1] = buffer[bufPos + 2];
            stor[2] = buffer[bufPos + 1];
            stor[3] = buffer[bufPos];
            return BitConverter.ToSingle(stor, 0);
        }

        /// <summary>
        /// Each 0x55 in the data is followed by 0x00, so the receiver does not take it for the
        /// start of 55 7E or 55 E7. For example, data 12 55 34 goes out as 12 55 00 34.
        /// </summary>
        private void AddStuffingData(List<byte> list, byte data)
        {
            list.Add(data);

            if (data == PCP_WAKEUP_BYTE)
            {
                list.Add(STUFFING_BYTE);
            }
        }

        /// <summary>
        /// Each pass asks the device for more bytes, then feeds one queued byte to the parser.
        /// Returns true once a frame ending in 55 E7 has been unstuffed into buffer, and false as
        /// soon as the queue is empty; a partial frame stays in the fields for the next call.
        /// Inside a frame, 55 7E restarts the frame, 55 E7 ends it, and 55 followed by any other
        /// byte keeps both bytes for ExtractDataBuffer to unstuff.
        /// </summary>
        private bool CapturePacket(List<byte> buffer)
        {
            bool bPacketCompleted = false;

            while (true)
            {
                if (ReadBuffer() == 0)
                {
                    Thread.Sleep(0);
                }
                if (bPacketCompleted)
                {
                    break;
                }
                int numberOfBytes;
                lock (_messageQueue)
                {
                    numberOfBytes = _messageQueue.Count;
                }
                if (numberOfBytes == 0)
                {
                    break;
                }
                // Only one byte is consumed per pass, so the device read above runs before every
                // byte.
                byte data = _messageQueue.Get();

                switch (_parserState)
                {
                    case ProtocolParserState.PCPST_HEADER1:
                    {
                        if (data != PCP_WAKEUP_BYTE)
                        {
                            continue;
                        }
                        _parserState = ProtocolParserState.PCPST_HEADER2;
                        // Clears the buffer at each new frame so no bytes from an earlier frame
                        // remain.
                        Array.Clear(_receiveBuffer, 0, MaxPacketLength);
                        continue;
                    }
                    case ProtocolParserState.PCPST_HEADER2:
                    {
                        // A 55 not followed by 7E is ignored, and the search for a wakeup byte
                        // resumes.
                        if (data == PCP_HEADER_BYTE)
                        {
                            _parserState = ProtocolParserState.PCPST_DATA;
                            _packetLength = 0;
                            continue;
                        }
                        _parserState = ProtocolParserState.PCPST_HEADER1;
                        continue;
                    }
                    case ProtocolParserState.PCPST_DATA:
                    {
                        // The 0x55 is stored too; the next byte decides whether it was data or the
                        // start of the closure.
                        if (data == PCP_WAKEUP_BYTE)
                        {
                            _parserState = ProtocolParserState.PCPST_CLOSURE2;
                        }
                        _receiveBuffer[_packetLength] = data;
                        _packetLength++;
                        if (_packetLength < MaxPacketLength)
                        {
                            continue;
                        }
                        // A frame that reaches 8192 bytes is dropped, and the parser waits for a
                        // new wakeup byte.
                        _parserState = ProtocolParserState.PCPST_HEADER1;
                        continue;
                    }
                    case ProtocolParserState.PCPST_CLOSURE2:
                    {
                        if (data == PCP_CLOSURE_BYTE)
                        {
                            _parserState = ProtocolParserState.PCPST_HEADER1;
                            // Removes the stored 0x55 that began the closure, so only frame
                            // content remains.
                            _packetLength--;
                            if (ExtractDataBuffer(buffer))
                            {
                                bPacketCompleted = true;
                                continue;
                            }
                            _parserState = ProtocolParserState.PCPST_HEADER1;
                            continue;
                        }

                        // A 55 followed by 7E means a new frame started inside this one, and the
                        // bytes stored so far are discarded.
                        if (data == PCP_HEADER_BYTE)
                        {
                            _parserState = ProtocolParserState.PCPST_DATA;
                            _packetLength = 0;
                            continue;
                        }
                        // Any other byte after 55 is data, normally the 0x00 stuffing byte. Both
                        // bytes stay stored and parsing returns to the data state.
                        _parserState = ProtocolParserState.PCPST_DATA;
                        _receiveBuffer[_packetLength] = data;
                        _packetLength++;
                        if (_packetLength < MaxPacketLength)
                        {
                            continue;
                        }
                        _parserState = ProtocolParserState.PCPST_HEADER1;
                        continue;
                    }
                }
                _parserState = ProtocolParserState.PCPST_HEADER1;
            }

            return bPacketCompleted;
        }

        /// <summary>
        /// Copies the stored frame, skipping the byte after every 0x55, which is the stuffing byte;
        /// for example, 12 55 00 34 becomes 12 55 34. Returns true for every frame.
        /// </summary>
        private bool ExtractDataBuffer(List<byte> buffer)
        {
            buffer.Clear();

            for (int i = 0; i < _packetLength; i++)
            {
                buffer.Add(_receiveBuffer[i]);

                if (_receiveBuffer[i] == PCP_WAKEUP_BYTE)
                {
                    i++;
                }
            }
            return true;
        }

        /// <summary>
        /// Waits for a sequence run to finish, then reads its results. With PollReadyAtEachSample
        /// false, it sleeps once for 70 ms per step (50 steps sleep 3500 ms) and then polls the
        /// ready word for up to 6 seconds. After success it polls again with 250 ms pauses under a
        /// new 6-second limit, and finally calls ReadResults.
        /// </summary>
        private HardwareStatusResult ProcessSequenceData(ref AudioSequence sequence)
        {
            HardwareStatusResult result = HardwareStatusResult.Success;

            int iterations = (int) sequence.NbSteps;
            int sleepInterval = 250;
            if (!PollReadyAtEachSample)
            {
                iterations = 1;
                sleepInterval = SEQUENCE_TIME_PER_STEP*(int) sequence.NbSteps;
            }

            Thread.Sleep(sleepInterval);
            for (int i = 0; i < iterations; i++)
            {
                // 60,000,000 ticks of 100 ns make six seconds.
                long ticks = DateTime.Now.Ticks + 60000000;

                // the hardware will return HardwareStatusResult.NotReady until it is really ready to transfer the sequence, we check this now.
                while (true)
                {
                    result = ReadReadyFlag();
                    if (result == HardwareStatusResult.Success)
                    {
                        break;
                    }

                    if (DateTime.Now.Ticks > ticks)
                    {
                        result = HardwareStatusResult.CommandTimeout;
                        break;
                    }
                    // A read error other than NotReady ends polling with that error.
                    if (result != HardwareStatusResult.NotReady)
                    {
                        break;
                    }
                    Thread.Sleep(0);
                }
            }
            if (result == HardwareStatusResult.Success)
            {
                long ticks = DateTime.Now.Ticks + 60000000;
                // the hardware will return HardwareStatusResult.NotReady until it is really ready to transfer the sequence, we check this now.
                while (true)
                {
                    result = ReadReadyFlag();
                    if (result == HardwareStatusResult.Success)
                    {
                        break;
                    }

                    if (DateTime.Now.Ticks > ticks)
                    {
                        return HardwareStatusResult.CommandTimeout;
                    }
                    if (result != HardwareStatusResult.NotReady)
                    {
                        return result;
                    }
                    // This second poll pauses 250 ms between reads instead of just yielding the
                    // thread.
                    Thread.Sleep(250);
                }

                // get the results
                result = ReadResults(sequence);
            }
            return result;
        }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Disposing closes the device through Disconnect.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        #endregion
    }
}
