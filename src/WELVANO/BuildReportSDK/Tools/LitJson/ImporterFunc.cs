/*
 * Signature for a callback that maps one input object to a result object.
 */
namespace WELVANO.BuildReportSDK.Tools.LitJson
{
    internal delegate object ImporterFunc(object input);
}
