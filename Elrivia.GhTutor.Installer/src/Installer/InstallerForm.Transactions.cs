/*
 * Runs the package install transaction on disk and in the registry: atomic marker files, a
 * verified rollback copy of the plugin folder, and cleanup of an older RHI install whose files and
 * registry keys are moved aside into per-transaction quarantine. A transaction counts as finished
 * only once its committed marker validates against the transaction's id, previous-package flag and
 * rollback manifest hash, and cleanup refuses to run before that. Recovery after a crash holds the
 * transaction file lock and either cleans up an already committed transaction or rolls the package
 * root back, settles the legacy RHI state, writes the committed marker and then cleans up. Most
 * steps stop with an exception whenever Rhino or Yak is running or their state cannot be
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        private static string[] ReadAndValidateTransactionMarker(string path, string expectedMagic, string expectedId)
        {
            if (!File.Exists(path)) throw new InvalidOperationException("事务标记不存在：" + path);
            // The written content ends in "\n", so "M\nid\nnew\n-\n" splits into five entries, the
            // last one empty; that trailing empty entry is what the loop below allows.
            string[] lines = File.ReadAllText(path, Encoding.UTF8).Replace("\r", string.Empty).Split('\n');
            if (lines.Length < 4 || !string.Equals(lines[0], expectedMagic, StringComparison.Ordinal) ||
                !string.Equals(lines[1], expectedId, StringComparison.Ordinal) ||
                (lines[3] != "-" && lines[3].Length != 64))
                throw new InvalidOperationException("事务标记格式或唯一 ID 无效：" + path);
            // Any non-empty text after the fourth line rejects the marker, so an appended or
            // concatenated file cannot pass as valid.
            for (int i = 4; i < lines.Length; i++)
                if (lines[i].Length != 0) throw new InvalidOperationException("事务标记包含额外内容：" + path);
            return lines;
        }

        private static void WriteTransactionMarkerAtomically(string path, string magic, string id, bool hadPreviousPackage,
            string manifestHash)
        {
            // Produces four newline-terminated lines: magic, id, "previous" or "new", and the
            // manifest hash.
            string content = magic + "\n" + id + "\n" + (hadPreviousPackage ? "previous" : "new") + "\n" + manifestHash + "\n";
            WriteTextAtomicallyNew(path, content);
        }

        /// <summary>
        /// Returns false only when the committed marker is absent. A marker that is present but
        /// malformed or bound to another id throws instead of reading as "not committed", so
        /// recovery never rolls back over a damaged commit.
        /// </summary>
        private static bool IsTransactionCommitted(PackageTransactionState transaction)
        {
            string committed = Path.Combine(transaction.DirectoryPath, TransactionCommittedFileName);
            if (!File.Exists(committed)) return false;
            string[] lines = ReadAndValidateTransactionMarker(committed, "ELRIVIA-TRANSACTION-COMMITTED-1", transaction.Id);
            string expectedPreviousState = transaction.HadPreviousPackage ? "previous" : "new";
            // The state word must match exactly. The hash is compared ignoring case, so upper- and
            // lower-case hex spellings of the same digest both match.
            if (!string.Equals(lines[2], expectedPreviousState, StringComparison.Ordinal) ||
                !string.Equals(lines[3], transaction.RollbackManifestSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("committed 标记与本次事务 ready/回滚清单不匹配。");
            return true;
        }

        /// <summary>
        /// Idempotent: an existing valid marker is accepted as is, and an invalid one throws rather
        /// than being overwritten.
        /// </summary>
        private static void MarkTransactionCommitted(PackageTransactionState transaction)
        {
            string committed = Path.Combine(transaction.DirectoryPath, TransactionCommittedFileName);
            if (File.Exists(committed))
            {
                if (!IsTransactionCommitted(transaction)) throw new InvalidOperationException("事务提交标记无效。");
                return;
            }
            WriteTransactionMarkerAtomically(committed, "ELRIVIA-TRANSACTION-COMMITTED-1", transaction.Id, transaction.HadPreviousPackage,
                transaction.RollbackManifestSha256);
            // Reads the marker back through the same validation that recovery uses, so a write
            // that cannot be re-read fails here and not on the next run.
            if (!IsTransactionCommitted(transaction)) throw new InvalidOperationException("事务提交标记发布后校验失败。");
        }

        /// <summary>
        /// Removes a transaction's durable data, and only after it has committed. The legacy
        /// registry quarantine is finalized first. If that step throws, for example because Rhino
        /// started, the transaction directory is left in place under its own name and the committed
        /// path is taken again on a later run.
        /// </summary>
        private static void CleanupPackageTransaction(PackageTransactionState transaction)
        {
            if (!IsTransactionCommitted(transaction))
                throw new InvalidOperationException("拒绝清理尚未提交或提交标记不匹配的事务：" + transaction.Id);
            CleanupCommittedLegacyRhiRegistryQuarantine(transaction);
            string transactionRoot = Path.GetDirectoryName(Path.GetFullPath(transaction.DirectoryPath));
            // The cleanup name sits in the same parent as the transaction directory, so the Move
            // below is a rename on one volume.
            string cleanupPath = Path.Combine(transactionRoot, TransactionCleanupPrefix + transaction.Id);
            if (Directory.Exists(cleanupPath))
                throw new IOException("事务清理隔离目录已存在，拒绝覆盖：" + cleanupPath);
            // Renaming before deleting means a delete that fails partway leaves leftovers under
            // the cleanup-prefixed name, not a half-emptied directory under the transaction's
            // name.
            Directory.Move(transaction.DirectoryPath, cleanupPath);
            TryDeleteDirectory(cleanupPath);
            try
            {
                // Removing the shared root is best effort. The catch ignores failures such as
                // another process adding an entry between the check and the delete.
                if (Directory.Exists(transactionRoot) && Directory.GetFileSystemEntries(transactionRoot).Length == 0)
                    Directory.Delete(transactionRoot, false);
            }
            catch
            {
            }
        }

        private static void CleanupCommittedLegacyRhiRegistryQuarantine(PackageTransactionState transaction)
        {
            // Transactions that recorded no legacy RHI registry keys have nothing in quarantine to
            // finalize.
            if (transaction == null || !transaction.HadLegacyRhiRegistry) return;
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                throw new InvalidOperationException("Rhino 或 Yak 已启动/状态无法确认；已提交事务的旧 RHI 注册表隔离键将在下次运行时清理。");
            LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanFromTransaction(transaction);
            // The snapshot comes from the transaction's own data and is checked against the plan,
            // so finalizing acts on what was recorded when the transaction was created, not on
            // what is in the registry now.
            LegacyRhiRegistrySnapshot trustedSnapshot = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
            FinalizeCommittedLegacyRhiRegistryIsolationWithBackend(trustedSnapshot,
                new WindowsLegacyRhiRegistryBackend(transaction.Id, plan));
        }

        private static void FinalizeCommittedLegacyRhiRegistryIsolationWithBackend(
            LegacyRhiRegistrySnapshot expected,
            ILegacyRhiRegistryBackend backend)
        {
            // Only root-level keys (empty RelativePath) are visited, once per hive/view pair;
            // subkeys are assumed to be handled by FinalizeLocation for their root. The backend is
            // asked before and after each location whether mutation may continue, so a guard that
            // starts failing stops the loop between locations.
            foreach (LegacyRhiRegistryKeySnapshot captured in expected.Keys)
            {
                if (captured.RelativePath.Length != 0) continue;
                backend.EnsureMutationAllowed();
                backend.FinalizeLocation(expected, captured.Hive, captured.View);
                backend.EnsureMutationAllowed();
            }
        }

        /// <summary>
        /// Returns true only when an unfinished transaction was rolled back and then closed. It
        /// returns false when nothing was pending or when a committed transaction only needed
        /// cleanup. Everything runs under the transaction file lock, so two installer instances
        /// cannot recover the same transaction at once.
        /// </summary>
        private static bool RecoverInterruptedPackageTransaction()
        {
            using (AcquireTransactionFileLock())
            {
                if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                    throw new InvalidOperationException("Rhino 或 Yak 仍在运行/状态无法确认；拒绝触碰恢复数据。");
                // Recovery data that is not bound to a unique transaction id blocks automatic
                // recovery entirely instead of being guessed at.
                if (HasLegacyTransactionArtifacts())
                    throw new InvalidOperationException("检测到未绑定唯一事务 ID 的旧版恢复数据；为避免误删，拒绝自动恢复，请联系阿准老师。");

                string transactionRoot = GetTransactionRoot();
                if (!Directory.Exists(transactionRoot)) return false;

                // Abandoned staging directories are cleared before the published transaction
                // directory is looked up.
                CleanupAbandonedTransactionStaging(transactionRoot);
                string transactionDirectory = GetSinglePublishedTransactionDirectory(transactionRoot);
                if (transactionDirectory == null)
                {
                    // An empty transaction root is removed so the next run returns early at the
                    // Directory.Exists check.
                    if (Directory.GetFileSystemEntries(transactionRoot).Length == 0) Directory.Delete(transactionRoot, false);
                    return false;
                }

                PackageTransactionState transaction = ReadPackageTransaction(transactionDirectory);
                if (IsTransactionCommitted(transaction))
                {
                    // 崩溃发生在提交标记之后：安装已对用户成功落地，只需幂等清理 durable 事务数据。
                    CleanupPackageTransaction(transaction);
                    return false;
                }

                // Not committed means the install never reached its commit point, so the package
                // root is restored to its state before the install: deleted if there was no
                // previous package, otherwise rebuilt from the rollback copy.
                RollbackPackageRoot(GetPackageRoot(), transaction.RollbackDirectory, transaction.HadPreviousPackage, transaction.Id);
                // If the transaction does not describe a registry-only orphan, or the orphan's
                // keys are present again in any form, the legacy RHI files and keys are restored.
                // When the first check returns true, the else-branch runs the same check a second
                // time, and a changed answer at that point throws before commit.
                if (!VerifyMissingRegistryOnlyOrphanCanRemainAbsent(transaction))
                    RestoreLegacyRhiInstallations(transaction);
                else if (!VerifyMissingRegistryOnlyOrphanCanRemainAbsent(transaction))
                    throw new InvalidOperationException("提交前旧 RHI 注册表孤儿缺失状态发生变化，拒绝提交事务。");
                // Marking committed after rollback records that recovery finished. A crash between
                // this line and cleanup is then handled by the committed branch above, which only
                // cleans up, so rollback is never repeated.
                MarkTransactionCommitted(transaction);
                CleanupPackageTransaction(transaction);
                return true;
            }
        }

        /// <summary>
        /// Decides whether a legacy RHI registry orphan, whose keys existed while the file root did
        /// not, may stay absent instead of being restored. It returns false for any other
        /// transaction kind, and also when the original, quarantine or archive keys for this id
        /// still exist; in that case the caller restores them. When it returns true, the absent
        /// state has been confirmed twice, with a Rhino/Yak check in between.
        /// </summary>
        private static bool VerifyMissingRegistryOnlyOrphanCanRemainAbsent(PackageTransactionState transaction)
        {
            if (transaction == null || !transaction.HadLegacyRhiRegistry || transaction.HadLegacyRhiInstall) return false;
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                throw new InvalidOperationException("Rhino 或 Yak 已启动/状态无法确认；拒绝复核旧 RHI 注册表孤儿缺失状态。");
            LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanFromTransaction(transaction);
            EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            LegacyRhiRegistrySnapshot expected = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
            string quarantineName = GetLegacyRhiRegistryQuarantineName(transaction.Id);
            string archiveName = GetLegacyRhiRegistryArchiveName(transaction.Id);
            LegacyRhiRegistrySnapshot original = CaptureLegacyRhiRegistrySnapshotRaw();
            LegacyRhiRegistrySnapshot quarantine = CaptureLegacyRhiRegistryNamedSnapshotRaw(quarantineName);
            LegacyRhiRegistrySnapshot archive = CaptureLegacyRhiRegistryNamedSnapshotRaw(archiveName);
            // Any surviving key means there is something to restore, so this is a normal false
            // rather than an error.
            if (original.Keys.Count != 0 || quarantine.Keys.Count != 0 || archive.Keys.Count != 0)
                return false;
            RequireMissingRegistryOnlyOrphanAbsence(transaction.HadLegacyRhiInstall, transaction.HadLegacyRhiRegistry, plan,
                expected, original, quarantine, archive);
            // With this transaction's own quarantine confirmed empty, any quarantine-prefixed key
            // under the parent path has no transaction binding it, and this throws.
            EnsureNoOrphanedLegacyRhiRegistryQuarantineKeys();

            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                throw new InvalidOperationException("复核旧 RHI 注册表孤儿缺失状态后检测到 Rhino 或 Yak；拒绝提交事务。");
            // Second pass: the file root, the verified snapshot and all three live locations are
            // read again after the process check. A concurrent RHI install that appeared during
            // the first pass therefore throws here instead of being committed as absent.
            EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            expected = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
            original = CaptureLegacyRhiRegistrySnapshotRaw();
            quarantine = CaptureLegacyRhiRegistryNamedSnapshotRaw(quarantineName);
            archive = CaptureLegacyRhiRegistryNamedSnapshotRaw(archiveName);
            RequireMissingRegistryOnlyOrphanAbsence(transaction.HadLegacyRhiInstall, transaction.HadLegacyRhiRegistry, plan,
                expected, original, quarantine, archive);
            return true;
        }

        /// <summary>
        /// Throws unless every precondition for the orphan decision holds. The transaction must
        /// have recorded registry keys but no install, its snapshot must be non-empty, the file
        /// root must still be absent, and the canonical, quarantine and archive locations must all
        /// be empty.
        /// </summary>
        private static void RequireMissingRegistryOnlyOrphanAbsence(
            bool hadLegacyRhiInstall,
            bool hadLegacyRhiRegistry,
            LegacyRhiCleanupPlan plan,
            LegacyRhiRegistrySnapshot expected,
            LegacyRhiRegistrySnapshot canonical,
            LegacyRhiRegistrySnapshot quarantine,
            LegacyRhiRegistrySnapshot archive)
        {
            if (hadLegacyRhiInstall || !hadLegacyRhiRegistry || plan == null || expected == null ||
                canonical == null || quarantine == null || archive == null)
                throw new InvalidOperationException("旧 RHI 注册表孤儿缺失决策缺少严格事务条件。");
            EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            // An empty expected snapshot would make "nothing found" trivially true, so at least
            // one recorded key is required for the absence to mean anything.
            if (expected.Keys.Count == 0)
                throw new InvalidOperationException("旧 RHI 注册表孤儿缺失决策缺少事务绑定快照。");
            if (canonical.Keys.Count != 0 || quarantine.Keys.Count != 0 || archive.Keys.Count != 0)
                throw new InvalidOperationException(
                    "旧 RHI 原键、当前事务隔离键或当前事务归档键仍存在；拒绝把注册表孤儿视为已缺失。");
        }
        /// <summary>
        /// Restores the package root for an unfinished transaction. If hadPreviousPackage is false,
        /// the root is deleted. Otherwise the rollback copy is checked against its manifest and the
        /// transaction id, copied to a sibling staging directory and verified again. The live root
        /// is deleted only after that, and the staged copy is then moved into place.
        /// </summary>
        private static void RollbackPackageRoot(string packageRoot, string rollback, bool hadPreviousPackage,
            string transactionId)
        {
            // This check runs before any change is made, so a refusal leaves the plugin directory,
            // the rollback copy and the markers untouched.
            if (IsYakRunningOrUnknown())
                throw new YakIndeterminateException("回滚前检测到 Yak 仍在运行或状态无法确认；安装器拒绝修改插件目录、回滚副本、授权或事务标记。",
                    -1, null);
            if (!hadPreviousPackage)
            {
                // An empty root is first removed through the verified helper. A non-empty one is
                // deleted recursively only after ownership is confirmed and no package file is
                // locked.
                if (Directory.Exists(packageRoot) && !TryDeleteVerifiedEmptyPackageRoot(packageRoot, GetPackageRoot()))
                {
                    EnsureOwnedPackageRoot(packageRoot);
                    EnsurePackageFilesUnlocked(packageRoot);
                    Directory.Delete(packageRoot, true);
                }
                return;
            }
            if (!Directory.Exists(rollback))
                throw new DirectoryNotFoundException("找不到安装前回滚副本：" + rollback);

            List<RollbackFileEntry> manifest = ValidateRollbackBackup(rollback, transactionId);
            // The staging name is the root path plus ".restore-" and a 32-hex-digit GUID, so it is
            // unique and sits next to the root, keeping the final Move a rename.
            string staging = packageRoot + ".restore-" + Guid.NewGuid().ToString("N");
            try
            {
                // The copy is verified and ownership-checked in staging before the live root is
                // touched. A bad rollback copy therefore fails while the current package is still
                // in place.
                CopyRollbackSnapshot(rollback, staging, manifest);
                VerifyDirectorySnapshot(staging, manifest, false);
                EnsurePackageContentsOwned(staging, false);
                if (Directory.Exists(packageRoot) && !TryDeleteVerifiedEmptyPackageRoot(packageRoot, GetPackageRoot()))
                {
                    EnsureOwnedPackageRoot(packageRoot);
                    EnsurePackageFilesUnlocked(packageRoot);
                    Directory.Delete(packageRoot, true);
                }
                // The parent may have been removed along with an empty root, so it is recreated
                // before the move.
                Directory.CreateDirectory(Path.GetDirectoryName(packageRoot));
                Directory.Move(staging, packageRoot);
                EnsureOwnedPackageRoot(packageRoot);
            }
            finally
            {
                // After a successful move the staging path no longer exists; this delete matters
                // only when a step above threw.
                TryDeleteDirectory(staging);
            }
        }

        /// <summary>
        /// Builds the rollback copy under a staging name and renames it to rollbackDirectory only
        /// after it has been verified. A directory at the final name is therefore always complete
        /// and carries metadata bound to transactionId. An existing rollback directory is refused,
        /// never reused.
        /// </summary>
        private static void CreateVerifiedRollbackBackup(string sourceDirectory, string rollbackDirectory, string transactionId)
        {
            if (Directory.Exists(rollbackDirectory))
                throw new IOException("回滚目录已存在：" + rollbackDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(rollbackDirectory));
            string staging = rollbackDirectory + TransactionStagingPrefix + Guid.NewGuid().ToString("N");
            try
            {
                // The manifest is captured from the source before copying, and the copy is checked
                // against it. A source file that changes during the copy fails verification.
                List<RollbackFileEntry> manifest = CaptureDirectorySnapshot(sourceDirectory);
                CopyDirectory(sourceDirectory, staging);
                VerifyDirectorySnapshot(staging, manifest, false);
                WriteRollbackMetadata(staging, manifest, transactionId);
                // Validates through the same routine recovery uses, so a backup that recovery
                // would reject is never published.
                ValidateRollbackBackup(staging, transactionId);
                Directory.Move(staging, rollbackDirectory);
            }
            catch
            {
                TryDeleteDirectory(staging);
                throw;
            }
        }

        /// <summary>
        /// A plan with cleanup disabled: no versions and an empty registry snapshot.
        /// ValidateLegacyRhiCleanupPlan still requires its root to be the product's RHI root.
        /// </summary>
        private static LegacyRhiCleanupPlan CreateEmptyLegacyRhiCleanupPlan()
        {
            return new LegacyRhiCleanupPlan
            {
                RootPath = GetLegacyRhiPluginRoot(),
                VersionNames = new List<string>(),
                RegistrySnapshot = new LegacyRhiRegistrySnapshot(),
                CleanupEnabled = false,
                RootWasAbsent = false
            };
        }

        private static LegacyRhiCleanupPlan CreateLegacyRhiCleanupPlan()
        {
            // Quarantine keys left by an earlier run would make this run's quarantine ambiguous,
            // so they stop plan creation.
            EnsureNoOrphanedLegacyRhiRegistryQuarantineKeys();
            return CaptureCurrentLegacyRhiOriginalCleanupPlan();
        }

        private static LegacyRhiCleanupPlan CaptureCurrentLegacyRhiOriginalCleanupPlan()
        {
            LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanAt(GetLegacyRhiPluginRoot(), GetMaximumOwnedLegacyRhiVersion());
            plan.RegistrySnapshot = CaptureOwnedLegacyRhiRegistrySnapshot(plan);
            // The snapshot is checked for writability now, so a key the installer cannot move
            // fails before any transaction exists.
            EnsureLegacyRhiRegistryWritable(plan.RegistrySnapshot);
            return plan;
        }

        private static void EnsureNoOrphanedLegacyRhiRegistryQuarantineKeys()
        {
            // On a 64-bit OS, HKCU is read in the 64-bit view and HKLM in both views, three checks
            // in all. On a 32-bit OS there is one view, so HKCU and HKLM are each read once.
            Microsoft.Win32.RegistryView nativeView = Environment.Is64BitOperatingSystem
                ? Microsoft.Win32.RegistryView.Registry64
                : Microsoft.Win32.RegistryView.Registry32;
            EnsureNoOrphanedLegacyRhiRegistryQuarantineKeysAt(Microsoft.Win32.RegistryHive.CurrentUser, nativeView);
            if (Environment.Is64BitOperatingSystem)
            {
                EnsureNoOrphanedLegacyRhiRegistryQuarantineKeysAt(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                EnsureNoOrphanedLegacyRhiRegistryQuarantineKeysAt(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }
            else
            {
                EnsureNoOrphanedLegacyRhiRegistryQuarantineKeysAt(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }
        }

        private static void EnsureNoOrphanedLegacyRhiRegistryQuarantineKeysAt(
            Microsoft.Win32.RegistryHive hive,
            Microsoft.Win32.RegistryView view)
        {
            // Path.GetDirectoryName splits on backslash, which is also the registry path
            // separator, so this yields the parent key of the RHI key where quarantine siblings
            // are created.
            string parentPath = Path.GetDirectoryName(LegacyRhiRegistryRelativePath);
            try
            {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (Microsoft.Win32.RegistryKey parent = baseKey.OpenSubKey(parentPath, false))
                {
                    if (parent == null) return;
                    // Matching is by prefix only, ignoring case, and a match throws rather than
                    // deleting, because a prefix alone does not show which transaction owns the
                    // key.
                    foreach (string childName in parent.GetSubKeyNames())
                        if (childName.StartsWith(LegacyRhiRegistryQuarantinePrefix, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                "检测到没有当前事务文件绑定的旧 RHI 注册表隔离键：" + hive + " / " + view + " / " + childName +
                                "。安装器不会按前缀猜测删除，请联系阿准老师恢复。");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                // Registry errors other than the deliberate InvalidOperationException, such as
                // access denied, are wrapped. "Could not check" therefore stops the installer
                // rather than reading as "no orphans".
                throw new InvalidOperationException(
                    "无法确认是否存在孤立旧 RHI 注册表隔离键（" + hive + " / " + view + "）；安装器在创建事务前安全停止。", ex);
            }
        }

        /// <summary>
        /// The root is normalized to a full path with trailing separators trimmed, so plans compare
        /// equal however the path was written. An absent root gives an empty version list with
        /// RootWasAbsent set. The registry snapshot is left empty for the caller to fill.
        /// </summary>
        private static LegacyRhiCleanupPlan CreateLegacyRhiCleanupPlanAt(string rootPath, Version maximumVersion)
        {
            if (string.IsNullOrWhiteSpace(rootPath) || maximumVersion == null)
                throw new ArgumentException("旧 RHI 清理计划缺少根目录或最高允许版本。");
            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var versions = new List<string>();
            if (File.Exists(root))
                throw new InvalidOperationException("旧 RHI 根路径被文件占用，拒绝清理：" + root);
            bool rootWasAbsent = !Directory.Exists(root);
            if (!rootWasAbsent)
                versions = EnsureOwnedLegacyRhiRootAt(root, maximumVersion, false, false);
            return new LegacyRhiCleanupPlan { RootPath = root, VersionNames = versions, RegistrySnapshot = new LegacyRhiRegistrySnapshot(), CleanupEnabled = true, RootWasAbsent = rootWasAbsent };
        }

        private static void EnsureLegacyRhiRegistryOnlyRootStillAbsent(LegacyRhiCleanupPlan plan)
        {
            // Only a registry-only plan is valid here: root absent at plan time and no file
            // versions recorded.
            if (plan == null || !plan.RootWasAbsent || plan.VersionNames == null || plan.VersionNames.Count != 0)
                throw new InvalidOperationException("旧 RHI 注册表孤儿清理计划未绑定“文件根目录缺失”状态。");
            string root = Path.GetFullPath(plan.RootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (Directory.Exists(root) || File.Exists(root))
                throw new InvalidOperationException("旧 RHI 文件根路径已重新出现；拒绝按孤儿注册表状态继续：" + root);
        }

        /// <summary>
        /// Rejects a plan whose root is not the product's RHI root, then, for an enabled plan,
        /// rebuilds the current state from disk and the registry and requires it to equal the plan.
        /// A change between planning and transaction creation is caught here.
        /// </summary>
        private static void ValidateLegacyRhiCleanupPlan(LegacyRhiCleanupPlan plan)
        {
            if (plan == null || plan.VersionNames == null || plan.RegistrySnapshot == null)
                throw new InvalidOperationException("旧 RHI 清理计划不存在。");
            string expectedRoot = Path.GetFullPath(GetLegacyRhiPluginRoot()).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string root = Path.GetFullPath(plan.RootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expectedRoot, root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("拒绝为非本产品 RHI 根目录创建清理事务：" + root);
            if (!plan.CleanupEnabled)
            {
                if (plan.VersionNames.Count != 0)
                    throw new InvalidOperationException("已停用的旧 RHI 清理计划不得包含版本。");
                return;
            }
            if (plan.RootWasAbsent && plan.VersionNames.Count != 0)
                throw new InvalidOperationException("文件根目录缺失的旧 RHI 清理计划不得包含文件版本。");
            if (plan.RootWasAbsent)
                EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
            LegacyRhiCleanupPlan current = CreateLegacyRhiCleanupPlanAt(root, GetMaximumOwnedLegacyRhiVersion());
            current.RegistrySnapshot = CaptureOwnedLegacyRhiRegistrySnapshot(current);
            EnsureLegacyRhiRegistryWritable(current.RegistrySnapshot);
            if (current.RootWasAbsent != plan.RootWasAbsent)
                throw new InvalidOperationException("旧 RHI 根目录存在状态在事务创建前发生变化，拒绝继续。");
            if (current.VersionNames.Count != plan.VersionNames.Count)
                throw new InvalidOperationException("旧 RHI 目录在事务创建前发生变化，拒绝继续。");
            // Both lists come from EnsureOwnedLegacyRhiRootAt, which sorts them the same way, so
            // comparing index by index is enough.
            for (int i = 0; i < current.VersionNames.Count; i++)
                if (!string.Equals(current.VersionNames[i], plan.VersionNames[i], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("旧 RHI 版本列表在事务创建前发生变化，拒绝继续。");
            if (!LegacyRhiRegistrySnapshotsEqual(current.RegistrySnapshot, plan.RegistrySnapshot))
                throw new InvalidOperationException("旧 RHI 注册项在事务创建前发生变化，拒绝继续。");
        }

        /// <summary>
        /// Confirms, just before commit, that the original RHI locations hold no files or keys. For
        /// each root key recorded by the transaction, the quarantine copy under this transaction's
        /// name must still match what was captured. Rhino and Yak are checked both before and
        /// after, so a start during the checks stops the commit.
        /// </summary>
        private static void VerifyLegacyRhiStateAbsentBeforeCommit(PackageTransactionState transaction)
        {
            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                throw new InvalidOperationException("提交前 Rhino 或 Yak 已启动/状态无法确认；拒绝确认旧 RHI 清理结果。");

            RequireLegacyRhiStateAbsent(CaptureCurrentLegacyRhiOriginalCleanupPlan());
            if (transaction != null && transaction.HadLegacyRhiRegistry)
            {
                LegacyRhiCleanupPlan plan = CreateLegacyRhiCleanupPlanFromTransaction(transaction);
                LegacyRhiRegistrySnapshot expected = GetVerifiedLegacyRhiRegistrySnapshot(transaction, plan);
                string quarantineName = GetLegacyRhiRegistryQuarantineName(transaction.Id);
                foreach (LegacyRhiRegistryKeySnapshot captured in expected.Keys)
                {
                    // Only root keys are compared per hive/view;
                    // EnsureLegacyRhiRegistryLocationMatches receives the whole expected snapshot
                    // for that location.
                    if (captured.RelativePath.Length != 0) continue;
                    LegacyRhiRegistrySnapshot quarantined = CaptureLegacyRhiRegistryNamedLocation(captured.Hive, captured.View, quarantineName);
                    ValidateLegacyRhiRegistrySnapshot(quarantined, plan);
                    EnsureLegacyRhiRegistryLocationMatches(quarantined, expected, captured.Hive, captured.View);
                }
            }

            if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                throw new InvalidOperationException("提交旧 RHI 清理事务前 Rhino 或 Yak 已启动/状态无法确认。");
        }

        private static void RequireLegacyRhiStateAbsent(LegacyRhiCleanupPlan plan)
        {
            // A null plan or null lists count as failure too, so absence is never concluded from
            // missing data.
            if (plan == null || plan.VersionNames == null || plan.RegistrySnapshot == null ||
                plan.VersionNames.Count != 0 || plan.RegistrySnapshot.Keys.Count != 0)
                throw new InvalidOperationException("提交前检测到旧 RHI 文件或注册项重新出现；可能有并发 RHI 安装，拒绝提交并恢复安装前状态。");
        }

        /// <summary>
        /// Returns the sorted names of the version directories under an RHI root after confirming
        /// every entry belongs to the product. Nothing may be a reparse point. Loose files are
        /// allowed only when allowRollbackMetadata is set and they are rollback metadata. Each
        /// subdirectory must be a canonical four-part version no newer than maximumVersion.
        /// </summary>
        private static List<string> EnsureOwnedLegacyRhiRootAt(string rootPath, Version maximumVersion,
            bool allowRollbackMetadata, bool requireAtLeastOneVersion)
        {
            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException("旧 RHI 插件目录不存在：" + root);
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("旧 RHI 根目录是重解析点，拒绝操作：" + root);
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(file);
                if (!allowRollbackMetadata || !IsRollbackMetadataPath(name))
                    throw new InvalidOperationException("旧 RHI 根目录包含未知文件，拒绝删除：" + file);
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("旧 RHI 回滚元数据是重解析点，拒绝操作：" + file);
            }

            var versions = new List<string>();
            foreach (string directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("旧 RHI 版本目录是重解析点，拒绝操作：" + directory);
                string name = Path.GetFileName(directory);
                Version version;
                if (!Version.TryParse(name, out version) || version.Revision < 0 ||
                    !string.Equals(name, version.ToString(4), StringComparison.Ordinal) || version > maximumVersion)
                    throw new InvalidOperationException("旧 RHI 根目录包含未知或较新的版本，拒绝删除：" + directory);
                EnsureOwnedLegacyRhiVersionDirectory(directory, version);
                versions.Add(name);
            }
            versions.Sort(StringComparer.OrdinalIgnoreCase);
            if (requireAtLeastOneVersion && versions.Count == 0)
                throw new InvalidOperationException("旧 RHI 回滚副本中没有可确认归属的版本。");
            return versions;
        }
    }
}
