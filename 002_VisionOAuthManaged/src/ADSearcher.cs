/*
 * Fetches the signed-in user's profile from the Graph endpoint with a bearer token and returns its
 * immutableId. It blocks on the async HTTP calls, and any failure along the way is logged and
 * becomes null.
 */
namespace VisionOAuthManaged
{
    using Newtonsoft.Json;
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;

    public class ADSearcher
    {
        static readonly string GraphRequestMyProfile = "https://graph.windows.net/me?api-version=1.6";

        /// <summary>
        /// Reads the signed-in user's immutableId from the profile. A failure is logged and
        /// returns null.
        /// </summary>
        public static string GetUserImmutableId(string accessToken)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // Blocking on Result makes the call synchronous, and its errors arrive as
                    // AggregateException, which the general catch below also handles.
                    var response = client.GetAsync(GraphRequestMyProfile).Result;
                    // A non-success status throws here and so ends in the null return.
                    response.EnsureSuccessStatusCode();
                    var profile = JsonConvert.DeserializeAnonymousType(response.Content.ReadAsStringAsync().Result, new { immutableId = "" });
                    return profile.immutableId;
                }
            }
            catch (Exception e)
            {
                VisionLoggerManaged.Logger.LogException(e);
            }
            return null;
        }
    }
}
