/*
 * Holds one scan's isotope envelope as settable values with no checks: M0 to M5 intensities, each
 * matched by suffix to an m/z property, plus retention time and scan number.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;

namespace Dimethyl_Quantification
{
    public class IsotopeProfile
    {
        public float Intensity_M0 { get; set; }
        public float Intensity_M1 { get; set; }
        public float Intensity_M2 { get; set; }
        public float Intensity_M3 { get; set; }
        public float Intensity_M4 { get; set; }
        public float Intensity_M5 { get; set; }
        /// <summary>
        /// The only intensity with no matching m/z property.
        /// </summary>
        public float Intensity_Preceeding_Peak { get; set; }
        
        public float RetTime { get; set; }
        public long ScanNumber { get; set; }

        /// <summary>
        /// The m/z values are double, while the intensities are float.
        /// </summary>
        public double M0_Mover_Z { get; set; }
        public double M1_Mover_Z { get; set; }
        public double M2_Mover_Z { get; set; }
        public double M3_Mover_Z { get; set; }
        public double M4_Mover_Z { get; set; }
        public double M5_Mover_Z { get; set; }

    }

}
