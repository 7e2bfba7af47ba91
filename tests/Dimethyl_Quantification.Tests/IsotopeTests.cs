/*
 * Checks the numeric pieces the quantification rests on: peptide m/z from Peptide, isotope
 * fractions from TheoreticalIsotopeCalculator, and exchangeable hydrogens and labelled profiles
 * from MassIsotopomers. It also checks the RateConstantQuantification solvers by building a
 * labelled profile from a known pxt and asking each solver to recover it.
 */
using System;
using System.Linq;
using IsotopomerDynamics;
using PeptideMassAndFragments;
using RateConstant;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class IsotopeTests
    {
        [Fact]
        public void peptideMzIsResiduesPlusWaterPlusProtonsOverCharge()
        {
            Peptide peptide = new Peptide();
            peptide.Compute_Peptide_Sequence_mass("PEPTIDE", 1);
            // 800.367 is the singly charged m/z of PEPTIDE, checked to three decimals.
            Assert.Equal(800.367, peptide.d_mz, 3);

            // Lowercase residues give the same mass, and at charge 2 one more proton is added
            // before the division by 2.
            peptide.Compute_Peptide_Sequence_mass("pepTIDE", 2);
            Assert.Equal((800.367 + Constants.mProton) / 2, peptide.d_mz, 3);
        }

        /// <summary>
        /// PEPTIDE is C34H53N7O15: its M0 is the chance that no atom carries a heavy isotope.
        /// </summary>
        [Fact]
        public void theoreticalIsotopesAreFractionsOfTheWholeDistribution()
        {
            float[] isotopes = new float[6];
            new TheoreticalIsotopeCalculator().StartToComputeSequenceIsotopes("PEPTIDE", isotopes);

            // Product of the chances that every C, H, N and O atom is its lightest isotope; for
            // oxygen, both heavier isotopes are subtracted.
            double m0 = Math.Pow(1 - 0.0107, 34) * Math.Pow(1 - Constants.ph, 53) * Math.Pow(1 - 0.00364, 7) * Math.Pow(1 - 0.00038 - 0.00205, 15);
            Assert.Equal(m0, isotopes[0], 5);
            // Only six fractions are kept, so their sum falls just short of 1.
            Assert.InRange(isotopes.Sum(), 0.99f, 1f);
            Assert.True(isotopes[1] > isotopes[2] && isotopes[2] > isotopes[3]);
        }

        [Fact]
        public void exchangeableHydrogensAreSummedAndRounded()
        {
            MassIsotopomers isotopomers = new MassIsotopomers();
            // 2 x 2.59 + 2 x 3.95 + 0.20 + 1.00 + 1.89 = 16.17
            Assert.Equal(16, isotopomers.NumberOfExchangeableHydrogens("PEPTIDE"));
            // Lowercase letters count the same as uppercase.
            Assert.Equal(16, isotopomers.NumberOfExchangeableHydrogens("peptide"));
            // 4.00 + 0.54 = 4.54
            Assert.Equal(5, isotopomers.NumberOfExchangeableHydrogens("AK"));
        }

        [Fact]
        public void labelDynamicsKeepTheNaturalDistributionAtZeroEnrichmentAndReachTheAsymptote()
        {
            float[] natural = new float[6];
            new TheoreticalIsotopeCalculator().StartToComputeSequenceIsotopes("SAGEVLDLR", natural);
            MassIsotopomers isotopomers = new MassIsotopomers();

            float[] unlabelled = new float[6];
            // pxt = 0 must reproduce the natural distribution to six decimals.
            isotopomers.CalculateMIDynamics(natural, unlabelled, 0, 20);
            for (int i = 0; i < 6; i++)
                Assert.Equal(natural[i], unlabelled[i], 6);

            float[] labelled = new float[6];
            isotopomers.CalculateMIDynamics(natural, labelled, 0.05f, 20);
            // M0 shrinks by one factor per exchangeable hydrogen; with pxt 0.05 and 20 hydrogens,
            // the factor raised to the 20th power is about 0.358. Meanwhile A1/A0 rises above its
            // natural value.
            Assert.Equal(natural[0] * Math.Pow(1 - 0.05 / 0.99984426, 20), labelled[0], 5);
            Assert.True(labelled[1] / labelled[0] > natural[1] / natural[0]);
        }

        [Fact]
        public void pxtSolversRecoverTheEnrichmentTheirRatiosWereMadeFromOrSayNone()
        {
            float[] natural = new float[6];
            new TheoreticalIsotopeCalculator().StartToComputeSequenceIsotopes("TAPGEIVNAK", natural);
            float[] labelled = new float[6];
            const double pxt = 0.02, neh = 21, bwe = 0.05;
            // The reference is natural and the sample is labelled at pxt 0.02 with 21 exchangeable
            // hydrogens; a10 is the reference's A1/A0.
            new MassIsotopomers().CalculateMIDynamics(natural, labelled, (float)pxt, (float)neh);
            double a10 = natural[1] / (double)natural[0];

            // Each solver receives its reference and sample ratios and must return 0.02 to four
            // decimals; the two A2 solvers also take bwe.
            Assert.Equal(pxt, RateConstantQuantification.numericalSolutionForPxtFromCompeleteProfile(neh, natural[0], labelled[0]), 4);
            Assert.Equal(pxt, RateConstantQuantification.numericalSollutionForPxtFromA1A0(neh, a10, labelled[1] / labelled[0]), 4);
            Assert.Equal(pxt, RateConstantQuantification.numericalSolutionForPxtFromA2A0(neh, bwe, a10, a10, natural[2] / natural[0], labelled[2] / labelled[0]), 4);
            Assert.Equal(pxt, RateConstantQuantification.numericalSolutionForPxtFromA2A1(neh, bwe, a10, labelled[2] / labelled[1], natural[2] / natural[1]), 4);

            // A sample lighter than its reference, or enriched past bwe, has no pxt.
            Assert.True(RateConstantQuantification.numericalSolutionForPxtFromCompeleteProfile(neh, labelled[0], natural[0]) < 0);
            Assert.True(RateConstantQuantification.numericalSollutionForPxtFromA1A0(neh, labelled[1] / labelled[0], a10) < 0);
            // A bwe of 0.01 lies below the 0.02 the profile was made with, so both bwe-based
            // solvers report no pxt.
            Assert.True(RateConstantQuantification.numericalSolutionForPxtFromA2A0(neh, 0.01, a10, a10, natural[2] / natural[0], labelled[2] / labelled[0]) < 0);
            Assert.True(RateConstantQuantification.numericalSolutionForPxtFromA2A1(neh, 0.01, a10, labelled[2] / labelled[1], natural[2] / natural[1]) < 0);
        }
    }
}
