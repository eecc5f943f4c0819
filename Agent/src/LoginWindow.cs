using System;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed class LoginWindow : Form
{
    private readonly ILogger<LoginWindow> _logger;
    private Agent.ModernTextBox _emailBox = null!;
    private Agent.ModernTextBox _passwordBox = null!;
    private Button _loginBtn = null!;
    private Label _errorLabel = null!;
    private PictureBox? _bgImage;

    private const uint WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    [DllImport("Gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

    [DllImport("Gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    public LoginWindow(ILogger<LoginWindow> logger)
    {
        _logger = logger;
        // Order matters: LoadBackgroundImage runs last so the image is added after every other
        // control and can then be sent behind them.
        InitializeComponent();
        ApplyTheme();
        InitializeControls();
        LoadBackgroundImage();
    }

    private void InitializeComponent()
    {
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(1200, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        DoubleBuffered = true;
        TopMost = false;

        using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Agent.assets.icon.ico"))
        {
            if (stream != null)
            {
                Icon = new Icon(stream);
            }
        }

        ApplyRoundedCorners(20);

        MouseDown += (s, e) =>
        {
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        };
    }

    private void ApplyRoundedCorners(int cornerRadius)
    {
        var regionPtr = CreateRoundRectRgn(0, 0, Width, Height, cornerRadius, cornerRadius);
        SetWindowRgn(Handle, regionPtr, bRedraw: true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(26, 26, 46),
            Color.FromArgb(15, 52, 96),
            System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    private void InitializeControls()
    {
        _emailBox = new Agent.ModernTextBox
        {
            Size = new Size(270, 44),
            Location = new Point(60, 300),
            Font = new Font("Segoe UI", 11),
            Placeholder = "Email",
            TabIndex = 0
        };
        _emailBox.TextChanged += (s, e) => ValidateEmailFormat();
        Controls.Add(_emailBox);

        _passwordBox = new Agent.ModernTextBox
        {
            Size = new Size(226, 44),
            Location = new Point(60, 350),
            Font = new Font("Segoe UI", 11),
            IsPassword = true,
            Placeholder = "Password",
            TabIndex = 1
        };
        Controls.Add(_passwordBox);

        // The eye button is 44 wide at x 286 (60 + 226), so with the 226-wide password box the
        // pair spans 270, matching the email box.
        var eyeBtn = new Button
        {
            Text = "👁",
            Size = new Size(44, 44),
            Location = new Point(286, 350),
            BackColor = Color.FromArgb(45, 45, 70),
            ForeColor = Color.FromArgb(150, 150, 180),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        eyeBtn.FlatAppearance.BorderSize = 0;
        eyeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 60, 90);
        eyeBtn.Click += (_, _) =>
        {
            // Focusing the password box also clears its placeholder, and only then does IsPassword
            // take effect on the mask.
            _passwordBox.IsPassword = !_passwordBox.IsPassword;
            eyeBtn.Text = _passwordBox.IsPassword ? "👁" : "👁‍🗨";
            _passwordBox.Focus();
        };
        eyeBtn.MouseEnter += (s, e) =>
        {
            eyeBtn.BackColor = Color.FromArgb(60, 60, 90);
        };
        eyeBtn.MouseLeave += (s, e) =>
        {
            eyeBtn.BackColor = Color.FromArgb(45, 45, 70);
        };
        Controls.Add(eyeBtn);

        _errorLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(255, 100, 100),
            AutoSize = true,
            Location = new Point(60, 400),
            Visible = false
        };
        Controls.Add(_errorLabel);

        _loginBtn = new Button
        {
            Text = "Log in",
            Size = new Size(200, 40),
            Location = new Point(100, 440),
            BackColor = Color.FromArgb(80, 80, 80),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        };
        _loginBtn.FlatAppearance.BorderSize = 0;
        _loginBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(100, 100, 100);
        _loginBtn.Click += OnLoginClick;
        Load += (s, e) =>
        {
            var loginRgn = CreateRoundRectRgn(0, 0, _loginBtn.Width, _loginBtn.Height, 12, 12);
            _loginBtn.Region = Region.FromHrgn(loginRgn);
            DeleteObject(loginRgn);  // FromHrgn took a copy

            _emailBox.BringToFront();
            _passwordBox.BringToFront();
            // Focus goes to the button rather than a text box, because focusing a ModernTextBox
            // clears its placeholder.
            _loginBtn.Focus();
        };
        Controls.Add(_loginBtn);
        
        var registerBtn = new Button
        {
            Text = "REGISTER",
            Size = new Size(150, 36),
            Location = new Point(120, 630),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(201, 162, 39),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        registerBtn.FlatAppearance.BorderSize = 0;
        registerBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 30, 50);
        // UseShellExecute must be true for a URL to open in the default browser on .NET.
        registerBtn.Click += (_, _) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo { FileName = "https://www.game-portal.example/register", UseShellExecute = true });
        registerBtn.MouseEnter += (s, e) =>
        {
            registerBtn.ForeColor = Color.FromArgb(220, 180, 60);
        };
        registerBtn.MouseLeave += (s, e) =>
        {
            registerBtn.ForeColor = Color.FromArgb(201, 162, 39);
        };
        Load += (s, e) =>
        {
            var registerRgn = CreateRoundRectRgn(0, 0, registerBtn.Width, registerBtn.Height, 8, 8);
            registerBtn.Region = Region.FromHrgn(registerRgn);
            DeleteObject(registerRgn);  // FromHrgn took a copy
        };
        Controls.Add(registerBtn);

        var minimizeBtn = new Button
        {
            Text = "−",
            Font = new Font("Arial", 16, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Size = new Size(40, 40),
            Location = new Point(1110, 10),
            TabStop = false
        };
        minimizeBtn.FlatAppearance.BorderSize = 0;
        minimizeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 60, 60);
        // The close button spans 1150–1190, leaving 10 px to the 1200-wide window edge.
        minimizeBtn.Click += (s, e) => WindowState = FormWindowState.Minimized;
        minimizeBtn.MouseEnter += (s, e) => minimizeBtn.BackColor = Color.FromArgb(60, 60, 60);
        minimizeBtn.MouseLeave += (s, e) => minimizeBtn.BackColor = Color.Transparent;
        Controls.Add(minimizeBtn);
        minimizeBtn.BringToFront();

        var closeBtn = new Button
        {
            Text = "✕",
            Font = new Font("Arial", 14, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Size = new Size(40, 40),
            Location = new Point(1150, 10),
            TabStop = false
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        closeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 50, 50);
        // Kill ends the process at once, so FormClosing handlers and the dialog result never run.
        closeBtn.Click += (s, e) => System.Diagnostics.Process.GetCurrentProcess().Kill();
        closeBtn.MouseEnter += (s, e) => closeBtn.BackColor = Color.FromArgb(200, 50, 50);
        closeBtn.MouseLeave += (s, e) => closeBtn.BackColor = Color.Transparent;
        Controls.Add(closeBtn);
        closeBtn.BringToFront();
    }

    private void LoadBackgroundImage()
    {
        Task.Run(async () =>
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                var imageBytes = await client.GetByteArrayAsync("https://www.game-portal.example/assets/images/launcher/login-form.jpg");
                
                // Not disposed: GDI+ reads the image from its stream for the bitmap's lifetime.
                var ms = new System.IO.MemoryStream(imageBytes);
                var bitmap = new Bitmap(ms);
                
                // The download runs off the UI thread, so the PictureBox is built and added back
                // on the UI thread through BeginInvoke.
                BeginInvoke(new Action(() =>
                {
                    _bgImage = new PictureBox
                    {
                        Image = bitmap,
                        SizeMode = PictureBoxSizeMode.StretchImage,
                        Dock = DockStyle.Fill,
                        BackColor = Color.Black
                    };
                    // The picture covers the form, so the form's own MouseDown never fires there.
                    // The drag handler has to be attached here too.
                    _bgImage.MouseDown += (s, e) =>
                    {
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
                    };
                    Controls.Add(_bgImage);
                    // Moving the image to the last child index puts it at the bottom of the
                    // z-order. The controls added earlier stay drawn above a picture that fills
                    // the whole client area.
                    Controls.SetChildIndex(_bgImage, Controls.Count - 1);
                }));
            }
            catch (Exception ex)
            {
                // On failure nothing is added, and the gradient from OnPaintBackground stays
                // visible.
                _logger.LogWarning(ex, "Failed to load background image, using solid color");
            }
        });
    }

    private void OnLoginClick(object? sender, EventArgs e)
    {
        // GetActualText returns "" while the placeholder shows, so placeholder text never counts
        // as input. Only the e-mail is trimmed, so spaces in a password are kept.
        var email = _emailBox.GetActualText().Trim();
        var password = _passwordBox.GetActualText();

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Complete all fields.");
            return;
        }

        var emailPattern = @"^[^\s@]+@[^\s@]+\.[^\s@]+$";
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, emailPattern))
        {
            ShowError("Enter a valid EMAIL (no game account)");
            return;
        }

        // Disabling the button blocks a second concurrent login while the request runs.
        _loginBtn.Enabled = false;
        _loginBtn.Text = "Checking credentials...";
        _errorLabel.Visible = false;

        Task.Run(async () =>
        {
            var result = await AuthService.LoginAsync(email, password, "TALLARELLauncher");

            BeginInvoke(new Action(() =>
            {
                // The button is restored before the result is checked, so both the failure and
                // success paths leave it usable.
                _loginBtn.Enabled = true;
                _loginBtn.Text = "Log in";

                // A null result is the only failure signal handled here. It covers both rejected
                // credentials and no connection.
                if (result == null)
                {
                    ShowError("Invalid credentials or no connection.");
                    return;
                }

                // The token is saved before the dialog closes with OK, so a caller seeing OK can
                // rely on it being stored.
                SecureStorage.SaveToken(result.Token);
                _logger.LogInformation("User logged in successfully");
                DialogResult = DialogResult.OK;
                Close();
            }));
        });
    }

    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
    }

    private void ValidateEmailFormat()
    {
        var email = _emailBox.GetActualText().Trim();
        if (string.IsNullOrEmpty(email))
        {
            _errorLabel.Visible = false;
            _emailBox.SetBorderColor(Color.FromArgb(100, 100, 100));
            return;
        }
        
        var emailPattern = @"^[^\s@]+@[^\s@]+\.[^\s@]+$";
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, emailPattern))
        {
            _errorLabel.Text = "Enter a valid EMAIL (no game account)";
            _errorLabel.Visible = true;
            _emailBox.SetBorderColor(Color.FromArgb(220, 80, 80));
        }
        else
        {
            _errorLabel.Visible = false;
            _emailBox.SetBorderColor(Color.FromArgb(100, 100, 100));
        }
    }

    private void ApplyTheme()
    {
        BackColor = Color.Black;
        ForeColor = Color.White;
    }
}

