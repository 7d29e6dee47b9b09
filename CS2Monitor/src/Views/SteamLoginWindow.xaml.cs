using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;
using Microsoft.Web.WebView2.Core;

namespace CS2Monitor.Views;

/// <summary>
/// Steam's own sign-in page in an embedded browser, for when no saved session or login works: once
/// the user has signed in, the community cookies of that session become <see cref="Result"/>. A
/// sign-in to another account than the expected one is thrown away and the page starts over.
/// </summary>
public partial class SteamLoginWindow : Window
{
    private const string LoginUrl = "https://steamcommunity.com/login/home/?goto=";
    private const string CommunityUrl = "https://steamcommunity.com";

    private readonly string _expectedSteamId64;

    /// <summary>The signed-in session of the expected account; null when the window was closed before.</summary>
    public SteamLoginResult? Result { get; private set; }

    public SteamLoginWindow(string expectedSteamId64)
    {
        _expectedSteamId64 = expectedSteamId64;
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
        StatusText.Text = Loc.Format("L10N_SteamLogin_Prompt", expectedSteamId64);
        Loaded += OnLoaded;
        // The browser runs in processes of its own, which end only when the control is disposed.
        Closed += (_, _) => Browser.Dispose();
    }

    /// <summary>
    /// Starts the browser in the app's own data folder and with no cookies left from an earlier
    /// sign-in, so the page always asks who signs in.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "WebView2");
            await Browser.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, dataFolder));
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
        {
            SteamLog.Auth($"Browser sign-in could not start: {ex.GetType().Name} {ex.Message}");
            StatusText.Text = Loc.Get("L10N_SteamLogin_NoBrowser");
            return;
        }
        if (!IsVisible) return;
        Browser.CoreWebView2.CookieManager.DeleteAllCookies();
        Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        Browser.CoreWebView2.Navigate(LoginUrl);
    }

    /// <summary>After each page, looks whether Steam has set the community session cookie yet.</summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var cookies = await Browser.CoreWebView2.CookieManager.GetCookiesAsync(CommunityUrl);
        // The user may have closed the window while the cookies were read.
        if (!IsVisible) return;
        var captured = cookies.Select(c => new SteamCookie { Name = c.Name, Value = c.Value }).ToList();
        Result = SteamLoginCapture.FromCookies(captured, _expectedSteamId64, out var wrongAccount);
        if (Result is not null)
        {
            Close();
        }
        else if (wrongAccount)
        {
            StatusText.Text = Loc.Format("L10N_Steam_ReloginWrongAccount", _expectedSteamId64);
            Browser.CoreWebView2.CookieManager.DeleteAllCookies();
            Browser.CoreWebView2.Navigate(LoginUrl);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
