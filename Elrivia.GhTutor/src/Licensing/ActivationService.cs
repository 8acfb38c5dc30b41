/*
 * Issues and checks signed license tokens that are bound to one computer. A token has three
 * dot-separated parts: a fixed prefix, a Base64URL JSON payload, and a Base64URL RSA SHA-256
 * PKCS#1 signature over the first two parts as text. CreateSignedToken builds tokens, and
 * VerifyTokenCore checks format, signature, product, machine code and time fields, in that order.
 * LoadInstalledLicense and SaveToken also get a validation time from ResolveValidationTime, which
 * asks TrustedTimeService only when the payload has an expiry, and then hand everything to
 * LicenseClockGuard.ValidateInstalledLicense. SaveToken writes the license file only after every
 * check passes, writing a temporary file first and then swapping it in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Licensing
{
    /// <summary>
    /// JSON body of a token. The member names and Order values fix the key order that
    /// SerializePayload writes, and those exact bytes, Base64URL-encoded, are what the signature
    /// covers. Times stay as strings until ValidateTemporalClaims parses them, and an empty
    /// ExpiresUtc means the license has no expiry.
    /// </summary>
    [DataContract]
    public sealed class LicensePayload
    {
        /// <summary>
        /// The initializer only applies to objects created in code. DataContractJsonSerializer does
        /// not run it when reading, so a payload without "v" reads as 0 and VerifyTokenCore rejects
        /// it as the wrong product.
        /// </summary>
        [DataMember(Name = "v", Order = 0)] public int Version { get; set; } = 1;
        [DataMember(Name = "product", Order = 1)] public string Product { get; set; }
        [DataMember(Name = "licenseId", Order = 2)] public string LicenseId { get; set; }
        [DataMember(Name = "customer", Order = 3)] public string Customer { get; set; }
        [DataMember(Name = "machine", Order = 4)] public string Machine { get; set; }
        [DataMember(Name = "issuedUtc", Order = 5)] public string IssuedUtc { get; set; }
        [DataMember(Name = "expiresUtc", Order = 6)] public string ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Outcome of every check in this file. The setters are internal, so results come from Valid
    /// and Invalid. Payload is null for format, signature and parse failures, and may be set on
    /// failures that happen after the payload was read.
    /// </summary>
    public sealed class LicenseCheckResult
    {
        public bool IsValid { get; internal set; }
        public string Message { get; internal set; }
        public LicensePayload Payload { get; internal set; }
        public LicenseFailureReason FailureReason { get; internal set; }
    }

    public static class ActivationService
    {
        /// <summary>
        /// Must equal the payload's product field. The same text is also hashed into the machine
        /// request code, so changing it invalidates every issued token and every request code.
        /// </summary>
        public const string ProductCode = "ELRIVIA-GH-TUTOR-RH8";
        /// <summary>
        /// First token part. It is also part of the signed text, so the signature covers it.
        /// </summary>
        private const string TokenPrefix = "AZH1";
        // The public modulus/exponent is embedded in binaries. It is safe to publish;
        // the matching private key must never be distributed with this plugin.
        private const string PublicModulus = "1EdmEnmKyLUg7QOR/qDWlFybwZFimp5W6iElzS3tN7EIrQ6yXDSFZIvGbIyVsXrIeWEwzmds73SXuwSqcw7L6UjE/x5diATFMU+8clU8gZrOvaUw66PkCYtLxXmc2VJXhH8s5ZxF+5V7CV8izw97JyoPmD01vNZ8bO1EG+BGqG8/RuoUnBi/4mqmOrA0ybJu74AjdvsMwGKjcC2B9ow28RRljnK2PrYxdGPOcBECeMB7lKBvvFJWR8c5ysaAiF4hhO2OxQhRIkaNDUV5GhsacowiUEbV5IHiagmDf6gJ+ZZSSxQ2ab9bJf5acFiSIrnqYISGq8xurM6NDAhHMMEv1Q==";
        private const string PublicExponent = "AQAB";

        /// <summary>
        /// Per-user folder under local application data; SaveToken creates it on demand.
        /// </summary>
        public static string LicenseDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElriviaTeacher", "GhTutor");
        public static string LicensePath => Path.Combine(LicenseDirectory, "license.azhlic");
        public static string ClockStatePath => LicenseClockGuard.StateFilePath;

        /// <summary>
        /// Derives a machine code from the Windows MachineGuid, or from machine name, domain and OS
        /// version when that value can't be read. The product code is prefixed before hashing with
        /// SHA-256. The first 15 bytes (120 bits) become exactly 24 Base32 characters, written as
        /// the AZH8 tag plus six hyphen-separated groups of four. VerifyTokenCore compares the
        /// result with the payload's machine field, ignoring case.
        /// </summary>
        public static string GetMachineRequestCode()
        {
            string guid = null;
            // Any exception from the registry read is swallowed, which leaves guid null so the
            // fallback below is used.
            try { guid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string; }
            catch { }
            if (string.IsNullOrWhiteSpace(guid)) { guid = Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.OSVersion.VersionString; }
            byte[] input = Encoding.UTF8.GetBytes("ELRIVIA-GH-TUTOR-RH8|" + guid);
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(input); }
            string code = ToBase32(hash.Take(15).ToArray());
            var builder = new StringBuilder("AZH8");
            // Groups of four are taken from the left. With 24 characters every group is full; a
            // shorter code would end with a short group.
            for (int index = 0; index < code.Length; index += 4)
            {
                builder.Append('-');
                builder.Append(code.Substring(index, Math.Min(4, code.Length - index)));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns Missing when there is no file. Otherwise it runs the same signature and
        /// time-source steps as SaveToken, but passes false for clock-state bootstrap. Any
        /// exception, including a read error, becomes an invalid result instead of propagating.
        /// </summary>
        public static LicenseCheckResult LoadInstalledLicense()
        {
            try
            {
                if (!File.Exists(LicensePath)) { return Invalid("尚未安装授权码。", null, LicenseFailureReason.Missing); }
                var token = File.ReadAllText(LicensePath, Encoding.UTF8);
                // Current-time checks are off here (evaluateCurrentTime is false). The time is
                // resolved next and passed to the clock guard together with trustedTime.
                var signature = VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow, false);
                if (!signature.IsValid) { return signature; }
                DateTimeOffset utcNow;
                bool trustedTime;
                var timeFailure = ResolveValidationTime(signature.Payload, out utcNow, out trustedTime);
                if (timeFailure != null) { return timeFailure; }
                // The clock guard receives the normalized token, which is the same form SaveToken
                // writes to disk.
                return LicenseClockGuard.ValidateInstalledLicense(NormalizeToken(token), signature.Payload, utcNow, false, trustedTime);
            }
            catch (Exception ex) { return Invalid("读取授权文件失败：" + ex.Message, null, LicenseFailureReason.ClockStateUnavailable); }
        }

        public static void SaveToken(string token)
        {
            // Clock-state bootstrap is allowed only when LicenseClockGuard reports no state
            // replica.
            SaveToken(token, !LicenseClockGuard.HasAnyStateReplica);
        }

        /// <summary>
        /// Runs every check before touching disk and throws InvalidOperationException carrying the
        /// failing result's message. A rejected token therefore never replaces the installed file.
        /// </summary>
        internal static void SaveToken(string token, bool allowClockStateBootstrap)
        {
            var signatureResult = VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow, false);
            if (!signatureResult.IsValid)
            { throw new InvalidOperationException(signatureResult.Message); }
            DateTimeOffset utcNow;
            bool trustedTime;
            var timeFailure = ResolveValidationTime(signatureResult.Payload, out utcNow, out trustedTime);
            if (timeFailure != null)
            { throw new InvalidOperationException(timeFailure.Message); }
            var normalizedToken = NormalizeToken(token);
            var clockResult = LicenseClockGuard.ValidateInstalledLicense(normalizedToken, signatureResult.Payload, utcNow,
                allowClockStateBootstrap, trustedTime);
            if (!clockResult.IsValid)
            { throw new InvalidOperationException(clockResult.Message); }
            Directory.CreateDirectory(LicenseDirectory);
            var bytes = Encoding.UTF8.GetBytes(normalizedToken);
            // The random suffix gives each call its own temporary file, and FileMode.CreateNew
            // fails rather than overwrite a file that already exists.
            var temporaryPath = LicensePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) writes the bytes through to disk before the swap, so the license
                    // path only ever switches to complete content.
                    stream.Flush(true);
                }
                // Replace swaps the file in one step, keeps no backup and ignores metadata errors.
                if (File.Exists(LicensePath)) { File.Replace(temporaryPath, LicensePath, null, true); }
                else
                {
                    try { File.Move(temporaryPath, LicensePath); }
                    catch (IOException)
                    {
                        // The IOException is rethrown unless the license file now exists, meaning
                        // it appeared after the Exists check. In that case the temporary file
                        // replaces it instead.
                        if (!File.Exists(LicensePath)) { throw; }
                        File.Replace(temporaryPath, LicensePath, null, true);
                    }
                }
            }
            finally
            {
                // Zeroes the byte copy and removes any leftover temporary file from a failure
                // before the swap. Delete errors are ignored so they don't hide the exception
                // being propagated.
                Array.Clear(bytes, 0, bytes.Length);
                try { if (File.Exists(temporaryPath)) { File.Delete(temporaryPath); } } catch { }
            }
        }

        /// <summary>
        /// Checks signature, product and machine first. A token without an expiry is then accepted
        /// with no time check and no network call. A token with an expiry needs a trusted time and
        /// is checked against it with current-time evaluation on. No clock state is consulted here,
        /// unlike LoadInstalledLicense.
        /// </summary>
        public static LicenseCheckResult VerifyToken(string token)
        {
            var signatureResult = InspectToken(token);
            if (!signatureResult.IsValid) { return signatureResult; }
            if (string.IsNullOrWhiteSpace(signatureResult.Payload.ExpiresUtc))
            { return signatureResult; }
            DateTimeOffset utcNow;
            bool trustedTime;
            var timeFailure = ResolveValidationTime(signatureResult.Payload, out utcNow, out trustedTime);
            if (timeFailure != null) { return timeFailure; }
            DateTimeOffset issuedAt;
            DateTimeOffset? expiresAt;
            var temporal = ValidateTemporalClaims(signatureResult.Payload, utcNow, true, out issuedAt, out expiresAt);
            return temporal ?? Valid(signatureResult.Payload);
        }

        /// <summary>
        /// Checks signature, product, machine and time formats only; it never evaluates the current
        /// time.
        /// </summary>
        public static LicenseCheckResult InspectToken(string token)
        {
            return VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow, false);
        }

        /// <summary>
        /// The payload is deserialized only after the signature over the exact prefix and payload
        /// text verifies, so unsigned JSON never reaches the deserializer. Any exception, such as
        /// bad Base64URL or bad JSON, returns Malformed.
        /// </summary>
        private static LicenseCheckResult VerifyTokenCore(string token, RSAParameters verificationKey, DateTimeOffset utcNow, bool evaluateCurrentTime)
        {
            try
            {
                var normalized = NormalizeToken(token);
                var parts = normalized.Split('.');
                // Null or blank input normalizes to an empty string, which splits into one part
                // and fails here.
                if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal))
                { return Invalid("授权码格式不正确。", null, LicenseFailureReason.Malformed); }
                var payloadBytes = Base64UrlDecode(parts[1]);
                var signatureBytes = Base64UrlDecode(parts[2]);
                // The signature covers the payload part as text, not the decoded bytes.
                // Base64UrlDecode rejects alternate encodings, so the text cannot be changed while
                // the bytes stay the same.
                var data = Encoding.UTF8.GetBytes(TokenPrefix + "." + parts[1]);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(verificationKey);
                    if (!rsa.VerifyData(data, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    { return Invalid("授权签名无效，请向李老师重新申请。", null, LicenseFailureReason.SignatureInvalid); }
                }
                var payload = DeserializePayload(payloadBytes);
                // payload may be null here and is passed into the result as it is.
                if (payload == null || payload.Version != 1 || !string.Equals(payload.Product, ProductCode, StringComparison.Ordinal))
                { return Invalid("授权码不属于本产品。", payload, LicenseFailureReason.WrongProduct); }
                var currentMachine = GetMachineRequestCode();
                if (!string.Equals(payload.Machine, currentMachine, StringComparison.OrdinalIgnoreCase))
                { return Invalid("授权码与当前电脑不匹配。", payload, LicenseFailureReason.WrongMachine); }
                DateTimeOffset issuedAt;
                DateTimeOffset? expiresAt;
                var temporal = ValidateTemporalClaims(payload, utcNow, evaluateCurrentTime, out issuedAt, out expiresAt);
                if (temporal != null) { return temporal; }
                return Valid(payload);
            }
            catch (Exception ex) { return Invalid("授权码无法解析：" + ex.Message, null, LicenseFailureReason.Malformed); }
        }

        /// <summary>
        /// Overwrites Version and Product on the caller's object before serializing, so the token
        /// always names this product. privateKey must include the private parameters, or SignData
        /// cannot sign.
        /// </summary>
        public static string CreateSignedToken(LicensePayload payload, RSAParameters privateKey)
        {
            if (payload == null) { throw new ArgumentNullException(nameof(payload)); }
            payload.Version = 1;
            payload.Product = ProductCode;
            var payloadBytes = SerializePayload(payload);
            var payloadPart = Base64UrlEncode(payloadBytes);
            var data = Encoding.UTF8.GetBytes(TokenPrefix + "." + payloadPart);
            byte[] signature;
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(privateKey);
                signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            // Produces the same three-part form that VerifyTokenCore splits; neither encoded part
            // has padding.
            return TokenPrefix + "." + payloadPart + "." + Base64UrlEncode(signature);
        }

        /// <summary>
        /// Built fresh on every call from the embedded Base64 constants.
        /// </summary>
        private static RSAParameters GetPublicKey()
        {
            return new RSAParameters { Modulus = Convert.FromBase64String(PublicModulus), Exponent = Convert.FromBase64String(PublicExponent) };
        }

        private static byte[] SerializePayload(LicensePayload payload)
        {
            var serializer = new DataContractJsonSerializer(typeof(LicensePayload));
            using (var stream = new MemoryStream()) { serializer.WriteObject(stream, payload); return stream.ToArray(); }
        }

        private static LicensePayload DeserializePayload(byte[] bytes)
        {
            var serializer = new DataContractJsonSerializer(typeof(LicensePayload));
            using (var stream = new MemoryStream(bytes, false)) { return serializer.ReadObject(stream) as LicensePayload; }
        }

        /// <summary>
        /// Returns null when the claims pass, otherwise an Invalid result. Time strings without an
        /// offset are read as UTC. With evaluateCurrentTime false, only the formats and the order
        /// of the two times are checked. Example: an expiry equal to now already counts as expired,
        /// because the test is now &gt;= expiry. A token issued slightly in the future still passes
        /// as long as now plus AllowedClockSkew reaches the issue time.
        /// </summary>
        internal static LicenseCheckResult ValidateTemporalClaims(LicensePayload payload, DateTimeOffset utcNow,
            bool evaluateCurrentTime, out DateTimeOffset issuedUtc, out DateTimeOffset? expiresUtc)
        {
            // The out values are set first so they hold defaults on every early return.
            issuedUtc = default(DateTimeOffset);
            expiresUtc = null;
            if (payload == null || string.IsNullOrWhiteSpace(payload.IssuedUtc) ||
                !DateTimeOffset.TryParse(payload.IssuedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issuedUtc))
            { return Invalid("授权签发时间格式无效。", payload, LicenseFailureReason.InvalidIssuedTime); }
            issuedUtc = issuedUtc.ToUniversalTime();
            if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc))
            {
                DateTimeOffset expires;
                if (!DateTimeOffset.TryParse(payload.ExpiresUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
                { return Invalid("授权到期时间格式无效。", payload, LicenseFailureReason.InvalidExpirationTime); }
                expires = expires.ToUniversalTime();
                // An expiry equal to the issue time is rejected as well.
                if (expires <= issuedUtc)
                { return Invalid("授权到期时间必须晚于签发时间。", payload, LicenseFailureReason.InvalidExpirationTime); }
                expiresUtc = expires;
            }
            if (!evaluateCurrentTime) { return null; }
            var now = utcNow.ToUniversalTime();
            if (now + LicenseClockGuard.AllowedClockSkew < issuedUtc)
            { return Invalid("电脑时间早于授权签发时间，请开启 Windows 自动校时后重试。", payload, LicenseFailureReason.NotYetValid); }
            if (expiresUtc.HasValue && now >= expiresUtc.Value)
            { return Invalid("授权已到期，请联系李老师续期。", payload, LicenseFailureReason.Expired); }
            return null;
        }

        /// <summary>
        /// A null return means success. Without an expiry, the guard clock is used, trustedTime
        /// stays false and no network call is made. With an expiry, TrustedTimeService must
        /// succeed: an Inconsistent failure maps to TrustedTimeInconsistent, while a null result or
        /// any other failure kind maps to TrustedTimeUnavailable.
        /// </summary>
        private static LicenseCheckResult ResolveValidationTime(LicensePayload payload, out DateTimeOffset utcNow, out bool trustedTime)
        {
            trustedTime = false;
            utcNow = LicenseClockGuard.UtcNow;
            if (payload == null || string.IsNullOrWhiteSpace(payload.ExpiresUtc)) { return null; }
            var result = TrustedTimeService.GetUtcNow();
            if (result == null || !result.IsSuccess)
            {
                var trustedFailureKind = result == null ? TrustedTimeFailureKind.Unavailable : result.FailureKind;
                return Invalid(result == null ? "无法连接授权校时服务，请检查网络后重试。" : result.Message, payload,
                    trustedFailureKind == TrustedTimeFailureKind.Inconsistent ? LicenseFailureReason.TrustedTimeInconsistent :
                    LicenseFailureReason.TrustedTimeUnavailable);
            }
            utcNow = result.UtcNow.ToUniversalTime();
            trustedTime = true;
            return null;
        }

        internal static LicenseCheckResult Valid(LicensePayload payload)
        { return new LicenseCheckResult { IsValid = true, Message = "授权有效", Payload = payload, FailureReason = LicenseFailureReason.None }; }

        internal static LicenseCheckResult Invalid(string message, LicensePayload payload, LicenseFailureReason reason)
        { return new LicenseCheckResult { IsValid = false, Message = message, Payload = payload, FailureReason = reason }; }

        /// <summary>
        /// Removes every whitespace character anywhere in the text, so a token pasted with line
        /// breaks or spaces still parses. Null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeToken(string token)
        { return string.IsNullOrWhiteSpace(token) ? string.Empty : new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray()); }
        /// <summary>
        /// Uses the URL-safe alphabet with padding removed, the form both token parts are in.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static byte[] Base64UrlDecode(string text)
        {
            var original = text;
            text = text.Replace('-', '+').Replace('_', '/');
            // Restores padding. A length of 1 mod 4 gets none, so FromBase64String throws.
            switch (text.Length % 4) { case 2: text += "=="; break; case 3: text += "="; break; }
            // Example: an original containing '+', '/' or '=' still decodes, but it re-encodes
            // with '-', '_' and no padding, so the comparison below fails.
            var bytes = Convert.FromBase64String(text);
            // Reject non-canonical encodings so token parts cannot be altered without
            // changing the exact UTF-8 material covered by the signature.
            if (!string.Equals(Base64UrlEncode(bytes), original, StringComparison.Ordinal))
            { throw new FormatException("授权码包含非规范 Base64URL 数据。"); }
            return bytes;
        }

        /// <summary>
        /// Packs bytes into a bit buffer and emits 5 bits per character, most significant first.
        /// Leftover bits are shifted left to fill one final character. The alphabet has 32 symbols
        /// and leaves out I, O, 0 and 1. Example: one byte gives 8 bits, so one character comes
        /// from the top 5 bits and a second from the last 3 shifted left by 2. Fifteen bytes give
        /// 120 bits, which is exactly 24 characters.
        /// </summary>
        private static string ToBase32(byte[] data)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var builder = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var value in data)
            {
                // Only the lowest bits, fewer than 13, are ever read, so bits shifted out of the
                // int are not needed.
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5) { builder.Append(alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) { builder.Append(alphabet[(buffer << (5 - bits)) & 31]); }
            return builder.ToString();
        }
    }
}
