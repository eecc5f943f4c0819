namespace Agent;

/// <summary>
/// Locks the computer's screens with a full-screen topmost form on each one. The lock ends when
/// the password is typed on any of them, or when Toggle is called again.
/// </summary>
public static class ScreenLockManager
{
    private static readonly List<Form> _lockForms = new();
    private static bool _unlocking;

    public static void Toggle(string password)
    {
        if (_lockForms.Count > 0)
        {
            Unlock();
            return;
        }
        foreach (var screen in Screen.AllScreens)
            _lockForms.Add(CreateLockForm(screen.Bounds, password));
        foreach (var form in _lockForms)
            form.Show();
    }

    private static void Unlock()
    {
        _unlocking = true;
        foreach (var form in _lockForms)
            form.Close();
        _lockForms.Clear();
        _unlocking = false;
    }

    private static Form CreateLockForm(Rectangle bounds, string password)
    {
        var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = bounds,
            TopMost = true,
            ShowInTaskbar = false,
            BackColor = Color.FromArgb(20, 20, 38),
        };
        int left = bounds.Width / 2 - 150, top = bounds.Height / 2 - 90;

        var title = new Label
        {
            Text = "Pantalla bloqueada", Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter, Size = new Size(300, 50), Location = new Point(left, top),
        };
        var passwordBox = new TextBox
        {
            PasswordChar = '●', Font = new Font("Segoe UI", 12f), Size = new Size(300, 32), Location = new Point(left, top + 70),
        };
        var errorLabel = new Label
        {
            ForeColor = Color.FromArgb(220, 80, 80), Font = new Font("Segoe UI", 9f),
            Size = new Size(300, 20), Location = new Point(left, top + 110),
        };
        var unlockBtn = new Button
        {
            Text = "Desbloquear", Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White,
            Size = new Size(300, 38), Location = new Point(left, top + 136),
        };
        unlockBtn.FlatAppearance.BorderSize = 0;
        unlockBtn.Click += (_, _) =>
        {
            if (passwordBox.Text == password)
            {
                Unlock();
                return;
            }
            passwordBox.Clear();
            passwordBox.Focus(); // Mono leaves the focus on the button after Enter; the retry is typed here.
            errorLabel.Text = "Contraseña incorrecta.";
        };

        form.Controls.AddRange(new Control[] { title, passwordBox, errorLabel, unlockBtn });
        form.AcceptButton = unlockBtn;
        form.Shown += (_, _) => passwordBox.Focus();
        // Alt+F4 and other closes by the user are refused while locked; Windows shutting down
        // still closes it.
        form.FormClosing += (_, e) => e.Cancel = !_unlocking && e.CloseReason == CloseReason.UserClosing;
        return form;
    }
}
