/*
 * Runs the launcher window. When the form is first shown it may replace the launcher itself. It
 * then fetches the latest manifest, plans the game update and applies it on worker threads. The
 * play button is enabled only when an installed executable is found. UpdateAsync and Finish share
 * the _busy flag and the enabled state of the controls, so the automatic check and the repair link
 * cannot run at once. Progress<T> is created on the UI thread, so its callbacks update the bar and
 * status label there. OnPaint draws embedded art beneath the controls. A snapshot setting saves
 * the settled frame to a PNG.
 */
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using Zenvetix.Update;

namespace Zenvetix.Launcher;

/// <summary>
/// Launcher window: shows the game's current version, installs or updates it, and
/// launches it.
/// </summary>
public sealed class LauncherForm : Form
{
    static readonly Color Accent = Color.FromArgb(200, 30, 38);
    static readonly Color TextColor = Color.FromArgb(235, 235, 240);
    static readonly Color Dim = Color.FromArgb(160, 160, 170);

    readonly LauncherSettings _settings;
    /// <summary>
    /// Null when the settings name no source; every later use checks for that.
    /// </summary>
    readonly GameUpdater? _updater;
    /// <summary>
    /// Null when there is no source or SelfUpdateExecutable finds no single-file executable, so
    /// self-updating is skipped.
    /// </summary>
    readonly LauncherSelfUpdater? _selfUpdater;
    readonly Image _background;
    readonly PrivateFontCollection _fonts = new();
    readonly Font _titleFont;
    readonly CancellationTokenSource _cancel = new();
    readonly Label _status, _version;
    readonly FlatProgressBar _progress;
    readonly Button _play;
    readonly LinkLabel _repair;
    /// <summary>
    /// _busy is set for the whole of UpdateAsync so that a repair click during the automatic check
    /// is ignored.
    /// </summary>
    bool _busy, _restarting;

    public LauncherForm(LauncherSettings settings)
    {
        _settings = settings;
        IUpdateSource? source = settings.CreateSource();
        _updater = source is null ? null : new GameUpdater(source, settings.InstallDir);
        _selfUpdater = source is null || settings.SelfUpdateExecutable() is not { } ownExecutable
            ? null : new LauncherSelfUpdater(source, ownExecutable);
        // CleanUp also runs in Finish after each update attempt.
        _selfUpdater?.CleanUp();
        _background = Image.FromStream(Resource("background.jpg"));
        // The font memory this registers is freed only on FormClosed.
        _titleFont = LoadTitleFont(40f);

        Text = "Zenvetix";
        Icon = new Icon(Resource("icon.ico"));
        ClientSize = new Size(800, 450);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(14, 14, 18);
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 10f);

