/*
 * Reads and writes colour-correction settings as an XML-serialised Lut. SaveLut writes a fixed
 * default set: a 3×3 colour correction matrix, per-channel RGB rates, HSV rates of 1 and a gamma
 * of 1. LoadLut reads such a file back for table generation.
 */
using System.IO;
using System.Xml.Serialization;

namespace d_converter
{
    public class LutFile
    {
        public static void SaveLut(string filePath)
        {
            // The nine values are stored row-major, one row per output channel. They are narrowed
            // from double to float.
            float[] CCM = Array.ConvertAll(new double[]{
                        1.53594195842743,	-0.476260006427765,	-0.0689359977841377,
                        -0.453308999538422,	1.74169301986694,	-0.311060994863510,
                        -0.0501369982957840,-0.578940987586975,	1.59036397933960
            }, x => (float)x);

            float[] RGBRate = Array.ConvertAll(new double[] { 1.0325, 1.041, 1.0583 }, x => (float)x);
            var lut = new Lut
            {
                name = "real",
                gamma = 1f,
                ccm = CCM,
                rgbRate = RGBRate,
                hsvRate = [1, 1, 1],
            };

            XmlSerializer serializer = new XmlSerializer(typeof(Lut));
            using StreamWriter writer = new StreamWriter(filePath);
            serializer.Serialize(writer, lut);
        }

        public static Lut LoadLut(string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Lut));
            using StreamReader reader = new StreamReader(filePath);
            // A file whose root does not match Lut makes Deserialize throw, and no fallback is
            // attempted.
            return (Lut)serializer.Deserialize(reader);
        }
    }
}
