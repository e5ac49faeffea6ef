/*
 * Builds the fixed-size launcher window and runs the check, update and launch flow on the UI
 * thread. When the form is first shown, it loads the settings, fetches the remote manifest and
 * compares it with the local version file. It then either offers Play, or starts or offers an
 * update through UpdateService. The pending plan, the cancellation source and the loaded images
 * are form state shared by the startup path, the Update button and the button-state helpers. Play
 * and Update sit in the same corner, and only one of them is visible at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace LauncherAI;

public sealed class MainForm : Form
{
    private readonly Label _statusLabel = new();
    private readonly Panel _progressTrack = new();
    private readonly Panel _progressFill = new();
    private readonly PictureBox _updateButton = new();
    private readonly PictureBox _playButton = new();
    private readonly LinkLabel _linkHome = new();
    private readonly LinkLabel _linkSite = new();
    private readonly LinkLabel _linkPatch = new();
    private readonly LinkLabel _linkDiscord = new();
    private readonly UpdateService _updateService = new();
    private LauncherConfig _config = new();
    private Manifest _manifest = new();
    private Image? _playImage;
    private Image? _updateImage;
    private Image? _updateImageDisabled;
    /// <summary>
    /// Source for the running update; each RunUpdateAsync call cancels the previous source before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Plan computed at startup and cleared only after a successful apply; while it is set,
    /// RunUpdateAsync uses it instead of rebuilding the plan from the version file.
    /// </summary>
    private UpdatePlan? _pendingPlan;

    public MainForm()
    {
        Text = "Pixel Realm Launcher";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        DoubleBuffered = true;

        // Runs first because it sets ClientSize, and every bottom-anchored position below is
        // computed from it.
        ApplyBackground();

        _statusLabel.Left = 16;
        _statusLabel.Top = ClientSize.Height - 88;
        _statusLabel.Width = 600;
        _statusLabel.ForeColor = Color.White;
        _statusLabel.BackColor = Color.Transparent;
        _statusLabel.Text = "Inicializando...";

        // URLs start empty, so clicks do nothing until ApplyLinksFromConfig fills the Tag values
        // after the settings load.
        ConfigureNavLink(_linkHome, "Pixel Realm", string.Empty, 20);
        ConfigureNavLink(_linkSite, "Site", string.Empty, 250);
        ConfigureNavLink(_linkPatch, "Patch Notes", string.Empty, 360);
        ConfigureNavLink(_linkDiscord, "Discord", string.Empty, 560);

        _progressTrack.BackColor = Color.White;
        _progressTrack.Height = 32;
        _progressTrack.Width = 640;
        _progressTrack.Left = 24;
        _progressTrack.Top = ClientSize.Height - _progressTrack.Height - 24;

        _progressFill.BackColor = Color.LimeGreen;
        _progressFill.Height = _progressTrack.Height;
        // The fill starts at zero width and is a child of the track, so SetProgress only has to
        // change its width.
        _progressFill.Width = 0;
        _progressFill.Left = 0;
        _progressFill.Top = 0;
        _progressTrack.Controls.Add(_progressFill);

        // Both buttons get the same bottom-right position; UpdateButtons keeps only one of them
        // visible.
        ConfigureImageButton(_updateButton, "update.png");
        ConfigureImageButton(_playButton, "play.png");

        _updateButton.Click += async (_, _) => await RunUpdateAsync();
        _playButton.Click += (_, _) => LaunchGame();

        Controls.Add(_statusLabel);
        Controls.Add(_linkHome);
        Controls.Add(_linkSite);
        Controls.Add(_linkPatch);
        Controls.Add(_linkDiscord);
        Controls.Add(_progressTrack);
        Controls.Add(_updateButton);
        Controls.Add(_playButton);

        // Startup work waits for Shown so the window is on screen before the file and network
        // calls, and status messages appear in the visible label.
        Shown += async (_, _) => await InitializeAsync();
    }

    /// <summary>
    /// A failure to read the settings or to fetch the manifest stops here, puts the error in the
    /// status label and leaves the buttons unchanged.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            _config = await _updateService.LoadConfigAsync(AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Erro ao ler launcher.json: {ex.Message}";
            return;
        }

        ApplyLinksFromConfig();
        _statusLabel.Text = "Buscando atualizacoes...";

        try
        {
            _manifest = await _updateService.FetchManifestAsync(_config, CancellationToken.None);

        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Erro ao buscar manifest: {ex.Message}";
            return;
        }

        // An absent version file gives an empty string, which BuildPlan turns into a full-package
        // plan.
        var localVersion = _updateService.GetLocalVersion(AppContext.BaseDirectory, _config);
        _pendingPlan = _updateService.BuildPlan(_manifest, localVersion);

        if (!_pendingPlan.NeedsUpdate)
        {
            _statusLabel.Text = $"Cliente atualizado ({_pendingPlan.TargetVersion}).";
            UpdateButtons(canPlay: true, canUpdate: false);
            return;
        }

        _statusLabel.Text = "Atualizacao disponivel.";
        // With auto-update on, the update runs immediately; otherwise only the Update button is
        // made clickable.
        if (_config.AutoUpdateOnStart)
        {
            await RunUpdateAsync();
        }
        else
        {
            UpdateButtons(canPlay: false, canUpdate: true);
        }
    }

    /// <summary>
    /// Disables both buttons while it runs; the finally block re-enables Play after success, or
    /// Update after a cancel or an error.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        UpdateButtons(canPlay: false, canUpdate: false);
        SetProgress(0);

        // Cancels any earlier update before creating a fresh source for this run.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        // Recomputes the plan when none is pending, as happens after a completed update.
        var plan = _pendingPlan ?? _updateService.BuildPlan(
            _manifest,
            _updateService.GetLocalVersion(AppContext.BaseDirectory, _config));

        if (!plan.NeedsUpdate)
        {
            _statusLabel.Text = $"Cliente atualizado ({plan.TargetVersion}).";
            UpdateButtons(canPlay: true, canUpdate: false);
            return;
        }

        _statusLabel.Text = plan.UseFullPackage
            ? "Baixando pacote completo..."
            : "Baixando atualizacoes...";

        // Created on the UI thread, so reports raised from the service's background continuations
        // run SetProgress on the UI thread.
        var progress = new Progress<double>(SetProgress);
        var updated = false;

        try
        {
            await _updateService.ApplyPlanAsync(AppContext.BaseDirectory, _config, plan, progress, _cts.Token);
            _statusLabel.Text = $"Atualizado para {plan.TargetVersion}.";
            // Cleared so that a later run reads the new version from disk instead of reusing this
            // plan.
            _pendingPlan = null;
            updated = true;
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "Atualizacao cancelada.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Erro ao atualizar: {ex.Message}";
        }
        finally
        {
            // Play appears only after success; otherwise the Update button is shown enabled so the
            // user can retry.
            UpdateButtons(canPlay: updated, canUpdate: !updated);
        }
    }

    /// <summary>
    /// Starts the game with its own folder as the working directory, then closes the launcher.
    /// </summary>
    private void LaunchGame()
    {
        var exePath = _updateService.GetGameExePath(AppContext.BaseDirectory, _config);
        if (!File.Exists(exePath))
        {
            _statusLabel.Text = "Cliente nao encontrado. Atualize primeiro.";
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory
        });

        Close();
    }

    private void UpdateButtons()
    {
        UpdateButtons(canPlay: true, canUpdate: true);
    }

    /// <summary>
    /// Update visibility follows !canPlay, so the two buttons swap places in the shared spot;
    /// canUpdate only decides whether the visible Update button is clickable and in color or in
    /// gray.
    /// </summary>
    private void UpdateButtons(bool canPlay, bool canUpdate)
    {
        _playButton.Visible = canPlay;
        _playButton.Enabled = canPlay;
        _updateButton.Visible = !canPlay;
        _updateButton.Enabled = canUpdate;

        SetUpdateImageEnabled(canUpdate);
    }

    /// <summary>
    /// Clamps the value to 0–100 and scales it to the track width; with the 640-pixel track, 50
    /// gives a 320-pixel fill and 130 gives 640.
    /// </summary>
    private void SetProgress(double percent)
    {
        var clamped = Math.Min(100, Math.Max(0, percent));
        var width = (int)(_progressTrack.Width * clamped / 100.0);
        _progressFill.Width = width;
    }

    /// <summary>
    /// The window takes the size of the background image, or 960x540 when the image file is
    /// missing.
    /// </summary>
    private void ApplyBackground()
    {
        var imagePath = Path.Combine(AppContext.BaseDirectory, "img", "background.png");
        if (File.Exists(imagePath))
        {
            var background = Image.FromFile(imagePath);
            BackgroundImage = background;
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = background.Size;
            return;
        }

        ClientSize = new Size(960, 540);
    }

    private void ConfigureImageButton(PictureBox button, string fileName)
    {
        button.BackColor = Color.Transparent;
        button.SizeMode = PictureBoxSizeMode.StretchImage;

        var imagePath = Path.Combine(AppContext.BaseDirectory, "img", fileName);
        if (File.Exists(imagePath))
        {
            var image = Image.FromFile(imagePath);
            // Only these two file names are remembered; the update image also gets a gray copy for
            // its disabled state.
            if (fileName.Equals("play.png", StringComparison.OrdinalIgnoreCase))
            {
                _playImage = image;
            }
            else if (fileName.Equals("update.png", StringComparison.OrdinalIgnoreCase))
            {
                _updateImage = image;
                _updateImageDisabled = CreateGrayscaleImage(image);
            }

            button.Image = image;
        }

        const int margin = 24;
        const int bottomOffset = 24;
        // Anchors the button 24 pixels from the right and bottom edges of the current client area.
        button.Left = ClientSize.Width - button.Width - margin;
        button.Top = ClientSize.Height - button.Height - bottomOffset;
    }

    private void ConfigureNavLink(LinkLabel link, string text, string url, int left)
    {
        link.Text = text;
        link.Left = left;
        link.Top = 12;
        link.AutoSize = true;
        link.LinkColor = Color.White;
        link.ActiveLinkColor = Color.White;
        link.VisitedLinkColor = Color.White;
        link.BackColor = Color.Transparent;
        link.LinkBehavior = LinkBehavior.HoverUnderline;
        link.Tag = url;
        // The handler reads Tag at click time, so later Tag changes take effect; blank targets are
        // ignored.
        link.Click += (_, _) =>
        {
            if (link.Tag is string target && !string.IsNullOrWhiteSpace(target))
            {
                OpenUrl(target);
            }
        };
    }

    private void ApplyLinksFromConfig()
    {
        _linkHome.Tag = _config.LinkHome;
        _linkSite.Tag = _config.LinkSite;
        _linkPatch.Tag = _config.LinkPatchNotes;
        _linkDiscord.Tag = _config.LinkDiscord;
    }

    /// <summary>
    /// Shell execution lets the system open the URL with its default handler; any failure only
    /// shows a status message.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            _statusLabel.Text = "Nao foi possivel abrir o link.";
        }
    }

    /// <summary>
    /// Does nothing when update.png was not loaded, and falls back to the color image if no gray
    /// copy exists.
    /// </summary>
    private void SetUpdateImageEnabled(bool enabled)
    {
        if (_updateImage is null)
        {
            return;
        }

        _updateButton.Image = enabled ? _updateImage : (_updateImageDisabled ?? _updateImage);
    }

    /// <summary>
    /// Each output color channel becomes 0.3 R + 0.59 G + 0.11 B, and alpha is kept. A pure red
    /// pixel (255, 0, 0) turns into a gray of about 76.5, while white stays white because the
    /// weights sum to 1.
    /// </summary>
    private static Image CreateGrayscaleImage(Image source)
    {
        var result = new Bitmap(source.Width, source.Height);
        using var graphics = Graphics.FromImage(result);

        var matrix = new ColorMatrix(new[]
        {
            new[] { 0.3f, 0.3f, 0.3f, 0f, 0f },
            new[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
            new[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { 0f, 0f, 0f, 0f, 1f }
        });

        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(matrix);
        graphics.DrawImage(
            source,
            new Rectangle(0, 0, source.Width, source.Height),
            0, 0, source.Width, source.Height,
            GraphicsUnit.Pixel,
            attributes);

        return result;
    }

}
