/*
 * Shows a track record whose login arrives as a navigation query value; a numeric login starts the
 * view model's load, and each equity change redraws EquityView on the main thread.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using MT4Platform.Mobile.Drawables;
using MT4Platform.Mobile.ViewModels;

namespace MT4Platform.Mobile.Views;

/// <summary>
/// Просмотр трек-рекорда. Параметр Login (query) задаётся навигацией.
/// </summary>
[QueryProperty(nameof(Login), "login")]
public partial class TrackRecordPage : ContentPage
{
    private readonly TrackRecordViewModel _vm;
    private string? _login;

    public TrackRecordPage(TrackRecordViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        // The event may be raised off the UI thread, so the redraw is posted to the main thread.
        _vm.EquityChanged += () => MainThread.BeginInvokeOnMainThread(() => EquityView.Invalidate());
    }

    /// <summary>
    /// Resolves the view model from the running app's services, so the app handler must already
    /// exist.
    /// </summary>
    public TrackRecordPage()
        : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<TrackRecordViewModel>())
    {
    }

    public string? Login
    {
        get => _login;
        set
        {
            _login = value;
            // A null or non-numeric login is stored but loads nothing; the load task is not
            // awaited.
            if (long.TryParse(value, out var login))
                _ = _vm.LoadAsync(login);
        }
    }
}
