namespace WELVANO.BuildReportSDK.Mobile
{
    internal static class MobileHelper
    {
        internal static MobileAppendix GenerateMobileAppendix(string applicationPath, string guid)
        {
            return new MobileAppendix(applicationPath);
        }
    }
}
