/*
 * Stores one employee's fingerprint template for a numbered Slot, with its scanner and format
 * labels, quality value and last-update time.
 */
using System;

namespace ArbeitszeiterfassungMA.Models
{
    public sealed class MitarbeiterFingerprintRecord
    {
        /// <summary>
        /// TemplateData starts as an empty array, not null, and the scanner and template format get
        /// fixed default labels.
        /// </summary>
        public MitarbeiterFingerprintRecord()
        {
            MitarbeiterName = string.Empty;
            ScannerProvider = "SecuGenHamsterPro20";
            TemplateFormat = "SG400";
            TemplateData = Array.Empty<byte>();
        }

        public int Id { get; set; }
        public int MitarbeiterId { get; set; }
        public string MitarbeiterName { get; set; }
        public int Slot { get; set; }
        public string ScannerProvider { get; set; }
        public string TemplateFormat { get; set; }
        public byte[] TemplateData { get; set; }
        public int Quality { get; set; }
        public DateTime AktualisiertAm { get; set; }
    }
}
