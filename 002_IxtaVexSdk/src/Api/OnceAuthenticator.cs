/*
 * Adds an Authorization header to RestSharp requests, fetching an OAuth client-credentials token
 * once and reusing it. The token request uses its own short-lived client with HTTP Basic auth
 * built from the client id and secret.
 */
using System.Text.Json.Serialization;
using NLog;
using RestSharp;
using RestSharp.Authenticators;

namespace IxtaVex.Sdk.Api;

public class OnceAuthenticator(string baseUrl, string clientId, string clientSecret) : AuthenticatorBase("") {
    private static Logger _log = LogManager.GetCurrentClassLogger();

    private readonly string _baseUrl      = baseUrl;
    private readonly string _clientId     = clientId;
    private readonly string _clientSecret = clientSecret;

    /// <summary>
    /// The base is built with an empty token, so the first call fetches one; later calls by this
    /// instance reuse the stored Token.
    /// </summary>
    protected override async ValueTask<Parameter> GetAuthenticationParameter(string accessToken) {
        _log.Info("GetAuthenticationParameter");
        Token = string.IsNullOrEmpty(Token) ? await GetToken() : Token;
        return new HeaderParameter(KnownHeaders.Authorization, Token, false);
    }

    /// <summary>
    /// Posts grant_type=client_credentials to oauth/token and returns "&lt;Type&gt; &lt;access
    /// token&gt;", ready for the Authorization header.
    /// </summary>
    private async Task<string> GetToken() {
        _log.Info("GetToken");
        var options = new RestClientOptions(_baseUrl) {
            Authenticator = new HttpBasicAuthenticator(_clientId, _clientSecret)
        };
        var client = new RestClient(options);
        try {
            RestRequest req = new RestRequest("oauth/token")
                .AddParameter("grant_type", "client_credentials");
            var res = await client.PostAsync<TokenResponse>(req);
            // Capitalises the first letter of the token type, so token_type "bearer" with
            // access_token "abc" becomes "Bearer abc".
            var tok = char.ToUpper(res.TokenType[0]) + res.TokenType[1..] + " " + res.AccessToken;
            _log.Debug("Token acquired");
            return tok;
        }
        finally {
            // The temporary client is disposed whether the request succeeds or throws.
            client.Dispose();
        }
    }

    private record TokenResponse {
        [JsonPropertyName("token_type")]
        public string TokenType { get; init; }

        [JsonPropertyName("access_token")]
        public string AccessToken { get; init; }
    }
}
