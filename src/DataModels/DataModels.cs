using System.Collections.Generic;
using System.Linq;

namespace DataModels
{
    /// <summary>
    /// All experiments of a run, two per files.txt line: the time-0 reference, then the labelled
    /// sample.
    /// </summary>
    public class ExperimentCollection
    {
        public List<ProteinCollection> ExperimentsList;
    }

    /// <summary>
    /// The proteins of one experiment, with the search result and spectra files it came from and
    /// its labelling time and body-water enrichment.
    /// </summary>
    public class ProteinCollection
    {
        public List<ProteinSet> ProteinsList;
        public string sExperimentFile;
        public string smzML;
        public float fExperimentTime;
        public float fBWE;
    }

    /// <summary>
    /// One protein of an experiment and the peptides identified for it.
    /// </summary>
    public class ProteinSet
    {
        public List<PeptideHolder> Peptides;
        public string accession;
        public string description;
        public double ProteinScore;
        public double SeqCoverage;
        public double ProteinMass;
        public int nSpectralCount;
        public int nDistinctSequences;
        public int nSeqLength;
        public bool bProteinPassed;
        public int ProteinIDnumber;
    }

    /// <summary>
    /// One peptide identification and its quantification: row 1 of dIsotopes holds the integrated
    /// M0 to M5 intensities and w[0] the apex M0. Retention and elution times are in seconds;
    /// SeqMass is the calculated and SpecMass the observed m/z.
    /// </summary>
    public class PeptideHolder
    {
        public string Peptide;
        public string Protein;
        public byte nCharge;
        public int nScan;
        public double dIonscore;
        public double dExpect;
        public double SeqMass;
        public double SpecMass;
        public float dRetTime;
        public float fStartElution;
        public float fEndElution;
        public bool bUniquePeptide;
        public bool bPeptide_ID_FDR;
        public bool bPeptidePassed;
        public double[,] dIsotopes;
        public double[] w;
        public List<double> dModMasses;
        public List<int> ModLocations;
        public float[] fTheoreticIsotopes;
    }

    /// <summary>
    /// Where a protein was identified: parallel lists with one entry per experiment it appeared
    /// in, and its peptide keys.
    /// </summary>
    public class ProteinDetailInfo
    {
        public string name;
        public List<string> peptides = new List<string>();
        public List<string> nonZeroScoreIdentificationFiles = new List<string>();
        public List<float> identifiedExperimentstime = new List<float>();
        public List<int> identifiedExperimentsIndex = new List<int>();
        public List<int> identifiedExperiments_protienIndex = new List<int>();

        /// <summary>
        /// True when the protein was identified in at least nFiles distinct mzML files.
        /// </summary>
        public bool passedConsistency(int nFiles)
        {
            return nonZeroScoreIdentificationFiles.Distinct().Count() >= nFiles;
        }
    }

    /// <summary>
    /// One peptide key: its sequence, charge, m/z, exchangeable hydrogens and theoretical isotopes,
    /// and parallel lists with one entry per holder of the peptide in an experiment.
    /// </summary>
    public class PeptideDetailInfo
    {
        public string Sequence;
        public int charge;
        public double seqMass;
        public int NEH;
        public float M0, M1, M2, M3, M4, M5;
        public double TotalLabeling;
        public List<string> protiens = new List<string>();
        public List<string> nonZeroScoreIdentificationFiles = new List<string>();
        public List<int> identifiedProteinsIndex = new List<int>();
        public List<int> identifiedPeptidesIndex = new List<int>();
        public List<int> identifiedExperimentsIndex = new List<int>();
        public List<float> identifiedExperimentstime = new List<float>();
        public List<float> identifiedExperimentstime_RT = new List<float>();

        /// <summary>
        /// True when the peptide was identified in at least nFiles distinct mzML files; copies
        /// placed by match between runs do not count.
        /// </summary>
        public bool passedConsistency(int nFiles)
        {
            return nonZeroScoreIdentificationFiles.Distinct().Count() >= nFiles;
        }
    }
}
