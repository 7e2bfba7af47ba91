using System;
using Dimethyl_Quantification;
using MathNet.Numerics.RootFinding;

namespace RateConstant
{
    /// <summary>
    /// Deuterium enrichment pxt of a sample's exchangeable hydrogens from its isotope ratios and
    /// those of the time-0 reference. With q = pxt / (1 - ph), x = q / (1 - q) and N exchangeable
    /// hydrogens, each solver returns the pxt that satisfies its relation, or a negative number
    /// where none does.
    /// </summary>
    public static class RateConstantQuantification
    {
        /// <summary>
        /// I0(t) = I0(0) (1 - q)^N.
        /// </summary>
        public static double numericalSolutionForPxtFromCompeleteProfile(double neh, double I0_0, double I0_t)
        {
            if (neh <= 0 || I0_0 <= 0 || I0_t <= 0)
                return -1;
            double q = 1 - Math.Pow(I0_t / I0_0, 1.0 / neh);
            return q * (1 - Constants.ph);
        }

        /// <summary>
        /// A1/A0(t) = A1/A0(0) + N x.
        /// </summary>
        public static double numericalSollutionForPxtFromA1A0(double neh, double A1A0_0, double A1A0_t)
        {
            double x = (A1A0_t - A1A0_0) / neh;
            if (neh <= 0 || x < 0)
                return -1;
            return x / (1 + x) * (1 - Constants.ph);
        }

        /// <summary>
        /// A2/A0(t) = A2/A0(0) + N x A1/A0(0) + N(N-1)/2 x^2, searched for pxt in [0, bwe]. The
        /// measured A1/A0 at time 0 is used; the theoretical one is not.
        /// </summary>
        public static double numericalSolutionForPxtFromA2A0(double neh, double bwe, double A1A0_theoretical, double A1A0_0, double A2A0_0, double A2A0_t)
        {
            return findPxt(pxt =>
            {
                double x = getX(pxt);
                return A2A0_0 + neh * x * A1A0_0 + neh * (neh - 1) / 2 * x * x - A2A0_t;
            }, bwe);
        }

        /// <summary>
        /// A2/A1(t) = (a20 + N x a10 + N(N-1)/2 x^2) / (a10 + N x), with a10 the theoretical
        /// A1/A0 and a20 = A2/A1(0) a10, searched for pxt in [0, bwe].
        /// </summary>
        public static double numericalSolutionForPxtFromA2A1(double neh, double bwe, double A1A0_theoretical, double A2A1_t, double A2A1_0)
        {
            double a10 = A1A0_theoretical;
            double a20 = A2A1_0 * a10;
            return findPxt(pxt =>
            {
                double x = getX(pxt);
                return (a20 + neh * x * a10 + neh * (neh - 1) / 2 * x * x) / (a10 + neh * x) - A2A1_t;
            }, bwe);
        }

        static double getX(double pxt)
        {
            double q = pxt / (1 - Constants.ph);
            return q / (1 - q);
        }

        /// <summary>
        /// The root of residual in [0, bwe], or -1 where the interval holds none.
        /// </summary>
        static double findPxt(Func<double, double> residual, double bwe)
        {
            if (residual(0) == 0)
                return 0;
            double pxt;
            if (bwe > 0 && Brent.TryFindRoot(residual, 0, bwe, 1e-10, 100, out pxt))
                return pxt;
            return -1;
        }
    }
}
