/*
 * Enforces expiring licenses against clock rollback by keeping, per user and machine, the latest
 * UTC time ever accepted and the hashes of tokens already found expired. ValidateInstalledLicense
 * first checks the payload's temporal claims, then, for licenses with an expiry, requires trusted
 * time and serializes access with an in-process lock plus a named system mutex. It then reads and
 * merges two DPAPI-protected replicas (a file and a current-user registry value) and compares the
 * current time with the stored maximum and a per-process stopwatch. The advanced state is written
 * back to both replicas, and a corrupt or unreadable replica fails the check instead of being
 * skipped.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Licensing
{
    internal static class LicenseClockGuard
    {
        /// <summary>
        /// JSON shape of one replica. The Name values define the stored format, so renaming one
        /// leaves that member unset when older replicas are read back, which then fails identity or
        /// time parsing.
        /// </summary>
        [DataContract]
        private sealed class LicenseClockState
        {
            [DataMember(Name = "version", Order = 0)]
            public int Version { get; set; }

            [DataMember(Name = "product", Order = 1)]
            public string Product { get; set; }

            [DataMember(Name = "machine", Order = 2)]
            public string Machine { get; set; }

            /// <summary>
            /// Round-trip ("O") UTC text of the latest time ever accepted, read back through
            /// TryParseUtc.
            /// </summary>
            [DataMember(Name = "maximumSeenUtc", Order = 3)]
            public string MaximumSeenUtc { get; set; }

            /// <summary>
            /// Upper-case hex SHA-256 of normalized tokens already judged expired, capped at
            /// MaximumExpiredLicenseHashes with the oldest entries dropped first.
            /// </summary>
            [DataMember(Name = "expiredLicenseHashes", Order = 4)]
            public System.Collections.Generic.List<string> ExpiredLicenseHashes { get; set; }
        }

        /// <summary>
        /// Outcome of ReadState: FailureReason None with a merged State, or a null State when no
        /// replica exists; otherwise a failure reason and user message.
        /// </summary>
        private sealed class StateAggregate
        {
            public LicenseClockState State { get; set; }
            public LicenseFailureReason FailureReason { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Corrupt means data exists but cannot be decrypted, deserialized or has the wrong type;
        /// Unavailable means reading threw some other error.
        /// </summary>
        private enum ReplicaStatus
        {
            Missing = 0,
            Valid = 1,
            Corrupt = 2,
            Unavailable = 3
        }

        private sealed class ReplicaRead
        {
            public ReplicaStatus Status { get; private set; }
            public LicenseClockState State { get; private set; }
            public string Error { get; private set; }

            public static ReplicaRead Missing()
            {
                return new ReplicaRead { Status = ReplicaStatus.Missing };
            }

            public static ReplicaRead Valid(LicenseClockState state)
            {
                return new ReplicaRead { Status = ReplicaStatus.Valid, State = state };
            }

            public static ReplicaRead Corrupt()
            {
                return new ReplicaRead { Status = ReplicaStatus.Corrupt };
            }

            public static ReplicaRead Unavailable(string error)
            {
                return new ReplicaRead { Status = ReplicaStatus.Unavailable, Error = error };
            }
        }

        /// <summary>
        /// IsStateIdentityValid requires this exact version, so changing it makes every existing
        /// replica count as corrupt.
        /// </summary>
        private const int StateVersion = 1;
        private const string StateFileName = "license-clock-v1.azhstate";
        private const string RegistrySubKey = @"Software\ElriviaTeacher\GhTutor";
        private const string RegistryValueName = "LicenseClockStateV1";
        private const int MutexTimeoutMilliseconds = 10000;
        private const int MaximumExpiredLicenseHashes = 128;
        /// <summary>
        /// SyncRoot serializes threads inside this process and guards the session fields; the named
        /// mutex covers other processes.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Passed to both Protect and Unprotect; changing it makes existing replicas fail with
        /// CryptographicException and read as Corrupt.
        /// </summary>
        private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("ELRIVIA-GH-TUTOR-RH8|LICENSE-CLOCK|1");
        /// <summary>
        /// Per-process anchor for GetMonotonicNow, only touched while SyncRoot is held.
        /// </summary>
        private static string _sessionMachine;
        private static DateTimeOffset _sessionAnchorUtc;
        private static Stopwatch _sessionStopwatch;

        /// <summary>
        /// Tolerance applied in the rollback and not-yet-valid comparisons.
        /// </summary>
        internal static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(2);

        internal static DateTimeOffset UtcNow
        {
            get { return DateTimeOffset.UtcNow.ToUniversalTime(); }
        }

        internal static string StateFilePath
        {
            get { return Path.Combine(ActivationService.LicenseDirectory, StateFileName); }
        }

        /// <summary>
        /// Reports true on any exception, so callers treat an unreadable location as holding a
        /// replica.
        /// </summary>
        internal static bool HasAnyStateReplica
        {
            get
            {
                try
                {
                    if (File.Exists(StateFilePath))
                    {
                        return true;
                    }
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EffectiveRegistrySubKey, false))
                    {
                        return key != null && key.GetValue(RegistryValueName) != null;
                    }
                }
                catch
                {
                    return true;
                }
            }
        }

        private static string EffectiveRegistrySubKey
        {
            get { return RegistrySubKey; }
        }

        /// <summary>
        /// Returns an ActivationService result. trustedTime states that utcNow came from a network
        /// time check; allowBootstrap lets a missing state be created when none exists.
        /// </summary>
        internal static LicenseCheckResult ValidateInstalledLicense(
            string normalizedToken,
            LicensePayload payload,
            DateTimeOffset utcNow,
            bool allowBootstrap,
            bool trustedTime)
        {
            DateTimeOffset notBefore;
            DateTimeOffset? expiresAt;
            LicenseCheckResult claimResult = ActivationService.ValidateTemporalClaims(
                payload,
                utcNow,
                false,
                out notBefore,
                out expiresAt);
            // A non-null result means the temporal claims were already rejected, so the clock
            // state is never touched.
            if (claimResult != null)
            {
                return claimResult;
            }

            DateTimeOffset currentUtc = utcNow.ToUniversalTime();
            // Licenses with no expiry are valid without taking the mutex or reading any replica.
            if (!expiresAt.HasValue)
            {
                return ActivationService.Valid(payload);
            }

            if (!trustedTime)
            {
                return ActivationService.Invalid(
                    "限时授权必须完成联网校时，请检查网络后重试。",
                    payload,
                    LicenseFailureReason.TrustedTimeUnavailable);
            }

            // Trimmed upper-case machine id, used both for the mutex name and for matching stored
            // replicas, so the same machine always maps to the same lock and state.
            string machine = (payload.Machine ?? string.Empty).Trim().ToUpperInvariant();
            string tokenHash = ComputeSha256Hex(normalizedToken ?? string.Empty);
            // The Global\ prefix makes the mutex visible across sessions; the suffix is the first
            // 24 hex characters of a hash of machine and user scope, so different users do not
            // block each other.
            string mutexName = @"Global\ElriviaGhTutor-LicenseClock-" +
                               ComputeSha256Hex("ELRIVIA-GH-TUTOR-RH8|" + machine + "|" + GetCurrentUserScope()).Substring(0, 24);

            lock (SyncRoot)
            {
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    bool hasLock = false;
                    try
                    {
                        try
                        {
                            hasLock = mutex.WaitOne(MutexTimeoutMilliseconds);
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex still grants ownership, so the check proceeds.
                            hasLock = true;
                        }
                        if (!hasLock)
                        {
                            return ActivationService.Invalid(
                                "授权时间保护正被另一进程占用，请关闭 Rhino 后重试。",
                                payload,
                                LicenseFailureReason.ClockStateUnavailable);
                        }

                        // Read only while holding the mutex, so another process cannot write
                        // between this read and the later persist.
                        StateAggregate stateAggregate = ReadState(machine);
                        if (stateAggregate.FailureReason != LicenseFailureReason.None)
                        {
                            return ActivationService.Invalid(stateAggregate.Message, payload, stateAggregate.FailureReason);
                        }

                        LicenseClockState state = stateAggregate.State;
                        if (state == null)
                        {
                            // Already expired on first sight: with allowBootstrap the token hash
                            // is recorded and persisted, so it stays expired even if the clock is
                            // later moved back; without it the result is simply Expired.
                            if (currentUtc >= expiresAt.Value)
                            {
                                if (allowBootstrap)
                                {
                                    state = CreateInitialState(machine, currentUtc);
                                    AddExpiredHash(state, tokenHash);
                                    LicenseCheckResult persistResult = PersistState(state, payload);
                                    if (persistResult != null)
                                    {
                                        return persistResult;
                                    }
                                }
                                return ActivationService.Invalid("授权已到期，请联系王老师续期。", payload, LicenseFailureReason.Expired);
                            }

                            if (!allowBootstrap && !trustedTime)
                            {
                                return ActivationService.Invalid(
                                    "授权时间保护状态缺失，请使用最新版安装器修复授权。",
                                    payload,
                                    LicenseFailureReason.ClockStateMissing);
                            }
                            // The new state starts at the later of now and notBefore; e.g. now
                            // 10:00 and notBefore 10:01 give a maximum of 10:01, which still
                            // passes the rollback check because 10:00 plus 2 minutes is 10:02.
                            state = CreateInitialState(machine, Max(currentUtc, notBefore));
                        }

                        // A recorded hash keeps this token expired whatever the current clock
                        // says.
                        if (ContainsHash(state.ExpiredLicenseHashes, tokenHash))
                        {
                            return ActivationService.Invalid("授权已到期，请联系王老师续期。", payload, LicenseFailureReason.Expired);
                        }

                        DateTimeOffset storedMaximum;
                        if (!TryParseUtc(state.MaximumSeenUtc, out storedMaximum))
                        {
                            return ActivationService.Invalid(
                                "授权时间保护状态无效，请联系王老师处理。",
                                payload,
                                LicenseFailureReason.ClockStateCorrupt);
                        }

                        // The stopwatch-based time keeps advancing within this process even if the
                        // wall clock is changed.
                        DateTimeOffset monotonicNow = GetMonotonicNow(machine, currentUtc, storedMaximum);
                        // Rollback is flagged when the current time is more than 2 minutes behind
                        // either bound; e.g. stored 12:00 with current 11:57 gives 11:59 < 12:00
                        // and fails, while current 11:59 gives 12:01 and passes.
                        if (currentUtc + AllowedClockSkew < storedMaximum ||
                            currentUtc + AllowedClockSkew < monotonicNow)
                        {
                            return ActivationService.Invalid(
                                "检测到电脑时间被回拨，授权已暂停。请开启 Windows 自动校时并联系王老师。",
                                payload,
                                LicenseFailureReason.ClockRollback);
                        }

                        // Expiry is judged at the furthest of the three times; e.g. current 11:59
                        // with stored 12:00 gives an effective 12:00.
                        DateTimeOffset effectiveNow = Max(currentUtc, Max(storedMaximum, monotonicNow));
                        if (effectiveNow + AllowedClockSkew < notBefore)
                        {
                            return ActivationService.Invalid(
                                "电脑时间早于授权签发时间，请开启 Windows 自动校时后重试。",
                                payload,
                                LicenseFailureReason.NotYetValid);
                        }

                        // On expiry the hash is recorded and the maximum advanced before
                        // answering; a persist failure is returned instead of Expired.
                        if (effectiveNow >= expiresAt.Value)
                        {
                            AddExpiredHash(state, tokenHash);
                            state.MaximumSeenUtc = Max(storedMaximum, effectiveNow).ToString("O", CultureInfo.InvariantCulture);
                            LicenseCheckResult expiredPersist = PersistState(state, payload);
                            if (expiredPersist != null)
                            {
                                return expiredPersist;
                            }
                            return ActivationService.Invalid("授权已到期，请联系王老师续期。", payload, LicenseFailureReason.Expired);
                        }

                        // The success path also advances and persists the maximum, so a failed
                        // save turns a valid license into ClockStateUnavailable.
                        state.MaximumSeenUtc = effectiveNow.ToString("O", CultureInfo.InvariantCulture);
                        LicenseCheckResult persistSuccess = PersistState(state, payload);
                        if (persistSuccess != null)
                        {
                            return persistSuccess;
                        }
                        return ActivationService.Valid(payload);
                    }
                    catch (Exception ex)
                    {
                        return ActivationService.Invalid(
                            "授权时间保护不可用：" + ex.Message,
                            payload,
                            LicenseFailureReason.ClockStateUnavailable);
                    }
                    finally
                    {
                        // Release only when ownership was acquired; release errors are swallowed
                        // so they cannot replace the result already chosen.
                        if (hasLock)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
        }

        private static LicenseClockState CreateInitialState(string machine, DateTimeOffset maximumSeen)
        {
            return new LicenseClockState
            {
                Version = StateVersion,
                Product = "ELRIVIA-GH-TUTOR-RH8",
                Machine = machine,
                MaximumSeenUtc = maximumSeen.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ExpiredLicenseHashes = new System.Collections.Generic.List<string>()
            };
        }

        /// <summary>
        /// Reads both replicas. If any is corrupt or unavailable, the whole read fails; with none
        /// present it returns a null State. Otherwise every valid replica must match this machine,
        /// then they are merged: the later maximum time wins and the hash lists are unioned.
        /// </summary>
        private static StateAggregate ReadState(string machine)
        {
            ReplicaRead fileRead = ReadFileReplica();
            ReplicaRead registryRead = ReadRegistryReplica();
            // Array order puts the file first, so when both replicas fail the file's failure is
            // the one reported.
            ReplicaRead corruptOrUnavailable = new[] { fileRead, registryRead }
                .FirstOrDefault(value => value.Status == ReplicaStatus.Corrupt || value.Status == ReplicaStatus.Unavailable);
            if (corruptOrUnavailable != null)
            {
                return new StateAggregate
                {
                    FailureReason = corruptOrUnavailable.Status == ReplicaStatus.Corrupt
                        ? LicenseFailureReason.ClockStateCorrupt
                        : LicenseFailureReason.ClockStateUnavailable,
                    Message = corruptOrUnavailable.Status == ReplicaStatus.Corrupt
                        ? "授权时间保护状态已损坏或被修改，请联系王老师处理。"
                        : "无法读取授权时间保护状态：" + corruptOrUnavailable.Error
                };
            }

            System.Collections.Generic.List<LicenseClockState> validStates = new[] { fileRead, registryRead }
                .Where(value => value.Status == ReplicaStatus.Valid)
                .Select(value => value.State)
                .ToList();
            if (validStates.Count == 0)
            {
                return new StateAggregate { FailureReason = LicenseFailureReason.None };
            }

            // A single mismatched replica fails the read, even if the other one matches.
            foreach (LicenseClockState candidate in validStates)
            {
                if (!IsStateIdentityValid(candidate, machine))
                {
                    return new StateAggregate
                    {
                        FailureReason = LicenseFailureReason.ClockStateCorrupt,
                        Message = "授权时间保护状态与当前电脑不匹配，请联系王老师处理。"
                    };
                }
            }

            // MinValue ensures the first parsed time is always taken.
            DateTimeOffset maximumSeen = DateTimeOffset.MinValue;
            System.Collections.Generic.List<string> hashes = new System.Collections.Generic.List<string>();
            foreach (LicenseClockState state in validStates)
            {
                DateTimeOffset candidateMaximum;
                if (!TryParseUtc(state.MaximumSeenUtc, out candidateMaximum))
                {
                    return new StateAggregate
                    {
                        FailureReason = LicenseFailureReason.ClockStateCorrupt,
                        Message = "授权时间保护状态中的时间无效，请联系王老师处理。"
                    };
                }

                maximumSeen = Max(maximumSeen, candidateMaximum);
                if (state.ExpiredLicenseHashes != null)
                {
                    foreach (string value in state.ExpiredLicenseHashes)
                    {
                        // Blank entries are dropped and duplicates are detected
                        // case-insensitively, keeping the first occurrence in file-then-registry
                        // order.
                        if (!string.IsNullOrWhiteSpace(value) && !ContainsHash(hashes, value))
                        {
                            hashes.Add(value);
                        }
                    }
                }
            }

            if (hashes.Count > MaximumExpiredLicenseHashes)
            {
                // Keeps only the last 128 entries in merge order.
                hashes = hashes.Skip(hashes.Count - MaximumExpiredLicenseHashes).ToList();
            }

            return new StateAggregate
            {
                State = new LicenseClockState
                {
                    Version = StateVersion,
                    Product = "ELRIVIA-GH-TUTOR-RH8",
                    Machine = machine,
                    MaximumSeenUtc = maximumSeen.ToString("O", CultureInfo.InvariantCulture),
                    ExpiredLicenseHashes = hashes
                }
            };
        }

        /// <summary>
        /// A missing file reads as Missing and any read exception as Unavailable; existing bytes go
        /// through DecodeReplica.
        /// </summary>
        private static ReplicaRead ReadFileReplica()
        {
            try
            {
                if (!File.Exists(StateFilePath))
                {
                    return ReplicaRead.Missing();
                }
                byte[] protectedBytes = File.ReadAllBytes(StateFilePath);
                return DecodeReplica(protectedBytes);
            }
            catch (Exception ex)
            {
                return ReplicaRead.Unavailable(ex.Message);
            }
        }

        /// <summary>
        /// A missing key or value reads as Missing, and a value that is not binary is Corrupt.
        /// </summary>
        private static ReplicaRead ReadRegistryReplica()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EffectiveRegistrySubKey, false))
                {
                    if (key == null)
                    {
                        return ReplicaRead.Missing();
                    }
                    object value = key.GetValue(RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null)
                    {
                        return ReplicaRead.Missing();
                    }
                    byte[] protectedBytes = value as byte[];
                    if (protectedBytes == null)
                    {
                        return ReplicaRead.Corrupt();
                    }
                    return DecodeReplica(protectedBytes);
                }
            }
            catch (Exception ex)
            {
                return ReplicaRead.Unavailable(ex.Message);
            }
        }

        /// <summary>
        /// Empty input is Corrupt. Bytes are unprotected with DPAPI for the current user and the
        /// fixed entropy, then deserialized as JSON. Cryptographic and serialization errors mean
        /// Corrupt, other errors mean Unavailable, so data protected for another user or with other
        /// entropy reads as Corrupt.
        /// </summary>
        private static ReplicaRead DecodeReplica(byte[] protectedBytes)
        {
            if (protectedBytes == null || protectedBytes.Length == 0)
            {
                return ReplicaRead.Corrupt();
            }

            try
            {
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
                try
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LicenseClockState));
                    using (MemoryStream stream = new MemoryStream(plainBytes, false))
                    {
                        LicenseClockState state = serializer.ReadObject(stream) as LicenseClockState;
                        return state == null ? ReplicaRead.Corrupt() : ReplicaRead.Valid(state);
                    }
                }
                finally
                {
                    // Clears the decrypted JSON whether or not deserialization succeeded.
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
            catch (CryptographicException)
            {
                return ReplicaRead.Corrupt();
            }
            catch (SerializationException)
            {
                return ReplicaRead.Corrupt();
            }
            catch (Exception ex)
            {
                return ReplicaRead.Unavailable(ex.Message);
            }
        }

        /// <summary>
        /// Returns null on success and a ClockStateUnavailable result otherwise. The file is
        /// written before the registry; if only the file write succeeds, the next ReadState still
        /// sees the newer maximum because it takes the later time and unions the hashes.
        /// </summary>
        private static LicenseCheckResult PersistState(LicenseClockState state, LicensePayload payload)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LicenseClockState));
                byte[] plainBytes;
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, state);
                    plainBytes = stream.ToArray();
                }
                byte[] protectedBytes;
                try
                {
                    protectedBytes = ProtectedData.Protect(plainBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
                }
                finally
                {
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }

                try
                {
                    WriteFileAtomically(StateFilePath, protectedBytes);
                    // CreateSubKey opens the key if it exists or creates it, with write access.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EffectiveRegistrySubKey, true))
                    {
                        if (key == null)
                        {
                            throw new IOException("无法创建当前用户授权状态注册表项。");
                        }
                        key.SetValue(RegistryValueName, protectedBytes, RegistryValueKind.Binary);
                        key.Flush();
                    }
                }
                finally
                {
                    Array.Clear(protectedBytes, 0, protectedBytes.Length);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ActivationService.Invalid(
                    "无法安全保存授权时间保护状态：" + ex.Message,
                    payload,
                    LicenseFailureReason.ClockStateUnavailable);
            }
        }

        /// <summary>
        /// Writes to a unique temporary file and then swaps it into place, so the target holds
        /// either the old or the new complete content. The temporary file is deleted in finally if
        /// it is still there.
        /// </summary>
        private static void WriteFileAtomically(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new IOException("授权时间状态目录无效。");
            }
            Directory.CreateDirectory(directory);
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails instead of overwriting if the random temporary name already
                // exists.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes OS buffers to disk before the swap.
                    stream.Flush(true);
                }

                if (File.Exists(path))
                {
                    File.Replace(temporaryPath, path, null, true);
                }
                else
                {
                    try
                    {
                        File.Move(temporaryPath, path);
                    }
                    catch (IOException)
                    {
                        if (!File.Exists(path))
                        {
                            throw;
                        }
                        File.Replace(temporaryPath, path, null, true);
                    }
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Version and product must match exactly, while the machine comparison ignores case.
        /// </summary>
        private static bool IsStateIdentityValid(LicenseClockState state, string machine)
        {
            return state != null &&
                   state.Version == StateVersion &&
                   string.Equals(state.Product, "ELRIVIA-GH-TUTOR-RH8", StringComparison.Ordinal) &&
                   string.Equals(state.Machine, machine, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a time anchored on the first call and advanced by Stopwatch elapsed time. The
        /// first call, or a different machine, re-anchors at max(now, maximumSeen). If the wall
        /// clock or the stored maximum has moved past the candidate, it re-anchors. E.g. anchored
        /// at 12:00 with 30 minutes elapsed gives 12:30, so a clock set back to 12:00 fails the
        /// rollback check.
        /// </summary>
        private static DateTimeOffset GetMonotonicNow(string machine, DateTimeOffset utcNow, DateTimeOffset maximumSeen)
        {
            DateTimeOffset baseline = Max(utcNow, maximumSeen);
            if (_sessionStopwatch == null || !string.Equals(_sessionMachine, machine, StringComparison.OrdinalIgnoreCase))
            {
                _sessionMachine = machine;
                _sessionAnchorUtc = baseline;
                _sessionStopwatch = Stopwatch.StartNew();
                return baseline;
            }

            DateTimeOffset candidate = _sessionAnchorUtc + _sessionStopwatch.Elapsed;
            if (maximumSeen > candidate || utcNow > candidate)
            {
                _sessionAnchorUtc = baseline;
                _sessionStopwatch.Restart();
                candidate = baseline;
            }
            return candidate;
        }

        private static void AddExpiredHash(LicenseClockState state, string hash)
        {
            // A replica that stored no list deserializes with a null list, so one is created here.
            if (state.ExpiredLicenseHashes == null)
            {
                state.ExpiredLicenseHashes = new System.Collections.Generic.List<string>();
            }
            if (!ContainsHash(state.ExpiredLicenseHashes, hash))
            {
                state.ExpiredLicenseHashes.Add(hash);
            }
            // Trims from the front, dropping the oldest hashes until at most 128 remain.
            while (state.ExpiredLicenseHashes.Count > MaximumExpiredLicenseHashes)
            {
                state.ExpiredLicenseHashes.RemoveAt(0);
            }
        }

        private static bool ContainsHash(System.Collections.Generic.IEnumerable<string> values, string hash)
        {
            // A null list contains nothing; the comparison ignores case because the hashes are
            // hex.
            return values != null && values.Any(value => string.Equals(value, hash, StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryParseUtc(string text, out DateTimeOffset value)
        {
            // Text without an offset is taken as UTC; null or unparseable text returns false.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            {
                value = value.ToUniversalTime();
                return true;
            }
            return false;
        }

        private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right)
        {
            return left >= right ? left : right;
        }

        /// <summary>
        /// Returns 64 upper-case hex characters with no separators; null is hashed as an empty
        /// string.
        /// </summary>
        private static string ComputeSha256Hex(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
                }
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        private static string GetCurrentUserScope()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    if (identity != null && identity.User != null)
                    {
                        return identity.User.Value;
                    }
                }
            }
            catch
            {
            }
            return Environment.UserDomainName + @"\" + Environment.UserName;
        }
    }
}
