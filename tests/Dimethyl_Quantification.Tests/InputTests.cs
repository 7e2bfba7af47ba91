/*
 * Checks the program's input handling: quant.state parsing by ReadQuantState, files.txt parsing by
 * ReadFiletxt, consistency counting by Program.getStartEndElutionTimeOfPeptides, and the refusals
 * Main makes up front. runMain calls the assembly's entry point through reflection, so Main can be
 * driven with chosen arguments and its exit code read; the end-to-end test uses it as well.
 */
using System.Collections.Generic;
using System.IO;
using DataModels;
using Dimethyl_Quantification.utils;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class InputTests
    {
        [Fact]
        public void quantStateKeysMatchIgnoringCaseUnderscoresUnitsAndComments()
        {
            string path = Path.Combine(TestFiles.newFolder(), "quant.state");
            // The keys use mixed case and underscores, and the lines carry a trailing unit, a
            // trailing comment, no spaces around '=' and a full-line comment; MS1_Type is read but
            // not checked.
            File.WriteAllLines(path, new[]
            {
                "// parameters",
                "elutiontimewindow = 0.3   // minutes",
                "Mass_Accuracy = 20 ppm",
                "PROTEIN_CONSISTENCY = 3",
                "peptide_consistency=2",
                "MS1_Type = 1",
            });

            ReadQuantState state = new ReadQuantState(path);

            Assert.Equal(0.3, state.ElutionTimeWindow);
            Assert.Equal(20, state.MassAccuracy);
            Assert.Equal(3, state.ProteinConsistency);
            Assert.Equal(2, state.PeptideConsistency);
        }

        [Fact]
        public void filesTxtLinesAreReadInOrderSkippingBlankLines()
        {
            string path = Path.Combine(TestFiles.newFolder(), "files.txt");
            // Two runs separated by an empty line. The second line starts with spaces, separates
            // its fields with a tab and several spaces, and ends with spaces. Each line holds the
            // time, mzML path, mzid path and BWE.
            File.WriteAllText(path, "3 /data/run3.mzML /data/run3.mzid 0.05\n\n  14\t/data/run14.mzML   /data/run14.mzid 0.045  \n");

            ReadFiletxt reader = new ReadFiletxt(path);
            reader.readFile();

            // The blank line yields no entry, so exactly two remain, in file order.
            Assert.Equal(2, reader.filecontents.Count);
            Assert.Equal(3f, reader.filecontents[0].time);
            Assert.Equal("/data/run3.mzML", reader.filecontents[0].mzML_path);
            Assert.Equal("/data/run3.mzid", reader.filecontents[0].mzid_path);
            Assert.Equal(0.05f, reader.filecontents[0].BWE);
            Assert.Equal(14f, reader.filecontents[1].time);
            Assert.Equal("/data/run14.mzid", reader.filecontents[1].mzid_path);
            Assert.Equal(0.045f, reader.filecontents[1].BWE);
        }

        /// <summary>
        /// Each mzML fills two experiments; a protein and peptide seen in both experiments of one
        /// file count that file once.
        /// </summary>
        [Fact]
        public void consistencyCountsDistinctFilesNotExperiments()
        {
            // Four experiments whose smzML names repeat in pairs: a.mzML twice, then b.mzML twice.
            ExperimentCollection experiments = new ExperimentCollection() { ExperimentsList = new List<ProteinCollection>() };
            foreach (string mzml in new[] { "a.mzML", "a.mzML", "b.mzML", "b.mzML" })
            {
                // Each experiment gets its own PeptideHolder and ProteinSet, so only the sequence
                // and the accession link them.
                PeptideHolder peptide = new PeptideHolder()
                {
                    Peptide = "SAGEVLDLR", nCharge = 2, SeqMass = 494.2771, dRetTime = 600,
                    ModLocations = new List<int>() { 0 }, dModMasses = new List<double>() { Constants.massDiff_LightChannel_mascot },
                };
                ProteinSet protein = new ProteinSet() { accession = "P1", Peptides = new List<PeptideHolder>() { peptide } };
                experiments.ExperimentsList.Add(new ProteinCollection() { smzML = mzml, ProteinsList = new List<ProteinSet>() { protein } });
            }
            Dictionary<string, ProteinDetailInfo> proteins = new Dictionary<string, ProteinDetailInfo>();
            Dictionary<string, PeptideDetailInfo> peptides = new Dictionary<string, PeptideDetailInfo>();

            Program.getStartEndElutionTimeOfPeptides(experiments, proteins, peptides);

            PeptideDetailInfo peptideInfo = Assert.Single(peptides.Values);
            // All four experiments are recorded, yet consistency passes at 2 and fails at 3, so
            // the count is of distinct files.
            Assert.Equal(4, peptideInfo.identifiedExperimentsIndex.Count);
            Assert.True(proteins["P1"].passedConsistency(2));
            Assert.False(proteins["P1"].passedConsistency(3));
            Assert.True(peptideInfo.passedConsistency(2));
            Assert.False(peptideInfo.passedConsistency(3));
        }

        [Fact]
        public void mainRefusesAMissingArgumentAndAFolderHoldingCsvFiles()
        {
            string current = Directory.GetCurrentDirectory();
            try
            {
                Assert.Equal(-1, runMain(new string[0]));

                string folder = TestFiles.newFolder();
                File.WriteAllText(Path.Combine(folder, "files.txt"), "");
                File.WriteAllText(Path.Combine(folder, "P1.Quant.csv"), "");
                StringWriter output = new StringWriter();
                // Console output is captured so the message can be checked. finally points Console
                // back at standard output with AutoFlush, so later tests print normally.
                System.Console.SetOut(output);
                Assert.Equal(-1, runMain(new[] { Path.Combine(folder, "files.txt") }));
                Assert.Contains("Please remove all the *.csv files", output.ToString());
            }
            finally
            {
                System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
                Directory.SetCurrentDirectory(current);
            }
        }

        internal static int runMain(string[] args)
        {
            // args is wrapped in an object[] because Invoke takes the parameter list itself; a
            // bare string[] would be taken as that list, with one string per parameter. The result
            // is cast to int because Main returns its exit code.
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
