/*
 * Issues and checks licence tokens tied to one machine. A token has three dot-separated parts: a
 * fixed prefix, a Base64URL JSON payload, and an RSA SHA-256 signature over the first two.
 * VerifyTokenCore checks the format, signature, product, machine code and date ordering.
 * ResolveValidationTime then picks the current time, which must come from TrustedTimeService when
 * the licence can expire. LicenseClockGuard adds a stateful clock check before a licence is loaded
 * or saved. SaveToken runs every check first and only then writes the normalised token to the
 * licence file, through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Licensing
{
    /// <summary>
    /// Outcome of any check; the setters are internal, so only this assembly builds results,
    /// through Valid and Invalid.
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
        public const string ProductCode = "ELRIVIA-GH-TUTOR-RH8";
        private const string TokenPrefix = "AZH1";

        /// <summary>
        /// RSA public key parts as standard Base64; GetPublicKey turns them into fresh byte arrays
        /// on each call.
        /// </summary>
        private const string PublicModulus =
            "1EdmEnmKyLUg7QOR/qDWlFybwZFimp5W6iElzS3tN7EIrQ6yXDSFZIvGbIyVsXrIeWEwzmds73SXuwSqcw7L6UjE/x5diATFMU+8clU8gZrOvaUw66PkCYtLxXmc2VJXhH8s5ZxF+5V7CV8izw97JyoPmD01vNZ8bO1EG+BGqG8/RuoUnBi/4mqmOrA0ybJu74AjdvsMwGKjcC2B9ow28RRljnK2PrYxdGPOcBECeMB7lKBvvFJWR8c5ysaAiF4hhO2OxQhRIkaNDUV5GhsacowiUEbV5IHiagmDf6gJ+ZZSSxQ2ab9bJf5acFiSIrnqYISGq8xurM6NDAhHMMEv1Q==";
        private const string PublicExponent = "AQAB";

        public static string LicenseDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElriviaTeacher",
            "GhTutor");

        public static string LicensePath => Path.Combine(LicenseDirectory, "license.azhlic");
        public static string ClockStatePath => LicenseClockGuard.StateFilePath;

        /// <summary>
        /// Gives a stable per-machine code that the payload's Machine field must match. It hashes
        /// ProductCode, a bar and the Windows MachineGuid with SHA-256. It keeps the first 15 bytes
        /// (120 bits), which encode to exactly 24 Base32 characters. These are grouped as the
        /// prefix and six dash-separated blocks of four.
        /// </summary>
        public static string GetMachineRequestCode()
        {
            string machineIdentity = null;
            try
            {
                machineIdentity = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) as string;
            }
            catch
            {
                machineIdentity = null;
            }

            if (string.IsNullOrWhiteSpace(machineIdentity))
            {
                // The fallback joins machine name, domain and OS version string, so an OS update
                // that changes the version string also changes the request code.
                machineIdentity = Environment.MachineName + "|" +
                    Environment.UserDomainName + "|" +
                    Environment.OSVersion.VersionString;
            }

            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ProductCode + "|" + machineIdentity));
            }

            // 15 bytes give 120 bits, and 120 / 5 = 24 symbols with no leftover bits, so the
            // padding branch in ToBase32 is never used here.
            string id = ToBase32(hash.Take(15).ToArray());
            var sb = new StringBuilder("AZH8");
            for (int i = 0; i < id.Length; i += 4)
            {
                sb.Append('-');
                // Math.Min only matters for lengths that are not a multiple of four; with 24
                // characters every group is full.
                sb.Append(id.Substring(i, Math.Min(4, id.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks order, cheapest first: file exists, then the token's static checks, then time
        /// source, then clock-state validation. Bootstrapping is disabled, so clock state must
        /// already exist from a previous SaveToken.
        /// </summary>
        public static LicenseCheckResult LoadInstalledLicense()
        {
            try
            {
                if (!File.Exists(LicensePath))
                    return Invalid("尚未安装授权码。", null, LicenseFailureReason.Missing);
                string token = File.ReadAllText(LicensePath, Encoding.UTF8);
                // Uses the local clock with evaluateCurrentTime false, so only the signature,
                // product, machine and date ordering are checked here, not expiry.
                var staticResult = VerifyTokenCore(
                    token,
                    GetPublicKey(),
                    LicenseClockGuard.UtcNow,
                    false);
                if (!staticResult.IsValid)
                    return staticResult;
                DateTimeOffset utcNow;
                bool trustedTime;
                var timeFailure = ResolveValidationTime(staticResult.Payload, out utcNow, out trustedTime);
                if (timeFailure != null)
                    return timeFailure;
                // The token is normalised again because the file content may contain whitespace,
                // and the clock guard receives the same form that SaveToken wrote.
                return LicenseClockGuard.ValidateInstalledLicense(
                    NormalizeToken(token),
                    staticResult.Payload,
                    utcNow,
                    false,
                    trustedTime);
            }
            catch (Exception ex)
            {
                // Every exception here, including from the clock guard or the time service, is
                // reported with the ClockStateUnavailable reason.
                return Invalid(
                    "读取授权文件失败：" + ex.Message,
                    null,
                    LicenseFailureReason.ClockStateUnavailable);
            }
        }

        public static void SaveToken(string token)
        {
            // Clock-state bootstrapping is allowed only when no state replica exists yet.
            SaveToken(token, !LicenseClockGuard.HasAnyStateReplica);
        }

        /// <summary>
        /// Runs the same checks as LoadInstalledLicense but throws instead of returning a failure.
        /// Because of this, a rejected token never overwrites an existing licence file. The clock
        /// guard is run with the caller's bootstrap flag before anything touches the disk.
        /// </summary>
        internal static void SaveToken(string token, bool allowClockStateBootstrap)
        {
            var verification = VerifyTokenCore(
                token,
                GetPublicKey(),
                LicenseClockGuard.UtcNow,
                false);
            if (!verification.IsValid)
                throw new InvalidOperationException(verification.Message);

            DateTimeOffset utcNow;
            bool trustedTime;
            var timeFailure = ResolveValidationTime(verification.Payload, out utcNow, out trustedTime);
            if (timeFailure != null)
                throw new InvalidOperationException(timeFailure.Message);

            string normalizedToken = NormalizeToken(token);
            var clockResult = LicenseClockGuard.ValidateInstalledLicense(
                normalizedToken,
                verification.Payload,
                utcNow,
                allowClockStateBootstrap,
                trustedTime);
            if (!clockResult.IsValid)
                throw new InvalidOperationException(clockResult.Message);

            Directory.CreateDirectory(LicenseDirectory);
            var tokenBytes = new UTF8Encoding(false).GetBytes(normalizedToken);
            // A random suffix makes the temporary name unique, so CreateNew cannot collide with a
            // parallel save.
            string temporaryPath = LicensePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(tokenBytes, 0, tokenBytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename, so a crash cannot
                    // leave a licence file half written.
                    stream.Flush(true);
                }

                if (File.Exists(LicensePath))
                {
                    // File.Replace swaps content into the existing file without keeping a backup
                    // and ignores metadata merge errors.
                    File.Replace(temporaryPath, LicensePath, null, true);
                }
                else
                {
                    try
                    {
                        File.Move(temporaryPath, LicensePath);
                    }
                    catch (IOException)
                    {
                        // Another activation may have created the target after the initial
                        // existence check.
                        if (!File.Exists(LicensePath)) throw;
                        File.Replace(temporaryPath, LicensePath, null, true);
                    }
                }
            }
            finally
            {
                // Clears the plaintext token buffer and removes the temporary file if a move or
                // replace failed. Errors during that cleanup are swallowed, so they cannot hide
                // the original exception.
                Array.Clear(tokenBytes, 0, tokenBytes.Length);
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Public check without clock-state tracking. A licence with no ExpiresUtc skips the time
        /// service and any current-time check. Only an expiring licence is checked against trusted
        /// time, for both not-yet-valid and expired.
        /// </summary>
        public static LicenseCheckResult VerifyToken(string token)
        {
            var staticResult = InspectToken(token);
            if (!staticResult.IsValid)
                return staticResult;

            if (string.IsNullOrWhiteSpace(staticResult.Payload.ExpiresUtc))
                return staticResult;
            DateTimeOffset utcNow;
            bool trustedTime;
            var timeFailure = ResolveValidationTime(staticResult.Payload, out utcNow, out trustedTime);
            if (timeFailure != null)
                return timeFailure;
            DateTimeOffset validationTime;
            DateTimeOffset? unusedExpiration;
            // The out values are not needed here; a null result means all temporal claims passed,
            // so a Valid result is built.
            return ValidateTemporalClaims(
                       staticResult.Payload,
                       utcNow,
                       true,
                       out validationTime,
                       out unusedExpiration) ?? Valid(staticResult.Payload);
        }

        public static LicenseCheckResult InspectToken(string token)
        {
            return VerifyTokenCore(
                token,
                GetPublicKey(),
                LicenseClockGuard.UtcNow,
                false);
        }

        /// <summary>
        /// Every failure, including decoding or JSON exceptions, comes back as a result and is
        /// never thrown. The signature is checked before the payload is deserialised, so unsigned
        /// JSON is never parsed.
        /// </summary>
        private static LicenseCheckResult VerifyTokenCore(
            string token,
            RSAParameters verificationKey,
            DateTimeOffset utcNow,
            bool evaluateCurrentTime)
        {
            try
            {
                string normalized = NormalizeToken(token);
                var parts = normalized.Split('.');
                // Empty or whitespace input normalises to an empty string, which splits into one
                // part and ends here as Malformed.
                if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal))
                    return Invalid("授权码格式不正确。", null, LicenseFailureReason.Malformed);
                var payloadBytes = Base64UrlDecode(parts[1]);
                var signature = Base64UrlDecode(parts[2]);
                // The signature covers the exact payload text as received, after whitespace
                // removal; Base64UrlDecode also ensures this text is the only encoding of its
                // bytes.
                var signedBytes = Encoding.UTF8.GetBytes(TokenPrefix + "." + parts[1]);

                bool valid;
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(verificationKey);
                    valid = rsa.VerifyData(
                        signedBytes,
                        signature,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
                if (!valid)
                    return Invalid("授权签名无效，请向阿准老师重新申请。", null, LicenseFailureReason.SignatureInvalid);

                var payload = DeserializePayload(payloadBytes);
                // A null payload (JSON of another shape) or any Version other than 1 is reported
                // as WrongProduct.
                if (payload == null || payload.Version != 1 ||
                    !string.Equals(payload.Product, ProductCode, StringComparison.Ordinal))
                    return Invalid("授权码不属于本产品。", payload, LicenseFailureReason.WrongProduct);

                string machine = GetMachineRequestCode();
                // The machine code is compared case-insensitively, so a code typed in lower case
                // still matches.
                if (!string.Equals(payload.Machine, machine, StringComparison.OrdinalIgnoreCase))
                    return Invalid("授权码与当前电脑不匹配。", payload, LicenseFailureReason.WrongMachine);

                DateTimeOffset validationTime;
                DateTimeOffset? unusedExpiration;
                var temporalFailure = ValidateTemporalClaims(
                    payload,
                    utcNow,
                    evaluateCurrentTime,
                    out validationTime,
                    out unusedExpiration);
                if (temporalFailure != null) return temporalFailure;

                return Valid(payload);
            }
            catch (Exception ex)
            {
                return Invalid("授权码无法解析：" + ex.Message, null, LicenseFailureReason.Malformed);
            }
        }

        /// <summary>
        /// Sets Version and Product on the caller's payload object before serialising, so the
        /// caller sees those fields changed. The result has the three-part shape that
        /// VerifyTokenCore expects.
        /// </summary>
        public static string CreateSignedToken(LicensePayload payload, RSAParameters privateKey)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            payload.Version = 1;
            payload.Product = ProductCode;
            string body = Base64UrlEncode(SerializePayload(payload));
            var signedBytes = Encoding.UTF8.GetBytes(TokenPrefix + "." + body);
            byte[] signature;
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(privateKey);
                signature = rsa.SignData(signedBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return TokenPrefix + "." + body + "." + Base64UrlEncode(signature);
        }

        private static RSAParameters GetPublicKey()
        {
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicModulus),
                Exponent = Convert.FromBase64String(PublicExponent)
            };
        }

        private static byte[] SerializePayload(LicensePayload payload)
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                typeof(LicensePayload));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, payload);
                return stream.ToArray();
            }
        }

        private static LicensePayload DeserializePayload(byte[] bytes)
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                typeof(LicensePayload));
            using (var stream = new MemoryStream(bytes, false))
                return serializer.ReadObject(stream) as LicensePayload;
        }

        /// <summary>
        /// Returns null on success. issuedUtc is always parsed. expiresUtc stays null when
        /// ExpiresUtc is blank, which means the licence never expires. Current-time checks run only
        /// when evaluateCurrentTime is true.
        /// </summary>
        internal static LicenseCheckResult ValidateTemporalClaims(
            LicensePayload payload,
            DateTimeOffset utcNow,
            bool evaluateCurrentTime,
            out DateTimeOffset issuedUtc,
            out DateTimeOffset? expiresUtc)
        {
            issuedUtc = default(DateTimeOffset);
            expiresUtc = null;
            // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
            // turns any given offset into UTC.
            if (payload == null || string.IsNullOrWhiteSpace(payload.IssuedUtc)
                || !DateTimeOffset.TryParse(
                    payload.IssuedUtc,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                    out issuedUtc))
            {
                return Invalid(
                    "授权签发时间格式无效。",
                    payload,
                    LicenseFailureReason.InvalidIssuedTime);
            }
            issuedUtc = issuedUtc.ToUniversalTime();
            if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc))
            {
                DateTimeOffset parsedExpiry;
                if (!DateTimeOffset.TryParse(
                        payload.ExpiresUtc,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                        out parsedExpiry))
                {
                    return Invalid(
                        "授权到期时间格式无效。",
                        payload,
                        LicenseFailureReason.InvalidExpirationTime);
                }
                parsedExpiry = parsedExpiry.ToUniversalTime();
                // An expiry equal to the issue time is rejected, so a valid licence lasts for a
                // positive span.
                if (parsedExpiry <= issuedUtc)
                {
                    return Invalid(
                        "授权到期时间必须晚于签发时间。",
                        payload,
                        LicenseFailureReason.InvalidExpirationTime);
                }
                expiresUtc = parsedExpiry;
            }
            if (!evaluateCurrentTime)
                return null;

            var validationUtc = utcNow.ToUniversalTime();
            // A local clock running slightly behind the issuer is tolerated. With skew S, issued
            // 10:00 and a local time of 10:00 minus S, the sum equals issued, and that is not
            // less, so it passes.
            if (validationUtc + LicenseClockGuard.AllowedClockSkew < issuedUtc)
                return Invalid("电脑时间早于授权签发时间，请开启 Windows 自动校时后重试。", payload, LicenseFailureReason.NotYetValid);
            // Expiry is exclusive: at exactly ExpiresUtc the licence is already expired.
            if (expiresUtc.HasValue && validationUtc >= expiresUtc.Value)
                return Invalid("授权已到期，请联系阿准老师续期。", payload, LicenseFailureReason.Expired);
            return null;
        }

        /// <summary>
        /// Licences without expiry use the local clock of LicenseClockGuard with trustedTime false
        /// and make no network call. Expiring licences need a successful TrustedTimeService sample.
        /// A missing sample counts as Unavailable; a failed sample keeps its own message, and only
        /// its Inconsistent kind gets a separate reason.
        /// </summary>
        private static LicenseCheckResult ResolveValidationTime(
            LicensePayload payload,
            out DateTimeOffset utcNow,
            out bool trustedTime)
        {
            trustedTime = false;
            utcNow = LicenseClockGuard.UtcNow;
            if (payload == null || string.IsNullOrWhiteSpace(payload.ExpiresUtc))
                return null;
            var sample = TrustedTimeService.GetUtcNow();
            if (sample == null || !sample.IsSuccess)
            {
                var failureKind = sample == null
                    ? TrustedTimeFailureKind.Unavailable
                    : sample.FailureKind;
                return Invalid(
                    sample == null ? "无法连接授权校时服务，请检查网络后重试。" : sample.Message,
                    payload,
                    failureKind == TrustedTimeFailureKind.Inconsistent
                        ? LicenseFailureReason.TrustedTimeInconsistent
                        : LicenseFailureReason.TrustedTimeUnavailable);
            }
            utcNow = sample.UtcNow.ToUniversalTime();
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

        internal static LicenseCheckResult Invalid(
            string message,
            LicensePayload payload,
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

        private static string NormalizeToken(string token)
        {
            // Removes all whitespace anywhere in the token, such as line breaks in pasted text,
            // not just at the ends.
            return string.IsNullOrWhiteSpace(token) ? string.Empty :
                new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            // Standard Base64 with the padding removed and '+' and '/' swapped for '-' and '_'.
            return Convert.ToBase64String(bytes).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string text)
        {
            string original = text;
            string normalized = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding that encoding dropped. A length that leaves 1 over is not valid
            // Base64 and makes FromBase64String throw.
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }
            var bytes = Convert.FromBase64String(normalized);
            // Reject several Base64 strings that System.Convert tolerates but are
            // not the unique encoding of the same bytes. The token is tamper-evident;
            // exact canonical ASCII eliminates pointless ambiguity.
            if (!string.Equals(Base64UrlEncode(bytes), original, StringComparison.Ordinal))
                throw new FormatException("授权码包含非规范 Base64URL 数据。");
            return bytes;
        }

        /// <summary>
        /// Packs bits from most significant down into 5-bit symbols. The alphabet leaves out I, O,
        /// 0 and 1. The buffer keeps shifting left, but only its low bits are read, and unchecked
        /// int shifts discard the high ones. Example: first byte 0xFF gives (255 &gt;&gt; 3) &amp;
        /// 31 = 31, which is '9', and 3 bits remain.
        /// </summary>
        private static string ToBase32(byte[] data)
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var result = new StringBuilder();
            int buffer = 0;
            int bitsLeft = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bitsLeft += 8;
                while (bitsLeft >= 5)
                {
                    result.Append(alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                    bitsLeft -= 5;
                }
            }
            if (bitsLeft > 0)
                result.Append(alphabet[(buffer << (5 - bitsLeft)) & 31]);
            return result.ToString();
        }
    }
}
