/*
 * Parses a hand-written mzIdentML 1.2 search with mzIdentML.ReadProteins_mzIdent_2, checks the
 * ProteinEntry and PeptideEntry objects it builds, and then passes two of them to
 * Program.isVaidPeptideEntry. The search mixes several cases: a peptide shared by two proteins,
 * decoy evidence, a rank-2 item, score names from two search engines, and two ways of giving the
 * scan number and retention time.
 */
using System.IO;
using System.Linq;
using pepXML;
using Xunit;

namespace Dimethyl_Quantification.Tests
{
    public class MzIdentMLTests
    {
        /// <summary>
        /// Of the four database entries, P44444 has no evidence and REV_P33333 has only decoy
        /// evidence. Pep_1 lists its modifications out of position order. SIR_1 gives its scan in
        /// spectrumID and its time in minutes; SIR_2 has an index-style spectrumID, a separate
        /// scan-number cvParam and a time in seconds.
        /// </summary>
        const string Search = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<MzIdentML xmlns=""http://psidev.info/psi/pi/mzIdentML/1.2"" id=""search"" version=""1.2.0"">
<SequenceCollection>
  <DBSequence id=""DBSeq_1"" accession=""P11111"" name=""first"" length=""420"" searchDatabase_ref=""SDB"">
    <cvParam cvRef=""PSI-MS"" accession=""MS:1001088"" name=""protein description"" value=""First protein""/>
  </DBSequence>
  <DBSequence id=""DBSeq_2"" accession=""P22222"" name=""second"" length=""310"" searchDatabase_ref=""SDB""/>
  <DBSequence id=""DBSeq_3"" accession=""REV_P33333"" length=""200"" searchDatabase_ref=""SDB""/>
  <DBSequence id=""DBSeq_4"" accession=""P44444"" length=""150"" searchDatabase_ref=""SDB""/>
  <Peptide id=""Pep_1"">
    <PeptideSequence>TAPGEIVNAK</PeptideSequence>
    <Modification location=""10"" residues=""K"" monoisotopicMassDelta=""28.0313""/>
    <Modification location=""0"" monoisotopicMassDelta=""28.0313""/>
  </Peptide>
  <Peptide id=""Pep_2"">
    <PeptideSequence>SAGEVLDLR</PeptideSequence>
    <Modification location=""0"" monoisotopicMassDelta=""32.056407""/>
  </Peptide>
  <PeptideEvidence id=""PE_1"" peptide_ref=""Pep_1"" dBSequence_ref=""DBSeq_1"" isDecoy=""false""/>
  <PeptideEvidence id=""PE_2"" peptide_ref=""Pep_1"" dBSequence_ref=""DBSeq_2"" isDecoy=""false""/>
  <PeptideEvidence id=""PE_3"" peptide_ref=""Pep_2"" dBSequence_ref=""DBSeq_1"" isDecoy=""false""/>
  <PeptideEvidence id=""PE_4"" peptide_ref=""Pep_2"" dBSequence_ref=""DBSeq_3"" isDecoy=""true""/>
</SequenceCollection>
<DataCollection><AnalysisData>
  <SpectrumIdentificationList id=""SIL_1"">
    <SpectrumIdentificationResult id=""SIR_1"" spectrumID=""controllerType=0 controllerNumber=1 scan=1234"" spectraData_ref=""SD"">
      <SpectrumIdentificationItem id=""SII_1"" rank=""1"" chargeState=""2"" calculatedMassToCharge=""542.3210"" experimentalMassToCharge=""542.3222"" passThreshold=""true"" peptide_ref=""Pep_1"">
        <PeptideEvidenceRef peptideEvidence_ref=""PE_1""/>
        <PeptideEvidenceRef peptideEvidence_ref=""PE_2""/>
        <cvParam cvRef=""PSI-MS"" accession=""MS:1001171"" name=""Mascot:score"" value=""51.5""/>
        <cvParam cvRef=""PSI-MS"" accession=""MS:1001172"" name=""Mascot:expectation value"" value=""0.0012""/>
      </SpectrumIdentificationItem>
      <SpectrumIdentificationItem id=""SII_2"" rank=""2"" chargeState=""2"" calculatedMassToCharge=""542.30"" experimentalMassToCharge=""542.3222"" passThreshold=""false"" peptide_ref=""Pep_2"">
        <PeptideEvidenceRef peptideEvidence_ref=""PE_3""/>
      </SpectrumIdentificationItem>
      <cvParam cvRef=""PSI-MS"" accession=""MS:1000016"" name=""scan start time"" value=""12.5"" unitCvRef=""UO"" unitAccession=""UO:0000031"" unitName=""minute""/>
    </SpectrumIdentificationResult>
    <SpectrumIdentificationResult id=""SIR_2"" spectrumID=""index=7"" spectraData_ref=""SD"">
      <SpectrumIdentificationItem id=""SII_3"" rank=""1"" chargeState=""3"" calculatedMassToCharge=""330.5"" experimentalMassToCharge=""330.6"" passThreshold=""false"" peptide_ref=""Pep_2"">
        <PeptideEvidenceRef peptideEvidence_ref=""PE_3""/>
        <PeptideEvidenceRef peptideEvidence_ref=""PE_4""/>
        <cvParam cvRef=""PSI-MS"" accession=""MS:1002049"" name=""MS-GF:RawScore"" value=""88""/>
        <cvParam cvRef=""PSI-MS"" accession=""MS:1002053"" name=""MS-GF:EValue"" value=""3e-5""/>
      </SpectrumIdentificationItem>
      <cvParam cvRef=""PSI-MS"" accession=""MS:1000894"" name=""retention time"" value=""810"" unitName=""second""/>
      <cvParam cvRef=""PSI-MS"" accession=""MS:1003057"" name=""scan number(s)"" value=""2001""/>
    </SpectrumIdentificationResult>
  </SpectrumIdentificationList>
  <ProteinDetectionList id=""PDL_1"">
    <ProteinAmbiguityGroup id=""PAG_1"">
      <ProteinDetectionHypothesis id=""PDH_1"" dBSequence_ref=""DBSeq_1"" passThreshold=""true"">
        <cvParam cvRef=""PSI-MS"" accession=""MS:1001171"" name=""Mascot:score"" value=""97.2""/>
        <cvParam cvRef=""PSI-MS"" accession=""MS:1001093"" name=""sequence coverage"" value=""12.5""/>
      </ProteinDetectionHypothesis>
    </ProteinAmbiguityGroup>
  </ProteinDetectionList>
</AnalysisData></DataCollection>
</MzIdentML>";

