// Part of the WebView2 stand-in (see README): the settings, event arguments and enum the installer uses.
using System;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
}
