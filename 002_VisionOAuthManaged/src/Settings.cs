/*
 * Holds the fixed authority, redirect URI and Graph resource ID that every token request passes to
 * ADAL.
 */
namespace VisionOAuthManaged
{
    class Settings
    {
        public static readonly string Authority = "https://login.microsoftonline.com/common";
        public static readonly string RedirectUri = "chrome://about";
        public static readonly string GraphResourceId = "https://graph.windows.net/";
    }
}
