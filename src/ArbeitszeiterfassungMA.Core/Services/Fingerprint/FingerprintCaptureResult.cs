namespace ArbeitszeiterfassungMA.Services.Fingerprint
{
    /// <summary>
    /// One captured template; a Quality of 0 means the SDK reported no quality value.
    /// </summary>
    public sealed class FingerprintCaptureResult
    {
        public byte[] Template { get; set; }
        public int Quality { get; set; }
        public string TemplateFormat { get; set; }
    }
}
