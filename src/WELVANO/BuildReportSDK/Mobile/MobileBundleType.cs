namespace WELVANO.BuildReportSDK.Mobile
{
    internal enum MobileBundleType
    {
        Unknown
    }
}
