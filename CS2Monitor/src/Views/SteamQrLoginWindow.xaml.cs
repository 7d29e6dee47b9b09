using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services.Steam;
using QRCoder;

namespace CS2Monitor.Views;

/// <summary>
/// Shows the QR code that the Steam mobile app scans to sign the account in, and waits for Steam to
/// hand out the refresh token. Closing the window cancels the wait; a token of another account is
/// refused.
/// </summary>
public partial class SteamQrLoginWindow : Window
{
    private readonly Account _expectedAccount;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>The token and account name, an error, or a cancel when the user closed the window first.</summary>
    public SteamQrLoginResult? Result { get; private set; }

    public SteamQrLoginWindow(Account expectedAccount)
    {
        _expectedAccount = expectedAccount;
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            Result ??= new SteamQrLoginResult { Cancelled = true };
            _cts.Cancel();
        };
    }

    /// <summary>
    /// Starts the sign-in, then asks Steam at the interval it set until the code is approved or
    /// refused, drawing the code again whenever Steam renews it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var login = (SteamWebLoginService)AppHost.GetService(typeof(SteamWebLoginService))!;
        try
        {
            var challenge = await login.BeginQrLoginAsync(_cts.Token);
            if (challenge is null)
            {
                Finish(new SteamQrLoginResult { Error = Loc.Get("L10N_QrLogin_StartFailed") });
                return;
            }
            StatusText.Text = Loc.Format("L10N_QrLogin_Prompt", _expectedAccount.Name);
            var shown = challenge.ChallengeUrl;
            QrImage.Source = Draw(shown);

            SteamQrLoginResult? outcome;
            do
            {
                await Task.Delay(challenge.Interval, _cts.Token);
                outcome = await login.PollQrLoginAsync(challenge, _cts.Token);
                if (challenge.ChallengeUrl != shown)
                {
                    shown = challenge.ChallengeUrl;
                    QrImage.Source = Draw(shown);
                }
            }
            while (outcome is null);

            if (outcome.RefreshToken is { } token
                && !string.Equals(SteamLoginCapture.SteamIdOfToken(token), _expectedAccount.SteamId64, StringComparison.Ordinal))
                outcome = new SteamQrLoginResult { Error = Loc.Format("L10N_Steam_ReloginWrongAccount", _expectedAccount.Name) };
            Finish(outcome);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // The window was closed; Result already says so.
        }
    }

    private void Finish(SteamQrLoginResult result)
    {
        Result = result;
        Close();
    }

    /// <summary>The QR code of the sign-in link as a bitmap the Image control shows.</summary>
    private static BitmapImage Draw(string challengeUrl)
    {
        using var data = new QRCodeGenerator().CreateQrCode(challengeUrl, QRCodeGenerator.ECCLevel.M);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
