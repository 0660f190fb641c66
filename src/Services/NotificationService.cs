/*
 * Shows local notifications and registers a push device token with the server. SetDeviceToken
 * holds the token in memory. RegisterWithServerAsync does nothing until both that token and
 * ApiService's access token are set. Registration posts JSON to /api/devices/register with a
 * bearer header and swallows any exception, so failures are silent.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Devices;
using Plugin.LocalNotification;

namespace MT4Platform.Mobile.Services;

public class NotificationService
{
    public string? DeviceToken { get; private set; }

    public async Task<bool> RequestPermissionAsync()
    {
        var status = await LocalNotificationCenter.Current.AreNotificationsEnabled();
        // Notifications are already enabled, so skip the permission request.
        if (status) return true;
        return await LocalNotificationCenter.Current.RequestNotificationPermission();
    }

    public async Task ShowLocalAsync(string title, string body, int id = 0)
    {
        // An id of 0 picks a random id from 1 to int.MaxValue − 1. A nonzero id is used as given,
        // so repeated calls with that id share the same id.
        await LocalNotificationCenter.Current.Show(new NotificationRequest
        {
            NotificationId = id == 0 ? Random.Shared.Next(1, int.MaxValue) : id,
            Title = title,
            Description = body,
            BadgeNumber = 1,
        });
    }

    public void SetDeviceToken(string token)
    {
        DeviceToken = token;
    }

    public async Task RegisterWithServerAsync(ApiService api)
    {
        if (string.IsNullOrEmpty(DeviceToken) || api.AccessToken == null) return;
        // A fresh client is made on each call and disposed at the end; the relative path resolves
        // against BaseUrl.
        using var http = new HttpClient { BaseAddress = new Uri(api.BaseUrl) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", api.AccessToken);
        try
        {
            await http.PostAsJsonAsync("/api/devices/register", new
            {
                token = DeviceToken,
                platform = DeviceInfo.Platform.ToString().ToLowerInvariant(),
                deviceName = DeviceInfo.Model,
                appVersion = DeviceInfo.VersionString,
            });
        }
        catch { }
    }
}
