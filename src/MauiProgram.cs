using MT4Platform.Mobile.Services;
using MT4Platform.Mobile.ViewModels;
using MT4Platform.Mobile.Views;
#if ANDROID
using CommunityToolkit.Maui;
using Plugin.LocalNotification;
#endif

namespace MT4Platform.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
#if ANDROID
        builder.UseMauiCommunityToolkit().UseLocalNotification();
#endif

        // One account at a time: Quotes, Trades and Account share the one DashboardViewModel.
        builder.Services.AddSingleton<ApiService>();
        builder.Services.AddSingleton<SignalRService>();
        builder.Services.AddSingleton<BiometricService>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<DashboardViewModel>();

        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<ChartViewModel>();
        builder.Services.AddTransient<OrderEntryViewModel>();
        builder.Services.AddTransient<ModifyOrderViewModel>();
        builder.Services.AddTransient<NewsViewModel>();
        builder.Services.AddTransient<AlertsViewModel>();
        builder.Services.AddTransient<FundsViewModel>();
        builder.Services.AddTransient<AnalyticsViewModel>();
        builder.Services.AddTransient<BacktestViewModel>();
        builder.Services.AddTransient<DiscoveryViewModel>();
        builder.Services.AddTransient<PammViewModel>();
        builder.Services.AddTransient<SignalMarketViewModel>();
        builder.Services.AddTransient<TrackRecordViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();

        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<QuotesTab>();
        builder.Services.AddTransient<ChartPage>();
        builder.Services.AddTransient<TradesTab>();
        builder.Services.AddTransient<AccountTab>();
        builder.Services.AddTransient<NewsTab>();
        builder.Services.AddTransient<AlertsTab>();
        builder.Services.AddTransient<FundsTab>();
        builder.Services.AddTransient<AnalyticsTab>();
        builder.Services.AddTransient<BacktestTab>();
        builder.Services.AddTransient<DiscoveryTab>();
        builder.Services.AddTransient<PammTab>();
        builder.Services.AddTransient<SignalMarketTab>();
        builder.Services.AddTransient<OrderEntryPage>();
        builder.Services.AddTransient<ModifyOrderPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<TrackRecordPage>();

        return builder.Build();
    }
}
