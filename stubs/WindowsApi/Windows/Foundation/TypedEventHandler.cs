// Stands in for Windows.Foundation.TypedEventHandler, the delegate of the WebView2 core events.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
