/*
 * Pulls a refresh token out of an ADAL TokenCache through reflection. AdalPrivate resolves the
 * library's non-public TokenSubjectType enum by name. TokenCacheWrapper then invokes the cache's
 * non-public QueryCache for one user, takes the first match's Value and reads its RefreshToken
 * property. Any failure in that chain, including an empty match list, is logged and yields null.
 */
namespace VisionOAuthManaged
{
    using System;
    using System.Collections;
    using System.Reflection;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;

    class AdalPrivate
    {
        public static readonly string AdalNamespace = "Microsoft.IdentityModel.Clients.ActiveDirectory";
        public static readonly string AdalAssemblyName = "Microsoft.IdentityModel.Clients.ActiveDirectory";

        /// <summary>
        /// Argument 1 is the namespace and 0 the type, so "TokenSubjectType" becomes
        /// "Microsoft.IdentityModel.Clients.ActiveDirectory.TokenSubjectType,
        /// Microsoft.IdentityModel.Clients.ActiveDirectory".
        /// </summary>
        static string typeFormat = "{1}.{0}, {2}";

        public static readonly Type TokenSubjectType = GetType("TokenSubjectType");

        static Type GetType(string typeName)
        {
            return Type.GetType(string.Format(typeFormat, typeName, AdalNamespace, AdalAssemblyName));
        }
    }



    class TokenCacheWrapper
    {
        TokenCache cache;

        public TokenCacheWrapper(TokenCache cache)
        {
            this.cache = cache;
        }

        public string GetRefreshToken(string uniqueId)
        {
            try
            {
                // An empty result list makes the [0] index throw, which lands in the catch and
                // returns null.
                return GetRefreshToken(GetAuthResult(QueryCache(uniqueId)[0]));
            }
            catch (Exception e)
            {
                VisionLoggerManaged.Logger.LogException(e);
            }
            return null;
        }

        IList QueryCache(string uniqueId)
        {
            Type tokenCacheType = typeof(TokenCache);

            BindingFlags methodFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod;
            var tokenSubject = Enum.Parse(AdalPrivate.TokenSubjectType, "User");
            // The six entries must line up with the private QueryCache parameters; only the
            // subject kind and the unique ID are given, the rest are null.
            var args = new object[] { null, null, tokenSubject, uniqueId, null, null };
            return (IList)tokenCacheType.InvokeMember("QueryCache", methodFlags, null, cache, args);
        }

        static object GetAuthResult(object cacheItem)
        {
            var type = cacheItem.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
            // Both property reads go through reflection because the cache item and result objects
            // are used only as object here.
            return type.InvokeMember("Value", flags, null, cacheItem, null);
        }

        static string GetRefreshToken(object authResult)
        {
            var type = authResult.GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
            return (string)type.InvokeMember("RefreshToken", flags, null, authResult, null);
        }
    }

}
