/*
 * Links a model inside an imported coordination file to a Revit model that is open, and removes
 * such links, by sending "bind" and "unbind" requests to the Broker. Reload fills the file list
 * from the store and the target list from connected Revit hosts. FillSources then fills the models
 * of the chosen file, and ShowMatches lists up to four existing links for it. The filling flag
 * keeps selection events raised during refills from resetting state midway, and replace records
 * that the user must confirm moving a link held by another connected Revit window. Store reads run
 * under broker.Gate, and each button action runs through Try, which shows any exception in the
 * message line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion;

public sealed class MatchDialog : DarkDialog
{
    readonly Broker broker;
    readonly DarkComboBox file = new()
    {
        Placeholder = "Choose a file"
    };
    readonly DarkComboBox source = new()
    {
        Placeholder = "Choose a model from the file"
    };
    readonly DarkComboBox target = new()
    {
        Placeholder = "Choose the Revit model"
    };
    readonly CheckBox numbers = new()
    {
        Text = "Use element numbers (same model version only)",
        Dock = DockStyle.Fill,
        ForeColor = Theme.Ink,
        Font = Theme.Body,
        UseMnemonic = false,
        UseCompatibleTextRendering = false
    };
    readonly Label message;
    readonly Label matches;
    readonly Button use;
    readonly Button remove;
    /// <summary>
    /// True while the lists are being refilled; Reset and the file handler ignore selection changes
    /// during that time.
    /// </summary>
    bool filling;
    /// <summary>
    /// Set when Save finds this link held by another connected client; the next Save then sends
    /// Replace. Reset, a successful save and a removal clear it.
    /// </summary>
    bool replace;

    public MatchDialog(Broker broker, string? packageId, bool renderFixture = false)
        : base("Choose Revit model", new Size(640, 628), renderFixture)
    {
        this.broker = broker;
        Row(Copy("Choose Revit model", Theme.Large, Theme.Ink), 40);
        Row(
            Copy(
                "Pick the Revit model that belongs to this file. Momentum then selects the exact " +
                "elements of each clash. It never guesses a model by its name.",
                Theme.Body,
                Theme.Muted
            ),
            50
        );
        Row(Copy("Coordination model", Theme.Small, Theme.Muted), 24);
        Row(file, 44);
        Row(Copy("Model inside that file", Theme.Small, Theme.Muted), 24);
        Row(source, 44);
        Row(Copy("Revit model that is open", Theme.Small, Theme.Muted), 24);
        Row(target, 44);
        Row(numbers, 34);
        Row(Copy(
            "Only for files whose elements carry element numbers alone. You confirm that this Revit " +
            "model is the same version the coordinator used. Any change in Revit needs a new confirmation.",
            Theme.Small,
            Theme.Muted
        ), 62);
        matches = Copy("", Theme.Small, Theme.Muted);
        Row(matches, -100);
        message = Copy("", Theme.Body, Theme.Warn);
        Row(message, 66);
        use = Theme.Primary("Use this Revit model", () => Try(Save));
        remove = Theme.Button("Remove match", () => Try(Remove));
        // Remove becomes available only when Saved finds a link for the chosen file and model
        // pair.
        remove.Enabled = false;
        Row(DarkDialog.Buttons(
            use,
            remove,
            Theme.Button("Refresh", () => Try(() => Reload(Selected(file)?.Id))),
            Theme.Button("Close", Close)
        ), 48);
        // Reload sets filling while it refills the file list and calls FillSources itself at the
        // end, so sources are not refilled once per item.
        file.SelectedIndexChanged += delegate
        {
            if (!filling)
            {
                FillSources();
            }
        };
        // Any change of model, target or element-number choice cancels a pending move confirmation
        // and clears the message.
        source.SelectedIndexChanged += delegate { Reset(); };
        target.SelectedIndexChanged += delegate { Reset(); };
        numbers.CheckedChanged += delegate { Reset(); };
        Reload(packageId);
    }

    /// <summary>
    /// Returns true when a is empty or whitespace; otherwise it compares only letters and digits,
    /// ignoring case, so "Tower-B" and "tower b" both become "TowerB" and match. Reload uses it to
    /// drop a project name that only repeats the file name.
    /// </summary>
    static bool Same(string? a, string? b)
    {
        return string.IsNullOrWhiteSpace(a)
            || string.Equals(
                new(string.IsNullOrEmpty(a) ? [] : (a ?? "").Where(char.IsLetterOrDigit).ToArray()),
                new(string.IsNullOrEmpty(b) ? [] : (b ?? "").Where(char.IsLetterOrDigit).ToArray()),
                StringComparison.OrdinalIgnoreCase
            );
    }

    static CoordinationPackage? Selected(ComboBox box)
    {
        // Returns null when nothing is selected or the item is not a package choice.
        return (box.SelectedItem as MainForm.Choice<CoordinationPackage>)?.Value;
    }

    void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            Say(error.Message, true);
        }
    }

    void Say(string? text, bool problem)
    {
        message.ForeColor = problem ? Theme.Warn : Theme.Good;
        message.Text = text ?? "";
    }

    /// <summary>
    /// Returns early during a refill; FillSources calls it once after filling ends.
    /// </summary>
    void Reset()
    {
        if (filling)
        {
            return;
        }
        replace = false;
        use.Text = "Use this Revit model";
        Say("", false);
        remove.Enabled = Saved() is not null;
    }

    /// <summary>
    /// Finds the link for the chosen file and source model, whatever Revit model it points to.
    /// </summary>
    ModelBinding? Saved()
    {
        CoordinationPackage? package = Selected(file);
        SourceModel? source = (this.source.SelectedItem as MainForm.Choice<SourceModel>)?.Value;
        if (package is null || source is null)
        {
            return null;
        }
        lock (broker.Gate)
        {
            return broker.Store.Bindings().FirstOrDefault(b =>
                b.PackageId == package.Id && b.SourceModelId == source.Id
            );
        }
    }

    void Reload(string? packageId)
    {
        List<CoordinationPackage> packages;
        lock (broker.Gate)
        {
            // Only the headers are copied under the lock; the list is filled after the lock is
            // released.
            packages = broker.Store.PackageHeaders();
        }
        filling = true;
        file.Items.Clear();
        // Newest import first, using an ordinal comparison of the stored timestamps; a missing
        // time counts as "" and sorts last.
        foreach (CoordinationPackage package in packages
            .OrderByDescending(p => p.ImportedUtc ?? "", StringComparer.Ordinal))
        {
            file.Items.Add(new MainForm.Choice<CoordinationPackage>
            {
                Text = ReadingLabels.Choice(package, packages)
                    + (Same(package.ProjectName, Path.GetFileNameWithoutExtension(
                        LocalStore.DisplayName(package.FileName)
                    ))
                        ? ""
                        : " · " + package.ProjectName),
                Value = package
            });
        }
        // The drop-down is at least as wide as the box and at most 1100 px, or the screen's
        // working width minus 32 px.
        file.DropDownWidth = Math.Max(file.Width, Math.Min(1100, Screen.FromControl(this)
            .WorkingArea.Width - 32));
        // The requested package is chosen first, then the only file if there is exactly one,
        // otherwise nothing.
        file.SelectedItem = file.Items.Cast<MainForm.Choice<CoordinationPackage>>()
            .FirstOrDefault(c => c.Value.Id == packageId)
            ?? (file.Items.Count == 1 ? file.Items[0] : null);
        target.Items.Clear();
        // Every model of every connected Revit host becomes its own target, linked models
        // included.
        foreach (HostContext host in broker.Hosts().Where(h => h.Host == "Revit"))
        {
            foreach (ModelReference model in host.Models ?? [])
            {
                target.Items.Add(new MainForm.Choice<Target>
                {
                    Text = "Revit "
                        + host.HostYear
                        + " · "
                        + (string.IsNullOrWhiteSpace(model.Name) ? "Unnamed model" : model.Name)
                        + (model.IsLinked ? " · linked model" : ""),
                    Value = new Target { Host = host, Model = model }
                });
            }
        }
        if (target.Items.Count == 1)
        {
            target.SelectedIndex = 0;
        }
        // Cleared before FillSources, which sets and clears the flag again itself.
        filling = false;
        FillSources();
        if (target.Items.Count == 0)
        {
            Say("No Revit model is connected. Open your Revit model, then choose Refresh.", true);
        }
    }

    void FillSources()
    {
        filling = true;
        source.Items.Clear();
        CoordinationPackage? package = Selected(file);
        if (package is not null)
        {
            foreach (SourceModel model in package.Models)
            {
                source.Items.Add(new MainForm.Choice<SourceModel>
                {
                    Text = string.IsNullOrWhiteSpace(model.DisplayName)
                        ? LocalStore.DisplayName(model.SourceFileName ?? model.FileName ?? model.Id)
                        : model.DisplayName,
                    Value = model
                });
            }
        }
        if (source.Items.Count == 1)
        {
            source.SelectedIndex = 0;
        }
        // Element numbers must be confirmed again after every refill. Because filling is still
        // true, the Reset this triggers returns early.
        numbers.Checked = false;
        filling = false;
        Reset();
        ShowMatches();
    }

    void ShowMatches()
    {
        CoordinationPackage? package = Selected(file);
        if (package is null)
        {
            matches.Text = "";
            return;
        }
        List<ModelBinding> all;
        lock (broker.Gate)
        {
            all = broker.Store.Bindings();
        }
        // Hosts is read once and reused for every line below.
        List<HostContext> revit = broker.Hosts().Where(h => h.Host == "Revit").ToList();
        List<ModelReference> open =
            revit.SelectMany(h => h.Models ?? new List<ModelReference>()).ToList();
        List<string> lines = all.Where(b => b.PackageId == package.Id).Select(b =>
        {
            SourceModel? model = package.Models.FirstOrDefault(m => m.Id == b.SourceModelId);
            ModelReference? picked = open.FirstOrDefault(m => m.Key == b.TargetModelKey);
            // The title has three cases. The linked model is open in some Revit host: its name is
            // shown. The linked client is connected but the model is not listed: the text says it
            // is not in front. The client is not connected: the text says it is not open. Names
            // come from broker.ModelName when it knows them.
            string title = picked is not null
                ? (string.IsNullOrWhiteSpace(picked.Name) ? "an open Revit model" : picked.Name)
                : revit.Any(h => h.ClientId == b.TargetClientId)
                    ? broker.ModelName(b.TargetModelKey) is string held
                        ? held + ", which is not in front in Revit now"
                        : "a Revit model that is not in front in Revit now"
                    : broker.ModelName(b.TargetModelKey) is string gone
                        ? gone + ", which is not open now"
                        : "a Revit model that is not open now";
            // Only the first four links of this file are listed.
            return (model?.DisplayName ?? "A model") + " is matched to " + title
                + (b.AllowNumericIds ? " (element numbers confirmed)" : "");
        }).Take(4).ToList();
        matches.Text = lines.Count == 0
            ? "Nothing is matched for this file yet."
            : "Matched now:\r\n" + string.Join("\r\n", lines);
    }

    void Save()
    {
        CoordinationPackage? package = Selected(file);
        SourceModel? source = (this.source.SelectedItem as MainForm.Choice<SourceModel>)?.Value;
        Target? target = (this.target.SelectedItem as MainForm.Choice<Target>)?.Value;
        if (package is null || source is null || target is null)
        {
            throw new InvalidOperationException(
                "Choose the file, the model inside it, and the Revit model that is open."
            );
        }
        // On the first press, a link held by another client that is still connected stops the save
        // and asks for confirmation. The second press, with replace set, skips this check and
        // sends Replace.
        if (!replace)
        {
            ModelBinding? prior;
            lock (broker.Gate)
            {
                prior = broker.Store.Bindings().FirstOrDefault(b =>
                    b.PackageId == package.Id && b.SourceModelId == source.Id
                );
            }
            if (prior is not null && prior.TargetClientId != target.Host.ClientId
                && broker.Hosts().Any(h => h.ClientId == prior.TargetClientId))
            {
                replace = true;
                use.Text = "Move it here";
                Say(
                    "Another Revit window that is still connected uses this match. Choose Move it "
                        + "here to confirm.",
                    true
                );
                return;
            }
        }
        WireResponse saved = broker.Handle(new WireRequest
        {
            Operation = "bind",
            Binding = new ModelBinding
            {
                PackageId = package.Id,
                SourceModelId = source.Id,
                TargetClientId = target.Host.ClientId,
                TargetModelKey = target.Model.Key,
                TargetRevision = target.Model.Revision,
                AllowNumericIds = numbers.Checked,
                Replace = replace
            }
        }, 0);
        // A failure throws to Try, which shows the error; replace stays set, so the next press
        // still counts as confirmed.
        if (!saved.Success)
        {
            throw new InvalidOperationException(saved.Error);
        }
        replace = false;
        use.Text = "Use this Revit model";
        ShowMatches();
        Say(saved.Message, false);
        remove.Enabled = Saved() is not null;
    }

    /// <summary>
    /// Sends "unbind" for the chosen file and model pair. It uses the client and model of the
    /// selected target, or of the stored link when its client is gone. It refuses when the link
    /// must be removed from a specific open Revit model.
    /// </summary>
    void Remove()
    {
        CoordinationPackage? package = Selected(file);
        SourceModel? source = (this.source.SelectedItem as MainForm.Choice<SourceModel>)?.Value;
        Target? picked = (this.target.SelectedItem as MainForm.Choice<Target>)?.Value;
        if (package is null || source is null)
        {
            throw new InvalidOperationException(
                "Choose the file and the model inside it whose match you want to remove."
            );
        }
        ModelBinding? prior = Saved();
        string? clientId = picked?.Host.ClientId;
        string? modelKey = picked?.Model.Key;
        bool forgefab = false;
        if (prior is not null)
        {
            HostContext? holder = broker.Hosts().FirstOrDefault(h => h.ClientId == prior.TargetClientId);
            string? held = broker.ModelName(prior.TargetModelKey);
            // The holder is no longer connected, so the link's own client and model key are sent
            // whatever target is selected. The ForgeFab flag is kept so the reply can be reworded.
            if (holder is null)
            {
                clientId = prior.TargetClientId;
                modelKey = prior.TargetModelKey;
                forgefab = Broker.IsForgeFabClient(prior.TargetClientId);
            }
            else if (Broker.IsForgeFab(holder))
            {
                // A connected ForgeFab holder can bind the model again by itself, so removal is
                // refused here and must be done from ForgeFab Hub.
                throw new InvalidOperationException(
                    "ForgeFab receives these clashes in " + (held ?? "that Revit model")
                        + " and can match it again by itself. To remove the match, bring that model to "
                        + "the front in Revit and use Not this model in ForgeFab Hub, Clash Detect."
                );
            }
            else if (!(holder.Models ?? []).Any(m => m.Key == prior.TargetModelKey))
            {
                // The holder is connected but the linked model is not among its current models.
                throw new InvalidOperationException(
                    held is null
                        ? "The Revit model that receives these clashes is not in front in Revit now. "
                            + "Bring it to the front, choose Refresh, then Remove match."
                        : held
                            + " receives these clashes. Bring it to the front in Revit, choose Refresh, "
                            + "then Remove match."
                );
            }
            else if (picked is null || picked.Host.ClientId != holder.ClientId
                || picked.Model.Key != prior.TargetModelKey)
            {
                // The selected target must be exactly the holder's client and model key.
                throw new InvalidOperationException(
                    (held ?? "Another Revit model")
                        + " receives these clashes. Choose it under Revit model that is open, "
                        + "then Remove match."
                );
            }
        }
        // With no stored link, the selected target's client and model key are sent, or null when
        // nothing is selected.
        WireResponse removed = broker.Handle(new WireRequest
        {
            Operation = "unbind",
            Binding = new ModelBinding
            {
                PackageId = package.Id,
                SourceModelId = source.Id,
                TargetClientId = clientId,
                TargetModelKey = modelKey
            }
        }, 0);
        if (!removed.Success)
        {
            // This one error from the broker is replaced by a hint to refresh; other errors pass
            // through unchanged.
            throw new InvalidOperationException(removed.Error
                == "Another Revit window receives these clashes. Remove the match there."
                    ? "Another Revit window receives these clashes now. Choose Refresh, then try again."
                    : removed.Error);
        }
        string? message = removed.Message;
        // For a ForgeFab client, a reply beginning "The match of " is reworded to warn that
        // ForgeFab may bind the model again.
        if (forgefab && message is not null && message.StartsWith("The match of ", StringComparison.Ordinal))
        {
            message = "The match of "
                + (string.IsNullOrWhiteSpace(source.DisplayName) ? "that model" : source.DisplayName.Trim())
                + " was removed. ForgeFab can match it again by itself when that Revit model is "
                + "open. Use Not this model in ForgeFab Hub, Clash Detect to stop that.";
        }
        replace = false;
        use.Text = "Use this Revit model";
        ShowMatches();
        Say(message, false);
        remove.Enabled = Saved() is not null;
    }

    /// <summary>
    /// Pairs a connected host with one of its models; Reload fills both fields each time it creates
    /// one.
    /// </summary>
    sealed class Target
    {
        public HostContext Host = null!;
        public ModelReference Model = null!;
    }
}
