/*
 * Holds one 32-bit value per named buffer, plus the BuffRdy word, and renders them as labelled hex
 * lines for diagnostics. HAL.InternalPointers fills an instance from the hardware's
 * MemoryPointerData and returns its Values. When no hardware object exists, it uses a fresh
 * instance instead, whose fields are all zero. The fields are plain internal fields, so whatever
 * fills them writes them directly, with no checks.
 */
using System;
using System.Collections.Generic;

namespace EARfit5.HardwareAbstractionLayer
{
    /// <summary>
    /// Only code inside this assembly can create or read it, so callers outside see just the string
    /// list that HAL exposes.
    /// </summary>
    internal class BufferPointer
    {
        #region Status

        /// <summary>
        /// BuffRdy is the first line of Values, ahead of all the buffer entries.
        /// </summary>
        internal UInt32 BuffRdy;

        #endregion Status

        #region OB

        /// <summary>
        /// The L_ OB group mirrors the R_ group below field for field, and Values lists them in
        /// this same order.
        /// </summary>
        internal UInt32 L_LPSM1;
        internal UInt32 L_LPSM2;
        internal UInt32 L_COH;
        internal UInt32 L_PFH3;


        internal UInt32 R_LPSM1;
        internal UInt32 R_LPSM2;
        internal UInt32 R_COH;
        internal UInt32 R_PFH3;


        #endregion OB

        #region OCT

        internal UInt32 L_REF_OCT;
        internal UInt32 L_MEAS_OCT;
        internal UInt32 R_REF_OCT;
        internal UInt32 R_MEAS_OCT;
        internal UInt32 L_H3_OCT;
        internal UInt32 R_H3_OCT;
        internal UInt32 L_PAR_OCT;
        internal UInt32 R_PAR_OCT;


        /// <summary>
        /// These twelve RMS fields form three groups of four, one group each for Z, A and C, and
        /// Values prints them in that grouping.
        /// </summary>
        internal UInt32 L_RMS_SPLX_Z;
        internal UInt32 L_RMS_SPLY_Z;
        internal UInt32 R_RMS_SPLX_Z;
        internal UInt32 R_RMS_SPLY_Z;

        internal UInt32 L_RMS_SPLX_A;
        internal UInt32 L_RMS_SPLY_A;
        internal UInt32 R_RMS_SPLX_A;
        internal UInt32 R_RMS_SPLY_A;

        internal UInt32 L_RMS_SPLX_C;
        internal UInt32 L_RMS_SPLY_C;
        internal UInt32 R_RMS_SPLX_C;
        internal UInt32 R_RMS_SPLY_C;

        #endregion OCT
        /// <summary>
        /// Builds a new list on every read, in fixed order: BuffRdy, the L_ then R_ OB fields, the
        /// OCT fields, then the RMS fields grouped Z, A, C. The RMS labels write the suffix as
        /// "(Z)" rather than "_Z". Format "X4" pads to at least four hex digits but never
        /// truncates, so 0x1A prints as 0x001A and 0x12345 as 0x12345.
        /// </summary>
        internal List<string> Values
        {
            get
            {
                return new List<string>() { string.Format("BuffRdy     --> 0x{0}", BuffRdy.ToString("X4")),
            string.Format("L_LPSM1     --> 0x{0}", L_LPSM1.ToString("X4")),
            string.Format("L_LPSM2     --> 0x{0}", L_LPSM2.ToString("X4")),
            string.Format("L_COH       --> 0x{0}", L_COH.ToString("X4")),
            string.Format("L_PFH3      --> 0x{0}", L_PFH3.ToString("X4")),
            string.Format("R_LPSM1     --> 0x{0}", R_LPSM1.ToString("X4")),
            string.Format("R_LPSM2     --> 0x{0}", R_LPSM2.ToString("X4")),
            string.Format("R_COH       --> 0x{0}", R_COH.ToString("X4")),
            string.Format("R_PFH3      --> 0x{0}", R_PFH3.ToString("X4")),
            string.Format("L_REF_OCT     --> 0x{0}", L_REF_OCT.ToString("X4")),
            string.Format("L_MEAS_OCT    --> 0x{0}", L_MEAS_OCT.ToString("X4")),
            string.Format("R_REF_OCT     --> 0x{0}", R_REF_OCT.ToString("X4")),
            string.Format("R_MEAS_OCT    --> 0x{0}", R_MEAS_OCT.ToString("X4")),
            string.Format("L_H3_OCT      --> 0x{0}", L_H3_OCT.ToString("X4")),
            string.Format("R_H3_OCT      --> 0x{0}", R_H3_OCT.ToString("X4")),
            string.Format("L_PAR_OCT     --> 0x{0}", L_PAR_OCT.ToString("X4")),
            string.Format("R_PAR_OCT     --> 0x{0}", R_PAR_OCT.ToString("X4")),
            string.Format("L_RMS_SPLX (Z) --> 0x{0}", L_RMS_SPLX_Z.ToString("X4")),
            string.Format("L_RMS_SPLY (Z) --> 0x{0}", L_RMS_SPLY_Z.ToString("X4")),
            string.Format("R_RMS_SPLX (Z) --> 0x{0}", R_RMS_SPLX_Z.ToString("X4")),
            string.Format("R_RMS_SPLY (Z) --> 0x{0}", R_RMS_SPLY_Z.ToString("X4")),
            string.Format("L_RMS_SPLX (A) --> 0x{0}", L_RMS_SPLX_A.ToString("X4")),
            string.Format("L_RMS_SPLY (A) --> 0x{0}", L_RMS_SPLY_A.ToString("X4")),
            string.Format("R_RMS_SPLX (A) --> 0x{0}", R_RMS_SPLX_A.ToString("X4")),
            string.Format("R_RMS_SPLY (A) --> 0x{0}", R_RMS_SPLY_A.ToString("X4")),
            string.Format("L_RMS_SPLX (C) --> 0x{0}", L_RMS_SPLX_C.ToString("X4")),
            string.Format("L_RMS_SPLY (C) --> 0x{0}", L_RMS_SPLY_C.ToString("X4")),
            string.Format("R_RMS_SPLX (C) --> 0x{0}", R_RMS_SPLX_C.ToString("X4")),
            string.Format("R_RMS_SPLY (C) --> 0x{0}", R_RMS_SPLY_C.ToString("X4"))};
            }
        }
    }
}
