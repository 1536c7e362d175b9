/*
 * Builds the main desktop window that connects this device with others on the local network. The
 * window starts a TransferServer so that other devices can download shared files and folders, and
 * it uses a DeckClient to pair with another device, browse its catalog, download, send and sync
 * notes. The server and the client use the same note store, so notes edited here are the ones that
 * get synced. The shared fields `transfer`, `updating` and `closing` decide when the five-second
 * timer may refresh, when new transfers may start and when the window may close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace DirektDrop;

/// <summary>
/// Builds its whole control tree in code. Every button handler writes its failure into the `status`
/// line instead of letting the exception escape.
/// </summary>
internal sealed class DeckWindow : Window
{
    private readonly DeckClient client;
    private readonly TransferServer server;
    private readonly TextBlock status = new() { Text = "PC verbinden oder lokale Notizen öffnen.", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly ListBox remote = new(), outgoing = new(), noteList = new();
    private readonly ComboBox computers = new() { MinWidth = 260 };
    private readonly TextBox manual = new() { Watermark = "PC-Adresse, z. B. 192.168.178.20", MinWidth = 260 };
    private readonly TextBlock pairDigits = new() { FontSize = 30, Foreground = Brushes.Aquamarine };
    private readonly TabControl tabs = new();
    private readonly ProgressBar progress = new() { IsIndeterminate = true, IsVisible = false, Height = 6 };
    private readonly Avalonia.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Not null only while a download or send is running. It works as a single-transfer lock that
    /// Download, Send, Refresh and the Closing handler all check, and the Pause button cancels its
    /// token.
    /// </summary>
    private CancellationTokenSource? transfer;
    /// <summary>
    /// Stops a second Refresh from starting while one is still waiting on the network. Without it,
    /// timer ticks every five seconds could overlap with slow catalog calls.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Set once the window has closed, so that a Refresh still running after an await stops before
    /// it touches the controls.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Chooses which notes RenderNotes lists: false lists live notes and true lists trashed ones.
    /// The delete/restore button reads it to decide which way to flip a note.
    /// </summary>
    private bool trash;
    private List<RemoteItem> current = [];
    /// <summary>
    /// Local paths queued for sending. Add keeps them unique by ordinal comparison, and Send clears
    /// them only after every path has gone through.
    /// </summary>
    private readonly List<string> paths = [];
    private readonly Image qr = new() { Width = 240, Height = 240 };
    private readonly ComboBox addresses = new() { MinWidth = 240 };
    private readonly ListBox shared = new();

    public DeckWindow()
    {
        Title = "DirektDrop · Steam Deck";
        Width = 1120;
        Height = 730;
        MinWidth = 800;
        MinHeight = 580;
        Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#111B25"));

        // Command-line values take precedence. Without them, data goes to the roaming
        // application-data folder and received files go to Downloads/DirektDrop in the user
        // profile.
        var data = Argument("--data") ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DirektDrop");
        // When both flags are given, `--receive-dir` is used and `--receive` is ignored.
        var receive = Argument("--receive-dir") ?? Argument("--receive") ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DirektDrop");
        server = new TransferServer(data, receive);
        // The client gets the server's note store instead of its own, so local editing, serving
        // and syncing all work on one set of notes.
        client = new DeckClient(data, receive, server.Notes);
        // The server calls back into ApprovePeer when another device asks to pair. Its progress
        // text reaches the status line through Progress.
        server.ApprovePair = ApprovePeer;
        server.Status += Progress;

        var root = new DockPanel { Margin = new Avalonia.Thickness(22) };
        var top = new StackPanel { Spacing = 8 };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "DirektDrop", FontSize = 30, FontWeight = Avalonia.Media.FontWeight.Bold });
        top.Children.Add(new TextBlock { Text = "Dateien, ganze Ordner und Notizen im WLAN – Handy, Windows und Linux.", FontSize = 16 });
        top.Children.Add(status);
        top.Children.Add(progress);
        var bottom = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(Button("Empfangsordner öffnen", () => OpenDirectory(client.ReceiveDirectory)));
        root.Children.Add(bottom);
        // The tab order is sharing, then connecting, then notes. Each Build method only creates
        // controls; data is filled in later by the Render methods and Refresh.
        tabs.ItemsSource = new[] { BuildSharing(), BuildFiles(), BuildNotes() };
        root.Children.Add(tabs);
        Content = root;
        // Periodic refreshes pass false, so their failures stay silent instead of overwriting the
        // status line every five seconds.
        timer.Tick += async (_, _) => await Refresh(false);
        Opened += async (_, _) =>
        {
            // The port defaults to 38480 and discovery to 38481; a missing or non-numeric flag
            // falls back to these. The QR code is drawn only after Start, because UpdateQr does
            // nothing while server.Port is still 0.
            try { await server.Start(Argument("--port") is { } p && int.TryParse(p, out var port) ? port : 38480, discoverable: true, discoveryPort: Argument("--discovery-port") is { } d && int.TryParse(d, out var discoveryPort) ? discoveryPort : 38481); addresses.ItemsSource = TransferServer.Addresses(); addresses.SelectedIndex = 0; UpdateQr(); status.Text = "Bereit · QR-Code am Handy scannen oder anderes Gerät verbinden."; }
            catch (Exception ex) { status.Text = "Lokale Freigabe nicht gestartet: " + ex.Message; }
            // Runs even when the server failed to start, so local notes and outgoing connections
            // still work.
            timer.Start();
            await Refresh(false);
        };
        Closing += (_, e) =>
        {
            // While a transfer runs, closing is turned into minimizing so the transfer is not cut
            // off. The transfer stops only through the Pause button.
            if (transfer is not null)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                status.Text = "Übertragung läuft im Hintergrund weiter. Mit Abbrechen pausieren.";
            }
        };
        Closed += async (_, _) =>
        {
            // Set before any await, so a Refresh that resumes after this point returns at its
            // `closing` check.
            closing = true;
            timer.Stop();
            await server.DisposeAsync();
            client.Dispose();
        };

        // Smoke-test mode: when the flag carries a file path, the window renders itself once and
        // then closes.
        var output = Argument("--ui-smoke");
        if (output is not null)
        {
            // This handler is registered after the startup handler. After 800 ms it renders the
            // window at its default size to a bitmap, then writes a ".ok" marker with the title
            // and tab count, or a ".error" file with the exception, and closes in both cases.
            Opened += async (_, _) =>
            {
                await Task.Delay(800);
                try
                {
                    using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(1120, 730), new Avalonia.Vector(96, 96));
                    bitmap.Render(this);
                    bitmap.Save(output);
                    File.WriteAllText(output + ".ok", Title + "; tabs=" + tabs.ItemCount);
                }
                catch (Exception ex) { File.WriteAllText(output + ".error", ex.ToString()); }
                Close();
            };
        }
    }

    /// <summary>
    /// Wraps a synchronous action so that any exception becomes the status text.
    /// </summary>
    private Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Avalonia.Thickness(14, 10), MinHeight = 44 };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        return button;
    }

    /// <summary>
    /// The button stays disabled until the task finishes, so repeated taps cannot start the same
    /// action twice. A cancellation, such as Pause stopping a transfer, is reported as a resumable
    /// pause rather than as an error.
    /// </summary>
    private Button AsyncButton(string text, Func<Task> action)
    {
        var button = new Button { Content = text, Padding = new Avalonia.Thickness(14, 10), MinHeight = 44 };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { status.Text = ex is OperationCanceledException ? "Pausiert. Ein erneuter Download setzt am gespeicherten Stand fort." : ex.Message; }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Tab for connecting to another device. The top holds discovery and manual connection, the
    /// left column the remote catalog with download and pause, and the right column the outgoing
    /// queue, which also accepts dropped files.
    /// </summary>
    private TabItem BuildFiles()
    {
        var tab = new DockPanel { Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var controls = new StackPanel { Spacing = 8 };
        DockPanel.SetDock(controls, Dock.Top);
        tab.Children.Add(controls);

        var devices = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        devices.Children.Add(computers);
        devices.Children.Add(AsyncButton("Geräte suchen", Find));
        devices.Children.Add(AsyncButton("Verbinden", Pair));
        devices.Children.Add(AsyncButton("Aktualisieren", () => Refresh(true)));
        controls.Children.Add(devices);
        var advanced = new Expander { Header = "Geräteadresse oder Verbindungslink verwenden" };
        var advancedBody = new StackPanel { Spacing = 8 };
        advancedBody.Children.Add(manual);
        advancedBody.Children.Add(AsyncButton("Diese Adresse verbinden", async () =>
        {
            // Only addresses that DeckClient.PrivateHost accepts are allowed. A manual address
            // always uses port 38480 and the fixed display name "PC".
            if (!DeckClient.PrivateHost(manual.Text ?? "")) throw new IOException("Bitte eine lokale IPv4-Adresse eingeben.");
            await Connect(new FoundPc(manual.Text, 38480, "", "PC"));
        }));
        var link = new TextBox { Watermark = "direktdrop://pair?…" };
        advancedBody.Children.Add(link);
        // The link is imported before the refresh, so that the refresh can use the connection the
        // link sets up. The box is cleared only when the import did not throw.
        advancedBody.Children.Add(AsyncButton("Link übernehmen", async () => { client.ImportLink(link.Text ?? ""); link.Text = ""; await Refresh(true); }));
        advanced.Content = advancedBody;
        controls.Children.Add(advanced);
        controls.Children.Add(pairDigits);

        // Two equal columns with a fixed 20-pixel gap between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        tab.Children.Add(grid);
        var left = new DockPanel();
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        actions.Children.Add(AsyncButton("Auswahl herunterladen", Download));
        // Cancels the running transfer's token. Download or Send then ends with
        // OperationCanceledException, which AsyncButton shows as the pause message.
        actions.Children.Add(Button("Pausieren", () => transfer?.Cancel()));
        left.Children.Add(actions);
        var remoteTitle = new TextBlock { Text = "Vom Gerät herunterladen", FontSize = 20, Margin = new Avalonia.Thickness(0, 12, 0, 8) };
        DockPanel.SetDock(remoteTitle, Dock.Top);
        left.Children.Add(remoteTitle);
        remote.SelectionMode = SelectionMode.Multiple;
        left.Children.Add(remote);

        var right = new DockPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        var sendActions = new WrapPanel();
        DockPanel.SetDock(sendActions, Dock.Bottom);
        sendActions.Children.Add(AsyncButton("Dateien auswählen", PickFiles));
        sendActions.Children.Add(AsyncButton("Ordner auswählen", PickFolders));
        sendActions.Children.Add(AsyncButton("An Gerät senden", Send));
        sendActions.Children.Add(Button("Liste leeren", () => { paths.Clear(); RenderOutgoing(); }));
        right.Children.Add(sendActions);
        var drop = new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#1D2B38")),
            Padding = new Avalonia.Thickness(16),
            Margin = new Avalonia.Thickness(0, 12, 0, 8),
            CornerRadius = new CornerRadius(12),
            Child = new TextBlock
            {
                Text = "Dateien oder ganze Ordner hier reinziehen",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 19
            }
        };
        DockPanel.SetDock(drop, Dock.Top);
        right.Children.Add(drop);
        right.Children.Add(outgoing);
        DragDrop.SetAllowDrop(right, true);
        // Accepts a drag only when it carries files. Any other data shows the "no drop" effect.
        right.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File)
                ? Avalonia.Input.DragDropEffects.Copy
                : Avalonia.Input.DragDropEffects.None);
        right.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Items without a local path are skipped. Each local path goes through Add, which also
            // registers it as a share.
            foreach (var item in e.DataTransfer.TryGetFiles() ?? [])
            {
                var dropped = item.TryGetLocalPath();
                if (dropped is not null) Add(dropped);
            }
        });
        return new TabItem { Header = "Mit anderem Gerät verbinden", Content = tab };
    }

    private TabItem BuildNotes()
    {
        var tab = new DockPanel { Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Top);
        tab.Children.Add(actions);
        actions.Children.Add(Button("Neue Notiz", () => Edit(null)));
        actions.Children.Add(Button("Öffnen", () =>
        {
            if (noteList.SelectedItem is NoteChoice choice)
            {
                // A note in the trash has to be restored before it can be edited.
                if (choice.Note.Deleted) status.Text = "Zuerst wiederherstellen.";
                else Edit(choice.Note);
            }
        }));
        // Switches the list between live and trashed notes.
        actions.Children.Add(Button("Papierkorb / zurück", () => { trash = !trash; RenderNotes(); }));
        actions.Children.Add(AsyncButton("Löschen / wiederherstellen", async () =>
        {
            if (noteList.SelectedItem is not NoteChoice choice) return;
            // Passing `!trash` means the same button deletes in the normal view and restores in
            // the trash view. The change is saved locally first and synced only when a connection
            // exists.
            client.Notes.SetDeleted(choice.Note.Id, !trash);
            RenderNotes();
            if (client.Connection is not null) await client.SyncNotes();
        }));
        tab.Children.Add(noteList);
        return new TabItem { Header = "Notizen", Content = tab };
    }

    /// <summary>
    /// Rebuilds the note list from the store for the current view. The selection is restored by
    /// note Id; if the note is no longer in this view, nothing stays selected.
    /// </summary>
    private void RenderNotes()
    {
        var selected = (noteList.SelectedItem as NoteChoice)?.Note.Id;
        var notes = client.Notes.All().Where(n => n.Deleted == trash)
            .Select(n => new NoteChoice(n)).ToArray();
        noteList.ItemsSource = notes;
        noteList.SelectedItem = notes.FirstOrDefault(n => n.Note.Id == selected);
    }

    /// <summary>
    /// Sets the list text. The character count is formatted with the current culture's group
    /// separator, for example 12345 becomes "12,345" in English.
    /// </summary>
    private sealed record NoteChoice(Note Note)
    {
        public override string ToString() => (Note.Deleted ? "[Papierkorb] " : "") +
            Note.Title + " · " + Note.Text.Length.ToString("N0") + " Zeichen";
    }

    /// <summary>
    /// Opens a separate editor window that saves automatically. Each keystroke restarts a 1200 ms
    /// timer, so a save runs only after a pause in typing, and closing the window saves whatever is
    /// left.
    /// </summary>
    private void Edit(Note? basis)
    {
        var editor = new Window { Title = "Notiz · DirektDrop", Width = 900, Height = 670, MinWidth = 500, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var grid = new Grid { Margin = new Avalonia.Thickness(16), RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        var title = new TextBox { Text = basis?.Title ?? "", Watermark = "Titel", MaxLength = 200 };
        var text = new TextBox { Text = basis?.Text ?? "", AcceptsReturn = true, AcceptsTab = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLength = 8 * 1024 * 1024 };
        Grid.SetRow(text, 1);
        var info = new TextBlock { Text = "Automatisch lokal speichern · bei Verbindung abgleichen", Margin = new Avalonia.Thickness(0, 8) };
        Grid.SetRow(info, 2);
        // Starts as the note being edited, or null for a new note. It is replaced by each note
        // that Save returns, so the next save passes that returned note.
        Note? current = basis;
        var dirty = false;
        var saving = false;
        var saveTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };

        async Task SaveAsync()
        {
            // `saving` keeps a timer tick and the close button from running two saves at the same
            // time.
            if (!dirty || saving) return;
            saving = true;
            // The text is captured before the background save, because the user can keep typing
            // while it runs.
            var saveTitle = title.Text ?? "";
            var saveText = text.Text ?? "";
            try
            {
                current = await Task.Run(() => client.Notes.Save(current, saveTitle, saveText));
                // If the text changed during the save, the note stays dirty. The TextChanged
                // handler has already restarted the timer, so another save follows.
                dirty = title.Text != saveTitle || text.Text != saveText;
                info.Text = $"Lokal gespeichert · {saveText.Length:N0} Zeichen";
                RenderNotes();
                if (client.Connection is not null)
                {
                    // A failed sync does not undo the local save; only the info line changes.
                    try { await client.SyncNotes(); } catch { info.Text = "Lokal gespeichert · Abgleich bei Verbindung"; }
                }
            }
            catch (Exception ex) { info.Text = "Nicht gespeichert: " + ex.Message; }
            finally { saving = false; }
        }
        title.TextChanged += (_, _) => { dirty = true; saveTimer.Stop(); saveTimer.Start(); };
        text.TextChanged += (_, _) => { dirty = true; saveTimer.Stop(); saveTimer.Start(); };
        saveTimer.Tick += async (_, _) => { saveTimer.Stop(); await SaveAsync(); };
        var close = AsyncButton("Speichern und schließen", async () =>
        {
            await SaveAsync();
            // Closes only when the save left nothing pending. Otherwise the window stays open and
            // the info line explains why.
            if (!dirty && !saving) editor.Close();
        });
        Grid.SetRow(close, 3);
        grid.Children.Add(title);
        grid.Children.Add(text);
        grid.Children.Add(info);
        grid.Children.Add(close);
        editor.Content = grid;
        // Closing is refused while a background save is running. Remaining edits are saved
        // synchronously on the UI thread, and if that save fails the window stays open so the text
        // is not lost.
        editor.Closing += (_, e) =>
        {
            saveTimer.Stop();
            if (saving) { e.Cancel = true; return; }
            if (!dirty) return;
            try { current = client.Notes.Save(current, title.Text ?? "", text.Text ?? ""); dirty = false; }
            catch (Exception ex) { e.Cancel = true; info.Text = ex.Message; }
        };
        editor.Closed += (_, _) => { saveTimer.Stop(); RenderNotes(); };
        editor.Show(this);
    }


    /// <summary>
    /// The path appears in the list at once and is then registered as a share on a background
    /// thread. Folders and files take different server calls. If registering fails, the path is
    /// removed again and the error is shown.
    /// </summary>
    private async void Add(string path)
    {
        if (!paths.Contains(path, StringComparer.Ordinal)) paths.Add(path);
        RenderOutgoing();
        status.Text = "Freigabe wird geprüft …";
        try
        {
            await Task.Run(() =>
            {
                if (Directory.Exists(path)) server.AddFolder(path);
                else server.Add(path);
            });
            RenderShares();
            status.Text = "Bereit zum Herunterladen auf verbundenen Geräten.";
        }
        catch (Exception ex)
        {
            paths.Remove(path);
            RenderOutgoing();
            status.Text = ex.Message;
        }
    }

    private void RenderOutgoing()
    {
        // Whether an entry is a folder is checked each time the list is drawn, so a path deleted
        // later shows the file icon.
        outgoing.ItemsSource = paths.Select(p => (Directory.Exists(p) ? "📁 " : "📄 ") + Path.GetFileName(p)).ToArray();
    }

    private async Task PickFiles()
    {
        // Entries that have no local file-system path are skipped.
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Dateien an PC senden", AllowMultiple = true });
        foreach (var file in files)
            if (file.TryGetLocalPath() is { } local) Add(local);
    }

    private async Task PickFolders()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "Ganze Ordner an PC senden", AllowMultiple = true });
        foreach (var folder in folders)
            if (folder.TryGetLocalPath() is { } local) Add(local);
    }

    /// <summary>
    /// Lists devices found on discovery port 38481 together with saved connections. This device's
    /// own server Id is filtered out, and saved devices that did not answer are still added under
    /// the label "Gespeichertes Gerät".
    /// </summary>
    private async Task Find()
    {
        status.Text = "PCs im WLAN werden gesucht …";
        var found = await DeckClient.Discover(38481, client.Connection?.Host);
        found = found.Where(p => p.Id != server.ServerId).ToList();
        foreach (var saved in client.Connections)
            if (!found.Any(p => p.Id == saved.Id)) found.Add(new FoundPc(saved.Host, saved.Port, saved.Id, "Gespeichertes Gerät"));
        computers.ItemsSource = found;
        if (found.Count > 0) computers.SelectedIndex = 0;
        status.Text = found.Count > 0 ? "PC wählen und Verbinden antippen." : "Kein PC gefunden. DirektDrop 0.3 am PC öffnen oder Adresse eingeben.";
    }

    private Task Pair()
    {
        // With nothing selected, the button runs a device search instead of pairing.
        if (computers.SelectedItem is not FoundPc pc) return Find();
        return Connect(pc);
    }

    /// <summary>
    /// For a device that is already known by Id, the stored connection gets the newly found host
    /// and port, and a catalog request tests it. If that throws for any reason, the code falls
    /// through to full pairing with digit comparison.
    /// </summary>
    private async Task Connect(FoundPc pc)
    {
        status.Text = "Bitte die Zahl auf beiden Geräten vergleichen und am PC bestätigen.";
        try
        {
            var existing = client.Connections.FirstOrDefault(c => c.Id == pc.Id);
            if (existing is not null)
            {
                client.Remember(existing with { Host = pc.Host, Port = pc.Port });
                try { await client.Catalog(); await Refresh(true); return; }
                catch { }
            }

            // The digits callback posts to the UI thread, so it can be called from whatever thread
            // the pairing runs on.
            await client.Pair(pc, digits => Avalonia.Threading.Dispatcher.UIThread.Post(() => pairDigits.Text = digits));
            status.Text = "PC verbunden.";
            pairDigits.Text = "";
            await Refresh(true);
        }
        finally { pairDigits.Text = ""; }
    }

    /// <summary>
    /// Shows progress text. It is used for both server status events and client transfers, which
    /// may come from background threads and are handed to the UI thread; on the UI thread the text
    /// is set at once, so a queued progress line cannot overwrite the status set after a download.
    /// </summary>
    private void Progress(string value)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) status.Text = value;
        else Avalonia.Threading.Dispatcher.UIThread.Post(() => status.Text = value);
    }

    /// <summary>
    /// Downloads the selected items one after another, with duplicates removed by Id. Cancelling
    /// stops the current item and skips the rest. The finally block always releases the transfer
    /// lock and hides the progress bar.
    /// </summary>
    private async Task Download()
    {
        if (transfer is not null) throw new IOException("Eine Übertragung läuft bereits.");
        RemoteItem[] selected = remote.SelectedItems?.Cast<RemoteItem>().DistinctBy(i => i.Id).ToArray() ?? [];
        if (selected.Length == 0) throw new IOException("Datei oder Ordner in der PC-Liste auswählen.");
        transfer = new CancellationTokenSource();
        progress.IsVisible = true;
        try
        {
            foreach (var item in selected)
            {
                status.Text = "Wird heruntergeladen: " + item.Name;
                var saved = await client.Download(item, Progress, transfer.Token);
                status.Text = "Gespeichert: " + saved;
            }
        }
        finally { transfer.Dispose(); transfer = null; progress.IsVisible = false; }
    }

    /// <summary>
    /// Sends every queued path in order. A copy of the list is iterated because drops can add paths
    /// during the awaits. After a failure or pause the queue is left unchanged, so the same set can
    /// be sent again.
    /// </summary>
    private async Task Send()
    {
        if (transfer is not null) throw new IOException("Eine Übertragung läuft bereits.");
        if (paths.Count == 0) throw new IOException("Zuerst Dateien oder Ordner hineinziehen.");
        transfer = new CancellationTokenSource();
        progress.IsVisible = true;
        try
        {
            foreach (var path in paths.ToArray())
            {
                status.Text = "Wird an PC gesendet: " + Path.GetFileName(path);
                await client.Send(path, Progress, transfer.Token);
            }
            paths.Clear();
            RenderOutgoing();
            status.Text = "Am PC vollständig gespeichert. Empfangsordner dort öffnen.";
        }
        finally { transfer.Dispose(); transfer = null; progress.IsVisible = false; }
    }

    /// <summary>
    /// Redraws notes even without a connection, then reloads the catalog. Only a manual refresh
    /// tries to reconnect after a failed catalog request. The selection is carried over by item Id,
    /// and notes are synced and drawn again afterwards.
    /// </summary>
    private async Task Refresh(bool manualRefresh)
    {
        if (updating || closing || transfer is not null) return;
        updating = true;
        try
        {
            RenderNotes();
            if (client.Connection is null) return;
            try { current = await client.Catalog(); }
            catch
            {
                // A timer refresh rethrows here, and the outer catch then drops the error without
                // changing the status line.
                if (!manualRefresh) throw;
                await client.Reconnect();
                current = await client.Catalog();
            }
            // The window may have closed while the catalog was loading.
            if (closing) return;
            HashSet<string> selected = remote.SelectedItems?.Cast<RemoteItem>().Select(i => i.Id).ToHashSet() ?? [];
            remote.ItemsSource = current;
            remote.SelectedItems?.Clear();
            foreach (var item in current.Where(i => selected.Contains(i.Id))) remote.SelectedItems?.Add(item);
            await client.SyncNotes();
            RenderNotes();
            if (manualRefresh) status.Text = "Verbunden · " + client.Connection.Host;
        }
        catch (Exception ex) { if (manualRefresh) status.Text = ex.Message; }
        finally { updating = false; }
    }

    private void OpenDirectory(string path)
    {
        // The folder is created first so the launcher always gets a folder that exists. The launch
        // is not awaited.
        Directory.CreateDirectory(path);
        _ = Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
    }

    /// <summary>
    /// Tab for sharing this device's files. The left side lists current shares and accepts drops,
    /// and the right side shows a pairing QR code for the chosen local address, with a button that
    /// copies the same code as text.
    /// </summary>
    private TabItem BuildSharing()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,280"), Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var left = new DockPanel();
        grid.Children.Add(left);
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        left.Children.Add(actions);
        actions.Children.Add(AsyncButton("Dateien hinzufügen", PickFiles));
        actions.Children.Add(AsyncButton("Ordner hinzufügen", PickFolders));
        // Clears the server's shares and the outgoing send queue together, since Add fills both.
        actions.Children.Add(Button("Freigaben entfernen", () => { server.Clear(); paths.Clear(); RenderOutgoing(); RenderShares(); }));
        var info = new TextBlock { Text = "Hier hinzugefügte Dateien und Ordner können Handy, Windows und Linux herunterladen.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 16, 12) };
        DockPanel.SetDock(info, Dock.Top);
        left.Children.Add(info);
        left.Children.Add(shared);
        var right = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(20, 0, 0, 0) };
        Grid.SetColumn(right, 1);
        var scroll = new ScrollViewer { Content = right, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        DragDrop.SetAllowDrop(left, true);
        left.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File) ? Avalonia.Input.DragDropEffects.Copy : Avalonia.Input.DragDropEffects.None);
        left.AddHandler(DragDrop.DropEvent, (_, e) => { foreach (var item in e.DataTransfer.TryGetFiles() ?? []) if (item.TryGetLocalPath() is { } local) Add(local); });
        right.Children.Add(new TextBlock { Text = "Handy verbinden", FontSize = 20 });
        right.Children.Add(qr);
        right.Children.Add(new TextBlock { Text = "DirektDrop am Handy → Gerät verbinden → diesen QR-Code scannen.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        right.Children.Add(addresses);
        // Each local address gets its own pair code, so changing the address redraws the QR code.
        addresses.SelectionChanged += (_, _) => UpdateQr();
        right.Children.Add(AsyncButton("Verbindungslink kopieren", async () =>
        {
            if (Clipboard is { } clipboard && addresses.SelectedItem is string address)
                await clipboard.SetTextAsync(server.PairCode(address));
        }));
        right.Children.Add(new TextBlock { Text = "Windows / anderes Linux: Gerät suchen und die Vergleichszahl auf beiden Geräten bestätigen.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        return new TabItem { Header = "Dieses Gerät freigeben", Content = grid };
    }

    /// <summary>
    /// Does nothing before the server has a port or when no address is selected. The code is drawn
    /// at error-correction level M with 5 pixels per module. The old bitmap is disposed only after
    /// the new one has replaced it, so the Image never shows a disposed source.
    /// </summary>
    private void UpdateQr()
    {
        if (server.Port == 0 || addresses.SelectedItem is not string address) return;
        using var generator = new QRCoder.QRCodeGenerator();
        using var code = generator.CreateQrCode(server.PairCode(address), QRCoder.QRCodeGenerator.ECCLevel.M);
        using var png = new QRCoder.PngByteQRCode(code);
        using var stream = new MemoryStream(png.GetGraphic(5));
        var old = qr.Source as IDisposable;
        qr.Source = new Avalonia.Media.Imaging.Bitmap(stream);
        old?.Dispose();
    }

    private void RenderShares()
    {
        // Sizes are shown in MiB with up to two decimals, for example 1,572,864 bytes becomes "1.5
        // MB". Folders show their file count instead of a size.
        shared.ItemsSource = server.Files.Select(f => f.Name + " · " + (f.Size / 1_048_576.0).ToString("0.##") + " MB")
            .Concat(server.Folders.Select(f => "📁 " + f.Manifest.Name + " · " + f.Manifest.Files.Length + " Dateien"))
            .ToArray();
    }

    /// <summary>
    /// Asks the user to confirm the pairing digits and returns the answer as a task the server can
    /// await. Continuations run asynchronously, so completing the task on the UI thread does not
    /// run the server's code inline.
    /// </summary>
    private Task<bool> ApprovePeer(string name, string digits)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var dialog = new Window { Title = "Gerät verbinden", Width = 450, Height = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = name + " möchte sich verbinden. Stimmt die Zahl auf beiden Geräten?", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = digits, FontSize = 34, Foreground = Brushes.Aquamarine });
            // The result is set before the dialog closes. The Closed handler's later
            // TrySetResult(false) then has no effect, so rejecting, closing the window or the
            // 80-second timeout all give false.
            panel.Children.Add(Button("Ja, Zahl stimmt", () => { result.TrySetResult(true); dialog.Close(); }));
            panel.Children.Add(Button("Ablehnen", () => dialog.Close()));
            dialog.Content = panel;
            dialog.Closed += (_, _) => result.TrySetResult(false);
            var timeout = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(80) };
            timeout.Tick += (_, _) => { timeout.Stop(); dialog.Close(); };
            dialog.Closed += (_, _) => timeout.Stop();
            timeout.Start();
            dialog.Show(this);
        });
        return result.Task;
    }
    /// <summary>
    /// Returns the value that follows a flag in Program.Arguments, or null when the flag is missing
    /// or comes last. For example, `--port 40000` gives "40000".
    /// </summary>
    internal static string? Argument(string name)
    {
        var index = Array.IndexOf(Program.Arguments, name);
        return index >= 0 && index + 1 < Program.Arguments.Length ? Program.Arguments[index + 1] : null;
    }
}
