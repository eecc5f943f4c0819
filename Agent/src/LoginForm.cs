using System.Reflection;

namespace Agent;

/// <summary>
/// Sign-in dialog. Both text boxes use their own text as a placeholder, tracked by the two flags
/// below.
/// </summary>
public sealed class LoginForm : Form
{
    static readonly Color CBg = Color.FromArgb(20, 20, 38);
    static readonly Color CPanel = Color.FromArgb(32, 32, 55);
    static readonly Color CSub = Color.FromArgb(150, 150, 180);
    static readonly Color CText = Color.White;
    static readonly Color CBlue = Color.FromArgb(21, 101, 192);
    static readonly Color CError = Color.FromArgb(220, 80, 80);
static readonly Color CPlaceholder = Color.FromArgb(100, 100, 130);

    private readonly TextBox _emailBox;
    private readonly TextBox _passwordBox;
    private readonly Button _loginBtn;
    private readonly Label _errorLabel;
    private readonly AgentService _agentService;
    /// <summary>
    /// These start true because the boxes are built holding "Email" and "Password" as placeholder
    /// text.
    /// </summary>
    private bool _emailShowingPlaceholder = true;
    private bool _passwordShowingPlaceholder = true;

    public LoginForm(AgentService agentService)
    {
        _agentService = agentService;
        Text = "TALLAREL Agent — Login";
        Size = new Size(380, 420);
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = CBg;

        try
        {
            using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Agent.assets.icon.ico");
            if (iconStream != null)
                Icon = new Icon(iconStream);
        }
        catch { }

        // Bottom-right corner above tray
        var wa = Screen.PrimaryScreen?.WorkingArea ?? Screen.AllScreens[0].WorkingArea;
        // Sits 370 px left of the right edge and 10 px above the working-area bottom. With a right
        // edge of 1920: 1920 − 380 − 370 = 1170.
        Location = new Point(wa.Right - Width - 370, wa.Bottom - Height - 10);

        const int m = 32; // left/right margin
        int w = ClientSize.Width - m * 2;

        PictureBox? logoPic = null;
        try
        {
            // Not disposed: GDI+ reads the image from its stream for the bitmap's lifetime.
            var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Agent.assets.logo.png");
            if (logoStream != null)
            {
                var img = new Bitmap(logoStream);
                int logoH = 80;
                // Keeps the aspect ratio at 80 px high. For example, a 200×100 image becomes 160
                // px wide.
                int logoW = (int)((double)img.Width / img.Height * logoH);
                logoPic = new PictureBox
                {
                    Image = img,
                    Size = new Size(logoW, logoH),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                };
            }
        }
        catch { /* logo optional */ }

        // This is the logo's top (24) plus its height (80) plus a 12 px gap. It must match logoH
        // and the Y used in Load.
        int top = logoPic != null ? 24 + 80 + 12 : 40;
        var eLbl = new Label { Text = "Email", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = CSub, AutoSize = true, Location = new Point(m, top) };
_emailBox = new TextBox
{
    Size = new Size(w, 32), Location = new Point(m, top + 20), 
    BackColor = CPanel, ForeColor = CPlaceholder, BorderStyle = BorderStyle.FixedSingle, 
    Font = new Font("Segoe UI", 11f), Text = "Email"
};
_emailBox.TextChanged += OnEmailChanged;
_emailBox.GotFocus += OnEmailGotFocus;
_emailBox.LostFocus += OnEmailLostFocus;


int passwordTop = top + 76;
var pLbl = new Label { Text = "Contraseña", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = CSub, AutoSize = true, Location = new Point(m, passwordTop) };

// Width w − 38 leaves room for the 34 px eye button plus a 4 px gap.
_passwordBox = new TextBox
{
    Size = new Size(w - 38, 32), Location = new Point(m, passwordTop + 20),
    BackColor = CPanel, ForeColor = CPlaceholder, BorderStyle = BorderStyle.FixedSingle,
    Font = new Font("Segoe UI", 11f), Text = "Password"
};
_passwordBox.GotFocus += OnPasswordGotFocus;
_passwordBox.LostFocus += OnPasswordLostFocus;

// Eye toggle button
var eyeBtn = new Button
{
    Text = "👁", Size = new Size(34, 32),
    Location = new Point(m + w - 34, passwordTop + 20),
    BackColor = CPanel, ForeColor = CSub,
    FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
    TabStop = false
};
eyeBtn.FlatAppearance.BorderSize = 0;
eyeBtn.Click += (_, _) =>
{
    _passwordBox.PasswordChar = _passwordBox.PasswordChar == '\0' ? '●' : '\0';
    // Clicking the button takes focus from the box, which may briefly restore the placeholder if
    // the box is empty. Refocusing clears it again.
    _passwordBox.Focus();
};

_errorLabel = new Label { Text = "", Font = new Font("Segoe UI", 8.5f), ForeColor = CError, AutoSize = true, Location = new Point(m, passwordTop + 60), Visible = false };

        int btnTop = passwordTop + 80;
        _loginBtn = new Button
        {
            Text = "Iniciar Sesión", Size = new Size(w, 38), Location = new Point(m, btnTop),
            BackColor = CBlue, ForeColor = CText, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        _loginBtn.FlatAppearance.BorderSize = 0;
        _loginBtn.Click += OnLogin;

        var registerLink = new LinkLabel
        {
            Text = "¿Sin cuenta? gameportal.example",
            Font = new Font("Segoe UI", 8f), ForeColor = CSub,
            LinkColor = Color.FromArgb(201, 162, 39),
            ActiveLinkColor = Color.FromArgb(201, 162, 39),
            AutoSize = true
        };
        registerLink.LinkClicked += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://www.gameportal.example", UseShellExecute = true
        });

