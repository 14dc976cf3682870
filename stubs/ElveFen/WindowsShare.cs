// Stands in for Windows' share sheet (Share.System), which is absent here: asking for it throws, so Share's fallback runs.
using Windows.Foundation;
using Windows.Storage;

namespace Windows.ApplicationModel.DataTransfer;

internal sealed class DataTransferManager
{
    private DataTransferManager() { }

    public static T As<T>() => throw new PlatformNotSupportedException("Windows' share sheet is not available here.");

    /// <summary>
    /// Handlers are ignored here; Windows raises them when a share starts.
    /// </summary>
    public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested { add { } remove { } }
}

internal sealed class DataRequestedEventArgs
{
    public DataRequest Request { get; } = new();
}

internal sealed class DataRequest
{
    public DataPackage Data { get; } = new();
    public DataRequestDeferral GetDeferral() => new();
    public void FailWithDisplayText(string value) { }
}

internal sealed class DataRequestDeferral
{
    public void Complete() { }
}

internal sealed class DataPackage
{
    private readonly List<IStorageItem> _items = [];
    public DataPackagePropertySet Properties { get; } = new();
    public void SetStorageItems(IEnumerable<IStorageItem> items) { _items.Clear(); _items.AddRange(items); }
}

internal sealed class DataPackagePropertySet
{
    public string Title { get; set; } = "";
}
