/*
 * Signature for a callback that takes an object together with a LitJson JsonWriter.
 */
using LitJson;

namespace WELVANO.BuildReportSDK.Tools.LitJson
{
    internal delegate void ExporterFunc(object obj, JsonWriter writer);
}
