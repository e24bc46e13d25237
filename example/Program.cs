/*
 * Connects to a unit over USB, or to HAL's simulator when --simulator is among the arguments. It
 * then makes one call of each kind and prints what comes back: the identity read at connect, a
 * volume set and read back, a two-step sequence and the microphone storage. It exits with 1 as
 * soon as Connect fails, and with 0 after disconnecting.
 */
using System;
using EARfit5.HardwareAbstractionLayer;

namespace EARfit5.Example
{
    /// <summary>
    /// Connects to the unit (the stand-in unit here, or HAL's simulator with --simulator), prints
    /// what it reads back and disconnects.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool useSimulator = Array.IndexOf(args, "--simulator") >= 0;
            // Every message HAL reports is written to the console.
            var hal = new HAL(message => Console.WriteLine(message), useSimulator);
            HardwareStatusResult status = hal.Connect();
            Console.WriteLine("Connect: {0}, device {1}", status, hal.DeviceType);
            // Commands on a HAL that isn't connected throw InvalidOperationException, so nothing
            // after this point runs without a connection.
            if (status != HardwareStatusResult.Success)
            {
                return 1;
            }

            SpeakerInformation info = hal.SpeakerInfo;
            Console.WriteLine("PCB serial '{0}', firmware DSP {1} / SSL {2} / USB {3}, inspected {4:d}",
                              info.PCBSerialNumber, info.DSP_FirmwareVersion, info.SSL_FirmwareVersion,
                              info.USB_FirmwareVersion, info.InspectionDate);

            var audio = new AudioParameters { VolumeSpeaker = 100 };
            Console.WriteLine("Set volume 100: {0}", hal.SetAudioParameters(audio));
            // Zeroed first so the printed volume is the one the unit sends back, not the one just
            // set.
            audio.VolumeSpeaker = 0;
            Console.WriteLine("Get volume: {0}, volume {1}", hal.GetAudioParameters(audio), audio.VolumeSpeaker);

            // Only L_REF_OB gets an array, seven values long like the octave-band arrays the tests
            // use.
            var sequence = new AudioSequence { NbSteps = 2, L_REF_OB = new float[7] };
            Console.WriteLine("Run 2-step sequence: {0}", hal.RunSequence(sequence));
            Console.WriteLine("  L_RMS_SPLX_Z {0}, R_RMS_SPLY_C {1}, L_REF_OB {2}", sequence.L_RMS_SPLX_Z,
                              sequence.R_RMS_SPLY_C, string.Join(" ", sequence.L_REF_OB));

            var microphones = new MicrophoneStorageInfo();
            Console.WriteLine("Read microphone status: {0}", hal.ReadMicrophoneStatus(ref microphones));
            Console.WriteLine("  left {0} ({1} / {2}), right {3} ({4} / {5}), right fit-test count {6}",
                              microphones.LeftSerialNumber, microphones.LeftReferenceSensitivity,
                              microphones.LeftMeasurementSensitivity, microphones.RightSerialNumber,
                              microphones.RightReferenceSensitivity, microphones.RightMeasurementSensitivity,
                              microphones.RightFitTestCount);

            hal.Disconnect();
            hal.Dispose();
            Console.WriteLine("Disconnected");
            return 0;
        }
    }
}
