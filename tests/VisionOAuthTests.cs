/*
 * Runs VisionOAuth end to end. A user is signed in with ADAL's password grant into a FileCache in
 * a fresh folder, then VisionOAuth is read back from that folder. The tests check the returned
 * AuthResult, what the cache file holds on disk, sign-out, the one-time ClientId setter and the
 * handling of a corrupt cache file.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Text;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using VisionOAuthManaged;
    using Xunit;

    /// <summary>
    /// Runs against the sign-in stand-in that stubs/run.sh starts, with users of
    /// stubs/SignInStandIn/users.json.
    /// </summary>
    public class VisionOAuthTests
    {
        const string ClientIdOfTests = "5e0b3c1a-8f27-4d6e-9a41-c2d7b8e6f903";

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one. Every test
        /// assigns the same id because ClientIdKeepsItsFirstValue expects later assignments to be
        /// ignored; this way any test may run first.
        /// </summary>
        public VisionOAuthTests()
        {
            VisionOAuth.ClientId = ClientIdOfTests;
        }

        static string NewFolder()
        {
            // A unique folder that is not yet created, so no two tests share a cache; nothing
            // deletes it afterwards.
            return Path.Combine(Path.GetTempPath(), "VisionOAuthTests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Signs the user in as the interactive dialog would, into a FileCache on the folder.
        /// </summary>
        static void SignIn(string folder, string user, string password)
        {
            var context = new AuthenticationContext(Settings.Authority, new FileCache(folder));
            // Wait blocks until the grant finishes and throws an AggregateException if the sign-in
            // service refuses it.
            context.AcquireTokenAsync(Settings.GraphResourceId, VisionOAuth.ClientId, new UserPasswordCredential(user, password)).Wait();
        }

        [Theory]
        [InlineData("ada@vision.example", "Analytical-Engine-1843", "Ada Lovelace", "QWRhTG92ZWxhY2UxODE1")]
        [InlineData("grace@vision.example", "Compiler-A0-1952", "Grace ", "R3JhY2VIb3BwZXIxOTA2")]
        public void AuthenticateAfterSignInReturnsTheUser(string user, string password, string displayName, string immutableId)
        {
            var folder = NewFolder();
            SignIn(folder, user, password);

            var result = new VisionOAuth(folder).Authenticate();

            Assert.Equal(OAuthResultStatus.eSuccess, result.OAuthStatus);
            Assert.False(string.IsNullOrEmpty(result.AccessToken));
            Assert.False(string.IsNullOrEmpty(result.RefreshToken));
            Assert.True(result.ExpiresOn > DateTimeOffset.UtcNow);
            Assert.Equal(user, result.Email);
            Assert.Equal(displayName, result.DisplayName);
            // Graph answers the immutable id only for an access token that it accepts.
            Assert.Equal(immutableId, result.UserId);
            var cacheFile = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "TokenCache.dat")));
            // The cache file is read as UTF-8 text, and the refresh token must not appear in it in
            // plain form.
            Assert.DoesNotContain(result.RefreshToken, cacheFile);
        }

        [Fact]
        public void AuthenticateWithoutSignInReturnsUnknown()
        {
            // The folder was never created and no one signed in, so Authenticate must report
            // eUnknown with no token or user id rather than throw.
            var result = new VisionOAuth(NewFolder()).Authenticate();

            Assert.Equal(OAuthResultStatus.eUnknown, result.OAuthStatus);
            Assert.Null(result.AccessToken);
            Assert.Null(result.UserId);
        }

        [Fact]
        public void SignOutDeletesTheCacheAndEndsSilentSignIn()
        {
            var folder = NewFolder();
            SignIn(folder, "ada@vision.example", "Analytical-Engine-1843");

            new VisionOAuth(folder).SignOut();

            Assert.False(File.Exists(Path.Combine(folder, "TokenCache.dat")));
            // A new instance on the same folder must fail to sign in silently once the cache is
            // gone.
            Assert.Equal(OAuthResultStatus.eUnknown, new VisionOAuth(folder).Authenticate().OAuthStatus);
        }

        [Fact]
        public void ClientIdKeepsItsFirstValue()
        {
            VisionOAuth.ClientId = "another-client-id";

            Assert.Equal(ClientIdOfTests, VisionOAuth.ClientId);
        }

        [Fact]
        public void CorruptCacheFileIsDeletedAndTheCacheStartsEmpty()
        {
            var folder = NewFolder();
            Directory.CreateDirectory(folder);
            var cacheFile = Path.Combine(folder, "TokenCache.dat");
            // Five bytes that cannot be a cache; constructing the FileCache must delete the file
            // and start with no items.
            File.WriteAllBytes(cacheFile, new byte[] { 1, 2, 3, 4, 5 });

            var cache = new FileCache(folder);

            Assert.False(File.Exists(cacheFile));
            Assert.Equal(0, cache.Count);
        }
    }
}
