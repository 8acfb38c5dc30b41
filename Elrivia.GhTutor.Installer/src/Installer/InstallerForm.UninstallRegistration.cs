/*
 * Supports the installer form's package, license and uninstall-entry work. Before package content
 * is deleted or restored, EnsurePackageContentsOwned and EnsurePackageFilesUnlocked refuse to
 * touch anything whose ownership or lock state cannot be confirmed. Per-user uninstall
 * registration copies the running executable to a fixed folder under the license directory, writes
 * the expected values to the HKCU uninstall key and reads each one back from a fresh handle. Each
 * registration outcome, pass or fail, is appended to a tab-separated diagnostic log. Small data
 * types carry package-transaction and legacy registry snapshot state for two registry backends,
 * one on the Windows registry and one in memory, and the last method adds the header QR image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        /// <summary>
        /// Confirms that a root about to be cleaned is exactly the expected root and not a reparse
        /// point. Both paths are made absolute and stripped of trailing separators, then compared
        /// case-insensitively, so "C:\x\pkg\" and "c:\X\pkg" match. The caller supplies the
        /// attributes; this method does not read them from disk.
        /// </summary>
        private static void EnsureVerifiedEmptyPackageRootPath(string packageRoot, string expectedPackageRoot, FileAttributes attributes)
        {
            var expected = Path.GetFullPath(expectedPackageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var actual = Path.GetFullPath(packageRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("拒绝清理非本产品的空目录：" + actual);
            }

            // A reparse point (junction or symlink) could make the clean-up act on a different
            // target, so it is rejected even when the path text matches.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("插件根目录是重解析点，拒绝清理：" + actual);
            }
        }

        /// <summary>
        /// Throws unless every item directly inside the directory can be attributed to this
        /// product; nothing is returned on success. All subdirectories are checked before any
        /// top-level file, so the set of owned versions is complete when manifest.txt is compared
        /// against it. allowRollbackMetadata additionally admits top-level files that
        /// IsRollbackMetadataPath accepts.
        /// </summary>
        private static void EnsurePackageContentsOwned(string directory, bool allowRollbackMetadata)
        {
            if (!Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("插件目录不存在：" + directory);
            }

            // versionCount and ownedVersions grow together, one entry per accepted subdirectory;
            // the set uses case-insensitive names to match manifest.txt lookups on a
            // case-insensitive file system.
            var versionCount = 0;
            var ownedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // Reparse-point subdirectories are refused before their manifest is read, so a
                // link cannot lend its target's manifest to this check.
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("插件目录包含重解析点，拒绝操作：" + child);
                }

                var manifestPath = Path.Combine(child, "manifest.yml");
                if (!File.Exists(manifestPath))
                {
                    throw new InvalidOperationException("插件目录包含无法确认归属的子目录：" + child);
                }

                var manifest = File.ReadAllText(manifestPath, Encoding.UTF8);
                // Ownership rests only on the name field extracted from each version's
                // manifest.yml, compared case-insensitively; a missing manifest or any other name
                // stops the whole operation.
                if (!string.Equals(ExtractYamlValue(manifest, "name"), "elrivia-gh-tutor", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("插件目录包含其他产品内容，已停止操作：" + child);
                }

                versionCount++;
                ownedVersions.Add(Path.GetFileName(child));
            }

            // An empty directory, or one holding only files, is not treated as owned.
            if (versionCount == 0)
            {
                throw new InvalidOperationException("插件目录中未找到可确认归属的版本清单。");
            }

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(file);
                // manifest.txt must name one of the verified version folders after trimming. With
                // subfolders "0.2.22" and "0.2.23", a file holding "0.2.23" plus a newline passes;
                // "0.3.0" throws.
                if (string.Equals(fileName, "manifest.txt", StringComparison.OrdinalIgnoreCase))
                {
                    var active = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (!ownedVersions.Contains(active))
                    {
                        throw new InvalidOperationException("顶层 manifest.txt 未指向本目录中的已验证版本。");
                    }

                    continue;
                }

                // Any other top-level file is refused unless rollback metadata is allowed and the
                // name qualifies as such.
                if (!allowRollbackMetadata || !IsRollbackMetadataPath(fileName))
                {
                    throw new InvalidOperationException("插件目录包含无法确认归属的顶层文件，拒绝删除或恢复：" + file);
                }
            }
        }

        /// <summary>
        /// Opens every file in the tree, subfolders included, for read-write with no sharing and
        /// closes it at once. The first file that fails for any reason, whether locked by a running
        /// process, read-only or access-denied, stops the scan with an IOException that names that
        /// file and wraps the cause.
        /// </summary>
        private static void EnsurePackageFilesUnlocked(string directory)
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (Exception ex)
                {
                    throw new IOException("插件文件正在使用或不可写。请关闭 Rhino、Grasshopper、Rhino.Inside/Revit 后重试：" + file, ex);
                }
            }
        }

        /// <summary>
        /// Best-effort recursive delete: every exception is swallowed, so callers cannot tell
        /// whether the directory is gone.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Best-effort delete used in finally blocks; a missing file is skipped and any exception
        /// is swallowed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Holds a string-to-string Hashes map and a catalog version string.
        /// </summary>
        private sealed class PackagePayload
        {
            public Dictionary<string, string> Hashes { get; set; }

            public string CatalogVersion { get; set; }
        }

        /// <summary>
        /// Immutable name, value and kind triple. The same array feeds both
        /// WriteUninstallRegistryValues and VerifyUninstallRegistryValues, so what is written is
        /// exactly what is checked.
        /// </summary>
        private sealed class RegistryValueExpectation
        {
            public RegistryValueExpectation(string name, object value, RegistryValueKind kind)
            {
                Name = name;
                Value = value;
                Kind = kind;
            }

            public string Name { get; private set; }
            public object Value { get; private set; }
            public RegistryValueKind Kind { get; private set; }
        }

        /// <summary>
        /// Holds the detected paths, version and a support flag for the host environment.
        /// </summary>
        private sealed class RhinoEnvironmentInfo
        {
            public string RhinoPath { get; set; }
            public string YakPath { get; set; }
            public Version Version { get; set; }
            public string DisplayVersion { get; set; }
            public bool IsSupported { get; set; }
        }

        /// <summary>
        /// Existed distinguishes an absent license file from an empty one; Bytes is null when the
        /// file was absent.
        /// </summary>
        private sealed class LicenseFileSnapshot
        {
            public bool Existed { get; set; }
            public byte[] Bytes { get; set; }
        }

        /// <summary>
        /// Describes one file by relative path, byte length and SHA-256 string.
        /// </summary>
        private sealed class RollbackFileEntry
        {
            public string RelativePath { get; set; }

            public long Length { get; set; }

            public string Sha256 { get; set; }
        }

        /// <summary>
        /// Holds per-transaction state: where the package and its rollback copy live, whether a
        /// previous package and legacy install or registry data existed, and the SHA-256 strings
        /// recorded for the rollback manifests and registry snapshot.
        /// </summary>
        private sealed class PackageTransactionState
        {
            public string Id { get; set; }

            public string DirectoryPath { get; set; }

            public string RollbackDirectory { get; set; }

            public bool HadPreviousPackage { get; set; }

            public string RollbackManifestSha256 { get; set; }

            public bool HadLegacyRhiInstall { get; set; }

            public string LegacyRhiRollbackDirectory { get; set; }

            public string LegacyRhiRollbackManifestSha256 { get; set; }

            public bool HadLegacyRhiRegistry { get; set; }

            public string LegacyRhiRegistrySnapshotPath { get; set; }

            public string LegacyRhiRegistrySnapshotSha256 { get; set; }

            public LegacyRhiRegistrySnapshot LegacyRhiRegistrySnapshot { get; set; }
        }

        /// <summary>
        /// Holds the legacy root path, the version folder names, the captured registry snapshot and
        /// two flags for whether clean-up is enabled and whether the root was absent.
        /// </summary>
        private sealed class LegacyRhiCleanupPlan
        {
            public string RootPath { get; set; }

            public List<string> VersionNames { get; set; }

            public LegacyRhiRegistrySnapshot RegistrySnapshot { get; set; }

            public bool CleanupEnabled { get; set; }

            public bool RootWasAbsent { get; set; }
        }

        /// <summary>
        /// Keys is created in the constructor and has a private setter, so it is never null and
        /// only its contents change.
        /// </summary>
        private sealed class LegacyRhiRegistrySnapshot
        {
            public LegacyRhiRegistrySnapshot()
            {
                Keys = new List<LegacyRhiRegistryKeySnapshot>();
            }

            public List<LegacyRhiRegistryKeySnapshot> Keys { get; private set; }
        }

        /// <summary>
        /// Values is always an initialized list. EnsureIsolationAvailable treats an entry with an
        /// empty RelativePath specially and checks the quarantine location for that entry's hive
        /// and view.
        /// </summary>
        private sealed class LegacyRhiRegistryKeySnapshot
        {
            public LegacyRhiRegistryKeySnapshot()
            {
                Values = new List<LegacyRhiRegistryValueSnapshot>();
            }

            public RegistryHive Hive { get; set; }
            public RegistryView View { get; set; }
            public string RelativePath { get; set; }
            public List<LegacyRhiRegistryValueSnapshot> Values { get; private set; }
        }

        /// <summary>
        /// Kind is kept next to Value so a value can be written back with its original registry
        /// type.
        /// </summary>
        private sealed class LegacyRhiRegistryValueSnapshot
        {
            public string Name { get; set; }
            public RegistryValueKind Kind { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// Implements ILegacyRhiRegistryBackend against the real registry by forwarding each
        /// operation to static helpers, with the transaction id and clean-up plan fixed at
        /// construction.
        /// </summary>
        private sealed class WindowsLegacyRhiRegistryBackend : ILegacyRhiRegistryBackend
        {
            private readonly string _transactionId;
            private readonly LegacyRhiCleanupPlan _plan;

            public WindowsLegacyRhiRegistryBackend(string transactionId, LegacyRhiCleanupPlan plan)
            {
                _transactionId = transactionId;
                _plan = plan;
                // Calls GetLegacyRhiRegistryQuarantineName without using the result, so an
                // exception it throws for this transaction id stops construction.
                GetLegacyRhiRegistryQuarantineName(transactionId);
            }

            public LegacyRhiRegistrySnapshot Capture()
            {
                return CaptureLegacyRhiRegistrySnapshotRaw();
            }

            public void EnsureWritable(LegacyRhiRegistrySnapshot snapshot)
            {
                EnsureLegacyRhiRegistryWritable(snapshot);
            }

            /// <summary>
            /// Blocks registry changes while IsRhinoRunningOrUnknown or IsYakRunningOrUnknown
            /// reports a process as running or its state as unknown, so uncertainty is treated like
            /// a running process.
            /// </summary>
            public void EnsureMutationAllowed()
            {
                if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                {
                    throw new InvalidOperationException("Rhino 或 Yak 已启动/状态无法确认；拒绝继续修改旧 RHI 注册表事务。");
                }
            }

            /// <summary>
            /// Refuses to start isolation if this transaction's quarantine name already holds keys
            /// in any hive and view that the expected snapshot has a root entry for (empty
            /// RelativePath). Entries with a non-empty path are skipped, so each location is
            /// checked once per root entry.
            /// </summary>
            public void EnsureIsolationAvailable(LegacyRhiRegistrySnapshot expected)
            {
                var quarantineName = GetLegacyRhiRegistryQuarantineName(_transactionId);
                foreach (var expectedKey in expected.Keys)
                {
                    if (expectedKey.RelativePath.Length != 0) continue;
                    var quarantined = CaptureLegacyRhiRegistryNamedLocation(
                        expectedKey.Hive,
                        expectedKey.View,
                        quarantineName);
                    if (quarantined.Keys.Count != 0)
                    {
                        throw new InvalidOperationException("本次事务的旧 RHI 注册表隔离键已存在，拒绝开始部分隔离。");
                    }
                }
            }

            public void DeleteLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                DeleteLegacyRhiRegistryLocation(expected, hive, view, _transactionId, _plan);
            }

            public void RestoreLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                RestoreLegacyRhiRegistryLocation(expected, hive, view, _transactionId, _plan);
            }

            /// <summary>
            /// Finalizing archives the verified quarantine under this transaction's archive name,
            /// passing both names derived from the same transaction id.
            /// </summary>
            public void FinalizeLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                ArchiveVerifiedLegacyRhiRegistryQuarantine(
                    expected,
                    _plan,
                    hive,
                    view,
                    GetLegacyRhiRegistryQuarantineName(_transactionId),
                    GetLegacyRhiRegistryArchiveName(_transactionId));
            }
        }

        private sealed partial class MemoryLegacyRhiRegistryBackend : ILegacyRhiRegistryBackend
        {
            private LegacyRhiRegistrySnapshot _state;
            private LegacyRhiRegistrySnapshot _quarantine;
            private LegacyRhiRegistrySnapshot _archive;

            /// <summary>
            /// The initial snapshot goes through CloneLegacyRhiRegistrySnapshot before being
            /// stored, and the quarantine and archive start with no keys.
            /// </summary>
            public MemoryLegacyRhiRegistryBackend(LegacyRhiRegistrySnapshot initial)
            {
                _state = CloneLegacyRhiRegistrySnapshot(initial);
                _quarantine = new LegacyRhiRegistrySnapshot();
                _archive = new LegacyRhiRegistrySnapshot();
            }

            /// <summary>
            /// Switches settable by the caller; FailDeleteHive and FailDeleteView pick the hive and
            /// view that FailDeleteEnabled applies to.
            /// </summary>
            public bool FailDeleteEnabled { get; set; }
            public RegistryHive FailDeleteHive { get; set; }
            public RegistryView FailDeleteView { get; set; }
            public bool InjectRestoreConflictEnabled { get; set; }
            /// <summary>
            /// Counts Capture calls, so a caller can see how many times state was read.
            /// </summary>
            public int CaptureCount { get; private set; }
            /// <summary>
            /// Each of these three properties returns the result of CloneLegacyRhiRegistrySnapshot,
            /// never the field itself.
            /// </summary>
            public LegacyRhiRegistrySnapshot CurrentSnapshot { get { return CloneLegacyRhiRegistrySnapshot(_state); } }
            public LegacyRhiRegistrySnapshot CurrentQuarantineSnapshot { get { return CloneLegacyRhiRegistrySnapshot(_quarantine); } }
            public LegacyRhiRegistrySnapshot CurrentArchiveSnapshot { get { return CloneLegacyRhiRegistrySnapshot(_archive); } }

            public LegacyRhiRegistrySnapshot Capture()
            {
                CaptureCount++;
                return CloneLegacyRhiRegistrySnapshot(_state);
            }

            /// <summary>
            /// No permission or process checks apply in memory, so EnsureWritable and
            /// EnsureMutationAllowed always succeed.
            /// </summary>
            public void EnsureWritable(LegacyRhiRegistrySnapshot snapshot)
            {
            }

            public void EnsureMutationAllowed()
            {
            }

            /// <summary>
            /// Stricter than the Windows backend: any quarantined key at all fails the check,
            /// whatever its hive or view.
            /// </summary>
            public void EnsureIsolationAvailable(LegacyRhiRegistrySnapshot expected)
            {
                if (_quarantine.Keys.Count != 0)
                {
                    throw new InvalidOperationException("Injectable registry quarantine is not empty.");
                }
            }
        }

        /// <summary>
        /// Takes the license file's current bytes so RestoreLicenseFile can undo later changes;
        /// Bytes stays null when the file does not exist.
        /// </summary>
        private static LicenseFileSnapshot CaptureLicenseFile()
        {
            return new LicenseFileSnapshot
            {
                Existed = File.Exists(ActivationService.LicensePath),
                Bytes = File.Exists(ActivationService.LicensePath)
                    ? File.ReadAllBytes(ActivationService.LicensePath)
                    : null
            };
        }

        /// <summary>
        /// A null snapshot does nothing. A snapshot taken when no license existed deletes any
        /// license file created since then. Otherwise the saved bytes are written back atomically,
        /// and null bytes become an empty file.
        /// </summary>
        private static void RestoreLicenseFile(LicenseFileSnapshot snapshot)
        {
            if (snapshot == null) return;
            if (!snapshot.Existed)
            {
                if (File.Exists(ActivationService.LicensePath)) File.Delete(ActivationService.LicensePath);
                return;
            }

            Directory.CreateDirectory(ActivationService.LicenseDirectory);
            WriteBytesAtomically(ActivationService.LicensePath, snapshot.Bytes ?? new byte[0]);
        }

        /// <summary>
        /// Writes the bytes to a uniquely named sibling file, flushes it through to disk, then
        /// swaps it into place, so the destination is never left half-written. The finally block
        /// removes the temporary file when a step fails; after a successful swap it no longer
        /// exists and the delete is a no-op.
        /// </summary>
        private static void WriteBytesAtomically(string destination, byte[] bytes)
        {
            var temporary = destination + ".restore-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew throws rather than overwriting if a file with the generated name
                // already exists.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                if (File.Exists(destination))
                {
                    File.Replace(temporary, destination, null, true);
                }
                else
                {
                    // If the destination appeared between the existence check and the move, the
                    // move throws IOException; the code then replaces the new file. Any other
                    // failure, or a destination that is still missing, rethrows.
                    try { File.Move(temporary, destination); }
                    catch (IOException)
                    {
                        if (!File.Exists(destination)) throw;
                        File.Replace(temporary, destination, null, true);
                    }
                }
            }
            finally
            {
                TryDeleteFile(temporary);
            }
        }

        /// <summary>
        /// Returns true only when the uninstall entry was written, verified and logged. A failed
        /// log write returns false with a warning even though the entry is in place. Any exception
        /// from copying, writing or verifying is caught, logged as FAIL where possible and reported
        /// through warning, so the method itself does not throw for those.
        /// </summary>
        private static bool TryRegisterPerUserUninstaller(out string warning)
        {
            try
            {
                var installerDirectory = Path.Combine(ActivationService.LicenseDirectory, "Installer");
                // The executable and its optional .config are copied into a stable folder under
                // the license directory, and the registry entry points at that copy rather than at
                // the running file.
                var stableExe = Path.Combine(installerDirectory, ReleaseInfo.StableInstallerFileName);
                Directory.CreateDirectory(installerDirectory);
                CopyFileAtomically(Application.ExecutablePath, stableExe);
                var sourceConfig = Application.ExecutablePath + ".config";
                var stableConfig = stableExe + ".config";
                if (File.Exists(sourceConfig)) CopyFileAtomically(sourceConfig, stableConfig);

                // The expectations are built after the copy because EstimatedSize reads the copied
                // file's length.
                var expected = CreateUninstallRegistryExpectations(stableExe);
                // Only the 64-bit view is registered, while unregistering clears both views.
                WriteUninstallRegistryValues(RegistryView.Registry64, expected);
                VerifyUninstallRegistryValues(RegistryView.Registry64, expected);
                string registryLogError;
                if (!TryAppendPersistentRegistryLog(
                    "register",
                    "PASS",
                    RegistryView.Registry64,
                    "PASS " + expected.Length + "/" + expected.Length,
                    "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ElriviaGhTutorRhino8",
                    out registryLogError))
                {
                    warning = "卸载入口已写入并逐项验证，但持久诊断日志写入失败：" + registryLogError;
                    return false;
                }

                warning = null;
                return true;
            }
            catch (Exception ex)
            {
                string registryLogError;
                var logged = TryAppendPersistentRegistryLog(
                    "register",
                    "FAIL",
                    RegistryView.Registry64,
                    "FAIL",
                    ex.GetType().Name + ": " + ex.Message,
                    out registryLogError);
                warning = "Registry64 登记、Flush 或重开逐项校验失败：" + ex.Message;
                // Both failures are reported together when the log write also failed, so neither
                // cause is lost.
                if (!logged) warning += "；持久诊断日志写入也失败：" + registryLogError;
                return false;
            }
        }

        /// <summary>
        /// Handles each registry view on its own: a failure in Registry64 is recorded and
        /// Registry32 is still attempted. Success requires both views to be deleted, verified and
        /// logged; otherwise the warnings are joined with a full-width semicolon.
        /// </summary>
        private static bool TryUnregisterPerUserUninstaller(out string warning)
        {
            var warnings = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    DeleteAndVerifyUninstallRegistryKey(view);
                    string registryLogError;
                    if (!TryAppendPersistentRegistryLog(
                        "unregister",
                        "PASS",
                        view,
                        "ABSENT_AFTER_REOPEN",
                        "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ElriviaGhTutorRhino8",
                        out registryLogError))
                    {
                        warnings.Add(view + " 已清理并验证，但持久日志写入失败：" + registryLogError);
                    }
                }
                catch (Exception ex)
                {
                    string registryLogError;
                    var logged = TryAppendPersistentRegistryLog(
                        "unregister",
                        "FAIL",
                        view,
                        "FAIL",
                        ex.GetType().Name + ": " + ex.Message,
                        out registryLogError);
                    var message = view + " 清理、Flush 或重开验证失败：" + ex.Message;
                    if (!logged) message += "；持久诊断日志写入也失败：" + registryLogError;
                    warnings.Add(message);
                }
            }

            warning = warnings.Count == 0 ? null : string.Join("；", warnings);
            return warnings.Count == 0;
        }

        /// <summary>
        /// The value list written and verified for the uninstall entry. UninstallString quotes the
        /// stable path and adds /uninstall. EstimatedSize is the copied file's size in KB, with a
        /// floor of 1: a 2,500,000-byte file gives 2441, and a 500-byte file gives 0, which becomes
        /// 1.
        /// </summary>
        private static RegistryValueExpectation[] CreateUninstallRegistryExpectations(string stableExe)
        {
            return new[]
            {
                new RegistryValueExpectation("DisplayName", "lannera 犀牛GH 双语教学助手（Rhino 8）", RegistryValueKind.String),
                new RegistryValueExpectation("DisplayVersion", "0.2.23", RegistryValueKind.String),
                new RegistryValueExpectation("Publisher", "阿准老师课程", RegistryValueKind.String),
                new RegistryValueExpectation("DisplayIcon", stableExe, RegistryValueKind.String),
                new RegistryValueExpectation("InstallLocation", GetPackageRoot(), RegistryValueKind.String),
                new RegistryValueExpectation("UninstallString", "\"" + stableExe + "\" /uninstall", RegistryValueKind.String),
                new RegistryValueExpectation("NoModify", 1, RegistryValueKind.DWord),
                new RegistryValueExpectation("NoRepair", 1, RegistryValueKind.DWord),
                new RegistryValueExpectation("EstimatedSize", Math.Max(1, (int)(new FileInfo(stableExe).Length / 1024L)), RegistryValueKind.DWord),
                new RegistryValueExpectation("Comments", "lannera · 打造高质量铝单板设计师【微信号：tutor-demo-01】", RegistryValueKind.String)
            };
        }

        /// <summary>
        /// CreateSubKey opens the key for writing or creates it. Each value is set with its
        /// explicit kind, and both the key and the hive root are flushed before the handles close
        /// so the read-back sees committed data.
        /// </summary>
        private static void WriteUninstallRegistryValues(
            RegistryView view,
            RegistryValueExpectation[] expected)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var key = baseKey.CreateSubKey(ReleaseInfo.UninstallRegistryKey, true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("无法创建当前用户卸载注册项（" + view + "）。");
                }

                foreach (var value in expected)
                {
                    key.SetValue(value.Name, value.Value, value.Kind);
                }

                key.Flush();
                baseKey.Flush();
            }
        }

        /// <summary>
        /// Reopens the hive and key read-only with new handles instead of reusing the writer's, and
        /// checks every expected value; the first mismatch throws.
        /// </summary>
        private static void VerifyUninstallRegistryValues(
            RegistryView view,
            RegistryValueExpectation[] expected)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var key = baseKey.OpenSubKey(ReleaseInfo.UninstallRegistryKey, false))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Flush 后无法从 " + view + " 重开当前用户卸载注册项。");
                }

                foreach (var value in expected)
                {
                    VerifyUninstallRegistryValue(key, value, view);
                }
            }
        }

        private static void VerifyUninstallRegistryValue(
            RegistryKey key,
            RegistryValueExpectation expected,
            RegistryView view)
        {
            RegistryValueKind actualKind;
            try
            {
                // GetValueKind throws when the value is missing; that is turned into a message
                // naming the value and view.
                actualKind = key.GetValueKind(expected.Name);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(view + " 缺少卸载项值 " + expected.Name + "。", ex);
            }

            if (actualKind != expected.Kind)
            {
                throw new InvalidOperationException(view + " 卸载项值 " + expected.Name + " 类型不一致：预期 " + expected.Kind + "，实际 " + actualKind + "。");
            }

            // DoNotExpandEnvironmentNames returns strings exactly as stored. DWord values must
            // come back as int with equal content, and every other kind is compared as an ordinal
            // string.
            var actual = key.GetValue(expected.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var matches = expected.Kind == RegistryValueKind.DWord
                ? actual is int && (int)actual == (int)expected.Value
                : string.Equals(actual as string, expected.Value as string, StringComparison.Ordinal);
            if (!matches)
            {
                throw new InvalidOperationException(view + " 卸载项值 " + expected.Name + " 内容不一致。");
            }
        }

        /// <summary>
        /// throwOnMissingSubKey is false, so an already absent key counts as success. Absence is
        /// then confirmed through a freshly opened hive handle, and a still-visible key throws.
        /// </summary>
        private static void DeleteAndVerifyUninstallRegistryKey(RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            {
                baseKey.DeleteSubKeyTree(ReleaseInfo.UninstallRegistryKey, false);
                baseKey.Flush();
            }

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var key = baseKey.OpenSubKey(ReleaseInfo.UninstallRegistryKey, false))
            {
                if (key != null)
                {
                    throw new InvalidOperationException("Flush 后重开仍能看到卸载注册项。");
                }
            }
        }

        private static string GetInstallerDiagnosticLogPath()
        {
            return Path.Combine(ActivationService.LicenseDirectory, InstallerRegistryLogFileName);
        }

        /// <summary>
        /// Appends one record to the diagnostic log and reports success through the return value;
        /// every exception is captured into error instead of propagating, so logging never
        /// interrupts the registry work.
        /// </summary>
        private static bool TryAppendPersistentRegistryLog(
            string operation,
            string result,
            RegistryView view,
            string verification,
            string detail,
            out string error)
        {
            try
            {
                Directory.CreateDirectory(ActivationService.LicenseDirectory);
                var line = BuildPersistentRegistryLogLine(operation, result, view, verification, detail) + Environment.NewLine;
                // The encoding has no BOM, so appending never puts a byte-order mark in the middle
                // of the file. FileShare.Read lets others read the log during the write, and
                // Flush(true) pushes each record to disk before returning.
                var encoded = new UTF8Encoding(false).GetBytes(line);
                using (var stream = new FileStream(
                    GetInstallerDiagnosticLogPath(),
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read))
                {
                    stream.Write(encoded, 0, encoded.Length);
                    stream.Flush(true);
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds one tab-separated record: a round-trip ("O") UTC timestamp, then key=value
        /// fields. Free-text fields are sanitized so a message containing tabs or newlines cannot
        /// split the record or shift its columns.
        /// </summary>
        private static string BuildPersistentRegistryLogLine(
            string operation,
            string result,
            RegistryView view,
            string verification,
            string detail)
        {
            int processId;
            using (var process = Process.GetCurrentProcess())
            {
                processId = process.Id;
            }

            return DateTime.UtcNow.ToString("O") +
                "\toperation=" + SanitizeRegistryLogValue(operation) +
                "\tresult=" + SanitizeRegistryLogValue(result) +
                "\tpid=" + processId +
                "\tsid=" + SanitizeRegistryLogValue(GetCurrentUserSid()) +
                "\tprocess_bitness=" + (Environment.Is64BitProcess ? "64" : "32") +
                "\tos_bitness=" + (Environment.Is64BitOperatingSystem ? "64" : "32") +
                "\tview=" + view +
                "\tverification=" + SanitizeRegistryLogValue(verification) +
                "\tversion=0.2.23" +
                "\tdetail=" + SanitizeRegistryLogValue(detail);
        }

        private static string GetCurrentUserSid()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return identity != null && identity.User != null ? identity.User.Value : "UNKNOWN";
                }
            }
            catch
            {
                // As LicenseClockGuard does: an unreadable SID (Mono lacks WindowsIdentity.User) logs UNKNOWN.
                return "UNKNOWN";
            }
        }

        private static string SanitizeRegistryLogValue(string value)
        {
            // Null becomes empty; each CR, LF and tab becomes a space before trimming, so
            // "a\tb\r\n" becomes "a b".
            return (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        /// <summary>
        /// Copies through a uniquely named temporary file, then replaces or moves it into place, so
        /// the destination is never left partly copied. Same-path input returns early; this happens
        /// when the installer already runs from its stable copy, where replacing the file with
        /// itself cannot succeed. The comparison ignores case to match Windows paths.
        /// </summary>
        private static void CopyFileAtomically(string source, string destination)
        {
            var sourcePath = Path.GetFullPath(source);
            var destinationPath = Path.GetFullPath(destination);
            if (string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase)) return;
            var temporary = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(sourcePath, temporary, true);
                if (File.Exists(destinationPath)) File.Replace(temporary, destinationPath, null, true);
                else File.Move(temporary, destinationPath);
            }
            finally
            {
                TryDeleteFile(temporary);
            }
        }

        /// <summary>
        /// Adds a clickable, keyboard-focusable QR image at the header's top right, with a caption
        /// under it. Activating the image opens a modal dialog that shows the same bitmap scaled to
        /// fit.
        /// </summary>
        private void AddTeacherQrCode(Panel header)
        {
            Bitmap original;
            // The image is drawn into a new Bitmap so the resource stream and the decoded image
            // can be disposed right away; an Image.FromStream result needs its stream kept open
            // for its lifetime.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Elrivia.GhTutor.Installer.elrivia-wechat-qr.png"))
            using (var image = Image.FromStream(stream)) original = new Bitmap(image);
            // The 108-pixel square spans x 634 to 742, centered at 688, which is the same center
            // as the 164-pixel caption from 606 to 770. Both anchor top-right, so they keep their
            // places when the header widens.
            var qr = new TeacherQrControl(original)
            {
                Left = 634,
                Top = 4,
                Width = 108,
                Height = 108,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand,
                TabStop = true,
                AccessibleName = "阿准老师微信二维码，点击放大，添加请备注事宜"
            };
            Action enlarge = () =>
            {
                // The dialog's PictureBox shares the bitmap and does not dispose it, so the bitmap
                // stays valid for later openings after the dialog is disposed.
                using (var modal = new Form
                {
                    Text = "阿准老师微信 · 添加请备注事宜",
                    StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(390, 542),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    BackColor = Color.White
                })
                {
                    modal.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = original, SizeMode = PictureBoxSizeMode.Zoom });
                    modal.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 30, Text = "添加请备注事宜", Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter });
                    modal.ShowDialog(this);
                }
            };
            qr.Click += (sender, e) => enlarge();
            // Enter and Space open the dialog for keyboard users; Handled keeps the key from being
            // processed further.
            qr.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                {
                    e.Handled = true;
                    enlarge();
                }
            };
            // The shared bitmap is released only when the QR control itself is disposed.
            qr.Disposed += (sender, e) => original.Dispose();
            header.Controls.Add(qr);

            header.Controls.Add(new Label
            {
                Left = 606,
                Top = 110,
                Width = 164,
                Height = 16,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "添加请备注事宜",
                Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 220, 145),
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
    }
}
