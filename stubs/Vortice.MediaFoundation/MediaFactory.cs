// Stand-in for the Vortice.MediaFoundation package, which is not on the package feed here.
// Only the members that H264HardwareEncoder, H264HardwareDecoder and EnvironmentCheckService call.
// Media Foundation starts, but no transform (MFT) is ever enumerated, so the callers report no
// hardware encoder or decoder and take their software (FFmpeg) path.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    /// <summary>No transform is registered in the stand-in: the collection is always empty.</summary>
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType = null, RegisterTypeInfo? outputType = null)
        => new();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSample MFCreateSample() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new();

    public static ulong PackSize(uint width, uint height) => ((ulong)width << 32) | height;

    public static ulong PackRatio(long numerator, long denominator) => ((ulong)(uint)numerator << 32) | (uint)denominator;
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}
