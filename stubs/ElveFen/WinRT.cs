// Stands in for C#/WinRT's interop (Share.System): with no WinRT here, no object comes from a WinRT pointer.
namespace WinRT;

internal static class MarshalInterface<T>
{
    public static T FromAbi(nint ptr) => throw new PlatformNotSupportedException("WinRT is not available here.");
}
