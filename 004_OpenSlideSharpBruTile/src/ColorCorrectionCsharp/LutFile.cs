/*
 * Saves and loads color-correction parameters as XML through XmlSerializer, which maps the public
 * fields of Lut to elements of the same names. SaveLut always writes the same fixed values to the
 * given path: name real, gamma 1, a 3×3 matrix, three RGB gains and unit HSV rates. LoadLut reads
 * such a file back into a Lut.
 */
using System.Xml.Serialization;

namespace ColorCorrectionCsharp
{
    public class LutFile
    {
        public static void SaveLut(string filePath)
        {
            // Example data
            float[] ccm = Array.ConvertAll(new double[]
            {
                1.5359419584274292, -0.4762600064277649, -0.06893599778413773,
                -0.45330899953842163, 1.7416930198669434, -0.31106099486351013,
                -0.050136998295784, -0.5789409875869751, 1.5903639793395996
            }, x => (float)x);
            float[] rgbRate = Array.ConvertAll(new double[]
            {
                1.0325000286102295, 1.0410000085830688, 1.0583000183105469
            }, x => (float)x);

            var lut = new Lut
            {
                name = "real",
                gamma = 1.0f,
                ccm = ccm,
                rgbRate = rgbRate,
                hsvRate = new float[] { 1.0f, 1.0f, 1.0f }
            };

            var serializer = new XmlSerializer(typeof(Lut));
            using (var writer = new StreamWriter(filePath))
            {
                serializer.Serialize(writer, lut);
            }
        }

        /// <summary>
        /// A missing file or malformed XML throws. Absent elements leave null arrays or gamma 0,
        /// which InitColorCorrectTable answers with a null table. Array lengths are not checked
        /// here.
        /// </summary>
        public static Lut LoadLut(string filePath)
        {
            var serializer = new XmlSerializer(typeof(Lut));
            using (var reader = new StreamReader(filePath))
            {
                return (Lut)serializer.Deserialize(reader);
            }
        }
    }

    public struct Lut
    {
        public string name;
        public float gamma;
        public float[] ccm;    // length 9
        public float[] rgbRate; // length 3
        public float[] hsvRate; // length 3
    }
}