public class ModernTextBox : Control
{
    private TextBox _textBox = null!;
    private bool _isPassword = false;
    private string _placeholder = string.Empty;
    private Color _borderColor = Color.FromArgb(100, 100, 100);
    /// <summary>
    /// The placeholder is the inner box's real Text, so this flag tells it apart from input.
    /// Nothing shown sets it back to true after the first focus.
    /// </summary>
    private bool _showingPlaceholder = true;

    public string Placeholder
    {
        get => _placeholder;
        set
        {
            _placeholder = value;
            if (_textBox != null && _showingPlaceholder)
            {
                _textBox.Text = _placeholder;
            }
        }
    }

    public bool IsPassword
    {
        get => _isPassword;
        set
        {
            _isPassword = value;
            // The mask is withheld while the placeholder shows so the hint stays readable;
            // GotFocus applies it later.
            if (!_showingPlaceholder)
            {
                _textBox.PasswordChar = value ? '●' : '\0';
            }
        }
    }

    /// <summary>
    /// This hides Control.Text and returns the raw inner text, placeholder included. Use
    /// GetActualText for user input.
    /// </summary>
    public new string Text
    {
        get => _textBox?.Text ?? "";
        set
        {
            if (_textBox != null)
                _textBox.Text = value;
        }
    }

