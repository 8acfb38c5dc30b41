/*
 * Issues, verifies, installs and reloads signed license tokens of the form
 * "AZH1.<payload>.<signature>", where the payload is JSON and the signature is RSA over the first
 * two parts. Verification checks the token's shape, then the signature against the embedded public
 * key, then the product code, then a machine code derived from the registry MachineGuid, and then
 * the issue and expiry dates. Tokens with an expiry date are checked against time from
 * TrustedTimeService, and perpetual ones against LicenseClockGuard.UtcNow. LicenseClockGuard then
 * checks an installed or newly saved token against its stored clock state, and SaveToken writes
 * the file only after every check passes.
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
    /// JSON body of a token; the DataMember names and orders fix the wire format that both
    /// CreateSignedToken and verification rely on. With DataContractJsonSerializer the initializer
    /// on Version does not run during deserialization, so a payload without "v" reads as 0 and is
    /// rejected as the wrong product.
    /// </summary>
    [DataContract]
    public sealed class LicensePayload
    {
        [DataMember(Name = "v", Order = 0)] public int Version { get; set; } = 1;
        [DataMember(Name = "product", Order = 1)] public string? Product { get; set; }
        [DataMember(Name = "licenseId", Order = 2)] public string? LicenseId { get; set; }
        [DataMember(Name = "customer", Order = 3)] public string? Customer { get; set; }
        [DataMember(Name = "machine", Order = 4)] public string? Machine { get; set; }
        /// <summary>
        /// Both dates are kept as strings and parsed only in ValidateTemporalClaims, with the
        /// invariant culture and UTC assumed when no offset is given; an empty ExpiresUtc means a
        /// perpetual license.
        /// </summary>
        [DataMember(Name = "issuedUtc", Order = 5)] public string? IssuedUtc { get; set; }
        [DataMember(Name = "expiresUtc", Order = 6)] public string? ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Outcome of every check here, built only through Valid and Invalid; Payload can be set on
    /// failures too, once the signature has been verified.
    /// </summary>
    public sealed class LicenseCheckResult
    {
        public bool IsValid { get; internal set; }
        public string? Message { get; internal set; }
        public LicensePayload? Payload { get; internal set; }
        public LicenseFailureReason FailureReason { get; internal set; }
    }

    public static class ActivationService
    {
        public const string ProductCode = "ELRIVIA-GH-TUTOR-RH8";
        private const string TokenPrefix = "AZH1";

        /// <summary>
        /// RSA public key used to verify tokens, as base64 modulus and exponent; GetPublicKey turns
        /// it into RSAParameters on each call.
        /// </summary>
        private const string PublicModulus = "1EdmEnmKyLUg7QOR/qDWlFybwZFimp5W6iElzS3tN7EIrQ6yXDSFZIvGbIyVsXrIeWEwzmds73SXuwSqcw7L6UjE/x5diATFMU+8clU8gZrOvaUw66PkCYtLxXmc2VJXhH8s5ZxF+5V7CV8izw97JyoPmD01vNZ8bO1EG+BGqG8/RuoUnBi/4mqmOrA0ybJu74AjdvsMwGKjcC2B9ow28RRljnK2PrYxdGPOcBECeMB7lKBvvFJWR8c5ysaAiF4hhO2OxQhRIkaNDUV5GhsacowiUEbV5IHiagmDf6gJ+ZZSSxQ2ab9bJf5acFiSIrnqYISGq8xurM6NDAhHMMEv1Q==";
        private const string PublicExponent = "AQAB";

        public static string LicenseDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElriviaTeacher",
            "GhTutor");

        public static string LicensePath => Path.Combine(LicenseDirectory, "license.azhlic");
        /// <summary>
        /// The clock state is stored by LicenseClockGuard, and this only exposes its path next to
        /// the license path.
        /// </summary>
        public static string ClockStatePath => LicenseClockGuard.StateFilePath;

        /// <summary>
        /// Returns "AZH8" followed by six dash-separated groups of four characters. A SHA-256 of
        /// the product code and machine id is cut to 15 bytes, which is 120 bits, or exactly 24
        /// Base32 characters.
        /// </summary>
        public static string GetMachineRequestCode()
        {
            string? machineGuid = null;
            try
            {
                // Any registry failure is swallowed, so a missing or unreadable key falls through
                // to the fallback below.
                machineGuid = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) as string;
            }
            catch
            {
            }

            // The fallback mixes machine name, domain and OS version string, so under it an OS
            // version change alters the request code and existing tokens stop matching.
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                machineGuid = Environment.MachineName + "|" + Environment.UserDomainName + "|"
                    + Environment.OSVersion.VersionString;
            }

            byte[] digest;
            using (var sha = SHA256.Create())
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(ProductCode + "|" + machineGuid));

            string id = ToBase32(digest.Take(15).ToArray());
            var sb = new StringBuilder("AZH8");
            for (int i = 0; i < id.Length; i += 4)
            {
                sb.Append('-');
                sb.Append(id.Substring(i, Math.Min(4, id.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every failure is returned as a result and nothing is thrown; any exception, including
        /// one raised while reading the clock state, is reported as ClockStateUnavailable.
        /// </summary>
        public static LicenseCheckResult LoadInstalledLicense()
        {
            try
            {
                if (!File.Exists(LicensePath))
                    return Invalid("尚未安装授权码。", null, LicenseFailureReason.Missing);

                string token = File.ReadAllText(LicensePath, Encoding.UTF8);
                // First pass checks signature, product, machine and date formats only; the current
                // time is judged afterwards with the time chosen by ResolveValidationTime.
                var raw = VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow, evaluateCurrentTime: false);
                if (!raw.IsValid)
                    return raw;

                DateTimeOffset utcNow; bool trustedTime;
                var failure = ResolveValidationTime(raw.Payload, out utcNow, out trustedTime);
                if (failure != null) return failure;
                // False means an installed license may never create fresh clock state; only
                // SaveToken can do that.
                return LicenseClockGuard.ValidateInstalledLicense(NormalizeToken(token), raw.Payload, utcNow,
                    false, trustedTime);
            }
            catch (Exception ex)
            {
                return Invalid("读取授权文件失败：" + ex.Message, null,
                    LicenseFailureReason.ClockStateUnavailable);
            }
        }

        /// <summary>
        /// Clock state may be created only when no replica of it exists yet, which lets a first
        /// install succeed without weakening later checks.
        /// </summary>
        public static void SaveToken(string token)
        {
            SaveToken(token, !LicenseClockGuard.HasAnyStateReplica);
        }

        /// <summary>
        /// Runs the same chain as LoadInstalledLicense and throws InvalidOperationException
        /// carrying the first failure message, so nothing is written for a rejected token.
        /// </summary>
        internal static void SaveToken(string token, bool allowClockStateBootstrap)
        {
            var verify = VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow,
                evaluateCurrentTime: false);
            if (!verify.IsValid)
                throw new InvalidOperationException(verify.Message);

            DateTimeOffset utcNow; bool trustedTime;
            var failure = ResolveValidationTime(verify.Payload, out utcNow, out trustedTime);
            if (failure != null) throw new InvalidOperationException(failure.Message);
            // The whitespace-free form is both the text passed to the clock guard and the text
            // written to disk.
            string normalizedToken = NormalizeToken(token);
            var clockCheck = LicenseClockGuard.ValidateInstalledLicense(normalizedToken,
                verify.Payload, utcNow, allowClockStateBootstrap, trustedTime);
            if (!clockCheck.IsValid)
                throw new InvalidOperationException(clockCheck.Message);

            Directory.CreateDirectory(LicenseDirectory);
            var bytes = new UTF8Encoding(false).GetBytes(normalizedToken);
            // The random suffix with FileMode.CreateNew keeps concurrent saves from sharing a temp
            // file.
            string tempPath = LicensePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the file takes the license name,
                    // so a crash cannot leave a half-written license.
                    stream.Flush(true);
                }

                if (File.Exists(LicensePath))
                    File.Replace(tempPath, LicensePath, null, true);
                else
                {
                    try
                    {
                        // If another writer creates the license between the Exists check and Move,
                        // the IOException filter switches to Replace instead of failing.
                        File.Move(tempPath, LicensePath);
                    }
                    catch (IOException) when (File.Exists(LicensePath))
                    {
                        File.Replace(tempPath, LicensePath, null, true);
                    }
                }
            }
            finally
            {
                // Clears the in-memory copy and removes any temp file left by a failed Replace or
                // Move; cleanup errors are ignored so the original exception is not masked.
                Array.Clear(bytes, 0, bytes.Length);
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unlike LoadInstalledLicense, this does not consult LicenseClockGuard; it checks only the
        /// token and, for dated licenses, trusted time.
        /// </summary>
        public static LicenseCheckResult VerifyToken(string token)
        {
            var shape = InspectToken(token);
            if (!shape.IsValid)
                return shape;

            // A perpetual product never becomes invalid because of elapsed wall time.
            if (string.IsNullOrWhiteSpace(shape.Payload!.ExpiresUtc))
                return shape;

            DateTimeOffset utcNow; bool trustedTime;
            var failure = ResolveValidationTime(shape.Payload, out utcNow, out trustedTime);
            if (failure != null) return failure;
            DateTimeOffset issued; DateTimeOffset? expires;
            // True here makes the current time count: an issue date beyond the allowed skew fails
            // as NotYetValid, and reaching the expiry fails as Expired.
            var temporal = ValidateTemporalClaims(shape.Payload, utcNow, true, out issued, out expires);
            return temporal ?? Valid(shape.Payload);
        }

        /// <summary>
        /// Validates signature, product, and machine binding without evaluating the current time.
        /// </summary>
        public static LicenseCheckResult InspectToken(string token)
        {
            return VerifyTokenCore(token, GetPublicKey(), LicenseClockGuard.UtcNow,
                evaluateCurrentTime: false);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure is returned. Exceptions from
        /// decoding, key import or JSON parsing all become Malformed.
        /// </summary>
        private static LicenseCheckResult VerifyTokenCore(string token, RSAParameters verificationKey,
            DateTimeOffset utcNow, bool evaluateCurrentTime)
        {
            try
            {
                string normalized = NormalizeToken(token);
                var parts = normalized.Split('.');
                // Null, blank or whitespace-only input normalizes to "", which splits into one
                // part and fails here.
                if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal))
                    return Invalid("授权码格式不正确。", null, LicenseFailureReason.Malformed);

                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                byte[] signature = Base64UrlDecode(parts[2]);
                // The signature covers the prefix and the payload text exactly as it appears in
                // the token, so the payload is never re-serialized before verifying.
                byte[] signed = Encoding.UTF8.GetBytes(TokenPrefix + "." + parts[1]);

                bool ok;
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(verificationKey);
                    ok = rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }

                if (!ok)
                    return Invalid("授权签名无效，请向许老师重新申请。", null, LicenseFailureReason.SignatureInvalid);

                var payload = DeserializePayload(payloadBytes);
                // Version must be exactly 1 and Product must match ProductCode case-sensitively; a
                // null payload from JSON parsing also lands here.
                if (payload == null || payload.Version != 1 || !string.Equals(payload.Product, ProductCode, StringComparison.Ordinal))
                    return Invalid("授权码不属于本产品。", payload, LicenseFailureReason.WrongProduct);

                // The machine code is recomputed on every check and compared ignoring case, so a
                // pasted lowercase code still matches.
                string machine = GetMachineRequestCode();
                if (!string.Equals(payload.Machine, machine, StringComparison.OrdinalIgnoreCase))
                    return Invalid("授权码与当前电脑不匹配。", payload, LicenseFailureReason.WrongMachine);

                DateTimeOffset issuedUtc; DateTimeOffset? expiresUtc;
                var temporal = ValidateTemporalClaims(payload, utcNow, evaluateCurrentTime, out issuedUtc, out expiresUtc);
                if (temporal != null) return temporal;

                return Valid(payload);
            }
            catch (Exception ex)
            {
                return Invalid("授权码无法解析：" + ex.Message, null, LicenseFailureReason.Malformed);
            }
        }

        /// <summary>
        /// Overwrites Version and Product on the caller's object before serializing, so a caller
        /// cannot sign a token for another product. Needs an RSAParameters with private key parts,
        /// or SignData throws.
        /// </summary>
        public static string CreateSignedToken(LicensePayload payload, RSAParameters privateKey)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            payload.Version = 1;
            payload.Product = ProductCode;

            byte[] payloadBytes = SerializePayload(payload);
            string encodedPayload = Base64UrlEncode(payloadBytes);
            byte[] signed = Encoding.UTF8.GetBytes(TokenPrefix + "." + encodedPayload);

            byte[] signature;
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(privateKey);
                signature = rsa.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            // Output uses the same three-part layout that VerifyTokenCore splits and checks.
            return TokenPrefix + "." + encodedPayload + "." + Base64UrlEncode(signature);
        }

        private static RSAParameters GetPublicKey()
        {
            return new RSAParameters
            {
                Modulus = System.Convert.FromBase64String(PublicModulus),
                Exponent = System.Convert.FromBase64String(PublicExponent)
            };
        }

        private static byte[] SerializePayload(LicensePayload payload)
        {
            var serializer = new DataContractJsonSerializer(typeof(LicensePayload));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, payload);
                return ms.ToArray();
            }
        }

        private static LicensePayload? DeserializePayload(byte[] bytes)
        {
            var serializer = new DataContractJsonSerializer(typeof(LicensePayload));
            using (var ms = new MemoryStream(bytes, false))
                return serializer.ReadObject(ms) as LicensePayload;
        }

        /// <summary>
        /// Returns null when the claims pass, or an Invalid result when they fail. IssuedUtc is
        /// required, and ExpiresUtc, when present, must be later than it. The out values are set
        /// even when only formats are checked.
        /// </summary>
        internal static LicenseCheckResult? ValidateTemporalClaims(LicensePayload? payload,
            DateTimeOffset utcNow, bool evaluateCurrentTime, out DateTimeOffset issuedUtc,
            out DateTimeOffset? expiresUtc)
        {
            issuedUtc = default(DateTimeOffset);
            expiresUtc = null;
            if (payload == null
                || string.IsNullOrWhiteSpace(payload.IssuedUtc)
                || !DateTimeOffset.TryParse(payload.IssuedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out issuedUtc))
            {
                return Invalid("授权签发时间格式无效。", payload, LicenseFailureReason.InvalidIssuedTime);
            }
            // AdjustToUniversal already gives offset zero; this keeps the comparisons below in UTC
            // whatever the parse returned.
            issuedUtc = issuedUtc.ToUniversalTime();

            if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc))
            {
                DateTimeOffset expiry;
                if (!DateTimeOffset.TryParse(payload.ExpiresUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiry))
                {
                    return Invalid("授权到期时间格式无效。", payload, LicenseFailureReason.InvalidExpirationTime);
                }
                expiry = expiry.ToUniversalTime();
                if (expiry <= issuedUtc)
                    return Invalid("授权到期时间必须晚于签发时间。", payload, LicenseFailureReason.InvalidExpirationTime);
                expiresUtc = expiry;
            }

            // Callers that only inspect a token stop here, so elapsed time never fails them.
            if (!evaluateCurrentTime)
                return null;

            DateTimeOffset currentUtc = utcNow.ToUniversalTime();
            // Skew is applied only to the issue side. For example, with a 5-minute skew, a clock 3
            // minutes behind the issue time passes, and one 6 minutes behind fails.
            if (currentUtc + LicenseClockGuard.AllowedClockSkew < issuedUtc)
                return Invalid("电脑时间早于授权签发时间，请开启 Windows 自动校时后重试。", payload,
                    LicenseFailureReason.NotYetValid);

            // Expiry is exclusive: the license fails at the exact expiry instant.
            if (expiresUtc.HasValue && currentUtc >= expiresUtc.Value)
                return Invalid("授权已到期，请联系许老师续期。", payload, LicenseFailureReason.Expired);

            return null;
        }

        /// <summary>
        /// Picks the reference time. Perpetual or missing payloads use LicenseClockGuard.UtcNow
        /// with trustedTime false. Dated ones must get TrustedTimeService time, or the check fails.
        /// </summary>
        private static LicenseCheckResult? ResolveValidationTime(LicensePayload? payload,
            out DateTimeOffset utcNow, out bool trustedTime)
        {
            trustedTime = false;
            utcNow = LicenseClockGuard.UtcNow;
            if (payload == null || string.IsNullOrWhiteSpace(payload.ExpiresUtc))
                return null;

            var trusted = TrustedTimeService.GetUtcNow();
            if (trusted == null || !trusted.IsSuccess)
            {
                // A null reply counts as Unavailable. Only the Inconsistent kind maps to
                // TrustedTimeInconsistent, and every other failure maps to TrustedTimeUnavailable.
                var kind = trusted == null ? TrustedTimeFailureKind.Unavailable : trusted.FailureKind;
                return Invalid(trusted == null ? "无法连接授权校时服务，请检查网络后重试。" : trusted.Message,
                    payload, kind == TrustedTimeFailureKind.Inconsistent
                        ? LicenseFailureReason.TrustedTimeInconsistent
                        : LicenseFailureReason.TrustedTimeUnavailable);
            }

            utcNow = trusted.UtcNow.ToUniversalTime();
            trustedTime = true;
            return null;
        }

        internal static LicenseCheckResult Valid(LicensePayload payload)
        {
            return new LicenseCheckResult
            {
                IsValid = true,
                Message = "授权有效",
                Payload = payload,
                FailureReason = LicenseFailureReason.None
            };
        }

        internal static LicenseCheckResult Invalid(string message, LicensePayload? payload,
            LicenseFailureReason reason)
        {
            return new LicenseCheckResult
            {
                IsValid = false,
                Message = message,
                Payload = payload,
                FailureReason = reason
            };
        }

        /// <summary>
        /// Strips every whitespace character, including ones inside the token, so tokens wrapped
        /// across lines in an email still verify.
        /// </summary>
        private static string NormalizeToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return string.Empty;
            return new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            return System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Accepts only canonical Base64URL: the decoded bytes are re-encoded and must equal the
        /// input exactly, which rejects padding, standard '+' and '/' characters, and stray
        /// trailing bits.
        /// </summary>
        private static byte[] Base64UrlDecode(string text)
        {
            string original = text;
            string s = text.Replace('-', '+').Replace('_', '/');
            // A remainder of 2 needs "==" and a remainder of 3 needs "=". A remainder of 1 is
            // never valid, and FromBase64String throws, which the caller reports as Malformed.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            var decoded = System.Convert.FromBase64String(s);
            if (!string.Equals(Base64UrlEncode(decoded), original, StringComparison.Ordinal))
                throw new FormatException("授权码包含非规范 Base64URL 数据。");
            return decoded;
        }

        /// <summary>
        /// Encodes 5 bits per character, most significant first, and pads a final partial group
        /// with zero bits on the right.
        /// </summary>
        private static string ToBase32(byte[] data)
        {
            // Thirty-two symbols without I, O, 0 or 1, so the code can be read aloud or retyped
            // without confusion.
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var result = new StringBuilder();
            int buffer = 0; int bits = 0;
            foreach (byte b in data)
            {
                // Bits above the ones still pending are masked off by "& 31", so the growing
                // buffer never affects the output. For 15 input bytes it stays within int range.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    result.Append(alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Runs only when the bit count is not a multiple of 5; for the 15 bytes passed by
            // GetMachineRequestCode, 120 bits leave nothing over.
            if (bits > 0) result.Append(alphabet[(buffer << (5 - bits)) & 31]);
            return result.ToString();
        }

    }
}
