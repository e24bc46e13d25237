/*
 * Carries one audio sequence between the caller and the hardware: HAL's RunSequence, Sequence and
 * ReadMemory each take an instance. Every array name has an L_ and an R_ counterpart, and the RMS
 * values come in Z, A and C variants.
 */
namespace EARfit5.HardwareAbstractionLayer
{
    public class AudioSequence
    {
        /// <summary>
        /// NbSteps is a separate uint, so nothing here ties it to the array lengths. The arrays
        /// stay null until assigned.
        /// </summary>
        public uint NbSteps { get; set; }
        public float [] L_PH3 { get; set; }
        public float [] L_COH { get; set; }
        public float [] L_LPSM1 { get; set; }
        public float [] L_LPSM2 { get; set; }
        public float [] R_PH3 { get; set; }
        public float [] R_COH { get; set; }
        public float [] R_LPSM1 { get; set; }
        public float [] R_LPSM2 { get; set; }
        public float [] L_REF_OB { get; set; }
        public float [] L_MEAS_OB { get; set; }
        public float [] R_REF_OB { get; set; }
        public float [] R_MEAS_OB { get; set; }
        public float [] L_H3_OB { get; set; }
        public float [] R_H3_OB { get; set; }
        public float [] L_PAR_OB { get; set; }
        public float [] R_PAR_OB { get; set; }
        /// <summary>
        /// These single floats default to 0 until they are set.
        /// </summary>
        public float L_RMS_SPLX_Z { get; set; }
        public float L_RMS_SPLY_Z { get; set; }
        public float R_RMS_SPLX_Z { get; set; }
        public float R_RMS_SPLY_Z { get; set; }
        public float L_RMS_SPLX_A { get; set; }
        public float L_RMS_SPLY_A { get; set; }
        public float R_RMS_SPLX_A { get; set; }
        public float R_RMS_SPLY_A { get; set; }
        public float L_RMS_SPLX_C { get; set; }
        public float L_RMS_SPLY_C { get; set; }
        public float R_RMS_SPLX_C { get; set; }
        public float R_RMS_SPLY_C { get; set; }
    }
}
