/*
 * Wraps one HttpClient pointed at the UserData API path under the configured base URL and offers
 * three GET calls, each taking a bearer token. Every call puts the token on the client's default
 * headers, requests a relative path, and returns the raw response body as a string. Any exception,
 * including a non-success status, is caught and turned into an error message string, so callers
 * receive text either way.
 */
using Microsoft.Extensions.Configuration;
using RevitPlugin_Solvivo_rest.UI.ViewModels;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace RevitPlugin_Solvivo_rest.UI.Services
{
    public class ApiService
    {
        private readonly HttpClient _client;
        private readonly IConfiguration _configuration;

        public ApiService(IConfiguration configuration)
        {
            _configuration = configuration;
            // The trailing slash matters. Relative paths such as "profile" resolve under
            // /api/UserData/, and without the slash the last segment would be replaced.
            _client = new HttpClient
            {
                BaseAddress = new Uri(_configuration["ApiSettings:BaseUrl"] + "/api/UserData/")
            };
        }

        // Method to set the Authorization header
        private void SetAuthorizationHeader(string token)
        {
            // The header is shared by every later request on this client, so each call replaces
            // the token set by the previous one.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // Method for profile overview
        public async Task<string> GetProfileOverviewAsync(string token)
        {
            try
            {
                SetAuthorizationHeader(token);
                HttpResponseMessage response = await _client.GetAsync("profile");
                // A non-2xx status throws here and is caught below, so the method returns error
                // text instead of the body.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return "Error fetching profile: " + ex.Message;
            }
        }

        // Method for token history
        public async Task<string> GetTokenHistoryAsync(string token)
        {
            try
            {
                SetAuthorizationHeader(token);
                HttpResponseMessage response = await _client.GetAsync("history");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return "Error fetching token history: " + ex.Message;
            }
        }

        // Method for tokens available
        public async Task<string> GetTokensAvailableAsync(string token)
        {
            try
            {
                SetAuthorizationHeader(token);
                // Calls the same profile endpoint as GetProfileOverviewAsync.
                // TokensAvailableViewModel reads the count out of that JSON.
                HttpResponseMessage response = await _client.GetAsync("profile");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return "Error fetching tokens available: " + ex.Message;
            }
        }

    }
}
