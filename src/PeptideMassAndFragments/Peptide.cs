using System;
using System.Collections.Generic;
using Dimethyl_Quantification;

namespace PeptideMassAndFragments
{
    /// <summary>
    /// The m/z of a bare peptide sequence: residue masses plus water plus one proton per charge,
    /// divided by the charge. Modification masses are not included.
    /// </summary>
    public class Peptide
    {
        /// <summary>
        /// Elemental composition of each residue as C, H, N, O, S counts.
        /// </summary>
        internal static readonly Dictionary<char, int[]> ResidueFormulas = new Dictionary<char, int[]>()
        {
            { 'G', new int[] { 2, 3, 1, 1, 0 } },
            { 'A', new int[] { 3, 5, 1, 1, 0 } },
            { 'S', new int[] { 3, 5, 1, 2, 0 } },
            { 'P', new int[] { 5, 7, 1, 1, 0 } },
            { 'V', new int[] { 5, 9, 1, 1, 0 } },
            { 'T', new int[] { 4, 7, 1, 2, 0 } },
            { 'C', new int[] { 3, 5, 1, 1, 1 } },
            { 'L', new int[] { 6, 11, 1, 1, 0 } },
            { 'I', new int[] { 6, 11, 1, 1, 0 } },
            { 'N', new int[] { 4, 6, 2, 2, 0 } },
            { 'D', new int[] { 4, 5, 1, 3, 0 } },
            { 'Q', new int[] { 5, 8, 2, 2, 0 } },
            { 'K', new int[] { 6, 12, 2, 1, 0 } },
            { 'E', new int[] { 5, 7, 1, 3, 0 } },
            { 'M', new int[] { 5, 9, 1, 1, 1 } },
            { 'H', new int[] { 6, 7, 3, 1, 0 } },
            { 'F', new int[] { 9, 9, 1, 1, 0 } },
            { 'R', new int[] { 6, 12, 4, 1, 0 } },
            { 'Y', new int[] { 9, 9, 1, 2, 0 } },
            { 'W', new int[] { 11, 10, 2, 1, 0 } },
        };

        /// <summary>
        /// The m/z computed by the last Compute_Peptide_Sequence_mass call.
        /// </summary>
        public double d_mz;

        /// <summary>
        /// C, H, N, O, S counts of the sequence plus one water. A lower-case letter counts as its
        /// residue.
        /// </summary>
        internal static int[] getPeptideFormula(string sequence)
        {
            int[] formula = new int[] { 0, 2, 0, 1, 0 };
            foreach (char residue in sequence)
            {
                int[] residueFormula = ResidueFormulas[Char.ToUpperInvariant(residue)];
                for (int i = 0; i < formula.Length; i++)
                    formula[i] += residueFormula[i];
            }
            return formula;
        }

        /// <summary>
        /// Sets d_mz for the sequence at the given charge.
        /// </summary>
        public void Compute_Peptide_Sequence_mass(string sequence, ushort charge)
        {
            int[] formula = getPeptideFormula(sequence);
            double mass = formula[0] * Constants.mC12 + formula[1] * Constants.mHydrogen + formula[2] * Constants.dN14
                          + formula[3] * Constants.dO16 + formula[4] * Constants.dS32;
            d_mz = (mass + charge * Constants.mProton) / charge;
        }
    }

    /// <summary>
    /// Natural-abundance isotope distribution of a peptide by nominal mass shift.
    /// </summary>
    public class TheoreticalIsotopeCalculator
    {
        /// <summary>
        /// Heavy isotope abundances of C, H, N, O and S, indexed by their nominal mass shift.
        /// </summary>
        static readonly double[][] HeavyIsotopeAbundances = new double[][]
        {
            new double[] { 0, 0.0107 },
            new double[] { 0, Constants.ph },
            new double[] { 0, 0.00364 },
            new double[] { 0, 0.00038, 0.00205 },
            new double[] { 0, 0.0075, 0.0425, 0, 0.0001 },
        };

        /// <summary>
        /// Fills isotopes[0..n-1] with the fractions of the whole distribution of the sequence
        /// (residues plus water) that lie n nominal mass units above the monoisotopic peak.
        /// </summary>
        public void StartToComputeSequenceIsotopes(string sequence, float[] isotopes)
        {
            int[] formula = Peptide.getPeptideFormula(sequence);
            double[] distribution = new double[isotopes.Length];
            distribution[0] = 1;
            for (int element = 0; element < formula.Length; element++)
            {
                double[] atom = (double[])HeavyIsotopeAbundances[element].Clone();
                double heavy = 0;
                for (int shift = 1; shift < atom.Length; shift++)
                    heavy += atom[shift];
                atom[0] = 1 - heavy;

                for (int n = 0; n < formula[element]; n++)
                {
                    double[] convolved = new double[distribution.Length];
                    for (int k = 0; k < distribution.Length; k++)
                    {
                        for (int shift = 0; shift < atom.Length && shift <= k; shift++)
                            convolved[k] += distribution[k - shift] * atom[shift];
                    }
                    distribution = convolved;
                }
            }
            for (int k = 0; k < isotopes.Length; k++)
                isotopes[k] = (float)distribution[k];
        }
    }
}
