/*
 * Holds bindable state for updates, history counts, empty search results and notification
 * settings; the toolkit's source generator turns each annotated field into a public property that
 * raises change notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Contracts;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Bindings and other code must use the generated Pascal-case property, such as
    /// UpdateIsMandatory, not the field itself.
    /// </summary>
    [ObservableProperty]
    bool updateIsMandatory;

    [ObservableProperty]
    bool updateIsApplying;

    [ObservableProperty]
    bool hasNoHistorySearchMatches;

    [ObservableProperty]
    AccountCard? selectedHistoryAccount;

    [ObservableProperty]
    int historyTotalBans;

    [ObservableProperty]
    int historyAccountsWithBans;

    [ObservableProperty]
    int historyActiveBans;

    [ObservableProperty]
    int historyActiveCooldowns;

    [ObservableProperty]
    bool hasNoAccountSearchMatches;

    /// <summary>
    /// Starts true, unlike the other flags here, which start false until set.
    /// </summary>
    [ObservableProperty]
    bool notificationsEnabled = true;

    [ObservableProperty]
    bool notifySurfaceWindows;
}