        _status = new Label { ForeColor = TextColor, BackColor = Color.Transparent, AutoSize = false, Bounds = new Rectangle(40, 330, 520, 24) };
        _version = new Label { ForeColor = Dim, BackColor = Color.Transparent, AutoSize = false, Bounds = new Rectangle(40, 410, 300, 20), Font = new Font("Segoe UI", 8.5f) };
        _progress = new FlatProgressBar { Bounds = new Rectangle(40, 362, 520, 8), Visible = false };
        _play = new Button
        {
            Text = "JUGAR",
            Bounds = new Rectangle(590, 330, 170, 52),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 13f),
            Enabled = false,
            Cursor = Cursors.Hand,
        };
        _play.FlatAppearance.BorderSize = 0;
        _play.Click += (_, _) => Play();
        _repair = new LinkLabel
        {
            Text = "Reparar instalación",
            LinkColor = Dim,
            ActiveLinkColor = TextColor,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(640, 410),
            Font = new Font("Segoe UI", 8.5f),
            Visible = _updater is not null,
        };
        // Repair runs the same update path with verification forced on.
        _repair.LinkClicked += async (_, _) => await UpdateAsync(verify: true);

        Controls.AddRange([_status, _version, _progress, _play, _repair]);
        // Starting on Shown rather than in the constructor makes the window and its status text
        // visible before any network work.
        Shown += async (_, _) => await UpdateAsync(verify: false);
        // Cancelling the token stops any fetch, plan or download still in flight when the window
        // closes.
        FormClosing += (_, _) => _cancel.Cancel();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // Background art, cover-scaled and centred.
        float ratio = Math.Max(ClientSize.Width / (float)_background.Width, ClientSize.Height / (float)_background.Height);
        // Uses the larger ratio so the art covers the whole client area and crops the overflow.
        // For a 1000×1000 image in 800×450, the ratio is 0.8 and the drawn size is 800×800 at y =
        // −175, so the top and bottom are cut.
        float w = _background.Width * ratio, h = _background.Height * ratio;
        g.DrawImage(_background, (ClientSize.Width - w) / 2f, (ClientSize.Height - h) / 2f, w, h);

        // Black gradient anchored to the bottom.
        using (var shade = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 140, ClientSize.Width, ClientSize.Height - 130),
            Color.FromArgb(0, 0, 0, 0), Color.FromArgb(235, 10, 10, 13),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(shade, 0, 151, ClientSize.Width, ClientSize.Height - 151);

        using var title = new SolidBrush(TextColor);
        // The wordmark sits at y 250 and its accent rule at y 312, just above the status label at
        // y 330.
        g.DrawString("ZENVETIX", _titleFont, title, 34f, 250f);
        using var rule = new Pen(Accent, 3f);
        g.DrawLine(rule, 40, 312, 240, 312);
    }

    async Task UpdateAsync(bool verify)
    {
        // Without a source, Finish still runs so the play button stays disabled and any snapshot
        // is taken.
        if (_updater is null)
        {
            SetStatus("Sin servidor configurado");
            Finish();
            return;
        }
        // Checked after the null branch, so a missing source never sets _busy.
        if (_busy) return;
        _busy = true;
        _play.Enabled = false;
        _repair.Enabled = false;
        _progress.Visible = true;
        _progress.Value = 0;
        SetStatus(verify ? "Verificando la instalación…" : "Comprobando actualizaciones…");

        try
        {
            // If this returns true the form is already closing; the finally block still runs
            // Finish.
            if (await UpdateSelfAsync()) return; // the launcher is being replaced; we are about to close
            // With nothing installed there is nothing to verify, so the plan is made as a plain
            // install.
            if (_updater.Installed() is null)
                verify = false;
            // Task.Run keeps the fetch and planning off the UI thread; the token cancels both the
            // queued task and the call itself.
            Manifest latest = await Task.Run(() => _updater.FetchLatestAsync(_cancel.Token), _cancel.Token);
            UpdatePlan plan = await Task.Run(() => _updater.Plan(latest, verify), _cancel.Token);
            if (!plan.UpToDate)
            {
                // Read before ApplyAsync, so it reflects the state before this update.
                bool installing = _updater.Installed() is null;
                SetStatus($"{(installing ? "Descargando" : "Actualizando a")} la versión {latest.Version} ({Mb(plan.DownloadSize)})…");
                var progress = new Progress<UpdateProgress>(p =>
                {
                    // Fraction of bytes done: 5 MB of 20 MB gives 0.25. A zero total shows a full
                    // bar.
                    _progress.Value = p.BytesTotal > 0 ? (float)p.BytesDone / p.BytesTotal : 1f;
                    _status.Text = $"{(installing ? "Instalando" : "Actualizando a")} la versión {latest.Version}: {Mb(p.BytesDone)} de {Mb(p.BytesTotal)}";
                });
                await Task.Run(() => _updater.ApplyAsync(plan, progress, _cancel.Token), _cancel.Token);
            }
            SetStatus("¡Listo para jugar!");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // With nothing installed there is no current version to play.
            SetStatus(_updater.InstalledExecutable() is null
                ? "No se pudo instalar el juego."
                : "Sin conexión con el servidor. ¡Podés jugar con la versión actual!");
        }
        finally
        {
            // Runs on success, on a handled failure and on the early return after a self-update.
            Finish();
        }
    }

    /// <summary>
    /// Resets the busy state and rebuilds the version label and play button from what is installed
    /// on disk now, whatever the outcome.
    /// </summary>
    void Finish()
    {
        _busy = false;
        _progress.Visible = false;
        _repair.Enabled = true;
        Manifest? installedNow = _updater?.Installed();
        _version.Text = installedNow is null ? "" : $"Versión instalada: {installedNow.Version}";
        _play.Enabled = _updater?.InstalledExecutable() is not null;
        _selfUpdater?.CleanUp();
        // Taken here, so the captured frame shows the final status. SaveSnapshot also closes the
        // form.
        if (_settings.Snapshot is { } snapshot) SaveSnapshot(snapshot);
    }

    /// <summary>Checks for a newer launcher and swaps it in, restarting into it —
    /// the game updater runs again on that second launch. Errors never interrupt
    /// launching; only a successful swap restarts.</summary>
    async Task<bool> UpdateSelfAsync()
    {
        // A launcher started with the updated flag skips the check, which stops a restart loop;
        // false lets the game update go ahead.
        if (_selfUpdater is null || _settings.JustUpdated) return false;
        try
        {
            LauncherInfo? launcher = await Task.Run(() => _selfUpdater.CheckAsync(_cancel.Token), _cancel.Token);
            // Null means no newer launcher is offered.
            if (launcher is null) return false;
            SetStatus($"Actualizando el launcher ({Mb(launcher.Size)})…");
            _progress.Visible = true;
            var progress = new Progress<UpdateProgress>(p =>
            {
                _progress.Value = p.BytesTotal > 0 ? (float)p.BytesDone / p.BytesTotal : 1f;
                _status.Text = $"Actualizando el launcher: {Mb(p.BytesDone)} de {Mb(p.BytesTotal)}";
            });
            await Task.Run(() => _selfUpdater.ApplyAsync(launcher, progress, _cancel.Token), _cancel.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or TaskCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // On failure the bar is hidden and the game update continues with the current
            // launcher.
            _progress.Visible = false;
            return false;
        }
        // Restarts the executable at the same path with the original arguments, which FromArgs has
        // already stripped of the flag, plus the flag once.
        var psi = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false };
        foreach (string arg in _settings.Args ?? [])
            psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(LauncherSettings.UpdatedFlag);
        System.Diagnostics.Process.Start(psi);
        _restarting = true;
        // Closing here ends this instance; the caller returns at once on true.
        Close();
        return true;
    }

    void Play()
    {
        // Null when nothing is installed or no source exists, so the click does nothing.
        string? exe = _updater?.InstalledExecutable();
        if (exe is null) return;
        // The working directory is the game's own folder, so relative paths resolve there. The
        // launcher closes right after.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = false,
        });
        Close();
    }

    /// <summary>Captures the current frame to a PNG and exits (used for screenshots).</summary>
    void SaveSnapshot(string path)
    {
        // Uses the full window size, so the frame is captured along with the client area.
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        Close();
    }

    void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Binary megabytes with one decimal: 1,572,864 bytes gives "1.5 MB". The separator follows the
    /// current culture.
    /// </summary>
    static string Mb(long bytes) => $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>
    /// A resource name that does not match an embedded resource throws here, during construction.
    /// </summary>
    static Stream Resource(string name)
        => typeof(LauncherForm).Assembly.GetManifestResourceStream(name)
           ?? throw new InvalidOperationException($"Falta el recurso {name}");

    /// <summary>Loads the embedded display font into a private collection and sizes a
    /// bold face from it for the title wordmark.</summary>
    Font LoadTitleFont(float size)
    {
        using Stream stream = Resource("title.ttf");
        // ReadExactly throws if the stream ends before Length bytes.
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // AddMemoryFont needs unmanaged memory, so the bytes are copied into a CoTaskMem block.
        nint memory = Marshal.AllocCoTaskMem(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        _fonts.AddMemoryFont(memory, bytes.Length);
        // Windows keeps the memory font registered until it is removed (or the process
        // exits), so the copy must stay alive for the form.
        FormClosed += (_, _) => Marshal.FreeCoTaskMem(memory);
        // Size is in pixels, so 40 means 40 px whatever the screen's DPI.
        return new Font(_fonts.Families[0], size, FontStyle.Bold, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// A flat bar that fills the fraction Value of its width with the accent colour over a dark
    /// track.
    /// </summary>
    sealed class FlatProgressBar : Control
    {
        float _value;

        public FlatProgressBar() => DoubleBuffered = true;

        public float Value
        {
            get => _value;
            // Values are clamped to 0–1, so 1.2 shows as full. Invalidate triggers the repaint.
            set { _value = Math.Clamp(value, 0f, 1f); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(40, 40, 46));
            using var fill = new SolidBrush(Accent);
            // For the 520 px bar, a value of 0.25 fills 130 px.
            e.Graphics.FillRectangle(fill, 0, 0, Width * _value, Height);
        }
    }
}
