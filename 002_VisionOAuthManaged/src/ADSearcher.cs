namespace VisionOAuthManaged
{
    using Newtonsoft.Json;
    using System.Net.Http;
    using System.Net.Http.Headers;

    public class ADSearcher
    {
        /// <summary>
        /// Microsoft Graph profile endpoint for the signed-in user, pinned to API version 1.6.
        /// </summary>
        static readonly string GraphRequestMyProfile = "https://graph.windows.net/me?api-version=1.6";

    }
}
