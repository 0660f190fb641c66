/*
 * Builds the app's Shell and maps five string route names to page types so Shell navigation can
 * open those pages by name.
 */
using MT4Platform.Mobile.Views;

namespace MT4Platform.Mobile;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // Registering in the constructor lets these route names resolve once the Shell exists.
        Routing.RegisterRoute("chart", typeof(ChartPage));
        Routing.RegisterRoute("orderentry", typeof(OrderEntryPage));
        Routing.RegisterRoute("modifyorder", typeof(ModifyOrderPage));
        Routing.RegisterRoute("settings", typeof(SettingsPage));
        Routing.RegisterRoute("trackrecord", typeof(TrackRecordPage));
    }
}
