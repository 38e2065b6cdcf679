namespace TiaOpennessWrapper.Services.Export
{
    // Result of hardware configuration comparison
    public enum HwConfigComparisonResult { Same, Different, ComparisonFailed }
}
