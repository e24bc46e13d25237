// Stand-in for one EARfit5 unit and its Windows USB driver, which can't be had on these machines.
// It is not the unit's firmware: it decodes the frames EARfitHardware writes, keeps what they
// store and answers in the unit's framed protocol, so the library's own code runs end to end.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// One stand-in unit per process. Its state outlives Open and CloseDevice, as the unit's
    /// memory does.
    /// </summary>
    internal class USBDevice
    {
        private const int PointerCount = 29;
        /// <summary>
        /// Result area k (0 is the ready word) starts at word address (k + 1) * AreaSpan.
        /// </summary>
        private const uint AreaSpan = 0x10000;
        private const int CMD_SUCCEED = 0x0000;
        private const int SENSITIVITYFAIL = 0x0003;
        private const int RECORDSTARTCODE = 0x0004;
        private const int CMD_UNKNOWN = 0x0FFF;
        /// <summary>
        /// The microphone write slot that holds the sensitivity each measure mode asks for.
        /// </summary>
        private static readonly int[] SensitivitySlotOfMode = { -1, 3, 1, 7, 5 };

        private static readonly USBDevice _unit = new USBDevice();

        private CircularBuffer _received;
        private Queue<byte> _answers = new Queue<byte>();
        private Dictionary<int, float[]> _calibrationData = new Dictionary<int, float[]>();
        private Dictionary<int, byte[]> _microphoneSlots = new Dictionary<int, byte[]>();
        private byte[] _pcbSerial = Enumerable.Repeat((byte) ' ', 20).ToArray();
        private byte[] _inspectionTicks = new byte[8];
        private byte _volume;
        private uint _readyWord = 1;
        private float _resultLevel;
        private bool _recordOpen;

        /// <summary>
        /// Plugs the unit in (true) or pulls it out.
        /// </summary>
        internal static bool PluggedIn { get; set; } = true;

        internal static List<USBDevice> GetAvailableDevices(Guid interfaceGuid)
        {
            var result = new List<USBDevice>();
            if (PluggedIn)
            {
                result.Add(_unit);
            }
            return result;
        }

        internal bool Open(CircularBuffer received)
        {
            _received = PluggedIn ? received : null;
            return (_received != null);
        }

        internal void CloseDevice()
        {
            _received = null;
            _answers.Clear();
        }

        /// <summary>
        /// Moves up to maxBytes queued answer bytes into the buffer given to Open.
        /// </summary>
        internal uint Read(int maxBytes)
        {
            uint count = 0;
            while (PluggedIn && (_received != null) && (_answers.Count > 0) && (count < maxBytes))
            {
                _received.Put(_answers.Dequeue());
                count++;
            }
            return count;
        }

        /// <summary>
        /// Takes one frame: 0x55 0x7E, counter, length, command, payload, 0x55 0xE7, with a 0x00
        /// after each 0x55 inside. Acts on it and queues the answer.
        /// </summary>
        internal uint Write(byte[] frame)
        {
            if (!PluggedIn || (_received == null))
            {
                return 0;
            }
            var body = new List<byte>();
            for (int i = 2; i < frame.Length - 2; i++)
            {
                body.Add(frame[i]);
                if (frame[i] == 0x55)
                {
                    i++;
                }
            }
            if ((frame[0] == 0x55) && (frame[1] == 0x7E) && (frame[frame.Length - 2] == 0x55) &&
                (frame[frame.Length - 1] == 0xE7) && (body.Count >= 6))
            {
                int command = (body[4] << 8) | body[5];
                byte[] answer = Execute(command, body.Skip(6).ToArray());
                int length = answer.Length + 2;
                int answerCode = command | 0x8000;
                var answerBody = new List<byte> { body[0], body[1], (byte) (length >> 8), (byte) length,
                                                  (byte) (answerCode >> 8), (byte) answerCode };
                answerBody.AddRange(answer);
                _answers.Enqueue(0x55);
                _answers.Enqueue(0x7E);
                foreach (byte data in answerBody)
                {
                    _answers.Enqueue(data);
                    if (data == 0x55)
                    {
                        _answers.Enqueue(0x00);
                    }
                }
                _answers.Enqueue(0x55);
                _answers.Enqueue(0xE7);
            }
            return (uint) frame.Length;
        }

        private byte[] Execute(int command, byte[] payload)
        {
            switch (command)
            {
                case 0x0001: // CMD_GET_POINTER
                    return Enumerable.Range(1, PointerCount).SelectMany(k => ToBytes((uint) k * AreaSpan, 4)).ToArray();
                case 0x0003: // CMD_SET_COMP
                case 0x0007: // CMD_SET_L_BASELINE
                case 0x0008: // CMD_SET_R_BASELINE
                case 0x0009: // CMD_SET_L_COMP
                case 0x000A: // CMD_SET_R_COMP
                case 0x000B: // CMD_SET_BONE
                    _calibrationData[command] = Enumerable.Range(0, payload.Length / 4)
                        .Select(i => BitConverter.UInt32BitsToSingle((uint) FromBytes(payload, i * 4, 4))).ToArray();
                    return new byte[0];
                case 0x0005: // CMD_READ_MEMORY: echo the request, then the words asked for
                    uint address = (uint) FromBytes(payload, 2, 4);
                    int count = (int) FromBytes(payload, 6, 2);
                    return payload.Take(8).Concat(Enumerable.Range(0, count)
                        .SelectMany(i => ToBytes(ReadWord(address + (uint) i), 4))).ToArray();
                case 0x0006: // CMD_SIMPLIFIED_SEQ
                    _resultLevel = FromBytes(payload, 0, 2) + _calibrationData.Values.Sum(data => data.Sum());
                    _readyWord = 0;
                    return new byte[0];
                case 0x000C: // CMD_SET_AUDIOPARAM
                    _volume = payload[0];
                    return new byte[0];
                case 0x000D: // CMD_GET_AUDIOPARAM
                    return new[] { _volume };
                case 0x000E: // CMD_STOP_AUDIO
                case 0x000F: // CMD_START_AUDIO
                case 0x001E: // CMD_BSL
                    return new byte[0];
                case 0x0011: // CMD_GET_UNITID: serial, features, three firmware versions, date, errors
                    return _pcbSerial.Concat(new byte[4]).Concat(new byte[] { 1, 0, 1, 0, 1, 0 })
                        .Concat(_inspectionTicks).Concat(new byte[8]).ToArray();
                case 0x0012: // CMD_INIT_UPGRADE_EF5
                    _recordOpen = false;
                    return Status(CMD_SUCCEED);
                case 0x0013: // CMD_SEND_RECORD_EF5: a record may come in several pieces
                    if (!_recordOpen && (payload[0] != ':'))
                    {
                        return Status(RECORDSTARTCODE);
                    }
                    _recordOpen = (payload[payload.Length - 1] != '\r');
                    return Status(CMD_SUCCEED);
                case 0x0014: // CMD_STORE_IMAGE_EF5
                case 0x0017: // CMD_TERM_UPGRADE_EF5
                    return Status(CMD_SUCCEED);
                case 0x0015: // CMD_MEASURE_SENSITIVITY
                    int mode = (int) FromBytes(payload, 0, 4);
                    if ((mode < 1) || (mode >= SensitivitySlotOfMode.Length))
                    {
                        return Status(SENSITIVITYFAIL);
                    }
                    return Status(CMD_SUCCEED).Concat(StoredSlot(SensitivitySlotOfMode[mode]).Take(4)).ToArray();
                case 0x0016: // CMD_MICROPHONE_INFO: odd slots write, the slot below reads
                    int slot = (int) FromBytes(payload, 0, 4);
                    if ((slot % 2) == 1)
                    {
                        _microphoneSlots[slot] = payload.Skip(4).ToArray();
                        return Status(CMD_SUCCEED);
                    }
                    return Status(CMD_SUCCEED).Concat(StoredSlot(slot + 1)).ToArray();
                case 0x0018: // CMD_STORE_PCB_SERIAL
                    _pcbSerial = payload;
                    return Status(CMD_SUCCEED);
                case 0x0019: // CMD_STORE_INSPECTION_DATE
                    _inspectionTicks = payload;
                    return Status(CMD_SUCCEED);
                default:
                    return Status(CMD_UNKNOWN);
            }
        }

        /// <summary>
        /// Word 0 of area 0 is the ready word. After a sequence, word i of result area k holds the
        /// float level * k + i, the level being the step count plus every value last sent by the
        /// SET_* data commands.
        /// </summary>
        private uint ReadWord(uint address)
        {
            uint area = (address / AreaSpan) - 1;
            uint index = address % AreaSpan;
            if ((address < AreaSpan) || (area >= PointerCount))
            {
                return 0;
            }
            if (area == 0)
            {
                return (index == 0) ? _readyWord : 0;
            }
            return (_readyWord != 0) ? 0 : BitConverter.SingleToUInt32Bits((_resultLevel * area) + index);
        }

        private byte[] StoredSlot(int slot)
        {
            byte[] value;
            return _microphoneSlots.TryGetValue(slot, out value) ? value : new byte[8];
        }

        private static byte[] Status(int code)
        {
            return ToBytes((uint) code, 2);
        }

        private static byte[] ToBytes(ulong value, int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte) (value >> (8 * (length - 1 - i)))).ToArray();
        }

        private static ulong FromBytes(byte[] data, int position, int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[position + i];
            }
            return value;
        }
    }
}
