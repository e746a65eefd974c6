/*
 * Fetches version data for named applications from a version server and turns it into typed
 * results. The collection parses a JSON object that maps application names to version sets, stores
 * each name in lower case and wraps any parse failure in a ClientFailureException. Each static
 * helper builds a VersionAPI from the given settings, or from defaults when none are given, asks
 * for one fixed application name, and raises NotFoundException when the server returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;
using ZalnoRix.Exceptions;
using ZalnoRix.InternalUtilities.JsonConverters;
using LorroRo.Versioning;
using Newtonsoft.Json;

namespace ZalnoRix.VersionAPI
{
    public sealed class AppVersionCollection : Dictionary<string, AppVersions>
    {
        internal AppVersionCollection() { }

        /// <summary>
        /// Keys are lower-cased before Add, so "App" and "app" in the same JSON collide, and Add
        /// throws ArgumentException outside the parse error handling.
        /// </summary>
        internal AppVersionCollection(string json)
        {
            foreach (KeyValuePair<string, AppVersions> entry in DeserializeOrThrow(json))
                Add(entry.Key.ToLower(), entry.Value);
        }

        [ExcludeFromCodeCoverage]
        private static Dictionary<string, AppVersions> DeserializeOrThrow(string json)
        {
            JsonSerializerSettings settings = new();
            // The custom converter is what turns each JSON value into an AppVersions.
            settings.Converters.Add(new AppVersionsConverter());

            try
            {
                // A JSON literal null deserializes to null; the exception thrown here is then
                // caught below and wrapped again, so callers always see the same message.
                return JsonConvert.DeserializeObject<Dictionary<string, AppVersions>>(json, settings) ??
                       throw new ClientFailureException("Failed to parse server response JSON!");
            }
            catch (Exception e)
            {
                throw new ClientFailureException("Failed to parse server response JSON!", e);
            }
        }

        /// <summary>
        /// Lowering the lookup key matches how keys were stored, so ["LorroRo"] finds "lorroro".
        /// This indexer hides the base one, so the lowering applies only when called through this
        /// type; a missing key still throws KeyNotFoundException.
        /// </summary>
        public new AppVersions this[string key] => base[key.ToLower()];
    }

    public static class GetVersion
    {
        [ExcludeFromCodeCoverage]
        private static async Task<AppVersions> RetrieveVersions(string appName, ConnectionSettings? settings)
        {
            VersionAPI api = new(settings ?? new ConnectionSettings());

            // A null reply means the server has no entry for this name, which is reported as
            // NotFoundException rather than returned.
            AppVersions? versions = await api.GetAppVersions(appName);
            if (versions is null)
                throw new NotFoundException("Server does not have a version for the requested application.");

            return versions;
        }

        public static Task<AppVersions> ZalnoRixVersions(ConnectionSettings? settings = null)
            => RetrieveVersions("ZalnoRix", settings);

        public static Task<AppVersions> ZalnoRixServerVersions(ConnectionSettings? settings = null)
            => RetrieveVersions("ZalnoRix-Server", settings);

        public static Task<AppVersions> ZalnoRixClientVersions(ConnectionSettings? settings = null)
            => RetrieveVersions("ZalnoRix-Client", settings);

        public static Task<AppVersions> LordeRenVersions(ConnectionSettings? settings = null)
            => RetrieveVersions("LordeRenApp", settings);

        public static Task<AppVersions> LorroRoVersions(ConnectionSettings? settings = null)
            => RetrieveVersions("LorroRo", settings);

        [Obsolete]
        [ExcludeFromCodeCoverage]
        private static async Task<T> RetrieveVersionLegacy<T>(
            string name, bool oldestAccepted, ConnectionSettings? settings) where T : class, IVersion
        {
            VersionAPI api = new(settings ?? new ConnectionSettings());

            // Either call's result is cast with "as", so a version that is not a T becomes null
            // and is reported below as not found.
            T? result = oldestAccepted ? await api.GetOldestAcceptedVersionAsync(name) as T :
                                         await api.GetVersionAsync(name)              as T;

            if (result is null)
                throw new NotFoundException("Server does not have a version for the requested application.");

            return result;
        }

        [Obsolete("Deprecated, use GetVersion.ZalnoRixVersions() instead.")]
        public static Task<SimpleVersion> ZalnoRix(ConnectionSettings? settings = null)
            => RetrieveVersionLegacy<SimpleVersion>("ZalnoRix", false, settings);

        [Obsolete("Deprecated, use GetVersion.ZalnoRixVersions() instead.")]
        public static Task<SimpleVersion> ZalnoRixOldestAccepted(ConnectionSettings? settings = null)
            => RetrieveVersionLegacy<SimpleVersion>("ZalnoRix", true, settings);

        [Obsolete("Deprecated, use GetVersion.LordeRenVersions() instead.")]
        public static Task<SimpleVersion> LordeRen(ConnectionSettings? settings = null)
            => RetrieveVersionLegacy<SimpleVersion>("LordeRenApp", false, settings);

        [Obsolete("Deprecated, use GetVersion.LordeRenVersions() instead.")]
        public static Task<SimpleVersion> LordeRenOldestAccepted(ConnectionSettings? settings = null)
            => RetrieveVersionLegacy<SimpleVersion>("LordeRenApp", true, settings);
    }
}
