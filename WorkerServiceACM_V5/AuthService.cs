using System.Net.Http.Json;
using System.Text.Json;

namespace WorkerServiceACM_V5
{
    /// <summary>
    /// Signs in to the access-control API and hands back the bearer token that the jobs send.
    /// </summary>
    public class AuthService
    {
        private readonly string? _host;
        private readonly string? _user;
        private readonly string? _password;

        public AuthService(string? host, string? user, string? password)
        {
            _host = host;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Posts the credentials to /auth/login and returns data.token from the answer. A refused
        /// sign-in throws, as the jobs' own requests do.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsJsonAsync(
                    $"https://{_host}/auth/login", new { email = _user, password = _password });
                response.EnsureSuccessStatusCode();

                using var jsonDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                return jsonDoc.RootElement.GetProperty("data").GetProperty("token").GetString()!;
            }
        }
    }
}
