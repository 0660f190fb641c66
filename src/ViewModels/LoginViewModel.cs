/*
 * Drives a three-step sign-in: search brokers through a discovery endpoint, pick a live or demo
 * server for the chosen broker, then submit credentials. Broker results fill Brokers, choosing one
 * builds two entries in Servers, choosing a server moves to credentials, and Back undoes one step
 * at a time. A successful login hands the response to LoginSucceeded subscribers, while failures
 * become ErrorMessage text instead of propagating. Biometric login fills saved credentials and
 * reuses the same login path.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MT4Platform.Mobile.Models;
using MT4Platform.Mobile.Services;

namespace MT4Platform.Mobile.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly BiometricService _bio;
    /// <summary>
    /// Read from preferences on every access, so a changed host is used by the next search or
    /// broker pick without recreating the view model.
    /// </summary>
    private static string DiscoveryHost => Preferences.Default.Get("discovery_host", "https://api.tradinghub.example");

    /// <summary>
    /// Step alone decides which screen is shown; each change also raises the derived step flags
    /// through OnStepChanged.
    /// </summary>
    [ObservableProperty] private LoginStep _step = LoginStep.Brokers;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _biometricAvailable;
    [ObservableProperty] private bool _enableBiometric;
    /// <summary>
    /// Becomes true only after a failed login whose message mentions TOTP or 2FA; a code is sent
    /// only once this is set.
    /// </summary>
    [ObservableProperty] private bool _isTotpRequired;
    [ObservableProperty] private string _totpCode = "";

    // Broker discovery
    [ObservableProperty] private string _brokerQuery = "";
    public ObservableCollection<BrokerEntry> Brokers { get; } = new();
    [ObservableProperty] private BrokerEntry? _selectedBroker;

    // Server selection
    public ObservableCollection<ServerEntry> Servers { get; } = new();
    [ObservableProperty] private ServerEntry? _selectedServer;

    // Credentials
    [ObservableProperty] private long _login = 2;
    [ObservableProperty] private string _password = "demo123";

    /// <summary>
    /// Raised after a successful LoginAsync, once any biometric enrollment has finished.
    /// </summary>
    public event Action<LoginResponse>? LoginSucceeded;

    public LoginViewModel(ApiService api, BiometricService bio)
    {
        _api = api;
        _bio = bio;
    }

    /// <summary>
    /// A failing biometric probe counts as unavailable so it cannot stop the broker list from
    /// loading.
    /// </summary>
    public async Task InitializeAsync()
    {
        try { BiometricAvailable = await _bio.IsAvailableAsync(); }
        catch { BiometricAvailable = false; }
        try { await LoadBrokersAsync(); }
        catch (Exception ex) { ErrorMessage = "Init: " + ex.Message; }
    }

    [RelayCommand]
    private async Task LoadBrokersAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            // A fresh client per search, built against the current preference host.
            using var http = new HttpClient { BaseAddress = new Uri(DiscoveryHost) };
            // A blank or whitespace query requests the endpoint unfiltered; otherwise "alpha fx"
            // becomes "?q=alpha%20fx".
            var q = string.IsNullOrWhiteSpace(BrokerQuery) ? "" : "?q=" + Uri.EscapeDataString(BrokerQuery);
            var json = await http.GetStringAsync("/api/brokers/search" + q);
            using var doc = JsonDocument.Parse(json);
            // Cleared only after the download and parse succeed, so a network or JSON failure
            // keeps the previous list on screen.
            Brokers.Clear();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Missing fields default to empty text, id 0 and colour "#0a84ff"; a present id
                // that is not a number throws and ends the load in the catch with a partly filled
                // list.
                Brokers.Add(new BrokerEntry
                {
                    Id = el.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                    Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Slug = el.TryGetProperty("slug", out var s) ? s.GetString() ?? "" : "",
                    Description = el.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                    Country = el.TryGetProperty("country", out var c) ? c.GetString() ?? "" : "",
                    LogoUrl = el.TryGetProperty("logoUrl", out var l) ? l.GetString() ?? "" : "",
                    PrimaryColor = el.TryGetProperty("primaryColor", out var pc) ? pc.GetString() ?? "#0a84ff" : "#0a84ff",
                    ServerName = el.TryGetProperty("serverName", out var sn) ? sn.GetString() ?? "" : "",
                    ServerUrl = el.TryGetProperty("serverUrl", out var su) ? su.GetString() ?? "" : ""
                });
            }
            if (!Brokers.Any())
            {
                ErrorMessage = "No brokers found. Try a different search term.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Discovery failed: " + ex.Message;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void SelectBroker(BrokerEntry broker)
    {
        if (broker == null) return;
        try
        {
            SelectedBroker = broker;
            Servers.Clear();
            // Without its own URL a broker falls back to the discovery host, and a missing server
            // name becomes "Acme-Live" for a broker named "Acme".
            var serverUrl = string.IsNullOrWhiteSpace(broker.ServerUrl) ? DiscoveryHost : broker.ServerUrl;
            var serverName = string.IsNullOrWhiteSpace(broker.ServerName) ? broker.Name + "-Live" : broker.ServerName;
            Servers.Add(new ServerEntry { Name = serverName, Url = serverUrl, Type = "Live" });
            // The demo entry shares the live URL; only its name and Type differ.
            Servers.Add(new ServerEntry { Name = broker.Name + "-Demo", Url = serverUrl, Type = "Demo" });
            ErrorMessage = "";
            Step = LoginStep.Servers;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Broker pick: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SearchAsync() => await LoadBrokersAsync();

    [RelayCommand]
    private void SelectServer(ServerEntry server)
    {
        if (server == null) return;
        SelectedServer = server;
        ErrorMessage = "";
        Step = LoginStep.Credentials;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = "";
        // Invoked without a server, the command returns the user to the server step instead of
        // calling the API.
        if (SelectedServer == null)
        {
            Step = LoginStep.Servers;
            return;
        }
        IsLoading = true;
        try
        {
            // The API service is pointed at the chosen server before the login request.
            _api.SetServer(SelectedServer.Url);

            // An empty code is sent as null even when 2FA is required.
            var totp = IsTotpRequired && !string.IsNullOrWhiteSpace(TotpCode) ? TotpCode : null;
            var result = await _api.LoginAsync(Login, Password, SelectedServer.Url, totp);

            // Credentials are stored for biometric unlock only after the server has accepted them.
            if (EnableBiometric && BiometricAvailable)
                await _bio.EnableForCredentialsAsync(Login, Password);

            LoginSucceeded?.Invoke(result);
        }
        catch (Exception ex)
        {
            var msg = ex.Message ?? "";
            // Classification works on message text: "totp" or "2fa" in any case reveals the code
            // field, otherwise "401" anywhere yields the bad-credentials message.
            if (msg.Contains("totp", StringComparison.OrdinalIgnoreCase) || msg.Contains("2fa", StringComparison.OrdinalIgnoreCase))
            {
                IsTotpRequired = true;
                ErrorMessage = "2FA code required";
            }
            else
            {
                ErrorMessage = msg.Contains("401") ? "Invalid account or password" : $"Error: {msg}";
            }
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task BiometricLoginAsync()
    {
        var creds = await _bio.TryUnlockAsync();
        if (creds == null)
        {
            ErrorMessage = "No saved credentials or biometric cancelled";
            return;
        }
        Login = creds.Value.Login;
        Password = creds.Value.Password;
        // With no server chosen, a placeholder using the API service's current base URL stands in,
        // and the flow jumps straight to credentials.
        if (SelectedServer == null)
        {
            SelectedServer = new ServerEntry { Name = "Saved", Url = _api.BaseUrl, Type = "Live" };
            Step = LoginStep.Credentials;
        }
        await LoginAsync();
    }

    [RelayCommand]
    private void Back()
    {
        ErrorMessage = "";
        // On the brokers step Back only clears the error.
        if (Step == LoginStep.Credentials)
        {
            Step = LoginStep.Servers;
            SelectedServer = null;
        }
        else if (Step == LoginStep.Servers)
        {
            Step = LoginStep.Brokers;
            SelectedBroker = null;
        }
    }

    public bool IsBrokersStep => Step == LoginStep.Brokers;
    public bool IsServersStep => Step == LoginStep.Servers;
    public bool IsCredentialsStep => Step == LoginStep.Credentials;
    public bool CanGoBack => Step != LoginStep.Brokers;

    /// <summary>
    /// The step flags have no backing fields, so bindings learn of their new values only from these
    /// notifications.
    /// </summary>
    partial void OnStepChanged(LoginStep value)
    {
        OnPropertyChanged(nameof(IsBrokersStep));
        OnPropertyChanged(nameof(IsServersStep));
        OnPropertyChanged(nameof(IsCredentialsStep));
        OnPropertyChanged(nameof(CanGoBack));
    }
}
