using System.Runtime.InteropServices;

namespace RecordKit.Sources.Internal;

/// <summary>CLSID_MMDeviceEnumerator; cast an instance to <c>IMMDeviceEnumerator</c>.</summary>
[ComImport]
[Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
internal class MMDeviceEnumeratorComObject
{
}
