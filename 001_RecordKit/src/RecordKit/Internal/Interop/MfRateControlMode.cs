namespace RecordKit.Internal.Interop;

/// <summary>eAVEncCommonRateControlMode (codecapi.h), the members in use.</summary>
internal enum MfRateControlMode : uint
{
    eAVEncCommonRateControlMode_PeakConstrainedVBR = 1,
}
