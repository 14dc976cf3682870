// Stands in for Windows.Foundation (Share.System): the share sheet's event handler type.
namespace Windows.Foundation;

internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
