namespace VisionOAuthManaged
{
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using VisionLoggerManaged;

    /// <summary>
    /// File-based persistent cache using DPAPI
    /// </summary>
    class FileCache : TokenCache
    {
        /// <summary>
        /// Static, so every FileCache instance in this process shares one lock and their reads and
        /// writes of the file never interleave. It does not guard against other processes.
        /// </summary>
        static readonly object FileLock = new object();

        string CacheFilePath;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="directoryPath">The directory in which the cache file is stored</param>
        public FileCache(string directoryPath)
        {
            // With no path, the notification hooks are never attached and the cache lives only in
            // memory. Every other member checks CacheFilePath and does nothing when it is empty.
            if (String.IsNullOrEmpty(directoryPath))
            {
                Logger.LogMessage(Logger.LogLevel.Warning, "FileCache null cache file path");
                return;
            }

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }


            CacheFilePath = Path.Combine(directoryPath, "TokenCache.dat");
            AfterAccess = AfterAccessNotification;
            BeforeAccess = BeforeAccessNotification;
            lock (FileLock)
            {
                try
                {
                    // DPAPI with CurrentUser scope means only the same Windows user can decrypt
                    // the file. Another user's file fails here with a CryptographicException. When
                    // no file exists, null is passed so the cache starts empty.
                    this.Deserialize(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath),
                                                                 null/*entropy*/,
                                                                 DataProtectionScope.CurrentUser)
                        : null);
                }
                catch (CryptographicException ce)
                {
                    Logger.LogMessage(Logger.LogLevel.Error, ce.Message);

                    // A CryptographicException means the cache file is likely corrupt.
                    // We want to eat the exception and overwrite the corrupt cache.
                    // To learn more see https://aka.ms/adal-net-flatfilecache.
                    try
                    {
                        File.Delete(CacheFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }

                }
                catch (Exception e2)
                {
                    // Other failures, such as I/O errors, leave the file in place and the
                    // in-memory cache unloaded.
                    Logger.LogException(e2);
                }
            }
        }

        /// <summary>
        /// Clears the cache by deleting the cache file. Also sets HasStateChanged to true;
        /// </summary>
        public override void Clear()
        {
            if (String.IsNullOrEmpty(CacheFilePath))
            {
                Logger.LogMessage(Logger.LogLevel.Warning, "FileCache::Clear null cache file path");
                return;
            }

            // The in-memory cache is cleared first. If the delete below fails, the old file is
            // read back on the next BeforeAccess.
            base.Clear();
            try
            {
                File.Delete(CacheFilePath);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// This is a notification method called before any library method accesses the cache.
        /// </summary>
        /// <param name="args">Contains parameters used by the ADAL call accessing the cache.</param>
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (String.IsNullOrEmpty(CacheFilePath))
            {
                Logger.LogMessage(Logger.LogLevel.Warning, "FileCache::BeforeAccessNotification null cache file path");
                return;
            }

            // The file is reloaded before every access, so tokens written by another instance
            // since the last read replace the in-memory state.
            lock (FileLock)
            {
                try
                {
                    this.Deserialize(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath),
                                                                 null/*entropy*/,
                                                                 DataProtectionScope.CurrentUser)
                        : null);
                }
                catch (Exception e)
                {
                    // On a failed read, the in-memory cache keeps whatever it held before.
                    Logger.LogException(e);
                }
            }
        }

        /// <summary>
        /// This is a notification method called after any library call accessing the cache.
        /// If the HasStateChanged flag is set then the cache has been changed both during this ADAL API call and/or
        /// a separate thread/process/machine. 
        /// </summary>
        /// <param name="args">Contains parameters used by the ADAL call accessing the cache.</param>
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (String.IsNullOrEmpty(CacheFilePath))
            {
                Logger.LogMessage(Logger.LogLevel.Warning, "FileCache::AfterAccessNotification null cache file path");
                return;
            }

            // the access operation did not change the cache (i.e. no ADAL API call was made) 
            // then we do not need to persist any cache writes
            if (this.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    try
                    {
                        // The whole cache is rewritten each time. HasStateChanged is reset only
                        // after a successful write, so a failed write stays pending and is retried
                        // on the next access.
                        File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(this.Serialize(),
                                                                               null/*entropy*/,
                                                                               DataProtectionScope.CurrentUser));
                        // once the write operation took place, restore the HasStateChanged bit to false
                        this.HasStateChanged = false;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }
            }
        }
    }
}
