using System;
using System.Collections.Generic;
using Dimethyl_Quantification;

namespace IsotopomerDynamics
{
    /// <summary>
    /// Deuterium uptake from body water: how many hydrogens of a peptide exchange, and how its
    /// isotope distribution shifts once they are enriched.
    /// </summary>
    public class MassIsotopomers
    {
        /// <summary>
        /// Exchangeable hydrogens per residue.
        /// </summary>
        static readonly Dictionary<char, double> ExchangeableHydrogens = new Dictionary<char, double>()
        {
            { 'A', 4.00 }, { 'R', 3.43 }, { 'N', 1.89 }, { 'D', 1.89 }, { 'C', 1.62 },
            { 'Q', 3.95 }, { 'E', 3.95 }, { 'G', 2.06 }, { 'H', 2.88 }, { 'I', 1.00 },
            { 'L', 0.60 }, { 'K', 0.54 }, { 'M', 1.12 }, { 'F', 0.32 }, { 'P', 2.59 },
            { 'S', 2.61 }, { 'T', 0.20 }, { 'W', 0.08 }, { 'Y', 0.42 }, { 'V', 0.56 },
        };

        /// <summary>
        /// The exchangeable hydrogens of the sequence, rounded to the nearest integer.
        /// </summary>
        public int NumberOfExchangeableHydrogens(string sequence)
        {
            double neh = 0;
            foreach (char residue in sequence)
                neh += ExchangeableHydrogens[Char.ToUpperInvariant(residue)];
            return (int)Math.Round(neh, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes labeled[0..5]: the natural distribution once neh hydrogens are enriched to bwe,
        /// each hydrogen taking a deuterium with probability bwe / (1 - ph).
        /// </summary>
        public void CalculateMIDynamics(float[] natural, float[] labeled, float bwe, float neh)
        {
            double q = bwe / (1.0 - Constants.ph);
            for (int k = 0; k < 6; k++)
            {
                double value = 0;
                double binomial = 1;
                for (int j = 0; j <= k; j++)
                {
                    if (j > 0)
                        binomial *= (neh - (j - 1)) / j;
                    value += natural[k - j] * binomial * Math.Pow(q, j) * Math.Pow(1 - q, neh - j);
                }
                labeled[k] = (float)value;
            }
        }
    }
}
