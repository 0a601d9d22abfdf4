using System.Diagnostics;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Revit;

/// <summary>
/// The add-in Revit starts. It puts "Open Companion" on the ribbon and,
/// while Revit waits for the user, tells the Companion which models are
/// open (heartbeat), asks it for a clash to show (poll), shows it in the
/// Revit API context and returns the receipt. The pipe exchange runs off
/// Revit's thread, one at a time; Revit is only touched on Idling, and on an
/// external event a timer raises, since Revit stops raising Idling while the
/// user works in another window (the Companion or Navisworks).
/// </summary>
public sealed class CoordinationApplication : IExternalApplication
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(4);

    internal readonly ModelCatalog Catalog = new();
    internal readonly ReceiptOutbox Outbox = new();
    internal readonly string ClientId = "revit-" + Guid.NewGuid().ToString("N");
    private Task<FocusRequest?>? _exchange;
    private System.Threading.Timer? _timer;
    private DateTime _nextExchangeUtc;
    private string? _activeIssue;
    private string? _notice;

    public static CoordinationApplication? Current { get; private set; }

    public Result OnStartup(UIControlledApplication application)
    {
        RibbonPanel panel = application.CreateRibbonPanel("Momentum Companion");
        panel.AddItem(new PushButtonData("ZenvoFen.OpenCompanion", "Open Companion",
            typeof(OpenCoordinationCommand).Assembly.Location, typeof(OpenCoordinationCommand).FullName)
        {
            AvailabilityClassName = typeof(OpenCoordinationAvailability).FullName,
            ToolTip = "Opens Momentum Companion, where the clashes of the coordination model are reviewed."
        });
        application.ControlledApplication.DocumentChanged += OnDocumentChanged;
        application.ControlledApplication.DocumentClosing += OnDocumentClosing;
        application.Idling += OnIdling;
        ExternalEvent wake = ExternalEvent.Create(new Wake(this));
        _timer = new System.Threading.Timer(_ => wake.Raise(), null, HeartbeatInterval, HeartbeatInterval);
        Current = this;
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        _timer?.Dispose();
        application.Idling -= OnIdling;
        application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        _exchange?.Wait(TimeSpan.FromSeconds(3));
        Current = null;
        return Result.Succeeded;
    }

    public void ShowCompanion()
    {
        try
        {
            WireClient.Send(new WireRequest { Operation = "show", ClientId = ClientId, IssueId = _activeIssue });
        }
        catch (TimeoutException)
        {
            VerifiedCompanion.Start(false);
        }
    }

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e) => Catalog.Changed(e.GetDocument());

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e) => Catalog.Closed(e.Document);

    private void OnIdling(object? sender, IdlingEventArgs e)
    {
        if (sender is UIApplication app)
        {
            Tick(app);
        }
    }

    private void Tick(UIApplication app)
    {
        if (_exchange is { IsCompleted: false })
        {
            return;
        }
        if (_exchange is not null)
        {
            FocusRequest? focus = _exchange.Status == TaskStatus.RanToCompletion ? _exchange.Result : null;
            _exchange = null;
            if (focus is not null)
            {
                _activeIssue = focus.IssueId;
                Outbox.Enqueue(ShowInRevit.Run(app, Catalog, focus, ClientId));
                _nextExchangeUtc = DateTime.MinValue;
            }
        }
        if (_notice is not null)
        {
            string notice = _notice;
            _notice = null;
            TaskDialog.Show("Momentum Companion", notice);
        }
        if (DateTime.UtcNow < _nextExchangeUtc)
        {
            return;
        }
        _nextExchangeUtc = DateTime.UtcNow + HeartbeatInterval;
        HostContext context = Catalog.Capture(app, ClientId, _activeIssue);
        _exchange = Task.Run(() => Exchange(context));
    }

    private sealed class Wake(CoordinationApplication owner) : IExternalEventHandler
    {
        public void Execute(UIApplication app) => owner.Tick(app);

        public string GetName() => "Momentum Companion heartbeat";
    }

    /// <summary>
    /// Receipts go first: no new clash is taken while the Companion has not
    /// received the result of the last one.
    /// </summary>
    private FocusRequest? Exchange(HostContext context)
    {
        try
        {
            if (!Outbox.Flush(receipt => WireClient.Send(receipt), refused => _notice = refused))
            {
                return null;
            }
            WireClient.Send(new WireRequest { Operation = "heartbeat", ClientId = ClientId, Context = context });
            WireResponse poll = WireClient.Send(new WireRequest { Operation = "poll", ClientId = ClientId });
            return poll.Success ? poll.Focus : null;
        }
        catch (Exception ex)
        {
            // The Companion is not running or not taking messages; the next heartbeat tries again.
            Trace.WriteLine("Momentum Companion: " + ex.Message);
            return null;
        }
    }
}
