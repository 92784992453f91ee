// Stand-in for a NativeWebHost adapter factory, where NativeWebHost has no runtime: it makes the
// console page of StandInWebView.
using NativeWebHost;

internal sealed class StandInWebViewFactory : IWebViewAdapterFactory
{
    public string AdapterId => StandInWebView.Id;
    public bool IsAvailable => true;
    public IWebViewAdapter Create() => new StandInWebView();
}
