using MathNet.Numerics.Distributions;

namespace Dimethyl_Quantification.utils
{
    /// <summary>
    /// Student t quantiles for the rate confidence intervals.
    /// </summary>
    public class TDistributionCaller
    {
        /// <summary>
        /// The inverse cumulative distribution of the standard Student t with dof degrees of
        /// freedom at probability p.
        /// </summary>
        public double invcdf_T(double p, int dof)
        {
            return StudentT.InvCDF(0, 1, dof, p);
        }
    }
}
