/*
 * Shared enums and a colour lookup struct for conversion state, workflow choice, colour correction
 * method, fusion direction and output format.
 */
namespace d_converter
{
    public enum ConversionState
    {
        Started = 0,
        Paused = 1,
        Stoped = 2,
        Finished = 3,
    }

    public enum ConversionWorkflow
    {
        PrilavelToSvs = 0,
        SvsToCsp = 1,
        PrilavelToCsp = 2,
    }

    internal enum PrilavelColorCorrectMethod
    {
        None = 0,
        CCM = 1,
        ICC = 2,
    }

    public enum FusionDirection
    {
        Top = 0,
        Bottom = 1,
        Left = 2,
        Right = 3,
    }

    public struct Lut
    {
        public string name;
        public float gamma;
        public float[] ccm;
        public float[] rgbRate;
        public float[] hsvRate;
    }

    public enum WSISaveFormat
    {
        /// <summary>
        /// Values are set explicitly and not in declaration order, so integer casts depend on these
        /// numbers.
        /// </summary>
        SVS = 2,
        TIFF = 1,
        DPT = 0,
    }
}
