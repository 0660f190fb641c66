/*
 * Sets up the Android launcher activity's window after base creation. It sets a background
 * resource first, then makes the system bar icons draw in their non-light style. On API 30 and
 * above it clears the light-appearance flags through the platform insets controller. On older
 * versions it first lets content draw behind the system bars, then turns off light bars through
 * the AndroidX compat controller. The listed configuration changes are handled without recreating
 * the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.Core.Graphics;

namespace MT4Platform.Mobile;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode
    | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density,
    ResizeableActivity = false)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        if (Window is not null)
        {
            // Set window background early to prevent white flash on launch
            Window.SetBackgroundDrawableResource(Resource.Color.colorAccent);

            if (OperatingSystem.IsAndroidVersionAtLeast(30))
            {
                var decor = Window.DecorView;
                var controller = decor.WindowInsetsController;
                if (controller is not null)
                {
                    // A value of 0 under this mask clears all three light-appearance bits, so the
                    // bar icons draw light rather than dark.
                    controller.SetSystemBarsAppearance(0, WindowInsetsController.AppearanceLightCaptionBars
                                                        | WindowInsetsController.AppearanceLightStatusBars
                                                        | WindowInsetsController.AppearanceLightNavigationBars);
                }
            }
            else
            {
                // Only this branch enables edge-to-edge drawing; on version 30 and above the
                // window's fitting to system bars is left unchanged.
                WindowCompat.SetDecorFitsSystemWindows(Window, false);
                var insetsController = WindowCompat.GetInsetsController(Window, Window.DecorView);
                if (insetsController is not null)
                {
                    insetsController.AppearanceLightStatusBars = false;
                    insetsController.AppearanceLightNavigationBars = false;
                }
            }
        }
    }
}