        [Fact]
        public void rankOnePsmsGoToEachNonDecoyProteinTheyName()
        {
            string path = Path.Combine(TestFiles.newFolder(), "run1.mzid");
            File.WriteAllText(path, Search);

            mzIdentML mzid = new mzIdentML(path);
            mzid.ReadProteins_mzIdent_2();

            // Proteins come out in database order, and neither P44444 nor the decoy entry appears.
            Assert.Equal(new[] { "P11111", "P22222" }, mzid.ProteinResultList.Select(x => x.accession));
            ProteinEntry first = mzid.ProteinResultList[0];
            // The description comes from the protein description cvParam when one is present, and
            // otherwise from the DBSequence name.
            Assert.Equal("First protein", first.description);
            Assert.Equal("second", mzid.ProteinResultList[1].description);
            Assert.Equal(420, first.nSeqLength);
            // Score and coverage come from the ProteinDetectionHypothesis that references DBSeq_1.
            Assert.Equal(97.2, first.ProteinScore);
            Assert.Equal(12.5, first.SeqCoverage);
            // P11111 has two matches, SII_1 and SII_3, with different sequences; SII_2 is rank 2
            // and is not counted.
            Assert.Equal(2, first.nSpectralCount);
            Assert.Equal(2, first.nDistinctSequences);

            PeptideEntry shared = first.PeptideList.Single(x => x.Peptide == "TAPGEIVNAK");
            // PE_1 and PE_2 place TAPGEIVNAK in two proteins, and each protein's copy names its
            // own accession.
            Assert.False(shared.bUniquePeptide);
            Assert.Equal("P11111", shared.Protein);
            // Modification positions come out sorted, 0 before 10.
            Assert.Equal(new[] { 0, 10 }, shared.ModLocations);
            Assert.Equal(new[] { 28.0313, 28.0313 }, shared.dModMasses);
            Assert.Equal(2, shared.nCharge);
            // SeqMass is the calculated m/z and SpecMass the experimental one.
            Assert.Equal(542.3210, shared.SeqMass);
            Assert.Equal(542.3222, shared.SpecMass);
            // 12.5 minutes becomes 750 seconds, and the scan number 1234 is read from spectrumID.
            Assert.Equal(750f, shared.dRetTime);
            Assert.Equal(1234, shared.nScan);
            // The Mascot score fills dIonscore and the Mascot expectation fills dExpect.
            Assert.Equal(51.5, shared.dIonscore);
            Assert.Equal(0.0012, shared.dExpect);
            Assert.True(shared.bpassThreshold);
            Assert.Equal("P22222", mzid.ProteinResultList[1].PeptideList.Single().Protein);

            // The rank-2 item is left out; the decoy evidence neither makes a protein nor a
            // second sharer.
            PeptideEntry single = first.PeptideList.Single(x => x.Peptide == "SAGEVLDLR");
            Assert.True(single.bUniquePeptide);
            Assert.Equal(3, single.nCharge);
            // 810 seconds is kept as it is. With no scan= in spectrumID, the scan number comes
            // from the scan number(s) cvParam.
            Assert.Equal(810f, single.dRetTime);
            Assert.Equal(2001, single.nScan);
            // For MS-GF, the raw score fills dIonscore and the E-value fills dExpect.
            Assert.Equal(88, single.dIonscore);
            Assert.Equal(3e-5, single.dExpect);
            // passThreshold false is carried over rather than filtered out.
            Assert.False(single.bpassThreshold);

            // The program accepts both as dimethyl-labelled.
            Assert.True(Program.isVaidPeptideEntry(shared));
            Assert.True(Program.isVaidPeptideEntry(single));
        }
    }
}
