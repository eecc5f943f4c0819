/*
 * Custom-painted transparent button and label controls, plus a fixed-size, frameless,
 * always-on-top window that pairs a draggable title bar with a WebView2 browser. When the form is
 * first shown, the browser starts up with a per-user data folder. It then opens a welcome page,
 * or, if the window was given a token, posts that token to the site's auth route. The title bar's
 * buttons minimize, close, or toggle the topmost state, and dragging the bar or its caption moves
 * the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Serilog;

namespace Agent;

// ── TransparentButton ─────────────────────────────────────────────────────────
// Button with a transparent background that paints its own background image
// (aspect-fit and centered) and then its text on top, all inside OnPaint.
public class TransparentButton : Button
{
    public TransparentButton()
    {
        // UserPaint with AllPaintingInWmPaint puts all drawing in OnPaint, OptimizedDoubleBuffer
        // avoids flicker, and SupportsTransparentBackColor is what allows the transparent
        // BackColor set next.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.SupportsTransparentBackColor,
            true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Base OnPaint is never called, so the standard button face and border are not drawn; only the
    /// image and the text appear.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // ── Background image (inside OnPaint) ─────────────────────────────
        // Drawn as part of our own paint pass, before the text, scaled to fit
        // the control while keeping its aspect ratio.
        if (BackgroundImage != null)
        {
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Aspect-fit example: a 200x100 image (aspect 2) in a 40x40 control (aspect 1) takes
            // the first branch, so dw=40, dh=20, dx=0, dy=10, and the image is centred vertically.
            float imgAspect = (float)BackgroundImage.Width / BackgroundImage.Height;
            float ctrlAspect = (float)Width / Height;
            float dw, dh, dx, dy;
            if (imgAspect > ctrlAspect) { dw = Width; dh = Width / imgAspect; dx = 0; dy = (Height - dh) / 2f; }
            else { dh = Height; dw = Height * imgAspect; dy = 0; dx = (Width - dw) / 2f; }
            e.Graphics.DrawImage(BackgroundImage, dx, dy, dw, dh);
        }

        // ── Button text (always on top) ───────────────────────────────────
        if (!string.IsNullOrEmpty(Text))
        {
            // TextRenderer centres the text in the whole client area, and NoPrefix keeps an
            // ampersand from being shown as an access-key underline.
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                ClientRectangle,
                ForeColor,
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter    |
                TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Each pointer state change forces a repaint, so the custom OnPaint runs again rather than
    /// leaving a stale frame.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs mevent) { base.OnMouseDown(mevent); Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs mevent) { base.OnMouseUp(mevent); Invalidate(); }
}

// ── TransparentLabel ──────────────────────────────────────────────────────────
// Label with a transparent background that draws its own text in OnPaint.
public class TransparentLabel : Label
{
    public TransparentLabel()
    {
        // Uses the same style set as TransparentButton so that the transparent background and the
        // double-buffered custom paint both work.
        SetStyle(
            ControlStyles.UserPaint              |
            ControlStyles.ResizeRedraw           |
            ControlStyles.AllPaintingInWmPaint   |
            ControlStyles.OptimizedDoubleBuffer  |
            ControlStyles.SupportsTransparentBackColor,
            true);
        BackColor = Color.Transparent;
        // AutoSize is off so that Height stays as set, which the vertical centring in OnPaint
        // depends on.
        AutoSize  = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Draw label text if present, vertically centered
        if (!string.IsNullOrEmpty(Text))
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var brush = new System.Drawing.SolidBrush(ForeColor);
            var textSize = e.Graphics.MeasureString(Text, Font);
            float x = 0;
            // Text starts at the left edge and is centred vertically: with Height 30 and a
            // measured text height of 18, y = 6.
            float y = (Height - textSize.Height) / 2f;
            e.Graphics.DrawString(Text, Font, brush, x, y);
        }
    }
}

// ── LiveToolWindow ────────────────────────────────────────────────────────────
// Floating frameless window that hosts the LiveTool activity hub.
// Navigates to https://activity.belvirel.com — read-only embedded browser.
// Receives the agent access token after pairing and uses it to
// authenticate the WebView2 session on the first navigation.
public sealed class LiveToolWindow : Form
{
    private const string BaseUrl       = "https://activity.belvirel.com";
    private const string AuthPath      = "/auth/agent";
    /// <summary>
    /// Holds the token passed to the constructor; an empty or whitespace value selects the welcome
    /// page in NavigateAsync.
    /// </summary>
    private readonly string _token;

    private Button     _pinBtn;
    private WebView2   _webView;

    /// <summary>
    /// The icon load is wrapped in a catch-all, so a missing or unreadable resource leaves the
    /// default form icon and never stops construction.
    /// </summary>
    public LiveToolWindow(string token = "")
    {
        _token = token;

        // Apply TALLAREL icon to this Form window.
        try
        {
            using var iconStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Agent.assets.icon.ico");
            if (iconStream != null)
                this.Icon = new System.Drawing.Icon(iconStream);
        }
        catch { }

        BuildForm();
    }

    // ── Window setup ──────────────────────────────────────────────────────────

    private void BuildForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        // Equal Size, MinimumSize and MaximumSize pin the window at 470x883, and with no border
        // the user cannot resize it.
        Size            = new Size(470, 883);
        MinimumSize     = new Size(470, 883);
        MaximumSize     = new Size(470, 883);
        BackColor       = AgentPanel.CTitle;
        Text            = "LiveTool";
        TopMost         = true;
        StartPosition   = FormStartPosition.CenterScreen;

        Controls.Add(BuildTitleBar());
        Controls.Add(BuildWebView());
    }

    // ── Title bar ─────────────────────────────────────────────────────────────

    private Panel BuildTitleBar()
    {
        // Both the bar and the title label route left-button presses to Drag_MouseDown, so either
        // one can be used to move the window.
        var bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = AgentPanel.CTitle };
        bar.MouseDown += Drag_MouseDown;

        var title = new Label
        {
            Text      = "TALLAREL Activity",
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = AgentPanel.CAccent,
            Location  = new Point(12, 10),
            AutoSize  = true,
        };
        title.MouseDown += Drag_MouseDown;

        // The pin button starts in its "on" colours to match TopMost = true from BuildForm.
        _pinBtn    = MakeTitleBtn("📌");
        var minBtn = MakeTitleBtn("─");
        var closeBtn = MakeTitleBtn("✕");

        _pinBtn.ForeColor  = AgentPanel.CAccent;
        _pinBtn.BackColor  = Color.FromArgb(60, 50, 20);
        _pinBtn.Click     += TogglePin;

        minBtn.Click    += (_, _) => WindowState = FormWindowState.Minimized;
        closeBtn.Click  += (_, _) => Close();
        closeBtn.MouseEnter += (_, _) => closeBtn.BackColor = Color.FromArgb(196, 43, 28);
        closeBtn.MouseLeave += (_, _) => closeBtn.BackColor = Color.Transparent;
        minBtn.MouseEnter   += (_, _) => minBtn.BackColor   = AgentPanel.CBtnHov;
        minBtn.MouseLeave   += (_, _) => minBtn.BackColor   = Color.Transparent;
        _pinBtn.MouseEnter  += (_, _) => _pinBtn.BackColor  = AgentPanel.CBtnHov;
        // On leave, the pin button goes back to the colour that matches the current TopMost state,
        // the same choice TogglePin makes.
        _pinBtn.MouseLeave  += (_, _) => _pinBtn.BackColor  = TopMost ? Color.FromArgb(60, 50, 20) : Color.Transparent;

        // Buttons are placed relative to bar width so they always appear
        // at the correct position regardless of the bar's rendered size.
        void RepositionTitleBtns(object? _ = null, EventArgs? __ = null)
        {
            // Each button is 40 px wide. With the 470 px bar this puts close at x=430, minimize at
            // 390 and pin at 350, right to left.
            closeBtn.Location = new Point(bar.Width - 40, 0);
            minBtn.Location   = new Point(bar.Width - 80, 0);
            _pinBtn.Location  = new Point(bar.Width - 120, 0);
        }
        bar.Resize += RepositionTitleBtns;
        // Also runs on Load, because the bar's final width may not be known until the form has
        // loaded.
        Load        += RepositionTitleBtns;

        bar.Controls.AddRange(new Control[] { title, _pinBtn, minBtn, closeBtn });
        return bar;
    }

    // ── WebView2 ──────────────────────────────────────────────────────────────

    private WebView2 BuildWebView()
    {
        // Browser profile data lives in a folder under the user's roaming application-data
        // directory, not in a temporary default location.
        var userDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TALLARELAgent", "WebView2");

        _webView = new WebView2
        {
            Dock              = DockStyle.Fill,
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = userDataFolder },
        };

        // On success, the default right-click menus are turned off and developer tools stay on.
        // Either outcome is logged.
        _webView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled            = true;
                Log.Information("LiveToolWindow: WebView2 initialized");
            }
            else
            {
                Log.Warning(e.InitializationException, "LiveToolWindow: WebView2 initialization failed");
                _webView.Visible = false; // nothing to show; under Mono its WM_PAINT handler would repeat forever
            }
        };

        _webView.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess)
                Log.Warning("LiveToolWindow: navigation failed — WebErrorStatus={Status}", e.WebErrorStatus);
        };

        // Navigation starts when the form is first shown, not while it is being built in the
        // constructor.
        Shown += (_, _) => NavigateAsync();

        return _webView;
    }

    // ── Navigation ────────────────────────────────────────────────────────────
    // Without a token, opens the welcome page. With a token, navigates with a
    // POST request whose x-www-form-urlencoded body carries the token to the
    // auth route. On failure, falls back to the base URL.
    private async void NavigateAsync()
    {
        try
        {
            // Creates the browser core using CreationProperties, or returns at once if it already
            // exists. A failure here throws into the catch below.
            await _webView.EnsureCoreWebView2Async();

            if (string.IsNullOrWhiteSpace(_token))
            {
                _webView.CoreWebView2.Navigate("https://activity.belvirel.com/agent/welcome");
            }
            else
            {
                // The token is percent-encoded before it goes into the form body, so "a b" is sent
                // as "token=a%20b".
                byte[] postBody = Encoding.UTF8.GetBytes("token=" + Uri.EscapeDataString(_token));

                var req = _webView.CoreWebView2.Environment.CreateWebResourceRequest(
                    BaseUrl + AuthPath,
                    "POST",
                    new MemoryStream(postBody),
                    "Content-Type: application/x-www-form-urlencoded"
                );

                // Unlike a plain Navigate, this sends the token in the POST body, so it never
                // appears in the URL.
                _webView.CoreWebView2.NavigateWithWebResourceRequest(req);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "LiveToolWindow: auth navigation failed, falling back to normal URL");
            // If browser initialization itself failed, CoreWebView2 is null and the
            // null-conditional skips the fallback navigation.
            _webView.CoreWebView2?.Navigate(BaseUrl);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static Button MakeTitleBtn(string icon) => new()
    {
        Text      = icon,
        Size      = new Size(40, 40),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.Transparent,
        ForeColor = AgentPanel.CSub,
        Font      = new Font("Segoe UI Symbol", 11f),
        FlatAppearance = { BorderSize = 0 },
        Cursor    = Cursors.Hand,
        TabStop   = false,
    };

    private void TogglePin(object? sender, EventArgs e)
    {
        // TopMost is flipped first, so the colours below reflect the new state.
        TopMost            = !TopMost;
        _pinBtn.ForeColor  = TopMost ? AgentPanel.CAccent   : AgentPanel.CSub;
        _pinBtn.BackColor  = TopMost ? Color.FromArgb(60, 50, 20) : Color.Transparent;
    }

    private void Drag_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Releasing mouse capture and then sending a caption click hands the drag to Windows,
        // which moves the borderless form as if its title bar had been dragged.
        NativeInterop.ReleaseCapture();
        NativeInterop.SendMessage(Handle, NativeInterop.WM_NCLBUTTONDOWN, NativeInterop.HTCAPTION, 0);
    }

    protected override void Dispose(bool disposing)
    {
        // Explicitly disposes the browser control on a managed dispose before the base form
        // cleanup runs.
        if (disposing) _webView?.Dispose();
        base.Dispose(disposing);
    }
}
