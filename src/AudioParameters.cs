/*
 * Carries the speaker volume byte that HAL validates before sending.
 */
namespace EARfit5.HardwareAbstractionLayer
{
    public class AudioParameters
    {
        public byte VolumeSpeaker { get; set; }
    }
}
