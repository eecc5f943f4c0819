/*
 * Sends an email and password login to the portal API as JSON and turns the reply into a
 * LoginResult holding the token and basic user fields. Every failure path ends in null: a
 * non-success status, a reply without a usable token, or any exception. Callers therefore only
 * need to test for null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;

namespace Agent
{
    public static class AuthService
    {
        private const string ApiBase = "https://www.gameportal.example/api";

        /// <summary>
        /// Shared by all login calls for the life of the process.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        public record LoginResult(string Token, int UserId, string Name, string Email);

        public static async Task<LoginResult?> LoginAsync(string email, string password, string deviceName)
        {
            try
            {
                // The serializer keeps the names email and password as written and sends the
                // device name under device_name.
                var payload = new
                {
                    email,
                    password,
                    device_name = deviceName
                };
                var json = JsonSerializer.Serialize(payload);
                var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/login")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                    return null;

                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = body.RootElement;
                // A reply without a token counts as a failed login even when the status code was
                // successful.
                if (!root.TryGetProperty("token", out var tokenEl))
                    return null;

                var token = tokenEl.GetString();
                if (string.IsNullOrEmpty(token))
                    return null;

                // User fields default to 0 and empty strings, so a reply with a token but no user
                // object still yields a result.
                var userId = 0;
                var name = "";
                var emailOut = "";
                if (root.TryGetProperty("user", out var userEl))
                {
                    // GetInt32 throws if id is not a JSON number, and the catch below turns that
                    // into null.
                    if (userEl.TryGetProperty("id", out var idEl))
                        userId = idEl.GetInt32();
                    if (userEl.TryGetProperty("name", out var nameEl))
                        name = nameEl.GetString() ?? "";
                    if (userEl.TryGetProperty("email", out var emailEl))
                        emailOut = emailEl.GetString() ?? "";
                }

                return new LoginResult(token, userId, name, emailOut);
            }
            catch (Exception ex)
            {
                // The caller shows one message for refused logins and failed requests; the log tells them apart.
                Serilog.Log.Warning(ex, "Login request failed");
                return null;
            }
        }
    }
}
