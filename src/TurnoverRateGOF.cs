/*
 * Holds the fit results for one peptide and charge: experimental and predicted series over the
 * time course, fit statistics, the fitted k and IO_asymp, and bounds on the rate.
 */
using System.Collections.Generic;

namespace Dimethyl_Quantification
{
    public class TurnoverRateGOF
    {
        public string peptide;
        public bool UniquePeptide;
        public int charge;
        public List<double> predicted_I0_t = new List<double>();
        public List<double> experiment_I0_t = new List<double>();
        public List<double> timeCourseDate = new List<double>();
        public double PearsonCorrelation, RSquared, RMSE, sigma, k, IO_asymp;
        public int NDP;
        public double fI0_IsotpeAccuracy;
        public double seqMass;
        public double abundance;
        public double rate_lowerbound, rate_upperbound;

        public TurnoverRateGOF()
        {
        }

        /// <summary>
        /// Sets only k and IO_asymp; the lists start empty, never null.
        /// </summary>
        public TurnoverRateGOF(double k, double iO_asymp)
        {
            this.k = k;
            IO_asymp = iO_asymp;
        }
    }
}
