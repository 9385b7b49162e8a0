namespace Example
{
    using System;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using VisionOAuthManaged;

    /// <summary>
    /// Uses the libraries as their host program does: set the client id, authenticate, print the
    /// result and, when asked, sign out.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe CLIENT_ID CACHE_FOLDER [USER PASSWORD] [signout]");
                return 1;
            }
            VisionOAuth.ClientId = args[0];
            if (args.Length >= 4)
            {
                // Stands in for the sign-in dialog, which needs Internet Explorer: ADAL's password
                // grant signs the user in to the same cache file.
                var context = new AuthenticationContext(Settings.Authority, new FileCache(args[1]));
                context.AcquireTokenAsync(Settings.GraphResourceId, VisionOAuth.ClientId, new UserPasswordCredential(args[2], args[3])).Wait();
            }

            var oauth = new VisionOAuth(args[1]);
            var result = oauth.Authenticate();
            foreach (var property in typeof(AuthResult).GetProperties())
            {
                Console.WriteLine("{0}: {1}", property.Name, property.GetValue(result));
            }

            if (args[args.Length - 1] == "signout")
            {
                oauth.SignOut();
                Console.WriteLine("Signed out.");
            }
            return 0;
        }
    }
}
