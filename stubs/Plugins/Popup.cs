// Stand-in for CommunityToolkit.Maui's Popup (no registry here serves that package): the popup
// shown is held in Popup.Current for whoever drives the app (a phone host or a test) to read and
// tap, and ShowPopupAsync finishes with what Close hands back.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    private readonly TaskCompletionSource<object?> _result = new();

    /// <summary>The popup on screen now, or null.</summary>
    public static Popup? Current { get; private set; }

    /// <summary>Raised when a popup is shown.</summary>
    public static event Action<Popup>? Opened;

    internal Task<object?> Open()
    {
        Current = this;
        Opened?.Invoke(this);
        return _result.Task;
    }

    /// <summary>Closes the popup; Close() hands back null.</summary>
    public void Close(object? result = null)
    {
        if (Current == this) Current = null;
        _result.TrySetResult(result);
    }
}

public static class PopupExtensions
{
    public static Task<object?> ShowPopupAsync(this Page page, Popup popup)
    {
        popup.Parent = page;
        return popup.Open();
    }
}
