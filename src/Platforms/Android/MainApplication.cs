using Android.App;
using Android.Runtime;

namespace MT4Platform.Mobile;

/// <summary>
/// The class Android starts: it hands over the app that MauiProgram builds.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override void OnCreate()
    {
        base.OnCreate();
        // The fingerprint prompt needs the activity on screen.
        Plugin.Fingerprint.CrossFingerprint.SetCurrentActivityResolver(() => Platform.CurrentActivity);
    }
}
