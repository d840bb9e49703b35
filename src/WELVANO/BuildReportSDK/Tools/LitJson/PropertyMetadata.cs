/*
 * Plain struct pairing a reflected member with its Type and a flag telling whether that member is
 * a field.
 */
namespace WELVANO.BuildReportSDK.Tools.LitJson
{
    using System;
    using System.Reflection;

#pragma warning disable RCS1102 // Make class static.
    internal struct PropertyMetadata
#pragma warning restore RCS1102 // Make class static.
    {
        public MemberInfo Info;
        public bool IsField;
        public Type Type;
    }
}
