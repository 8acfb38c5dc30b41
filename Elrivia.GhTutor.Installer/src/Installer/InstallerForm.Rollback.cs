/*
 * Manages the rollback backup of a legacy RHI plugin directory, along with the registry snapshots
 * kept next to it. A backup is built in a staging directory, checked against a hash snapshot of
 * the source, given a manifest and a completion marker, and only then renamed to its final name.
 * Removal and restore reload that manifest, check the backup again, and check the live directory
 * against it before anything is deleted. Each of these steps refuses to run while Rhino or Yak is
 * running or its state cannot be determined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        /// <summary>
        /// Builds a new snapshot holding deep clones of only those keys whose hive and registry
        /// view both match. The source is never modified. If nothing matches, the result has no
        /// keys.
        /// </summary>
        private static LegacyRhiRegistrySnapshot SelectLegacyRhiRegistryLocation(
            LegacyRhiRegistrySnapshot source,
            RegistryHive hive,
            RegistryView view)
        {
            LegacyRhiRegistrySnapshot selected = new LegacyRhiRegistrySnapshot();
            foreach (LegacyRhiRegistryKeySnapshot key in source.Keys)
            {
                if (key.Hive == hive && key.View == view)
                {
                    selected.Keys.Add(CloneLegacyRhiRegistryKey(key));
                }
            }

            return selected;
        }

        /// <summary>
        /// Copies every key through CloneLegacyRhiRegistryKey, so adding or removing keys or values
        /// in the clone leaves the source lists untouched.
        /// </summary>
        private static LegacyRhiRegistrySnapshot CloneLegacyRhiRegistrySnapshot(LegacyRhiRegistrySnapshot source)
        {
            LegacyRhiRegistrySnapshot clone = new LegacyRhiRegistrySnapshot();
            foreach (LegacyRhiRegistryKeySnapshot key in source.Keys)
            {
                clone.Keys.Add(CloneLegacyRhiRegistryKey(key));
            }

            return clone;
        }

        /// <summary>
        /// Copies the identity fields and rebuilds the value list entry by entry. Each Value is
        /// assigned by reference, so an immutable string stays effectively independent of the
        /// source.
        /// </summary>
        private static LegacyRhiRegistryKeySnapshot CloneLegacyRhiRegistryKey(LegacyRhiRegistryKeySnapshot source)
        {
            LegacyRhiRegistryKeySnapshot clone = new LegacyRhiRegistryKeySnapshot();
            clone.Hive = source.Hive;
            clone.View = source.View;
            clone.RelativePath = source.RelativePath;
            foreach (LegacyRhiRegistryValueSnapshot value in source.Values)
            {
                LegacyRhiRegistryValueSnapshot valueClone = new LegacyRhiRegistryValueSnapshot();
                valueClone.Name = value.Name;
                valueClone.Kind = value.Kind;
                valueClone.Value = value.Value;
                clone.Values.Add(valueClone);
            }

            return clone;
        }

        /// <summary>
        /// Throws unless current is a subset of expected. Each current key must match an expected
        /// key by identity, ignoring case, and each of its values must match a value with the same
        /// name and compare equal. Keys or values found only in expected are allowed. For example,
        /// current {K:{A=1}} against expected {K:{A=1,B="x"}} passes, but current {K:{A=2}} throws.
        /// </summary>
        private static void EnsureLegacyRhiRegistrySnapshotSubset(
            LegacyRhiRegistrySnapshot current,
            LegacyRhiRegistrySnapshot expected)
        {
            Dictionary<string, LegacyRhiRegistryKeySnapshot> expectedByIdentity =
                new Dictionary<string, LegacyRhiRegistryKeySnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (LegacyRhiRegistryKeySnapshot key in expected.Keys)
            {
                // Dictionary.Add throws ArgumentException if two expected keys produce the same
                // identity, so a snapshot with duplicates is rejected before any comparison.
                expectedByIdentity.Add(GetLegacyRhiRegistryKeyIdentity(key), key);
            }

            foreach (LegacyRhiRegistryKeySnapshot currentKey in current.Keys)
            {
                LegacyRhiRegistryKeySnapshot expectedKey;
                if (!expectedByIdentity.TryGetValue(
                    GetLegacyRhiRegistryKeyIdentity(currentKey),
                    out expectedKey))
                {
                    throw new InvalidOperationException("待恢复位置出现快照外注册表键，拒绝覆盖。");
                }

                foreach (LegacyRhiRegistryValueSnapshot currentValue in currentKey.Values)
                {
                    LegacyRhiRegistryValueSnapshot matchingValue = null;
                    // Value names are matched with a linear search. The first candidate whose name
                    // matches, ignoring case, is the one compared.
                    foreach (LegacyRhiRegistryValueSnapshot candidate in expectedKey.Values)
                    {
                        if (string.Equals(
                            candidate.Name,
                            currentValue.Name,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            matchingValue = candidate;
                            break;
                        }
                    }

                    if (matchingValue == null
                        || !LegacyRhiRegistryValuesEqual(currentValue, matchingValue))
                    {
                        throw new InvalidOperationException("待恢复位置出现快照外或已改变注册表值，拒绝覆盖。");
                    }
                }
            }
        }

        /// <summary>
        /// Equal kinds are required. String values compare ordinally, so case counts. For every
        /// other kind, both Value objects must be boxed ints with equal content, so values stored
        /// in any other shape never compare equal.
        /// </summary>
        private static bool LegacyRhiRegistryValuesEqual(
            LegacyRhiRegistryValueSnapshot left,
            LegacyRhiRegistryValueSnapshot right)
        {
            if (left.Kind != right.Kind)
            {
                return false;
            }

            if (left.Kind == RegistryValueKind.String)
            {
                return string.Equals(
                    left.Value as string,
                    right.Value as string,
                    StringComparison.Ordinal);
            }

            return left.Value is int
                && right.Value is int
                && (int)left.Value == (int)right.Value;
        }

        /// <summary>
        /// Builds the backup in a sibling staging directory and moves it to rollbackDirectory only
        /// after full validation. A directory with the final name therefore exists only once it
        /// holds verified files, a manifest and a completion marker.
        /// </summary>
        private static void CreateVerifiedLegacyRhiRollbackBackup(
            string sourceDirectory,
            string rollbackDirectory,
            string transactionId,
            Version maximumVersion)
        {
            // An existing rollback directory is never overwritten. The transaction must supply a
            // fresh path.
            if (Directory.Exists(rollbackDirectory))
            {
                throw new IOException("旧 RHI 回滚目录已存在：" + rollbackDirectory);
            }

            // Checks ownership of the live source before copying anything. Within this file the
            // third flag is false for trees without rollback metadata and true for finished
            // backups.
            EnsureOwnedLegacyRhiRootAt(sourceDirectory, maximumVersion, false, true);
            Directory.CreateDirectory(Path.GetDirectoryName(rollbackDirectory));
            // The staging name is built from the final name, the staging prefix and a new GUID.
            // This keeps it beside the final directory, so the later Directory.Move stays inside
            // one parent.
            string stagingDirectory = rollbackDirectory
                + TransactionStagingPrefix
                + Guid.NewGuid().ToString("N");
            try
            {
                // The snapshot is taken before copying. If a source file changes during the copy,
                // the staged hash differs and VerifyDirectorySnapshot throws.
                List<RollbackFileEntry> sourceSnapshot =
                    CaptureDirectorySnapshot(sourceDirectory);
                CopyDirectory(sourceDirectory, stagingDirectory);
                // Passing false means the staging tree must hold exactly the snapshot files, with
                // no extras. Metadata is written only after this check.
                VerifyDirectorySnapshot(stagingDirectory, sourceSnapshot, false);
                EnsureOwnedLegacyRhiRootAt(stagingDirectory, maximumVersion, false, true);
                WriteRollbackMetadata(stagingDirectory, sourceSnapshot, transactionId);
                // Re-reads the metadata just written, as a restore would. A backup that could not
                // later pass validation is never published.
                ValidateLegacyRhiRollbackBackup(stagingDirectory, transactionId, maximumVersion);
                Directory.Move(stagingDirectory, rollbackDirectory);
            }
            catch
            {
                // On any failure the partial staging copy is removed and the original exception is
                // rethrown. The final rollback directory has not been created at that point.
                TryDeleteDirectory(stagingDirectory);
                throw;
            }
        }

        /// <summary>
        /// Runs the generic manifest and hash checks, then the legacy ownership check on the
        /// backup, and returns the validated file list for the caller to compare against.
        /// </summary>
        private static List<RollbackFileEntry> ValidateLegacyRhiRollbackBackup(
            string rollbackDirectory,
            string transactionId,
            Version maximumVersion)
        {
            List<RollbackFileEntry> snapshot =
                ValidateRollbackBackupCore(rollbackDirectory, transactionId);
            EnsureOwnedLegacyRhiRootAt(rollbackDirectory, maximumVersion, true, true);
            return snapshot;
        }

        /// <summary>
        /// Removes legacy registry entries first, then the legacy plugin directory. It returns the
        /// number of version names recorded in the backup, or 0 when no legacy files were present.
        /// A null transaction, or one with neither legacy files nor legacy registry entries,
        /// returns 0 with no effect.
        /// </summary>
        private static int RemoveLegacyRhiInstallations(PackageTransactionState transaction)
        {
            if (transaction == null
                || (!transaction.HadLegacyRhiInstall && !transaction.HadLegacyRhiRegistry))
            {
                return 0;
            }

            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException(
                    "Rhino 或 Yak 仍在运行/状态无法确认；拒绝清理旧 RHI 文件。");
            }

            // Building the plan validates the rollback backup when legacy files existed, so a bad
            // backup throws before any registry entry is removed.
            LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanFromTransaction(transaction);

            // Registry-only case: the plugin root was absent when the transaction began and must
            // still be absent, or the cleanup stops.
            if (!transaction.HadLegacyRhiInstall)
            {
                EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            }

            RemoveLegacyRhiRegistryEntries(transaction, plan);

            if (!transaction.HadLegacyRhiInstall)
            {
                return 0;
            }

            // The backup is validated again inside RemoveVerifiedLegacyRhiRoot, right before
            // deletion.
            return RemoveVerifiedLegacyRhiRoot(
                GetLegacyRhiPluginRoot(),
                transaction.LegacyRhiRollbackDirectory,
                transaction.Id,
                GetMaximumOwnedLegacyRhiVersion());
        }

        /// <summary>
        /// Binds the removal to the live Rhino/Yak checks. The delegate is evaluated at each call,
        /// so a process that starts in the middle of the operation is still detected.
        /// </summary>
        private static int RemoveVerifiedLegacyRhiRoot(
            string rootPath,
            string rollbackDirectory,
            string transactionId,
            Version maximumVersion)
        {
            return RemoveVerifiedLegacyRhiRootCore(
                rootPath,
                rollbackDirectory,
                transactionId,
                maximumVersion,
                delegate
                {
                    return IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown();
                });
        }

        /// <summary>
        /// Deletes rootPath only if it matches the validated backup exactly. Everything deleted is
        /// therefore recoverable from rollbackDirectory. A null mutationBlocked is treated as
        /// blocked.
        /// </summary>
        private static int RemoveVerifiedLegacyRhiRootCore(
            string rootPath,
            string rollbackDirectory,
            string transactionId,
            Version maximumVersion,
            Func<bool> mutationBlocked)
        {
            if (mutationBlocked == null || mutationBlocked())
            {
                throw new InvalidOperationException(
                    "Rhino 或 Yak 已启动/状态无法确认；拒绝删除旧 RHI 目录。");
            }

            List<RollbackFileEntry> backupSnapshot = ValidateLegacyRhiRollbackBackup(
                rollbackDirectory,
                transactionId,
                maximumVersion);
            // The return value counts the version names found in the backup, not the files
            // deleted. It is the same whether or not rootPath still exists.
            int removedCount = EnsureOwnedLegacyRhiRootAt(
                rollbackDirectory,
                maximumVersion,
                true,
                true).Count;
            // An already-missing root counts as success, so the call can be repeated after a
            // partial run.
            if (!Directory.Exists(rootPath))
            {
                return removedCount;
            }

            EnsureOwnedLegacyRhiRootAt(rootPath, maximumVersion, false, true);
            // Passing false requires an exact match with no extra files. A file added since the
            // backup was made causes a throw instead of being deleted.
            VerifyDirectorySnapshot(rootPath, backupSnapshot, false);
            EnsurePackageFilesUnlocked(rootPath);
            // Checked a second time, right before the recursive delete, because hashing and the
            // lock check can take long enough for Rhino or Yak to start.
            if (mutationBlocked())
            {
                throw new InvalidOperationException(
                    "删除旧 RHI 目录前检测到 Rhino 或 Yak 已启动/状态无法确认。");
            }

            Directory.Delete(rootPath, true);
            // Confirms the recursive delete left nothing behind before reporting success.
            if (Directory.Exists(rootPath))
            {
                throw new IOException("旧 RHI 根目录删除后仍然存在：" + rootPath);
            }

            return removedCount;
        }

        /// <summary>
        /// Restores in reverse order of removal: the plugin directory first, then the registry
        /// entries. A null transaction, or one with no legacy state, returns without doing
        /// anything.
        /// </summary>
        private static void RestoreLegacyRhiInstallations(
            PackageTransactionState transaction)
        {
            if (transaction == null
                || (!transaction.HadLegacyRhiInstall && !transaction.HadLegacyRhiRegistry))
            {
                return;
            }

            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException(
                    "Rhino 或 Yak 仍在运行/状态无法确认；拒绝恢复旧 RHI 文件。");
            }

            LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanFromTransaction(transaction);

            if (transaction.HadLegacyRhiInstall)
            {
                RestoreVerifiedLegacyRhiRoot(
                    GetLegacyRhiPluginRoot(),
                    transaction.LegacyRhiRollbackDirectory,
                    transaction.Id,
                    GetMaximumOwnedLegacyRhiVersion());
            }

            // Directory restore can take a while, so process state is checked again before the
            // registry is touched.
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException(
                    "恢复旧 RHI 注册项前检测到 Rhino 或 Yak 已启动/状态无法确认。");
            }

            RestoreLegacyRhiRegistryEntries(transaction, plan);
        }

        /// <summary>
        /// Builds the plan from the transaction. When legacy files existed, the version names come
        /// from validating the backup, so a damaged backup throws here. A missing registry snapshot
        /// becomes an empty one.
        /// </summary>
        private static LegacyRhiCleanupPlan CreateLegacyRhiCleanupPlanFromTransaction(
            PackageTransactionState transaction)
        {
            LegacyRhiCleanupPlan plan = new LegacyRhiCleanupPlan();
            plan.RootPath = GetLegacyRhiPluginRoot();
            plan.VersionNames = transaction.HadLegacyRhiInstall
                ? EnsureOwnedLegacyRhiRootAt(
                    transaction.LegacyRhiRollbackDirectory,
                    GetMaximumOwnedLegacyRhiVersion(),
                    true,
                    true)
                : new List<string>();
            plan.RegistrySnapshot = transaction.LegacyRhiRegistrySnapshot
                ?? new LegacyRhiRegistrySnapshot();
            plan.CleanupEnabled = true;
            // RootWasAbsent is true exactly when the transaction recorded no legacy install, and
            // the check below confirms the root is still absent.
            plan.RootWasAbsent = !transaction.HadLegacyRhiInstall;
            if (!transaction.HadLegacyRhiInstall)
            {
                EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            }

            return plan;
        }

        /// <summary>
        /// Copies the backup into a staging sibling and verifies it. Any existing root is replaced
        /// only if it holds nothing beyond the backup, and the result is verified again after the
        /// move. The backup directory is only read, so a failed restore can be retried from it.
        /// </summary>
        private static void RestoreVerifiedLegacyRhiRoot(
            string rootPath,
            string rollbackDirectory,
            string transactionId,
            Version maximumVersion)
        {
            List<RollbackFileEntry> snapshot =
                ValidateLegacyRhiRollbackBackup(rollbackDirectory, transactionId, maximumVersion);
            // Trailing separators are trimmed so that appending ".restore-" plus a GUID gives a
            // sibling such as "C:\p\RHI.restore-<guid>" rather than a child of the root.
            string finalPath = Path.GetFullPath(rootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string stagingDirectory = finalPath + ".restore-" + Guid.NewGuid().ToString("N");
            try
            {
                // Only manifest entries are copied, so the completion marker and manifest stay out
                // of the restored tree. Verification with false then requires an exact match.
                CopyRollbackSnapshot(rollbackDirectory, stagingDirectory, snapshot);
                VerifyDirectorySnapshot(stagingDirectory, snapshot, false);
                EnsureOwnedLegacyRhiRootAt(stagingDirectory, maximumVersion, false, true);
                if (Directory.Exists(finalPath))
                {
                    // Deleting is allowed only when every file present is a byte-identical member
                    // of the snapshot, so nothing outside the backup is lost.
                    EnsureDirectoryIsSnapshotSubset(finalPath, snapshot);
                    EnsurePackageFilesUnlocked(finalPath);
                    Directory.Delete(finalPath, true);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
                Directory.Move(stagingDirectory, finalPath);
                // Verified again at the final location, after the move.
                VerifyDirectorySnapshot(finalPath, snapshot, false);
                EnsureOwnedLegacyRhiRootAt(finalPath, maximumVersion, false, true);
            }
            finally
            {
                // After a successful move the staging path no longer exists. This only cleans up a
                // staging copy left by an earlier failure.
                TryDeleteDirectory(stagingDirectory);
            }
        }

        /// <summary>
        /// Allows directory to hold fewer files than snapshot, but no file that is unknown or
        /// changed and no reparse point. Subdirectories are limited to one level, named like the
        /// first path segment of some snapshot entry. For example, entry "7.0/a.dll" permits
        /// directory "7.0", but "7.0/sub" or "8.0" throws.
        /// </summary>
        private static void EnsureDirectoryIsSnapshotSubset(
            string directory,
            List<RollbackFileEntry> snapshot)
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    "待恢复的旧 RHI 根目录是重解析点，拒绝替换：" + directory);
            }

            Dictionary<string, RollbackFileEntry> byPath =
                new Dictionary<string, RollbackFileEntry>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> topLevelDirectories =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RollbackFileEntry entry in snapshot)
            {
                byPath.Add(entry.RelativePath, entry);
                // Adds the first segment of every entry, so a top-level file entry "x.txt" also
                // adds "x.txt" to this set.
                string top = entry.RelativePath.Split('/')[0];
                topLevelDirectories.Add(top);
            }

            string prefix = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            foreach (string nested in Directory.EnumerateDirectories(
                directory,
                "*",
                SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(nested) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException(
                        "待恢复的旧 RHI 目录包含重解析点：" + nested);
                }

                // Any relative path that still contains '/' is at least two levels deep, and any
                // such directory is rejected.
                string relative = nested.Substring(prefix.Length)
                    .Replace(Path.DirectorySeparatorChar, '/');
                if (relative.IndexOf('/') >= 0 || !topLevelDirectories.Contains(relative))
                {
                    throw new InvalidOperationException(
                        "待恢复的旧 RHI 目录包含回滚清单外子目录：" + relative);
                }
            }

            foreach (string file in Directory.EnumerateFiles(
                directory,
                "*",
                SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException(
                        "待恢复的旧 RHI 目录包含重解析文件：" + file);
                }

                string relative = file.Substring(prefix.Length)
                    .Replace(Path.DirectorySeparatorChar, '/');
                RollbackFileEntry expected;
                // Checks are ordered from cheapest to most costly: manifest membership, then
                // length, then the full SHA-256 hash.
                if (!byPath.TryGetValue(relative, out expected)
                    || new FileInfo(file).Length != expected.Length
                    || !string.Equals(
                        ComputeFileSha256(file),
                        expected.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "待恢复的旧 RHI 目录包含未知或已改变文件：" + relative);
                }
            }
        }

        /// <summary>
        /// Records the relative path (with '/' separators), length and hash of every file under
        /// directory, sorted by path ignoring case. It throws when the tree holds no files or
        /// already holds a reserved rollback metadata name.
        /// </summary>
        private static List<RollbackFileEntry> CaptureDirectorySnapshot(string directory)
        {
            string prefix = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            List<RollbackFileEntry> snapshot = new List<RollbackFileEntry>();
            foreach (string file in Directory.EnumerateFiles(
                directory,
                "*",
                SearchOption.AllDirectories))
            {
                string relative = file.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/');
                // A source that already holds a manifest or completion file would collide with the
                // metadata written into the copy, so it is rejected.
                if (IsRollbackMetadataPath(relative))
                {
                    throw new InvalidOperationException(
                        "插件目录包含保留的回滚元数据文件：" + relative);
                }

                string sha256;
                using (FileStream stream = File.OpenRead(file))
                {
                    sha256 = ComputeSha256(stream);
                }

                RollbackFileEntry entry = new RollbackFileEntry();
                entry.RelativePath = relative;
                entry.Length = new FileInfo(file).Length;
                entry.Sha256 = sha256;
                snapshot.Add(entry);
            }

            // Sorting gives a fixed manifest order for the same set of files.
            snapshot.Sort(delegate(RollbackFileEntry left, RollbackFileEntry right)
            {
                return string.Compare(
                    left.RelativePath,
                    right.RelativePath,
                    StringComparison.OrdinalIgnoreCase);
            });
            if (snapshot.Count == 0)
            {
                throw new InvalidOperationException("插件目录为空，无法创建回滚副本。");
            }

            return snapshot;
        }

        /// <summary>
        /// Writes the manifest, then the completion marker that records its hash and entry count.
        /// The marker is written last, so its presence means the manifest was fully flushed. Both
        /// writes use CreateNew, so existing metadata makes this throw.
        /// </summary>
        private static void WriteRollbackMetadata(
            string rollbackDirectory,
            List<RollbackFileEntry> snapshot,
            string transactionId)
        {
            StringBuilder manifest = new StringBuilder();
            manifest.Append("ELRIVIA-ROLLBACK-MANIFEST-2\n");
            manifest.Append("TXN\t").Append(transactionId).Append('\n');
            foreach (RollbackFileEntry entry in snapshot)
            {
                // Paths are Base64-encoded UTF-8, so a tab or newline in a file name cannot break
                // the tab-separated line format. For example, "a/b.dll" of 1024 bytes becomes
                // "YS9iLmRsbA==\t1024\t<hash>".
                manifest.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.RelativePath)))
                    .Append('\t')
                    .Append(entry.Length)
                    .Append('\t')
                    .Append(entry.Sha256)
                    .Append('\n');
            }

            string manifestPath = Path.Combine(rollbackDirectory, RollbackManifestFileName);
            WriteTextWithFlush(manifestPath, manifest.ToString());
            string manifestHash;
            using (FileStream stream = File.OpenRead(manifestPath))
            {
                manifestHash = ComputeSha256(stream);
            }

            // The marker has four lines: header, transaction id, file count and manifest hash.
            // ValidateRollbackBackupCore reads these by position.
            string complete = "ELRIVIA-ROLLBACK-COMPLETE-2\n"
                + transactionId + "\n"
                + snapshot.Count + "\n"
                + manifestHash + "\n";
            WriteTextWithFlush(Path.Combine(rollbackDirectory, RollbackCompleteFileName), complete);
        }

        /// <summary>
        /// Adds the generic package ownership check, with the flag set to true, to the core
        /// manifest validation.
        /// </summary>
        private static List<RollbackFileEntry> ValidateRollbackBackup(
            string rollbackDirectory,
            string transactionId)
        {
            List<RollbackFileEntry> snapshot =
                ValidateRollbackBackupCore(rollbackDirectory, transactionId);
            EnsurePackageContentsOwned(rollbackDirectory, true);
            return snapshot;
        }

        /// <summary>
        /// Checks, in order: the directory exists, both metadata files exist, the marker header and
        /// transaction id match, the count parses, the manifest hash matches the marker, the
        /// manifest header and TXN line match, every entry is well formed and unique, the count
        /// agrees, and finally every file's length and hash match.
        /// </summary>
        private static List<RollbackFileEntry> ValidateRollbackBackupCore(
            string rollbackDirectory,
            string transactionId)
        {
            if (!Directory.Exists(rollbackDirectory))
            {
                throw new DirectoryNotFoundException("回滚副本不存在：" + rollbackDirectory);
            }

            string manifestPath = Path.Combine(rollbackDirectory, RollbackManifestFileName);
            string completePath = Path.Combine(rollbackDirectory, RollbackCompleteFileName);
            if (!File.Exists(manifestPath) || !File.Exists(completePath))
            {
                throw new InvalidOperationException("回滚副本没有完成标记；为保护当前安装，拒绝恢复："
                    + rollbackDirectory);
            }

            // Carriage returns are removed so files with CRLF line endings parse the same way. The
            // trailing newline gives an extra empty element, so a valid marker splits into five
            // parts.
            string[] completeLines = File.ReadAllText(completePath, Encoding.UTF8)
                .Replace("\r", string.Empty)
                .Split('\n');
            int expectedCount;
            if (completeLines.Length < 4
                || !string.Equals(completeLines[0], "ELRIVIA-ROLLBACK-COMPLETE-2", StringComparison.Ordinal)
                || !string.Equals(completeLines[1], transactionId, StringComparison.Ordinal)
                || !int.TryParse(completeLines[2], out expectedCount))
            {
                throw new InvalidOperationException("回滚完成标记格式无效。");
            }

            string manifestHash;
            using (FileStream stream = File.OpenRead(manifestPath))
            {
                manifestHash = ComputeSha256(stream);
            }

            // Hashing the whole manifest binds it to the marker, so an edited manifest is rejected
            // before its entries are parsed.
            if (!string.Equals(manifestHash, completeLines[3], StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("回滚清单哈希不匹配；为保护当前安装，拒绝恢复。");
            }

            string[] lines = File.ReadAllText(manifestPath, Encoding.UTF8)
                .Replace("\r", string.Empty)
                .Split('\n');
            if (lines.Length < 2
                || !string.Equals(lines[0], "ELRIVIA-ROLLBACK-MANIFEST-2", StringComparison.Ordinal)
                || !string.Equals(lines[1], "TXN\t" + transactionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("回滚清单格式无效。");
            }

            List<RollbackFileEntry> snapshot = new List<RollbackFileEntry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 2; index < lines.Length; index++)
            {
                // Blank lines, including the empty element after the final newline, are skipped
                // instead of treated as entries.
                if (lines[index].Length == 0)
                {
                    continue;
                }

                string[] parts = lines[index].Split('\t');
                long length;
                string path;
                try
                {
                    // The path is decoded before the part count is checked. Split always yields at
                    // least one element, so parts[0] exists. Bad Base64 or bad UTF-8 is wrapped as
                    // a manifest error.
                    path = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException("回滚清单路径编码无效。", exception);
                }

                // The hash field must be exactly 64 characters. Unsafe paths, metadata names and
                // duplicates (ignoring case) are rejected, so the list can key dictionaries that
                // ignore case later on.
                if (parts.Length != 3 || !long.TryParse(parts[1], out length)
                    || length < 0 || parts[2].Length != 64
                    || IsUnsafeRelativePath(path)
                    || IsRollbackMetadataPath(path) || !seen.Add(path))
                {
                    throw new InvalidOperationException("回滚清单包含无效或重复文件项。");
                }

                RollbackFileEntry entry = new RollbackFileEntry();
                entry.RelativePath = path;
                entry.Length = length;
                entry.Sha256 = parts[2];
                snapshot.Add(entry);
            }

            // A manifest with no entries is invalid even if the marker's count is also 0.
            if (snapshot.Count != expectedCount || snapshot.Count == 0)
            {
                throw new InvalidOperationException("回滚清单文件数量不一致。");
            }

            // true skips the two metadata files, which are the only files allowed beyond the
            // manifest entries.
            VerifyDirectorySnapshot(rollbackDirectory, snapshot, true);
            return snapshot;
        }

        /// <summary>
        /// Requires the files under directory to match snapshot exactly: no extra files, and for
        /// each file the same length and hash, with paths compared ignoring case. When
        /// ignoreRollbackMetadata is true, the manifest and completion files are skipped.
        /// </summary>
        private static void VerifyDirectorySnapshot(
            string directory,
            List<RollbackFileEntry> snapshot,
            bool ignoreRollbackMetadata)
        {
            Dictionary<string, RollbackFileEntry> byPath =
                new Dictionary<string, RollbackFileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (RollbackFileEntry entry in snapshot)
            {
                // Dictionary.Add throws on a path repeated in the snapshot, ignoring case.
                byPath.Add(entry.RelativePath, entry);
            }

            string prefix = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            int verified = 0;
            foreach (string file in Directory.EnumerateFiles(
                directory,
                "*",
                SearchOption.AllDirectories))
            {
                string relative = file.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (ignoreRollbackMetadata && IsRollbackMetadataPath(relative))
                {
                    continue;
                }

                RollbackFileEntry expected;
                if (!byPath.TryGetValue(relative, out expected))
                {
                    throw new InvalidOperationException("回滚副本包含清单外文件：" + relative);
                }

                if (new FileInfo(file).Length != expected.Length)
                {
                    throw new InvalidOperationException("回滚副本文件大小不一致：" + relative);
                }

                string actualHash;
                using (FileStream stream = File.OpenRead(file))
                {
                    actualHash = ComputeSha256(stream);
                }

                if (!string.Equals(actualHash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("回滚副本文件哈希不一致：" + relative);
                }

                verified++;
            }

            // Every counted file matched a distinct snapshot entry, so a count below the entry
            // total means files are missing. For example, 3 entries and 2 verified files throws.
            if (verified != byPath.Count)
            {
                throw new InvalidOperationException("回滚副本缺少清单文件。");
            }
        }

        /// <summary>
        /// Recreates only the listed files under a destination that does not yet exist, creating
        /// parent directories as needed. A source path resolving outside sourceDirectory throws.
        /// </summary>
        private static void CopyRollbackSnapshot(
            string sourceDirectory,
            string destinationDirectory,
            List<RollbackFileEntry> snapshot)
        {
            if (Directory.Exists(destinationDirectory))
            {
                throw new IOException("恢复暂存目录已存在：" + destinationDirectory);
            }

            Directory.CreateDirectory(destinationDirectory);
            string sourcePrefix = Path.GetFullPath(sourceDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            foreach (RollbackFileEntry entry in snapshot)
            {
                string relative = entry.RelativePath.Replace('/', Path.DirectorySeparatorChar);
                string source = Path.GetFullPath(Path.Combine(sourcePrefix, relative));
                string destination = Path.GetFullPath(Path.Combine(destinationDirectory, relative));
                // The prefix ends with a separator, so a sibling such as "C:\rbX" cannot pass as
                // inside "C:\rb".
                if (!source.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("回滚清单包含越界路径。");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                CopyFileWithFlush(source, destination);
            }
        }

        /// <summary>
        /// Matches only the two metadata names at the top level, ignoring case. A nested
        /// "sub/&lt;manifest name&gt;" is an ordinary file. null is treated as empty.
        /// </summary>
        private static bool IsRollbackMetadataPath(string relativePath)
        {
            string normalized = (relativePath ?? string.Empty).Replace('\\', '/');
            return string.Equals(normalized, RollbackManifestFileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, RollbackCompleteFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for empty or whitespace paths, a leading '/', any ':' (which covers drive
        /// letters), NUL, or any empty, "." or ".." segment after '\' is turned into '/'. For
        /// example, "a//b", "\x" and "a/../b" are unsafe, while "a/b.dll" is safe.
        /// </summary>
        private static bool IsUnsafeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath.StartsWith("/", StringComparison.Ordinal)
                || relativePath.IndexOf(':') >= 0 || relativePath.IndexOf('\0') >= 0)
            {
                return true;
            }

            string[] parts = relativePath.Replace('\\', '/').Split('/');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == "..")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes UTF-8 without a BOM. CreateNew refuses to replace an existing file, and
        /// Flush(true) asks the OS to write the data to disk before returning.
        /// </summary>
        private static void WriteTextWithFlush(string path, string text)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes to a temporary sibling, then renames it into place. File.Move throws if path
        /// already exists, so an existing file is never replaced.
        /// </summary>
        private static void WriteTextAtomicallyNew(string path, string text)
        {
            string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                WriteTextWithFlush(temporaryPath, text);
                File.Move(temporaryPath, path);
            }
            finally
            {
                // After a successful move the temporary path is gone. Otherwise the partly written
                // file is removed.
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// Copies every directory, including empty ones, and every file. The destination must not
        /// exist and must not lie inside the source, or the copy would enumerate its own output.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            string sourcePrefix =
                Path.GetFullPath(sourceDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string destinationPrefix =
                Path.GetFullPath(destinationDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // Both prefixes end with a separator. A destination "C:\a\b" inside "C:\a" is
            // rejected, while a sibling "C:\ab" is allowed.
            if (destinationPrefix.StartsWith(
                sourcePrefix,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("回滚目录不能位于源目录内部。");
            }

            if (Directory.Exists(destinationDirectory))
            {
                throw new IOException("回滚目录已存在：" + destinationDirectory);
            }

            Directory.CreateDirectory(destinationDirectory);
            foreach (string directory in Directory.EnumerateDirectories(
                sourceDirectory,
                "*",
                SearchOption.AllDirectories))
            {
                string relative = directory.Substring(sourcePrefix.Length);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
            }

            foreach (string file in Directory.EnumerateFiles(
                sourceDirectory,
                "*",
                SearchOption.AllDirectories))
            {
                string relative = file.Substring(sourcePrefix.Length);
                string destination = Path.Combine(destinationDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                CopyFileWithFlush(file, destination);
            }
        }

        /// <summary>
        /// The source is opened with FileShare.Read so other writers are locked out during the
        /// copy. CreateNew fails on an existing destination, and the output is flushed to disk
        /// before both streams close.
        /// </summary>
        private static void CopyFileWithFlush(string source, string destination)
        {
            using (FileStream input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (FileStream output = new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Accepts only the product's own package root: the same full path ignoring case and
        /// trailing separators, the directory must exist, and the contents must pass the ownership
        /// check with the flag set to false.
        /// </summary>
        private static void EnsureOwnedPackageRoot(string packageRoot)
        {
            string expected = Path.GetFullPath(GetPackageRoot())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string actual = Path.GetFullPath(packageRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("拒绝操作非本产品目录：" + actual);
            }

            if (!Directory.Exists(actual))
            {
                throw new DirectoryNotFoundException("插件目录不存在：" + actual);
            }

            EnsurePackageContentsOwned(actual, false);
        }

        /// <summary>
        /// Returns false if the root is missing or holds any entry. It deletes the root and returns
        /// true only if the root is empty and passes the path check. The non-recursive
        /// Directory.Delete throws if an entry appears after the emptiness check.
        /// </summary>
        private static bool TryDeleteVerifiedEmptyPackageRoot(
            string packageRoot,
            string expectedPackageRoot)
        {
            if (!Directory.Exists(packageRoot))
            {
                return false;
            }

            string normalized = Path.GetFullPath(packageRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            FileAttributes attributes = File.GetAttributes(normalized);
            EnsureVerifiedEmptyPackageRootPath(
                normalized,
                expectedPackageRoot,
                attributes);
            // Only the first entry is requested, so a large directory is never fully enumerated.
            using (IEnumerator<string> entries =
                Directory.EnumerateFileSystemEntries(normalized).GetEnumerator())
            {
                if (entries.MoveNext())
                {
                    return false;
                }
            }

            Directory.Delete(normalized, false);
            return true;
        }
    }
}
