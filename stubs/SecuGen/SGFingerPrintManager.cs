// Stand-in for the SecuGen FDx SDK Pro for Windows and the Hamster Pro 20 scanner behind it.
// Neither the SDK nor the device can be had here. This assembly carries only the members that
// SecuGenFingerprintScannerService calls and needs; the service falls back for every optional one.
// The finger on the scanner is the file named by the environment variable SECUGEN_STANDIN_FINGER.
using System;
using System.IO;

namespace SecuGen.FDxSDKPro.Windows
{
    public class SGFingerPrintManager
    {
        public const string FingerVariable = "SECUGEN_STANDIN_FINGER";

        private const int Erfolg = 0;
        private const int KeinGeraet = 1;
        private const int KeinBild = 2;
        private const int UngueltigerParameter = 3;
        private const int TemplateGroesse = 400;

        // A template correlating at least this much with another one counts as the same finger.
        private const double MindestKorrelation = 0.9;

        private string _fingerDatei;

        /// <summary>
        /// The device counts as connected while the finger variable is set.
        /// </summary>
        public int OpenDevice(int port)
        {
            _fingerDatei = Environment.GetEnvironmentVariable(FingerVariable);
            return string.IsNullOrWhiteSpace(_fingerDatei) ? KeinGeraet : Erfolg;
        }

        public int GetMaxTemplateSize(ref int size)
        {
            size = TemplateGroesse;
            return Erfolg;
        }

        /// <summary>
        /// Copies the finger file into the image buffer; a shorter file leaves the rest black.
        /// </summary>
        public int GetImage(byte[] image)
        {
            if (image == null || string.IsNullOrWhiteSpace(_fingerDatei))
            {
                return UngueltigerParameter;
            }

            if (!File.Exists(_fingerDatei))
            {
                return KeinBild;
            }

            byte[] inhalt = File.ReadAllBytes(_fingerDatei);
            Array.Clear(image, 0, image.Length);
            Array.Copy(inhalt, image, Math.Min(inhalt.Length, image.Length));
            return Erfolg;
        }

        /// <summary>
        /// Each template byte is the average of one block of the image, so the template follows
        /// the image content.
        /// </summary>
        public int CreateTemplate(byte[] image, byte[] template)
        {
            if (image == null || template == null || image.Length < template.Length || template.Length == 0)
            {
                return UngueltigerParameter;
            }

            int blockGroesse = image.Length / template.Length;
            for (int block = 0; block < template.Length; block++)
            {
                long summe = 0;
                for (int i = block * blockGroesse; i < (block + 1) * blockGroesse; i++)
                {
                    summe += image[i];
                }

                template[block] = (byte)(summe / blockGroesse);
            }

            return Erfolg;
        }

        /// <summary>
        /// Two templates match when their block averages correlate closely; templates without any
        /// variation match only when they are equal.
        /// </summary>
        public int MatchTemplate(byte[] template1, byte[] template2, int securityLevel, ref bool matched)
        {
            if (template1 == null || template2 == null || template1.Length == 0 || template1.Length != template2.Length)
            {
                return UngueltigerParameter;
            }

            double mittel1 = 0;
            double mittel2 = 0;
            for (int i = 0; i < template1.Length; i++)
            {
                mittel1 += template1[i];
                mittel2 += template2[i];
            }

            mittel1 /= template1.Length;
            mittel2 /= template2.Length;

            double kovarianz = 0;
            double varianz1 = 0;
            double varianz2 = 0;
            for (int i = 0; i < template1.Length; i++)
            {
                kovarianz += (template1[i] - mittel1) * (template2[i] - mittel2);
                varianz1 += (template1[i] - mittel1) * (template1[i] - mittel1);
                varianz2 += (template2[i] - mittel2) * (template2[i] - mittel2);
            }

            matched = varianz1 == 0 || varianz2 == 0
                ? varianz1 == varianz2 && mittel1 == mittel2
                : kovarianz / Math.Sqrt(varianz1 * varianz2) >= MindestKorrelation;
            return Erfolg;
        }

        public int CloseDevice()
        {
            _fingerDatei = null;
            return Erfolg;
        }
    }
}