    public string GetActualText()
    {
        return _showingPlaceholder ? "" : _textBox.Text;
    }

    /// <summary>
    /// This hides Control.Font so the font also reaches the inner TextBox.
    /// </summary>
    public new Font Font
    {
        get => base.Font;
        set
        {
            base.Font = value;
            if (_textBox != null)
                _textBox.Font = value;
        }
    }

    public void SetBorderColor(Color color)
    {
        _borderColor = color;
        Invalidate();
    }

    public ModernTextBox()
    {
        // The style has to be enabled before BackColor is set to Transparent, or WinForms rejects
        // the transparent color.
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new System.Drawing.Size(500, 44);

        _textBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.FromArgb(150, 150, 150),
            Font = new System.Drawing.Font("Segoe UI", 11),
            Padding = new Padding(0),
            Location = new System.Drawing.Point(10, 10),
            Size = new System.Drawing.Size(Width - 20, Height - 16),
            TextAlign = HorizontalAlignment.Left,
            Multiline = false
        };

        _textBox.GotFocus += (_, _) =>
        {
            // The placeholder is cleared only on the first focus while it still shows.
            if (_showingPlaceholder && _textBox.Text == _placeholder)
            {
                _showingPlaceholder = false;
                _textBox.ForeColor = System.Drawing.Color.White;
                _textBox.Text = "";
                if (_isPassword)
                    _textBox.PasswordChar = '●';
            }
        };
        // Typing is re-raised as this control's TextChanged, which is what drives LoginWindow's
        // live e-mail check.
        _textBox.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);

        Controls.Add(_textBox);
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        // An empty placeholder leaves the inner box blank.
        if (_showingPlaceholder && !string.IsNullOrEmpty(_placeholder))
        {
            _textBox.Text = _placeholder;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Fondo del control completo
        using (var bgBrush = new SolidBrush(Color.FromArgb(60, 60, 60)))
        {
            e.Graphics.FillRectangle(bgBrush, 0, 0, Width, Height);
        }
        
        // Borde del rectángulo
        using (var pen = new Pen(_borderColor, 1.5f))
        {
            // Width-1 and Height-1 keep the right and bottom border lines inside the control.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            e.Graphics.DrawRectangle(pen, rect);
        }
        
        base.OnPaint(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_textBox != null)
        {
            _textBox.Location = new System.Drawing.Point(10, 12);
            // For the 270x44 e-mail box the inner box becomes 250x28 at (10,12).
            _textBox.Size = new System.Drawing.Size(Width - 20, Height - 16);
        }
    }

    /// <summary>
    /// This hides Control.Focus and sends focus to the inner TextBox, which triggers the
    /// placeholder clear.
    /// </summary>
    public void Focus()
    {
        _textBox?.Focus();
    }
}
