/*
 * Walks the user through linking this device in a browser. On load, Begin prepares the request on
 * the connection service; if the service is not ready yet, the window opens the browser address
 * and starts a five-second polling timer. Check runs one poll at a time. While it runs, _checking
 * disables the buttons and blocks closing, and the timer stops after a cancel request or once the
 * service reports its automatic checks are finished. Closing the window stops the timer and
 * cancels the token passed to pending polls. Once a poll finds the service ready, the Check button
 * runs the supplied sync delegate and shows the text it returns.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Momentum.Core;

namespace Momentum.UI;

public partial class ConnectMomentumWindow : Window
{
    private readonly BrowserConnectionService _connection;
    private readonly Func<Task<string>> _sync;
    private readonly CancellationTokenSource _cancel = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _checking;
    private bool _closed;

    internal ConnectMomentumWindow(BrowserConnectionService connection, Func<Task<string>> sync)
    {
        _connection = connection;
        _sync = sync;
        InitializeComponent();
        // Closing is refused while a poll or sync is in flight, so those operations never complete
        // against a closed window.
        Closing += (_, e) => { if (_checking) e.Cancel = true; };
        Loaded += (_, _) => OpenBrowser();
        _timer.Tick += async (_, _) => await Check(false);
        // _closed stops later status refreshes from touching controls, and cancelling the token
        // aborts any PollAsync still running.
        Closed += (_, _) => { _closed = true; _timer.Stop(); _cancel.Cancel(); };
    }

    private void RefreshStatus()
    {
        if (_closed) return;
        PairCodeText.Text = string.IsNullOrEmpty(_connection.PairCode) ? "Not available" : _connection.PairCode;
        StatusText.Text = _connection.Status;
        BrowserButton.IsEnabled = !_checking && !_connection.Ready;
        CheckButton.IsEnabled = !_checking;
        CancelLinkButton.IsEnabled = !_checking && !_connection.Ready;
    }

    private void OpenBrowser()
    {
        // The assembly version identifies this client, with "Momentum" used when no version is
        // available.
        try { _connection.Begin(Environment.MachineName, Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Momentum"); RefreshStatus(); }
        catch (Exception ex)
        {
            _timer.Stop();
            StatusText.Text = "Momentum could not prepare this computer's secure connection. Your current connection and saved work are retained. "
                + "Retry, or ask your administrator to review the Momentum device-setup log.";
            Logger.Warn("Connect Momentum: device preparation failed (" + ex.GetType().Name + ").", null);
            return;
        }
        try
        {
            if (!_connection.Ready)
            {
                var url = _connection.BrowserUrl;
                // Only an address starting with the expected prefix (compared ordinally) is
                // launched. Anything else throws and is handled below as a launch failure.
                if (!url.StartsWith("https://connect.example/device-link#request=", StringComparison.Ordinal)) throw new InvalidOperationException("The browser connection address could not be verified.");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _timer.Start();
            }
        }
        catch (Exception ex)
        {
            _timer.Stop();
            StatusText.Text = "Your connection request is ready, but Momentum could not open the sign-in page. Check your default browser and select Connect in browser to retry the same request.";
            Logger.Warn("Connect Momentum: browser launch failed (" + ex.GetType().Name + ").", null);
        }
    }

    /// <summary>
    /// With cancel set, the flag is passed to PollAsync and the timer stops afterwards. Any
    /// exception from the poll still reaches the caller, after finally resets the state.
    /// </summary>
    private async Task Check(bool cancel)
    {
        // Skips overlapping timer ticks and clicks, and skips polling once the window is closed or
        // the link is already ready.
        if (_checking || _closed || _connection.Ready) return;
        _checking = true;
        RefreshStatus();
        try
        {
            await _connection.PollAsync(_cancel.Token, cancel);
            if (cancel) _timer.Stop();
        }
        finally
        {
            _checking = false;
            RefreshStatus();
            if (_connection.AutomaticChecksFinished) _timer.Stop();
        }
    }

    private void OnOpenBrowser(object sender, RoutedEventArgs e) => OpenBrowser();
    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        await Check(false);
        // The sync runs only if the poll just made the service ready and no other check started
        // meanwhile.
        if (_checking || _closed || !_connection.Ready) return;
        _checking = true;
        RefreshStatus();
        StatusText.Text = "Syncing your connection and saved activity…";
        try
        {
            // Avoid a synchronous token exchange in the click handler, so its status can paint first.
            await Dispatcher.Yield(DispatcherPriority.Background);
            StatusText.Text = await _sync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Sync could not complete. Saved work is retained. " + ex.Message;
        }
        finally
        {
            _checking = false;
            // The buttons are set directly instead of through RefreshStatus, because RefreshStatus
            // would overwrite the sync's result text with the service status.
            BrowserButton.IsEnabled = !_connection.Ready;
            CheckButton.IsEnabled = true;
            CancelLinkButton.IsEnabled = !_connection.Ready;
        }
    }
    /// <summary>
    /// The cancel link reuses Check with cancel set, so it follows the same one-at-a-time guard.
    /// </summary>
    private async void OnCancelLink(object sender, RoutedEventArgs e) => await Check(true);
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