        Load += (_, _) =>
        {
            if (logoPic != null)
                logoPic.Location = new Point((ClientSize.Width - logoPic.Width) / 2, 24);
            registerLink.Location = new Point((ClientSize.Width - registerLink.Width) / 2, btnTop + 50);
            // Focus goes to the button so that neither box starts focused and both placeholders
            // stay visible.
            _loginBtn.Focus();
        };

        var controls = new List<Control> { eLbl, _emailBox, pLbl, _passwordBox, eyeBtn, _errorLabel, _loginBtn, registerLink };
        if (logoPic != null) controls.Insert(0, logoPic);
        Controls.AddRange(controls.ToArray());
        // Enter anywhere in the form triggers OnLogin.
        AcceptButton = _loginBtn;
    }

    private void OnLogin(object? sender, EventArgs e)
    {
        // Checked before reading the text, since a box showing its placeholder holds the literal
        // hint, which would otherwise be sent as a credential.
        if (_emailShowingPlaceholder || _passwordShowingPlaceholder)
        {
            ShowError("Ingresa tu email y contraseña.");
            return;
        }
        var email = _emailBox.Text.Trim();
        var password = _passwordBox.Text;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Ingresa tu email y contraseña.");
            return;
        }

        _loginBtn.Enabled = false;
        _loginBtn.Text = "Iniciando sesión...";
        _errorLabel.Visible = false;

        // The login runs off the UI thread. BeginInvoke brings the result back to it, because
        // controls may only be touched there.
        _ = Task.Run(async () =>
        {
            var result = await AuthService.LoginAsync(email, password, "TALLARELAgent");
            BeginInvoke(() =>
            {
                // The button is re-enabled before the result check, so a failed attempt leaves the
                // form usable.
                _loginBtn.Enabled = true;
                _loginBtn.Text = "Iniciar Sesión";
                if (result == null)
                {
                    ShowError("Credenciales incorrectas o sin conexión.");
                    return;
                }
                SecureStorage.SaveToken(result.Token);
                _agentService.ForceReconnect();
                DialogResult = DialogResult.OK;
                Close();
            });
        });
    }

    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
    }


private static bool IsValidEmail(string email)
{
    if (string.IsNullOrEmpty(email)) return false;
    try
    {
        var addr = new System.Net.Mail.MailAddress(email);
        // MailAddress also accepts forms with a display name. Requiring the parsed address to
        // equal the input rejects anything beyond a bare address.
        return addr.Address == email;
    }
    catch { return false; }
}

private void OnEmailChanged(object? sender, EventArgs e)
{
    var text = _emailBox.Text.Trim();
    // The placeholder is assigned in code and also raises TextChanged, as does clearing it.
    // Neither case is validated. A typed "Email" is treated the same way.
    if (text == "Email" || string.IsNullOrEmpty(text))
    {
        _emailBox.BackColor = CPanel;
        _errorLabel.Visible = false;
        return;
    }
    if (!IsValidEmail(text))
    {
        _emailBox.BackColor = System.Drawing.Color.FromArgb(80, 35, 35);
        // This label is shared with login errors, so typing in the email box also hides a previous
        // login error.
        _errorLabel.Text = "Enter a valid EMAIL (no game account)";
        _errorLabel.Visible = true;
        return;
    }
    _emailBox.BackColor = CPanel;
    _errorLabel.Visible = false;
}

private void OnEmailGotFocus(object? sender, EventArgs e)
{
    if (_emailShowingPlaceholder && _emailBox.Text == "Email")
    {
        _emailShowingPlaceholder = false;
        _emailBox.ForeColor = CText;
        _emailBox.Text = "";
        _emailBox.BackColor = CPanel;
    }
}

private void OnEmailLostFocus(object? sender, EventArgs e)
{
    if (string.IsNullOrEmpty(_emailBox.Text))
    {
        _emailShowingPlaceholder = true;
        _emailBox.ForeColor = CPlaceholder;
        _emailBox.Text = "Email";
        _emailBox.BackColor = CPanel;
        _errorLabel.Visible = false;
    }
}

private void OnPasswordGotFocus(object? sender, EventArgs e)
{
    if (_passwordShowingPlaceholder)
    {
        _passwordShowingPlaceholder = false;
        _passwordBox.Text = "";
        _passwordBox.ForeColor = CText;
        // Masking starts only once the placeholder is cleared. Losing focus while empty restores
        // the hint and sets '\0' so the hint is readable.
        _passwordBox.PasswordChar = '●';
    }
}

private void OnPasswordLostFocus(object? sender, EventArgs e)
{
    if (string.IsNullOrEmpty(_passwordBox.Text))
    {
        _passwordShowingPlaceholder = true;
        _passwordBox.Text = "Password";
        _passwordBox.ForeColor = CPlaceholder;
        _passwordBox.PasswordChar = '\0';
    }
}
}
