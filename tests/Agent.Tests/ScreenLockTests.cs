using Xunit;

namespace Agent.Tests;

[Collection("AppData")]
public class ScreenLockTests
{
    [Fact]
    public void Lock_RefusesAWrongPasswordAndClosing_AndOpensWithTheRightOne()
    {
        ScreenLockManager.Toggle("1234");
        var locks = LockForms();
        // There is one lock form per screen.
        Assert.Equal(Screen.AllScreens.Length, locks.Length);
        var box = locks[0].Controls.OfType<TextBox>().Single();
        var unlock = (Button)locks[0].AcceptButton;

        box.Text = "0000";
        unlock.PerformClick();
        // A manual close while the password is still wrong must leave the form open.
        locks[0].Close();
        Assert.False(locks[0].IsDisposed);
        Assert.Contains(locks[0].Controls.OfType<Label>(), l => l.Text == "Contraseña incorrecta.");

        box.Text = "1234";
        unlock.PerformClick();
        Assert.All(locks, f => Assert.True(f.IsDisposed));
    }

    [Fact]
    public void Toggle_WhileLocked_RemovesTheLock()
    {
        ScreenLockManager.Toggle("1234");
        var locks = LockForms();
        // A second Toggle removes every lock form the first one made.
        ScreenLockManager.Toggle("1234");
        Assert.NotEmpty(locks);
        Assert.All(locks, f => Assert.True(f.IsDisposed));
    }

    /// <summary>
    /// Lock forms are found by their label text, not by type.
    /// </summary>
    private static Form[] LockForms() => Application.OpenForms.Cast<Form>()
        .Where(f => f.Controls.OfType<Label>().Any(l => l.Text == "Pantalla bloqueada")).ToArray();
}
