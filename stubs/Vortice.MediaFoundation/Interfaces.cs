// Stand-in for the Vortice.MediaFoundation package, which is not on the package feed here.
// Objects that only an enumerated transform could produce throw NotSupportedException; the
// stand-in never enumerates one.
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class MFObject : IDisposable
{
    /// <summary>
    /// Always zero in this stub, whereas in Vortice it is the wrapped COM pointer.
    /// </summary>
    public IntPtr NativePointer => IntPtr.Zero;

    public T QueryInterface<T>() where T : class => throw new NotSupportedException("Media Foundation stand-in");

    /// <summary>
    /// Empty in this stub, whereas the library's Dispose releases the COM reference.
    /// </summary>
    public void Dispose() { }
}

public class IMFAttributes : MFObject
{
    public void Set(Guid key, Guid value) { }
    public void Set(Guid key, uint value) { }
    public void Set(Guid key, ulong value) { }

    /// <summary>
    /// Set stores nothing in this stub, so every Get throws; the library reads back values that
    /// were set.
    /// </summary>
    public Guid GetGUID(Guid key) => throw new KeyNotFoundException();
    public uint GetUInt32(Guid key) => throw new KeyNotFoundException();
    public string GetString(Guid key) => throw new KeyNotFoundException();
}

public class IMFMediaType : IMFAttributes { }

public class IMFActivate : IMFAttributes
{
    public T ActivateObject<T>() where T : class => throw new NotSupportedException("Media Foundation stand-in");
}

public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly List<IMFActivate> _items = new();

    /// <summary>
    /// Always empty in this stub, since no item is ever added.
    /// </summary>
    public IEnumerator<IMFActivate> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class IMFDXGIDeviceManager : MFObject
{
    public Result ResetDevice(object device) => Result.Ok;
}

public class IMFMediaBuffer : MFObject
{
    public int CurrentLength { get; set; }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
        => throw new NotSupportedException("Media Foundation stand-in");

    public void Unlock() { }
}

public class IMFSample : MFObject
{
    private readonly List<IMFMediaBuffer> _buffers = new();

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    public IMFMediaBuffer GetBufferByIndex(int index) => _buffers[index];
}

public class IMFTransform : MFObject
{
    public IMFAttributes Attributes => throw new NotSupportedException("Media Foundation stand-in");

    public void GetStreamCount(out int inputStreams, out int outputStreams) => throw new NotSupportedException("Media Foundation stand-in");
    public IMFMediaType GetInputAvailableType(int inputStreamID, int typeIndex) => throw new NotSupportedException("Media Foundation stand-in");
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw new NotSupportedException("Media Foundation stand-in");
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw new NotSupportedException("Media Foundation stand-in");
    public void SetInputType(int inputStreamID, IMFMediaType type, int flags = 0) => throw new NotSupportedException("Media Foundation stand-in");
    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags = 0) => throw new NotSupportedException("Media Foundation stand-in");
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw new NotSupportedException("Media Foundation stand-in");
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw new NotSupportedException("Media Foundation stand-in");
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw new NotSupportedException("Media Foundation stand-in");
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out ProcessOutputStatus status)
        => throw new NotSupportedException("Media Foundation stand-in");
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageCommandDrain = 1,
    MessageSetD3DManager = 2,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

[Flags]
public enum ProcessOutputStatus
{
    None = 0,
}
