namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// The compensation sent by SetSequenceCompensation: left, right, then bone.
    /// </summary>
    public class SequenceCompensation
    {
        public float [] L_Compensation { get; set; }
        public float [] R_Compensation { get; set; }
        public float [] BoneCompensation { get; set; }
    }
}
