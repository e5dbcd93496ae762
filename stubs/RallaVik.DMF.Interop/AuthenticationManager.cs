// Stand-in for the DMF desktop host's interop assembly: sign-in is not rebuilt here, so the
// context and the HTTP client it hands out carry no credentials and never prompt.
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;

namespace RallaVik.DMF.Interop
{
    public static class AuthenticationManager
    {
        public static Task<ClientContext> GetAuthenticatedContextAsync(string webUrl)
        {
            return Task.FromResult(new ClientContext(webUrl));
        }

        public static Task<HttpClient> GetAuthenticatedHttpClientAsync(string hostUrl)
        {
            return Task.FromResult(new HttpClient());
        }
    }
}
