/*
 * Fetches and validates the update manifest JSON and compares version strings. FetchAsync streams
 * the response with a 32 KiB cap. ReadManifest deserializes it and checks the schema, product,
 * download URL, notes length and version format. IsNewer compares normalized versions. Invalid
 * input surfaces as exceptions, mostly InvalidDataException, which the caller catches.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Elrivia.GhTutor
{
    [DataContract] internal sealed class UpdateManifest
    {
        /// <summary>
        /// IsRequired makes the deserializer throw when any of these four keys is absent; notes may
        /// be missing.
        /// </summary>
        [DataMember(Name = "schemaVersion", IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Name = "product", IsRequired = true)] public string Product { get; set; }
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
        [DataMember(Name = "downloadPage", IsRequired = true)] public string DownloadPage { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
    }

    internal static class UpdateService
    {
        internal const string Product = "ELRIVIA-GH-TUTOR-RH8";
        internal const string ManifestUrl = "https://tutor-downloads.example/plugins/gh-tutor/latest.json";
        internal const string DownloadPage = "https://tutor-downloads.example/plugins/gh-tutor/";
        internal const int MaximumBytes = 32 * 1024;
        /// <summary>
        /// Accepts only absolute HTTPS URLs on the default port, with no user info and one of two
        /// fixed host names compared ignoring case. Any other host, including other subdomains, is
        /// refused.
        /// </summary>
        internal static bool IsOfficialUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
                string.IsNullOrEmpty(uri.UserInfo) && (string.Equals(uri.Host, "tutor-downloads.example", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Host, "www.tutor-downloads.example", StringComparison.OrdinalIgnoreCase));
        }
        internal static Version ParseVersion(string text)
        {
            Version version;
            if (text == null || text.Length > 40 || !Version.TryParse(text, out version) || version.Build < 0)
            { throw new InvalidDataException("版本格式无效。"); }
            return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
        }
        internal static UpdateManifest ReadManifest(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes) { throw new InvalidDataException("版本信息大小无效。"); }
            UpdateManifest manifest;
            using (var stream = new MemoryStream(bytes, false))
            { manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream); }
            if (manifest == null || manifest.SchemaVersion != 1 || manifest.Product != Product || !IsOfficialUrl(manifest.DownloadPage) ||
                (manifest.Notes ?? string.Empty).Length > 2000)
            { throw new InvalidDataException("官网版本信息校验未通过。"); }
            // Called only so that a bad version throws; the parsed value is discarded.
            ParseVersion(manifest.Version);
            return manifest;
        }
        /// <summary>
        /// The comparison is strictly greater, so an equal version is not newer. Either string
        /// failing to parse throws.
        /// </summary>
        internal static bool IsNewer(UpdateManifest manifest, string currentVersion) { return ParseVersion(manifest.Version) > ParseVersion(currentVersion); }
        internal static async Task<UpdateManifest> FetchAsync(HttpClient client, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl))
            {
                request.Headers.Accept.ParseAdd("application/json");
                // ResponseHeadersRead lets the size checks run before the whole body is buffered.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length makes this comparison false, and the loop below
                    // still enforces the cap.
                    if (response.Content.Headers.ContentLength > MaximumBytes) { throw new InvalidDataException("版本信息过大。"); }
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new MemoryStream())
                    {
                        var buffer = new byte[4096]; int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            // Example: a body of exactly 32768 bytes is accepted; one more byte
                            // throws.
                            if (target.Length + read > MaximumBytes) { throw new InvalidDataException("版本信息过大。"); }
                            target.Write(buffer, 0, read);
                        }
                        return ReadManifest(target.ToArray());
                    }
                }
            }
        }
    }
}
