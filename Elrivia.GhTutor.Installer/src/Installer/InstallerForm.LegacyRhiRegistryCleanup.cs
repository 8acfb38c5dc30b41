/*
 * Snapshots the legacy RHI plug-in registry entries into canonical text, checks them against the
 * plan and the transaction's saved file, and removes or restores them. Removal renames each
 * location's key to a per-transaction quarantine name, and restore renames it back, instead of
 * deleting or rebuilding values. Delete and restore go through an ILegacyRhiRegistryBackend, which
 * captures the live state, checks whether mutation may continue, and acts on one hive/view
 * location at a time. Every mutation is followed by a fresh capture that must match the expected
 * snapshot exactly or be a subset of it, and any mismatch throws without touching keys that appear
 * concurrently. A committed transaction's quarantine key is later renamed to an archive name, and
 * only while Rhino and Yak are confirmed not running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        /// <summary>
        /// Looks the value up through RequireRegistryValue and accepts it only if its kind is
        /// String and its payload really is a string. An ExpandString or a string stored under
        /// another kind is rejected.
        /// </summary>
        private static string RequireRegistryStringValue(LegacyRhiRegistryKeySnapshot key, string name)
        {
            LegacyRhiRegistryValueSnapshot value = RequireRegistryValue(key, name);
            string text = value.Value as string;
            if (value.Kind != RegistryValueKind.String || text == null)
            {
                throw new InvalidOperationException("旧 RHI 注册表字符串类型不匹配：" + name);
            }

            return text;
        }

        /// <summary>
        /// Compares ordinally, so a value differing only in letter case (for example "Abc" against
        /// "abc") fails just like any other mismatch.
        /// </summary>
        private static void RequireRegistryExactString(LegacyRhiRegistryKeySnapshot key, string name, string expected)
        {
            string actual = RequireRegistryStringValue(key, name);
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("旧 RHI 注册表字符串值不匹配：" + name);
            }
        }

        /// <summary>
        /// All three conditions must hold: kind DWord, a boxed int payload, and equality with
        /// expected. A DWORD read back as some other CLR type fails even when its number matches.
        /// </summary>
        private static void RequireRegistryExactDword(LegacyRhiRegistryKeySnapshot key, string name, int expected)
        {
            LegacyRhiRegistryValueSnapshot value = RequireRegistryValue(key, name);
            if (value.Kind != RegistryValueKind.DWord || !(value.Value is int) || ((int)value.Value) != expected)
            {
                throw new InvalidOperationException("旧 RHI 注册表 DWORD 值不匹配：" + name);
            }
        }

        /// <summary>
        /// Two snapshots are equal when their canonical texts match. Both sides are rendered with
        /// the same fixed transaction ID, so the header line never causes a difference and only
        /// keys and values are compared.
        /// </summary>
        private static bool LegacyRhiRegistrySnapshotsEqual(LegacyRhiRegistrySnapshot left, LegacyRhiRegistrySnapshot right)
        {
            return string.Equals(
                BuildLegacyRhiRegistrySnapshotText(left, "comparison"),
                BuildLegacyRhiRegistrySnapshotText(right, "comparison"),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Renders a snapshot as line-oriented text: a format header, a TXN line, then each KEY
        /// line followed by its VALUE lines. Keys and values are sorted first, so two captures of
        /// the same registry state give identical text whatever order they were enumerated in. Any
        /// value that is not a String or DWORD makes the whole render throw.
        /// </summary>
        private static string BuildLegacyRhiRegistrySnapshotText(
            LegacyRhiRegistrySnapshot snapshot,
            string transactionId)
        {
            // Sorts a copy so the caller's Keys list keeps its original order. Keys are ordered
            // case-insensitively by their identity string.
            List<LegacyRhiRegistryKeySnapshot> keys = new List<LegacyRhiRegistryKeySnapshot>(snapshot.Keys);
            keys.Sort(delegate(LegacyRhiRegistryKeySnapshot left, LegacyRhiRegistryKeySnapshot right)
            {
                return string.Compare(
                    GetLegacyRhiRegistryKeyIdentity(left),
                    GetLegacyRhiRegistryKeyIdentity(right),
                    StringComparison.OrdinalIgnoreCase);
            });

            StringBuilder sb = new StringBuilder();
            // ReadLegacyRhiRegistrySnapshot requires this exact first line and rejects files with
            // any other header.
            sb.Append("ELRIVIA-RHI-REGISTRY-SNAPSHOT-1").Append('\n');
            sb.Append("TXN").Append('\t').Append(transactionId).Append('\n');
            foreach (LegacyRhiRegistryKeySnapshot registryKey in keys)
            {
                // KEY line: hive and view as their integer enum values, then the Base64-encoded
                // relative path, separated by tabs.
                sb.Append("KEY").Append('\t')
                    .Append((int)registryKey.Hive).Append('\t')
                    .Append((int)registryKey.View).Append('\t')
                    .Append(EncodeRegistrySnapshotText(registryKey.RelativePath)).Append('\n');

                // Value names are sorted case-insensitively, in line with how registry value names
                // are matched.
                List<LegacyRhiRegistryValueSnapshot> values = new List<LegacyRhiRegistryValueSnapshot>(registryKey.Values);
                values.Sort(delegate(LegacyRhiRegistryValueSnapshot left, LegacyRhiRegistryValueSnapshot right)
                {
                    return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
                });
                foreach (LegacyRhiRegistryValueSnapshot value in values)
                {
                    string rendered;
                    // Only String and DWORD values can be serialized; the reader also accepts only
                    // these two kinds. DWORDs use invariant-culture digits so that, for example,
                    // -1 is always written as "-1".
                    if (value.Kind == RegistryValueKind.String && value.Value is string)
                    {
                        rendered = (string)value.Value;
                    }
                    else if (value.Kind == RegistryValueKind.DWord && value.Value is int)
                    {
                        rendered = ((int)value.Value).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        throw new InvalidOperationException("旧 RHI 注册表快照包含不可序列化的值类型。");
                    }

                    // Each VALUE line repeats its key's hive, view and path so the reader can
                    // attach it to the right KEY entry. Seven tab-separated columns: tag, hive,
                    // view, path, name, kind, value.
                    sb.Append("VALUE").Append('\t')
                        .Append((int)registryKey.Hive).Append('\t')
                        .Append((int)registryKey.View).Append('\t')
                        .Append(EncodeRegistrySnapshotText(registryKey.RelativePath)).Append('\t')
                        .Append(EncodeRegistrySnapshotText(value.Name)).Append('\t')
                        .Append((int)value.Kind).Append('\t')
                        .Append(EncodeRegistrySnapshotText(rendered)).Append('\n');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Base64 over UTF-8 keeps tabs and newlines in names or data from breaking the line/column
        /// format. For example, "a\tb" encodes as "YQli". A null becomes the empty string, so null
        /// and "" encode identically.
        /// </summary>
        private static string EncodeRegistrySnapshotText(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string DecodeRegistrySnapshotText(string value)
        {
            // Always returns a non-null string. Malformed Base64 raises FormatException, which the
            // reader turns into an InvalidOperationException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        private static void WriteLegacyRhiRegistrySnapshot(
            string path,
            LegacyRhiRegistrySnapshot snapshot,
            string transactionId)
        {
            // The file carries the real transaction ID in its TXN line, and
            // ReadLegacyRhiRegistrySnapshot refuses the file under any other ID.
            WriteTextAtomicallyNew(path, BuildLegacyRhiRegistrySnapshotText(snapshot, transactionId));
        }

        private static LegacyRhiRegistrySnapshot ReadLegacyRhiRegistrySnapshot(
            string path,
            string transactionId,
            LegacyRhiCleanupPlan plan)
        {
            // Strips carriage returns so files with CRLF line endings split the same way as
            // LF-only files.
            string[] lines = File.ReadAllText(path, Encoding.UTF8).Replace("\r", string.Empty).Split('\n');
            // Both the format header and the "TXN<tab>id" line must match exactly. A snapshot
            // written for another transaction is therefore rejected.
            if (lines.Length < 2 ||
                !string.Equals(lines[0], "ELRIVIA-RHI-REGISTRY-SNAPSHOT-1", StringComparison.Ordinal) ||
                !string.Equals(lines[1], "TXN\t" + transactionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("旧 RHI 注册表快照头或事务 ID 无效。");
            }

            LegacyRhiRegistrySnapshot snapshot = new LegacyRhiRegistrySnapshot();
            // Indexes keys by identity, case-insensitively, matching the comparer used for
            // sorting. This both detects duplicate keys and lets VALUE lines find their owner key.
            Dictionary<string, LegacyRhiRegistryKeySnapshot> byKey = new Dictionary<string, LegacyRhiRegistryKeySnapshot>(
                StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < lines.Length; i++)
            {
                // Blank lines are skipped; the trailing newline that the writer always emits
                // yields one empty final element after Split.
                if (lines[i].Length == 0)
                {
                    continue;
                }

                string[] columns = lines[i].Split('\t');
                try
                {
                    int hive;
                    int view;
                    // A KEY line needs exactly four columns and integer hive and view. A line that
                    // fails these checks falls through to the VALUE test and, if that also fails,
                    // to the invalid-line error.
                    if (columns.Length == 4 &&
                        string.Equals(columns[0], "KEY", StringComparison.Ordinal) &&
                        int.TryParse(columns[1], out hive) &&
                        int.TryParse(columns[2], out view))
                    {
                        LegacyRhiRegistryKeySnapshot registryKey = new LegacyRhiRegistryKeySnapshot
                        {
                            Hive = (RegistryHive)hive,
                            View = (RegistryView)view,
                            RelativePath = DecodeRegistrySnapshotText(columns[3])
                        };
                        string identity = GetLegacyRhiRegistryKeyIdentity(registryKey);
                        // A repeated key identity is refused instead of being merged, so the
                        // parsed snapshot has at most one entry per hive, view and path.
                        if (byKey.ContainsKey(identity))
                        {
                            throw new InvalidOperationException("旧 RHI 注册表快照包含重复键。");
                        }

                        byKey.Add(identity, registryKey);
                        snapshot.Keys.Add(registryKey);
                        continue;
                    }

                    // A VALUE line needs exactly seven columns and integer hive and view. Its key
                    // is resolved through byKey, never created here.
                    if (columns.Length == 7 &&
                        string.Equals(columns[0], "VALUE", StringComparison.Ordinal) &&
                        int.TryParse(columns[1], out hive) &&
                        int.TryParse(columns[2], out view))
                    {
                        string relativePath = DecodeRegistrySnapshotText(columns[3]);
                        string identity = GetLegacyRhiRegistryKeyIdentity((RegistryHive)hive, (RegistryView)view, relativePath);
                        LegacyRhiRegistryKeySnapshot ownerKey;
                        int rawKind;
                        // The owner key must already have appeared on an earlier KEY line; a value
                        // before its key, or with a non-integer kind, is rejected.
                        if (!byKey.TryGetValue(identity, out ownerKey) || !int.TryParse(columns[5], out rawKind))
                        {
                            throw new InvalidOperationException("旧 RHI 注册表值没有对应键或类型无效。");
                        }

                        RegistryValueKind kind = (RegistryValueKind)rawKind;
                        string renderedValue = DecodeRegistrySnapshotText(columns[6]);
                        object parsedValue;
                        if (kind == RegistryValueKind.String)
                        {
                            parsedValue = renderedValue;
                        }
                        else if (kind == RegistryValueKind.DWord)
                        {
                            int dword;
                            // Parses DWORD text with invariant culture to mirror the writer; text
                            // such as "12a" or one beyond the int range is rejected.
                            if (!int.TryParse(renderedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out dword))
                            {
                                throw new InvalidOperationException("旧 RHI 注册表 DWORD 快照无效。");
                            }
                            parsedValue = dword;
                        }
                        else
                        {
                            throw new InvalidOperationException("旧 RHI 注册表快照包含未知值类型。");
                        }

                        ownerKey.Values.Add(new LegacyRhiRegistryValueSnapshot
                        {
                            Name = DecodeRegistrySnapshotText(columns[4]),
                            Kind = kind,
                            Value = parsedValue
                        });
                        continue;
                    }
                }
                catch (FormatException ex)
                {
                    throw new InvalidOperationException("旧 RHI 注册表快照 Base64 编码无效。", ex);
                }

                // Reached only when a non-empty line matched neither the KEY nor the VALUE form.
                throw new InvalidOperationException("旧 RHI 注册表快照包含无效行。");
            }

            // Beyond parsing, the rebuilt snapshot must also satisfy the plan's rules before it is
            // returned.
            ValidateLegacyRhiRegistrySnapshot(snapshot, plan);
            return snapshot;
        }

        private static int RemoveLegacyRhiRegistryEntries(
            PackageTransactionState transaction,
            LegacyRhiCleanupPlan plan)
        {
            // A transaction that recorded no legacy registry state removes nothing and reports
            // zero.
            if (!transaction.HadLegacyRhiRegistry)
            {
                return 0;
            }

            // The snapshot used for the removal must first pass the hash, parse and equality
            // checks against the transaction file.
            LegacyRhiRegistrySnapshot snapshot = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
            return RemoveLegacyRhiRegistryEntriesWithBackend(
                snapshot,
                plan,
                new WindowsLegacyRhiRegistryBackend(transaction.Id, plan));
        }

        private static LegacyRhiRegistrySnapshot GetVerifiedLegacyRhiRegistrySnapshot(
            PackageTransactionState transaction,
            LegacyRhiCleanupPlan plan)
        {
            // Every piece must be present: the flag, the file path, the recorded hash and the
            // in-memory snapshot. Missing any one of them stops the operation before the registry
            // is read.
            if (transaction == null ||
                !transaction.HadLegacyRhiRegistry ||
                string.IsNullOrWhiteSpace(transaction.LegacyRhiRegistrySnapshotPath) ||
                string.IsNullOrWhiteSpace(transaction.LegacyRhiRegistrySnapshotSha256) ||
                transaction.LegacyRhiRegistrySnapshot == null)
            {
                throw new InvalidOperationException("旧 RHI 注册表事务缺少已验证快照。");
            }

            // Hashes the snapshot file again and compares case-insensitively with the recorded hex
            // digest. Any edit since it was written stops the operation before the registry is
            // modified.
            if (!string.Equals(
                ComputeFileSha256(transaction.LegacyRhiRegistrySnapshotPath),
                transaction.LegacyRhiRegistrySnapshotSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("旧 RHI 注册表快照在使用前发生变化，拒绝修改注册表。");
            }

            // Parsing against transaction.Id also confirms that the file's TXN line belongs to
            // this transaction.
            LegacyRhiRegistrySnapshot fileSnapshot = ReadLegacyRhiRegistrySnapshot(
                transaction.LegacyRhiRegistrySnapshotPath,
                transaction.Id,
                plan);
            // The in-memory copy is validated too, and then must render to the same canonical text
            // as the file, so neither source alone decides what gets deleted or restored.
            ValidateLegacyRhiRegistrySnapshot(transaction.LegacyRhiRegistrySnapshot, plan);
            if (!LegacyRhiRegistrySnapshotsEqual(fileSnapshot, transaction.LegacyRhiRegistrySnapshot))
            {
                throw new InvalidOperationException("旧 RHI 注册表内存快照与事务文件不一致，拒绝继续。");
            }

            // The result of CloneLegacyRhiRegistrySnapshot is returned rather than the
            // transaction's own object.
            return CloneLegacyRhiRegistrySnapshot(transaction.LegacyRhiRegistrySnapshot);
        }

        private static int RemoveLegacyRhiRegistryEntriesWithBackend(
            LegacyRhiRegistrySnapshot expected,
            LegacyRhiCleanupPlan plan,
            ILegacyRhiRegistryBackend backend)
        {
            // Before any change, the live capture must pass plan validation, pass the backend's
            // writability check, and equal the expected snapshot exactly. A registry that drifted
            // since the snapshot was taken stops removal.
            LegacyRhiRegistrySnapshot current = backend.Capture();
            ValidateLegacyRhiRegistrySnapshot(current, plan);
            backend.EnsureWritable(current);
            if (!LegacyRhiRegistrySnapshotsEqual(current, expected))
            {
                throw new InvalidOperationException("旧 RHI 注册项在删除前发生变化，拒绝继续。");
            }

            // The mutation-allowed check is repeated around every mutating step, so a condition
            // that changes midway stops the loop between locations.
            backend.EnsureMutationAllowed();
            backend.EnsureIsolationAvailable(expected);
            backend.EnsureMutationAllowed();
            int deleted = 0;
            foreach (LegacyRhiRegistryKeySnapshot registryKey in expected.Keys)
            {
                // Only entries with an empty relative path are acted on; each one stands for one
                // hive/view location, and DeleteLocation handles that whole location.
                if (registryKey.RelativePath.Length != 0)
                {
                    continue;
                }

                backend.EnsureMutationAllowed();
                backend.DeleteLocation(expected, registryKey.Hive, registryKey.View);
                backend.EnsureMutationAllowed();
                // After each location is removed, a fresh capture must show that hive/view gone
                // and the rest still a subset of expected. Anything new or changed elsewhere stops
                // further deletions.
                LegacyRhiRegistrySnapshot after = backend.Capture();
                EnsureLegacyRhiRegistryLocationAbsent(after, registryKey.Hive, registryKey.View);
                EnsureLegacyRhiRegistrySnapshotSubset(after, expected);
                deleted++;
            }

            // A final capture must be completely empty; leftover keys in any location fail the
            // whole removal.
            if (backend.Capture().Keys.Count != 0)
            {
                throw new InvalidOperationException("旧 RHI 注册项删除后复核仍然存在。");
            }

            // Counts processed root locations: for example, root entries under HKCU/64 and HKLM/64
            // give 2.
            return deleted;
        }

        /// <summary>
        /// The transaction ID must be a 32-hex-digit GUID in "N" form. For example,
        /// "0123456789abcdef0123456789abcdef" yields the prefix followed by
        /// "0123456789ABCDEF0123456789ABCDEF". Each transaction therefore gets its own quarantine
        /// name.
        /// </summary>
        private static string GetLegacyRhiRegistryQuarantineName(string transactionId)
        {
            Guid id;
            if (!Guid.TryParseExact(transactionId, "N", out id))
            {
                throw new InvalidOperationException("旧 RHI 注册表隔离键缺少有效事务 ID。");
            }

            return LegacyRhiRegistryQuarantinePrefix + id.ToString("N").ToUpperInvariant();
        }

        /// <summary>
        /// Built in the same way as the quarantine name but with the archive prefix, so one
        /// transaction's quarantine and archive names share their GUID part.
        /// </summary>
        private static string GetLegacyRhiRegistryArchiveName(string transactionId)
        {
            Guid id;
            if (!Guid.TryParseExact(transactionId, "N", out id))
            {
                throw new InvalidOperationException("旧 RHI 注册表归档键缺少有效事务 ID。");
            }

            return LegacyRhiRegistryArchivePrefix + id.ToString("N").ToUpperInvariant();
        }

        private static string GetLegacyRhiRegistryPathForKeyName(string keyName)
        {
            // Rejects empty names and any name containing a separator, so the result is always a
            // direct child of the plug-in key's parent.
            if (string.IsNullOrWhiteSpace(keyName) ||
                keyName.IndexOf('\\') >= 0 ||
                keyName.IndexOf('/') >= 0)
            {
                throw new InvalidOperationException("旧 RHI 注册表键名无效。");
            }

            // Swaps the last segment of the legacy relative path for keyName. For example, a path
            // "A\B\C" with keyName "X" gives "A\B\X".
            string parent = Path.GetDirectoryName(LegacyRhiRegistryRelativePath);
            return parent + "\\" + keyName;
        }

        /// <summary>
        /// Captures a single hive/view location under the sibling key keyName and returns it as a
        /// snapshot of its own.
        /// </summary>
        private static LegacyRhiRegistrySnapshot CaptureLegacyRhiRegistryNamedLocation(
            RegistryHive hive,
            RegistryView view,
            string keyName)
        {
            LegacyRhiRegistrySnapshot snapshot = new LegacyRhiRegistrySnapshot();
            CaptureLegacyRhiRegistryLocationAt(
                snapshot,
                hive,
                view,
                GetLegacyRhiRegistryPathForKeyName(keyName));
            return snapshot;
        }

        /// <summary>
        /// Captures the named key in every location this code inspects: HKCU in the native view
        /// plus both HKLM views on 64-bit Windows (three locations), or HKCU and HKLM in the 32-bit
        /// view otherwise (two locations).
        /// </summary>
        private static LegacyRhiRegistrySnapshot CaptureLegacyRhiRegistryNamedSnapshotRaw(
            string keyName)
        {
            LegacyRhiRegistrySnapshot snapshot = new LegacyRhiRegistrySnapshot();
            string relativePath = GetLegacyRhiRegistryPathForKeyName(keyName);
            RegistryView nativeView = Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64
                : RegistryView.Registry32;
            CaptureLegacyRhiRegistryLocationAt(
                snapshot,
                RegistryHive.CurrentUser,
                nativeView,
                relativePath);
            if (Environment.Is64BitOperatingSystem)
            {
                CaptureLegacyRhiRegistryLocationAt(
                    snapshot,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    relativePath);
                CaptureLegacyRhiRegistryLocationAt(
                    snapshot,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32,
                    relativePath);
            }
            else
            {
                CaptureLegacyRhiRegistryLocationAt(
                    snapshot,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32,
                    relativePath);
            }

            return snapshot;
        }

        private static void RenameLegacyRhiRegistrySubKey(
            RegistryHive hive,
            RegistryView view,
            string sourceName,
            string destinationName,
            out bool renamed)
        {
            // Set to false first, so an exception thrown before the native rename leaves the
            // caller knowing that nothing was renamed.
            renamed = false;
            string parentPath = Path.GetDirectoryName(LegacyRhiRegistryRelativePath);
            // The parent and source keys are opened with explicit rights. The source handle is
            // used only by the write probe, which receives whether each open succeeded; the rename
            // itself goes through the parent handle.
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey parent = root.OpenSubKey(
                parentPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions))
            using (RegistryKey source = root.OpenSubKey(
                GetLegacyRhiRegistryPathForKeyName(sourceName),
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify |
                    RegistryRights.Delete | RegistryRights.ReadPermissions))
            {
                RequireLegacyRhiRegistryWriteProbeResult(hive, view, parent != null, source != null);
                // RegRenameKey renames the child sourceName of the parent key to destinationName
                // in a single native call and returns 0 on success.
                int result = RegRenameKey(
                    GetLegacyRhiRegistrySafeHandle(parent),
                    sourceName,
                    destinationName);
                if (result != 0)
                {
                    throw new Win32Exception(result, "无法原子改名旧 RHI 注册表键。");
                }

                // Recorded before the flush, so if the flush throws the caller still knows the key
                // now has the new name and can roll it back.
                renamed = true;
                FlushLegacyRhiRegistryKeyNative(parent, "原子改名旧 RHI 注册表键");
            }
        }

        private static SafeRegistryHandle GetLegacyRhiRegistrySafeHandle(RegistryKey key)
        {
            return key.Handle;
        }

        private static void FlushLegacyRhiRegistryKeyNative(RegistryKey key, string operation)
        {
            // RegFlushKey pushes the key's changes to disk; a non-zero result becomes a
            // Win32Exception that names the operation.
            int result = RegFlushKey(GetLegacyRhiRegistrySafeHandle(key));
            if (result != 0)
            {
                throw new Win32Exception(result, operation + "后无法把注册表状态刷新到磁盘。");
            }
        }

        private static void FlushLegacyRhiRegistryParentNative(
            RegistryHive hive,
            RegistryView view,
            string operation)
        {
            // Opens the parent of the legacy key with the same rights as the rename path; an
            // inaccessible or missing parent throws instead of skipping the flush.
            string parentPath = Path.GetDirectoryName(LegacyRhiRegistryRelativePath);
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey parent = root.OpenSubKey(
                parentPath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                    RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions))
            {
                if (parent == null)
                {
                    throw new UnauthorizedAccessException("无法打开 Rhino Plug-ins 注册表父项以完成持久化复核。");
                }

                FlushLegacyRhiRegistryKeyNative(parent, operation);
            }
        }

        private static void DeleteLegacyRhiRegistryLocation(
            LegacyRhiRegistrySnapshot expected,
            RegistryHive hive,
            RegistryView view,
            string transactionId,
            LegacyRhiCleanupPlan plan)
        {
            // Every transaction uses its own quarantine name, so an old transaction's leftover key
            // cannot be mistaken for this one's.
            string quarantineName = GetLegacyRhiRegistryQuarantineName(transactionId);
            bool renamed = false;
            try
            {
                // Before the rename, the original key in this location must equal the expected
                // snapshot for this hive/view.
                LegacyRhiRegistrySnapshot beforeRename = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    LegacyRhiPluginGuid);
                EnsureLegacyRhiRegistryLocationMatches(beforeRename, expected, hive, view);
                // If this transaction's quarantine slot is already occupied, the operation stops
                // so that an existing key is never replaced.
                if (CaptureLegacyRhiRegistryNamedLocation(hive, view, quarantineName).Keys.Count != 0)
                {
                    throw new InvalidOperationException("本次事务的旧 RHI 注册表隔离键已存在，拒绝覆盖。");
                }

                // The rename is the only step that moves the key; renamed tells the catch block
                // whether a rollback is needed.
                RenameLegacyRhiRegistrySubKey(
                    hive,
                    view,
                    LegacyRhiPluginGuid,
                    quarantineName,
                    out renamed);
                // After the rename, the quarantined copy must pass plan validation and match
                // expected, and the original name must be empty.
                LegacyRhiRegistrySnapshot quarantined = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    quarantineName);
                ValidateLegacyRhiRegistrySnapshot(quarantined, plan);
                EnsureLegacyRhiRegistryLocationMatches(quarantined, expected, hive, view);
                EnsureLegacyRhiRegistryLocationAbsent(
                    CaptureLegacyRhiRegistryNamedLocation(hive, view, LegacyRhiPluginGuid),
                    hive,
                    view);
            }
            catch (Exception exception)
            {
                // Rollback runs only if the rename actually happened. It first requires the
                // original name to still be free, so a key created there concurrently is left
                // untouched.
                if (renamed)
                {
                    try
                    {
                        EnsureLegacyRhiRegistryLocationAbsent(
                            CaptureLegacyRhiRegistryNamedLocation(hive, view, LegacyRhiPluginGuid),
                            hive,
                            view);
                        bool restored;
                        RenameLegacyRhiRegistrySubKey(
                            hive,
                            view,
                            quarantineName,
                            LegacyRhiPluginGuid,
                            out restored);
                        if (!restored)
                        {
                            throw new InvalidOperationException("旧 RHI 注册表隔离键未改回原名。");
                        }
                    }
                    catch (Exception inner)
                    {
                        // When the rollback fails too, both the first failure and the rollback
                        // failure travel together in an AggregateException.
                        throw new InvalidOperationException(
                            "旧 RHI 注册项隔离后验证失败，且无法安全改回原键；事务已保留，安装器未触碰并发出现的同名键。",
                            new AggregateException(exception, inner));
                    }
                }

                // Even after a successful rollback, the original failure is still reported, with
                // advice that depends on whether the hive is HKLM or HKCU.
                throw new InvalidOperationException(
                    "旧 RHI 注册项事务隔离失败（" + hive + " / " + view + "）。" +
                    "未完成事务会保留快照并在下次运行恢复；" +
                    (hive == RegistryHive.LocalMachine
                        ? "请以管理员身份重新运行安装器。"
                        : "请确认当前用户拥有 HKCU 写权限。"),
                    exception);
            }
        }

        private static void ArchiveVerifiedLegacyRhiRegistryQuarantine(
            LegacyRhiRegistrySnapshot expected,
            LegacyRhiCleanupPlan plan,
            RegistryHive hive,
            RegistryView view,
            string quarantineName,
            string archiveName)
        {
            // Both processes must be confirmed stopped; an unknown state counts as running.
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException("Rhino 或 Yak 已启动/状态无法确认；拒绝归档已提交事务的注册表隔离键。");
            }

            LegacyRhiRegistrySnapshot quarantined = CaptureLegacyRhiRegistryNamedLocation(hive, view, quarantineName);
            LegacyRhiRegistrySnapshot archived = CaptureLegacyRhiRegistryNamedLocation(hive, view, archiveName);
            // Four cases: neither key (nothing to do), only the archive (an earlier run finished,
            // so just verify), both keys (refuse), or only the quarantine key (archive it now).
            if (quarantined.Keys.Count == 0 && archived.Keys.Count == 0)
            {
                return;
            }

            // Only the archive exists: it must still match expected, and after a flush a fresh
            // read must match again, so repeated runs stay idempotent.
            if (quarantined.Keys.Count == 0)
            {
                ValidateLegacyRhiRegistrySnapshot(archived, plan);
                EnsureLegacyRhiRegistryLocationMatches(archived, expected, hive, view);
                FlushLegacyRhiRegistryParentNative(hive, view, "复核已提交事务的旧 RHI 注册表归档键");
                LegacyRhiRegistrySnapshot reread = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    archiveName);
                ValidateLegacyRhiRegistrySnapshot(reread, plan);
                EnsureLegacyRhiRegistryLocationMatches(reread, expected, hive, view);
                return;
            }

            // With both names present it is unclear which one is authoritative, so neither is
            // touched.
            if (archived.Keys.Count != 0)
            {
                throw new InvalidOperationException(
                    "已提交事务的隔离键与归档键同时存在，拒绝猜测覆盖。");
            }

            ValidateLegacyRhiRegistrySnapshot(quarantined, plan);
            EnsureLegacyRhiRegistryLocationMatches(quarantined, expected, hive, view);
            bool renamed;
            // Renames quarantine to archive, then the archive must match expected and the
            // quarantine name must be empty.
            RenameLegacyRhiRegistrySubKey(hive, view, quarantineName, archiveName, out renamed);
            if (!renamed)
            {
                throw new InvalidOperationException("已提交事务的旧 RHI 注册表隔离键未完成归档。");
            }

            LegacyRhiRegistrySnapshot archivedAfter = CaptureLegacyRhiRegistryNamedLocation(
                hive,
                view,
                archiveName);
            ValidateLegacyRhiRegistrySnapshot(archivedAfter, plan);
            EnsureLegacyRhiRegistryLocationMatches(archivedAfter, expected, hive, view);
            EnsureLegacyRhiRegistryLocationAbsent(
                CaptureLegacyRhiRegistryNamedLocation(hive, view, quarantineName),
                hive,
                view);
            // Rechecks the processes after the rename; if either started meanwhile, the method
            // throws and the transaction is kept for the next check.
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException("隔离键归档后检测到 Rhino 或 Yak 已启动；事务保留以便下次复核。");
            }
        }

        private static void RestoreLegacyRhiRegistryEntries(
            PackageTransactionState transaction,
            LegacyRhiCleanupPlan plan)
        {
            // Nothing is restored when the transaction recorded no legacy registry state.
            if (!transaction.HadLegacyRhiRegistry)
            {
                return;
            }

            LegacyRhiRegistrySnapshot snapshot = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
            RestoreLegacyRhiRegistryEntriesWithBackend(
                snapshot,
                plan,
                new WindowsLegacyRhiRegistryBackend(transaction.Id, plan));
        }

        private static void RestoreLegacyRhiRegistryEntriesWithBackend(
            LegacyRhiRegistrySnapshot expected,
            LegacyRhiCleanupPlan plan,
            ILegacyRhiRegistryBackend backend)
        {
            // Before restoring, the live state may lack locations but must hold nothing beyond
            // what the snapshot expects.
            EnsureLegacyRhiRegistrySnapshotSubset(backend.Capture(), expected);
            foreach (LegacyRhiRegistryKeySnapshot registryKey in expected.Keys)
            {
                // As in removal, only entries with an empty relative path drive work; each one
                // restores one hive/view location.
                if (registryKey.RelativePath.Length != 0)
                {
                    continue;
                }

                backend.EnsureMutationAllowed();
                // After each restore, that location must match expected exactly and the whole
                // registry must stay within expected.
                backend.RestoreLocation(expected, registryKey.Hive, registryKey.View);
                backend.EnsureMutationAllowed();
                LegacyRhiRegistrySnapshot current = backend.Capture();
                EnsureLegacyRhiRegistryLocationMatches(current, expected, registryKey.Hive, registryKey.View);
                EnsureLegacyRhiRegistrySnapshotSubset(current, expected);
            }

            // The end state must pass validation and equal the full expected snapshot value for
            // value.
            LegacyRhiRegistrySnapshot final = backend.Capture();
            ValidateLegacyRhiRegistrySnapshot(final, plan);
            if (!LegacyRhiRegistrySnapshotsEqual(final, expected))
            {
                throw new InvalidOperationException("旧 RHI 注册表恢复后逐值复核失败。");
            }
        }

        private static void RestoreLegacyRhiRegistryLocation(
            LegacyRhiRegistrySnapshot expected,
            RegistryHive hive,
            RegistryView view,
            string transactionId,
            LegacyRhiCleanupPlan plan)
        {
            // Restore looks for the same per-transaction quarantine name that
            // DeleteLegacyRhiRegistryLocation created.
            string quarantineName = GetLegacyRhiRegistryQuarantineName(transactionId);
            try
            {
                LegacyRhiRegistrySnapshot original = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    LegacyRhiPluginGuid);
                LegacyRhiRegistrySnapshot quarantined = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    quarantineName);
                // An empty quarantine slot means either an earlier run already restored the key,
                // or the key is lost; if the original is also missing, nothing is recreated with
                // default permissions.
                if (quarantined.Keys.Count == 0)
                {
                    if (original.Keys.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "旧 RHI 注册表原键和事务隔离键均不存在；拒绝用默认 ACL 猜测重建。");
                    }

                    // The original is already back: it is verified, flushed to disk, and read
                    // again before counting as restored.
                    EnsureLegacyRhiRegistryLocationMatches(original, expected, hive, view);
                    FlushLegacyRhiRegistryParentNative(hive, view, "复核已恢复的旧 RHI 注册表原键");
                    LegacyRhiRegistrySnapshot reread = CaptureLegacyRhiRegistryNamedLocation(
                        hive,
                        view,
                        LegacyRhiPluginGuid);
                    ValidateLegacyRhiRegistrySnapshot(reread, plan);
                    EnsureLegacyRhiRegistryLocationMatches(reread, expected, hive, view);
                    return;
                }

                // The quarantined key must still match expected, and the original name must be
                // free before it is renamed back.
                ValidateLegacyRhiRegistrySnapshot(quarantined, plan);
                EnsureLegacyRhiRegistryLocationMatches(quarantined, expected, hive, view);
                EnsureLegacyRhiRegistryLocationAbsent(original, hive, view);
                bool restored;
                RenameLegacyRhiRegistrySubKey(
                    hive,
                    view,
                    quarantineName,
                    LegacyRhiPluginGuid,
                    out restored);
                if (!restored)
                {
                    throw new InvalidOperationException("旧 RHI 注册表隔离键未恢复到原 GUID。");
                }

                LegacyRhiRegistrySnapshot restoredSnapshot = CaptureLegacyRhiRegistryNamedLocation(
                    hive,
                    view,
                    LegacyRhiPluginGuid);
                ValidateLegacyRhiRegistrySnapshot(restoredSnapshot, plan);
                EnsureLegacyRhiRegistryLocationMatches(restoredSnapshot, expected, hive, view);
                // After renaming back, the restored key must match expected and the quarantine
                // name must be empty.
                EnsureLegacyRhiRegistryLocationAbsent(
                    CaptureLegacyRhiRegistryNamedLocation(hive, view, quarantineName),
                    hive,
                    view);
            }
            catch (Exception exception)
            {
                // Every failure is wrapped with advice by hive; the quarantine key and snapshot
                // are left in place for a later attempt.
                throw new InvalidOperationException(
                    "旧 RHI 注册项恢复失败（" + hive + " / " + view + "）。" +
                    "事务隔离键和快照仍保留，安装器不会覆盖并发值；" +
                    (hive == RegistryHive.LocalMachine
                        ? "请以管理员身份重新运行安装器完成恢复。"
                        : "请确认当前用户拥有 HKCU 写权限。"),
                    exception);
            }
        }

        private static void EnsureLegacyRhiRegistryLocationAbsent(
            LegacyRhiRegistrySnapshot snapshot,
            RegistryHive hive,
            RegistryView view)
        {
            // Throws on the first key found in the given hive and view; keys in other locations
            // are ignored.
            foreach (LegacyRhiRegistryKeySnapshot registryKey in snapshot.Keys)
            {
                if (registryKey.Hive == hive && registryKey.View == view)
                {
                    throw new InvalidOperationException(
                        "关闭并重开后旧 RHI 注册项仍然存在：" + hive + " / " + view);
                }
            }
        }

        private static void EnsureLegacyRhiRegistryLocationMatches(
            LegacyRhiRegistrySnapshot current,
            LegacyRhiRegistrySnapshot expected,
            RegistryHive hive,
            RegistryView view)
        {
            // Both snapshots are narrowed with SelectLegacyRhiRegistryLocation for this hive and
            // view, then compared through their canonical text.
            LegacyRhiRegistrySnapshot actualLocation = SelectLegacyRhiRegistryLocation(current, hive, view);
            LegacyRhiRegistrySnapshot expectedLocation = SelectLegacyRhiRegistryLocation(expected, hive, view);
            if (!LegacyRhiRegistrySnapshotsEqual(actualLocation, expectedLocation))
            {
                throw new InvalidOperationException(
                    "关闭并重开后旧 RHI 注册项逐值复核失败：" + hive + " / " + view);
            }
        }
    }
}
