using System.IO;
using Xunit;

namespace Agent.Tests;

// Tests sharing the user's TALLARELAgent folder (each puts back what it found), or the focus on the
// one X display, are in the AppData collection, so they never run at once.
[Collection("AppData")]
public class SecureStorageTests
{
    [Fact]
    public void Token_IsStoredEncrypted_ReadBack_AndCleared()
    {
        var saved = SecureStorage.LoadToken();
        try
        {
            SecureStorage.SaveToken("tok-round-trip");
            Assert.True(SecureStorage.TryGetToken(out var token));
            Assert.Equal("tok-round-trip", token);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALLARELAgent");
            Assert.DoesNotContain(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains("tok-round-trip"));

            SecureStorage.ClearToken();
            Assert.False(SecureStorage.TryGetToken(out _));
        }
        finally
        {
            if (saved != null)
                SecureStorage.SaveToken(saved);
        }
    }
}
