/*
 * Enums select the labeling channel, the enrichment estimate and the turnover-rate method or mode,
 * alongside atomic and proton masses used by BasicFunctions. The dimethyl channel shifts are
 * filled in during type initialization by calling
 * BasicFunctions.computeMassOfDimethylLabelingChannels, which reads mHydrogen, mC12, mC13 and
 * mDeuterium back from this class.
 */
namespace Dimethyl_Quantification
{
    public class Constants
    {
        public enum Dimethyl_labeling_Channel { Light = 0, Intermediate = 1, Heavy = 3 };
        public enum EnrichmentEstimation { Compelete = 1, Partial_A1A0 = 2, Partial_A2A0 = 3, Partial_A2A1 = 4, All = 5 }
        public enum TurnoverRateComputationMethod { One_Parameter = 1, Two_Parameter = 2 }
        public enum TurnoverRateComputationMode { Dimethyl = 2 }


        public const double ph = 0.00015574;
        public static double mProton = 1.00727642;
        public static double mHydrogen = 1.007825035;
        public static double deltaC13 = 1.003354838;
        public static double mC13 = 13.003354838;
        public static double mC12 = 12.0;
        public static double mDeuterium = 2.014102;

        public static double dN14 = 14.003074;
        public static double dN15 = 15.000109;
        public static double dO16 = 15.994915;
        public static double dO17 = 16.999132;
        public static double dO18 = 17.999161;
        public static double dS32 = 31.972071;
        public static double dS33 = 32.971459;
        public static double dS34 = 33.967867;
        public static double dS36 = 35.967081;

        /// <summary>
        /// Static initializers run in declaration order, so the atomic masses above are already
        /// assigned when these calls read them. Moving these lines above them would give shifts
        /// built from zeros. The computed values are about 28.0313, 32.0564 and 36.0757.
        /// </summary>
        public static double massDiff_LightChannel = BasicFunctions.computeMassOfDimethylLabelingChannels(Dimethyl_labeling_Channel.Light);
        public static double massDiff_IntermediateChannel = BasicFunctions.computeMassOfDimethylLabelingChannels(Dimethyl_labeling_Channel.Intermediate);
        public static double massDiff_HeavyChannel = BasicFunctions.computeMassOfDimethylLabelingChannels(Dimethyl_labeling_Channel.Heavy);


        /// <summary>
        /// These two channel shifts are fixed literals that differ slightly from the computed ones,
        /// while the heavy value reuses the computed heavy shift.
        /// </summary>
        public static double massDiff_LightChannel_mascot = 28.0312995910645;
        public static double massDiff_IntermediateChannel_mascot = 32.0564079284668;
        public static double massDiff_HeavyChannel_mascot = BasicFunctions.computeMassOfDimethylLabelingChannels(Dimethyl_labeling_Channel.Heavy);


        public Constants()
        { }
    }


    
}
