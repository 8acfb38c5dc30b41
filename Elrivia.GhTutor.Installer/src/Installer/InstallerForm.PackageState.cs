/*
 * Detects the installed package and the Rhino 8 state for the installer form, and creates and
 * reads the on-disk install transactions that guard package changes. Detection helpers scan the
 * per-user package root, the Grasshopper libraries folder, the registry and the process list, and
 * they swallow errors, so a failed probe gives an empty or null result. Creating a transaction
 * needs the caller to hold the exclusive lock file from AcquireTransactionFileLock. Everything is
 * built in a staging directory, the ready markers are written last, and the transaction is
 * published by renaming the staging directory to its GUID name. ReadPackageTransaction then checks
 * every marker and hash again from disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        /// <summary>
        /// Refreshes the two-line version label and the install button caption from _installedState
        /// and _bundledCatalogVersion, so both fields must already be set before this is called.
        /// </summary>
        private void UpdateVersionDisplay()
        {
            // When called from a worker thread, the method queues itself on the UI thread with
            // BeginInvoke and returns at once; the label is therefore updated later, not before
            // this call returns.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateVersionDisplay));
                return;
            }

            string installed = _installedState.DisplayVersion;
            string catalog = string.IsNullOrWhiteSpace(_installedState.CatalogVersion)
                ? "未检测到"
                : _installedState.CatalogVersion;
            _versionInfo.Text =
                "将安装版本：0.2.23    |    检测到的已安装版本：" + installed + "\r\n" +
                "安装包词库：" + _bundledCatalogVersion + "    |    已安装词库：" + catalog;
            // The button caption changes to the repair wording only when a directory named exactly
            // after the target version already exists under the package root.
            _install.Text = _installedState.HasTargetVersion ? "验证并修复" : "验证并安装";
        }

        /// <summary>
        /// Picks one installed version directory to report. The target version wins if present;
        /// otherwise the highest version name wins. Any listing failure, a missing root or an empty
        /// root all give InstalledPackageState.Empty, so callers can't tell those cases apart.
        /// </summary>
        private static InstalledPackageState DetectInstalledPackageState()
        {
            string packageRoot = GetPackageRoot();
            if (!Directory.Exists(packageRoot))
            {
                return InstalledPackageState.Empty;
            }

            List<string> versions = new List<string>();
            try
            {
                foreach (string directory in Directory.EnumerateDirectories(packageRoot))
                {
                    string name = Path.GetFileName(directory);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        versions.Add(name);
                    }
                }
            }
            catch
            {
                return InstalledPackageState.Empty;
            }

            if (versions.Count == 0)
            {
                return InstalledPackageState.Empty;
            }

            // After the descending sort, versions[0] is the newest name. For example, "0.2.9",
            // "0.2.10" and "0.1.5" sort as 0.2.10, 0.2.9, 0.1.5.
            versions.Sort(CompareVersionNamesDescending);
            bool hasTargetVersion = versions.Exists(delegate(string version)
            {
                return string.Equals(version, "0.2.23", StringComparison.OrdinalIgnoreCase);
            });
            // The count of other versions in DisplayVersion uses every directory name, including
            // ones that are not parseable versions. So three directories show the chosen version
            // followed by a note of two more.
            string installedVersion = hasTargetVersion ? "0.2.23" : versions[0];
            string installedRoot = Path.Combine(packageRoot, installedVersion);
            // The catalog version is looked up first under the net48 folder, then net7.0, then the
            // version root itself. The first non-blank "version" value found is used.
            string catalogVersion = ReadCatalogVersion(Path.Combine(installedRoot, "net48", "translations.zh-CN.json"));
            if (string.IsNullOrWhiteSpace(catalogVersion))
            {
                catalogVersion = ReadCatalogVersion(Path.Combine(installedRoot, "net7.0", "translations.zh-CN.json"));
            }
            if (string.IsNullOrWhiteSpace(catalogVersion))
            {
                catalogVersion = ReadCatalogVersion(Path.Combine(installedRoot, "translations.zh-CN.json"));
            }

            return new InstalledPackageState
            {
                HasTargetVersion = hasTargetVersion,
                DisplayVersion = installedVersion + (versions.Count > 1
                    ? "（另有 " + (versions.Count - 1) + " 个历史版本）"
                    : string.Empty),
                CatalogVersion = catalogVersion
            };
        }

        /// <summary>
        /// Sort comparer that puts higher versions first. Names that both parse as System.Version
        /// are compared numerically, so "0.2.10" comes before "0.2.9". If either name fails to
        /// parse, both fall back to a reversed case-insensitive ordinal string comparison.
        /// </summary>
        private static int CompareVersionNamesDescending(string left, string right)
        {
            Version leftVersion;
            bool leftParsed = Version.TryParse(left, out leftVersion);
            Version rightVersion;
            bool rightParsed = Version.TryParse(right, out rightVersion);
            if (leftParsed && rightParsed)
            {
                return rightVersion.CompareTo(leftVersion);
            }

            return string.Compare(right, left, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the Grasshopper libraries entries that may clash with this tool's localization. It
        /// matches folders with one given name, .gha files with a few given names or containing a
        /// given substring, and copies of a shared patch library DLL. The case-insensitive set
        /// keeps each path at most once. The search covers all subfolders.
        /// </summary>
        private static List<string> FindLocalizationConflicts()
        {
            HashSet<string> conflicts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string grasshopperLibraries = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "Libraries");
                if (!Directory.Exists(grasshopperLibraries))
                {
                    return new List<string>();
                }

                foreach (string directory in Directory.EnumerateDirectories(
                    grasshopperLibraries, "GHChinese", SearchOption.AllDirectories))
                {
                    conflicts.Add("GHChinese 目录：" + directory);
                }

                foreach (string file in Directory.EnumerateFiles(
                    grasshopperLibraries, "*.gha", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(file);
                    if (string.Equals(name, "GHChinese.gha", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Glasses.gha", StringComparison.OrdinalIgnoreCase) ||
                        name.IndexOf("MultilingualGH", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        conflicts.Add("汉化插件：" + file);
                    }
                }

                foreach (string file in Directory.EnumerateFiles(
                    grasshopperLibraries, "0Harmony.dll", SearchOption.AllDirectories))
                {
                    conflicts.Add("全局补丁库 0Harmony.dll：" + file);
                }
            }
            catch
            {
                // Conflict detection is only a diagnostic and must never block installation.
            }
            // Entries already found stay in the result even if a later enumeration throws, because
            // the set is copied after the catch.
            return new List<string>(conflicts);
        }

        /// <summary>
        /// Builds a bullet list for a message box that shows at most eight entries. For example, 11
        /// values give eight bullets and then a final bullet saying there are 3 more. TrimEnd
        /// removes the trailing line break from the last bullet.
        /// </summary>
        private static string JoinForDialog(List<string> values)
        {
            StringBuilder builder = new StringBuilder();
            int maximum = Math.Min(values.Count, 8);
            for (int index = 0; index < maximum; index++)
            {
                builder.Append("• ").Append(values[index]).Append("\r\n");
            }
            if (values.Count > maximum)
            {
                builder.Append("• 另有 ").Append(values.Count - maximum).Append(" 项…\r\n");
            }
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads the catalog version from the package ZIP embedded as a manifest resource, using
        /// only the net48 catalog inside the archive. A missing resource, a missing entry, a
        /// corrupt archive or a missing key all give null.
        /// </summary>
        private static string ReadBundledCatalogVersion()
        {
            try
            {
                using (Stream package = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ReleaseInfo.PackageResource))
                {
                    if (package == null)
                    {
                        return null;
                    }

                    // leaveOpen is false, so disposing the archive also closes the resource
                    // stream; the outer using then disposes it a second time, which streams allow.
                    using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read, false))
                    {
                        string catalog = ReadArchiveText(archive, "net48/translations.zh-CN.json");
                        return ExtractJsonString(catalog, "version");
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the entry is absent. The entry name is matched exactly as stored, so
        /// callers pass forward-slash paths such as "net48/...".
        /// </summary>
        private static string ReadArchiveText(ZipArchive archive, string relativePath)
        {
            ZipArchiveEntry entry = archive.GetEntry(relativePath);
            if (entry == null)
            {
                return null;
            }
            using (Stream stream = entry.Open())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Turns backslashes into forward slashes, then rejects entry paths that could point
        /// outside the target folder. Empty paths, rooted paths, embedded NUL, any colon (as in
        /// drive letters) and any "." or ".." segment all throw. For example, "lib\\a.dll" becomes
        /// "lib/a.dll", while "lib/../x" throws.
        /// </summary>
        private static string NormalizeArchivePath(string value)
        {
            string normalized = (value ?? string.Empty).Replace('\\', '/');
            if (normalized.Length == 0 || normalized.StartsWith("/", StringComparison.Ordinal) ||
                normalized.IndexOf('\0') >= 0 || normalized.IndexOf(':') >= 0)
            {
                throw new InvalidOperationException("安装包包含不安全路径：" + value);
            }

            // Empty segments from doubled slashes, as in "a//b", are not rejected here.
            string[] parts = normalized.Split('/');
            foreach (string part in parts)
            {
                if (part.Equals("..", StringComparison.Ordinal) || part.Equals(".", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("安装包包含不安全路径：" + value);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Returns the value of the first line whose trimmed text starts with "key:", matched
        /// case-insensitively. Surrounding spaces and quote characters are removed. For example,
        /// the line `  version: "1.2" ` gives 1.2. Blank text or no matching line gives null.
        /// </summary>
        private static string ExtractYamlValue(string text, string key)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string prefix = key + ":";
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring(prefix.Length).Trim().Trim('"', '\'');
                }
            }
            return null;
        }

        /// <summary>
        /// A lightweight lookup, not a JSON parser. It finds the first case-insensitive occurrence
        /// of the quoted key, then the next colon, then returns the text between the next two
        /// double quotes. For example, {"version": "2024.1"} gives 2024.1. A missing key, colon or
        /// closing quote gives null.
        /// </summary>
        private static string ExtractJsonString(string text, string key)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string quoted = "\"" + key + "\"";
            int keyIndex = text.IndexOf(quoted, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0)
            {
                return null;
            }

            int colon = text.IndexOf(':', keyIndex + quoted.Length);
            int start = colon < 0 ? -1 : text.IndexOf('"', colon + 1);
            int end = start < 0 ? -1 : text.IndexOf('"', start + 1);
            if (start >= 0 && end >= 0)
            {
                return text.Substring(start + 1, end - start - 1);
            }
            return null;
        }

        /// <summary>
        /// A missing file or any read error gives null, so DetectInstalledPackageState can try the
        /// next candidate location.
        /// </summary>
        private static string ReadCatalogVersion(string path)
        {
            try
            {
                return File.Exists(path)
                    ? ExtractJsonString(File.ReadAllText(path, Encoding.UTF8), "version")
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the stream from its current position to the end and returns 64 lowercase hex
        /// characters. Hash comparisons elsewhere in this class ignore case.
        /// </summary>
        private static string ComputeSha256(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        private static string ComputeFileSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return ComputeSha256(stream);
            }
        }

        /// <summary>
        /// Per-user package folder under roaming AppData. Each installed version is expected as one
        /// subfolder named after its version string.
        /// </summary>
        private static string GetPackageRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel", "Rhinoceros", "packages", "8.0", "elrivia-gh-tutor");
        }

        private static string GetTargetInstallDirectory()
        {
            return Path.Combine(GetPackageRoot(), "0.2.23");
        }

        private static string GetLegacyRhiPluginRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel", "Rhinoceros", "8.0", "Plug-ins", LegacyRhiPluginDirectoryName);
        }

        /// <summary>
        /// Legacy plugin folders are accepted as owned only up to this four-part version. The throw
        /// can only fire if the literal could not be parsed.
        /// </summary>
        private static Version GetMaximumOwnedLegacyRhiVersion()
        {
            Version version;
            if (!Version.TryParse("0.2.23.0", out version))
            {
                throw new InvalidOperationException("安装器版本无法转换为 RHI 四段版本：0.2.23");
            }
            return version;
        }

        /// <summary>
        /// Collects possible Rhino 8 install folders from the default Program Files location and
        /// from four registry hive/view combinations. The case-insensitive set merges duplicates.
        /// It returns the valid candidate with the highest Rhino.exe version, or null if none has
        /// both executables. The result can still have IsSupported false.
        /// </summary>
        private static RhinoEnvironmentInfo FindRhino8()
        {
            HashSet<string> candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rhino 8")
            };

            AddRegistryInstallCandidates(candidates, RegistryHive.LocalMachine, RegistryView.Registry64);
            AddRegistryInstallCandidates(candidates, RegistryHive.LocalMachine, RegistryView.Registry32);
            AddRegistryInstallCandidates(candidates, RegistryHive.CurrentUser, RegistryView.Registry64);
            AddRegistryInstallCandidates(candidates, RegistryHive.CurrentUser, RegistryView.Registry32);

            RhinoEnvironmentInfo best = null;
            foreach (string candidate in candidates)
            {
                RhinoEnvironmentInfo info = ResolveRhinoCandidate(candidate);
                if (info == null)
                {
                    continue;
                }
                // A candidate with a null version loses to any parsed version, and on a tie the
                // first candidate found is kept.
                if (best == null || CompareNullableVersions(info.Version, best.Version) > 0)
                {
                    best = info;
                }
            }
            return best;
        }

        /// <summary>
        /// Adds both the Path and InstallPath values of the Rhino 8 Install key when they are
        /// non-blank strings. Values of other types, such as numbers, are ignored by the as-cast.
        /// </summary>
        private static void AddRegistryInstallCandidates(
            HashSet<string> candidates,
            RegistryHive hive,
            RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\McNeel\Rhinoceros\8.0\Install"))
                {
                    if (key == null)
                    {
                        return;
                    }

                    string path = key.GetValue("Path") as string;
                    string installPath = key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        candidates.Add(path);
                    }
                    if (!string.IsNullOrWhiteSpace(installPath))
                    {
                        candidates.Add(installPath);
                    }
                }
            }
            catch
            {
                // A missing or inaccessible registry view simply contributes no candidate.
            }
        }

        /// <summary>
        /// Accepts either an install root or its System folder. For example, a registry value
        /// ending in "Rhino 8\\" is trimmed and gets "System" appended, while one already ending in
        /// "System" is used as is. Both Rhino.exe and Yak.exe must exist there; any path or
        /// version-info error gives null.
        /// </summary>
        private static RhinoEnvironmentInfo ResolveRhinoCandidate(string candidate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    return null;
                }

                string normalized = Path.GetFullPath(candidate.Trim().Trim('"'))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string systemDirectory = string.Equals(Path.GetFileName(normalized), "System", StringComparison.OrdinalIgnoreCase)
                    ? normalized
                    : Path.Combine(normalized, "System");
                string rhinoPath = Path.Combine(systemDirectory, "Rhino.exe");
                string yakPath = Path.Combine(systemDirectory, "Yak.exe");
                if (!File.Exists(rhinoPath) || !File.Exists(yakPath))
                {
                    return null;
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(rhinoPath);
                // FileVersion is preferred; ProductVersion is used only when FileVersion is blank.
                string fileVersion = string.IsNullOrWhiteSpace(versionInfo.FileVersion)
                    ? versionInfo.ProductVersion
                    : versionInfo.FileVersion;
                Version version = ParseLeadingVersion(fileVersion);
                bool isSupported = IsSupportedRhinoVersion(version);
                return new RhinoEnvironmentInfo
                {
                    RhinoPath = rhinoPath,
                    YakPath = yakPath,
                    Version = version,
                    DisplayVersion = version != null ? version.ToString() : fileVersion ?? "未知版本",
                    IsSupported = isSupported
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only the leading run of digits and dots before parsing. For example,
        /// "8.12.24282.7001 (release)" gives 8.12.24282.7001. A single number such as "8." trims to
        /// "8", which Version.TryParse rejects, so the result is null. Text that starts with a
        /// non-digit also gives null.
        /// </summary>
        private static Version ParseLeadingVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            int end = 0;
            while (end < value.Length && (char.IsDigit(value[end]) || value[end] == '.'))
            {
                end++;
            }
            Version parsed;
            if (!Version.TryParse(value.Substring(0, end).TrimEnd('.'), out parsed))
            {
                return null;
            }
            return parsed;
        }

        private static bool IsSupportedRhinoVersion(Version version)
        {
            // Only major version 8 is supported; a null version is unsupported.
            return version != null && version.Major == 8;
        }

        /// <summary>
        /// Null ordering for versions: two nulls are equal, and null sorts below any real version.
        /// </summary>
        private static int CompareNullableVersions(Version left, Version right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left == null)
            {
                return -1;
            }
            if (right == null)
            {
                return 1;
            }
            return left.CompareTo(right);
        }

        /// <summary>
        /// Returns true when no Rhino process is found. Otherwise it warns the user, leaves the
        /// progress bar at its current value with a paused status, and returns false without
        /// closing Rhino. action is put into the message text.
        /// </summary>
        private bool EnsureRhinoClosed(string action)
        {
            if (!IsRhinoRunning())
            {
                return true;
            }

            MessageBox.Show(
                "Rhino 8 / Grasshopper 当前仍在运行。\r\n\r\n" +
                "请先保存工作并完全退出 Rhino，再执行" + action + "。安装器不会强制关闭软件。",
                "lannera 犀牛GH 双语教学助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            SetProgress(_progress.Value, "操作已暂停：请先完全退出 Rhino 8");
            return false;
        }

        /// <summary>
        /// Lenient check: if the process list can't be read, this reports Rhino as not running,
        /// unlike IsRhinoRunningOrUnknown. The Process objects are disposed at once because only
        /// the count is needed.
        /// </summary>
        private static bool IsRhinoRunning()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("Rhino");
                foreach (Process process in processes) process.Dispose();
                return processes.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        // Fail closed: if the process list cannot be read, assume Rhino may still be running.
        private static bool IsRhinoRunningOrUnknown()
        {
            Process[] processes = null;
            try
            {
                processes = Process.GetProcessesByName("Rhino");
                return processes.Length > 0;
            }
            catch
            {
                return true;
            }
            finally
            {
                if (processes != null)
                {
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as EnsureRhinoClosed, but for Yak, using the fail-closed check, so an
        /// unreadable process list also blocks the action.
        /// </summary>
        private bool EnsureYakClosed(string action)
        {
            if (!IsYakRunningOrUnknown())
            {
                return true;
            }

            MessageBox.Show(
                "检测到 Rhino Yak 包管理进程仍在运行，或 Windows 不允许确认其状态。\r\n\r\n" +
                "为保护插件目录和回滚数据，请等待 Yak 完全退出后再执行" + action + "。",
                "lannera 犀牛GH 双语教学助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            SetProgress(_progress.Value, "操作已暂停：等待 Yak 包管理进程完全退出");
            return false;
        }

        // Fail closed: if the Yak inventory cannot be read, assume a package operation
        // may be in progress instead of activating or deleting the plugin payload.
        private static bool IsYakRunningOrUnknown()
        {
            Process[] processes = null;
            try
            {
                processes = Process.GetProcessesByName("Yak");
                return processes.Length > 0;
            }
            catch
            {
                return true;
            }
            finally
            {
                if (processes != null)
                {
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Transactions live under the licensing data directory, so they share its location with
        /// ActivationService.
        /// </summary>
        private static string GetTransactionRoot()
        {
            return Path.Combine(ActivationService.LicenseDirectory, "install-transactions-v2");
        }

        private static string GetTransactionLockPath()
        {
            return Path.Combine(ActivationService.LicenseDirectory, "install-transactions-v2.lock");
        }

        // A separate lock file serializes install transactions across sessions and processes.
        private static FileStream AcquireTransactionFileLock()
        {
            Directory.CreateDirectory(ActivationService.LicenseDirectory);
            return AcquireExclusiveFileLock(GetTransactionLockPath());
        }

        /// <summary>
        /// FileShare.None makes any second open of the same path fail while this stream is open.
        /// The caller must keep the returned stream alive for the whole transaction, and disposing
        /// it releases the lock. Any open failure, including a missing directory, is reported as a
        /// concurrent transaction.
        /// </summary>
        private static FileStream AcquireExclusiveFileLock(string path)
        {
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "另一个 Windows 会话或安装器进程正在处理本产品事务；拒绝并发修改。",
                    exception);
            }
        }

        /// <summary>
        /// Location of the older fixed-name rollback layout. Its directory and its ".committed" and
        /// ".new-install" sibling files count as leftover legacy state.
        /// </summary>
        private static string GetLegacyRollbackDirectory()
        {
            return Path.Combine(ActivationService.LicenseDirectory, "install-rollback", "package-root");
        }

        private static bool HasLegacyTransactionArtifacts()
        {
            return HasLegacyTransactionArtifactsAt(GetLegacyRollbackDirectory());
        }

        private static bool HasLegacyTransactionArtifactsAt(string rollback)
        {
            return Directory.Exists(rollback) ||
                File.Exists(rollback + ".committed") ||
                File.Exists(rollback + ".new-install");
        }

        /// <summary>
        /// Throws on the first entry that is not an inactive cleanup directory, so leftover staging
        /// folders, files and published transactions all block a new transaction. Callers remove
        /// staging folders first.
        /// </summary>
        private static void EnsureTransactionRootEmpty(string root)
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(root))
            {
                if (!IsInactiveTransactionCleanupDirectory(entry))
                {
                    throw new InvalidOperationException(
                        "存在未处理的唯一事务，拒绝开始新事务：" + entry);
                }
            }
        }

        /// <summary>
        /// Returns the one published transaction directory, null when there is none, or throws when
        /// there are several, or when there is any top-level file. Only cleanup-prefixed GUID
        /// directories are ignored, so staging directories count here as transactions.
        /// </summary>
        private static string GetSinglePublishedTransactionDirectory(string root)
        {
            string[] files = Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly);
            if (files.Length != 0)
            {
                throw new InvalidOperationException("事务根目录包含无法确认归属的文件，拒绝恢复：" + files[0]);
            }

            List<string> directories = new List<string>();
            foreach (string directory in Directory.GetDirectories(
                root,
                "*",
                SearchOption.TopDirectoryOnly))
            {
                if (!IsInactiveTransactionCleanupDirectory(directory))
                {
                    directories.Add(directory);
                }
            }
            if (directories.Count == 0)
            {
                return null;
            }
            if (directories.Count != 1)
            {
                throw new InvalidOperationException("检测到多个未处理事务；拒绝猜测恢复顺序。");
            }
            return directories[0];
        }

        /// <summary>
        /// A cleanup directory is recognised only by the cleanup prefix followed by exactly a
        /// 32-hex-digit GUID ("N" format). A file with that name, or a suffix in any other form,
        /// does not qualify.
        /// </summary>
        private static bool IsInactiveTransactionCleanupDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }
            string name = Path.GetFileName(path);
            if (!name.StartsWith(TransactionCleanupPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Guid unusedGuid;
            return Guid.TryParseExact(
                name.Substring(TransactionCleanupPrefix.Length),
                "N",
                out unusedGuid);
        }

        /// <summary>
        /// True if legacy rollback artifacts exist or if the transaction root holds anything
        /// besides inactive cleanup directories. Unlike GetSinglePublishedTransactionDirectory, it
        /// does not tell staging, published or stray entries apart.
        /// </summary>
        private static bool HasInterruptedPackageTransaction()
        {
            if (HasLegacyTransactionArtifacts())
            {
                return true;
            }

            string root = GetTransactionRoot();
            if (!Directory.Exists(root))
            {
                return false;
            }
            foreach (string entry in Directory.EnumerateFileSystemEntries(root))
            {
                if (!IsInactiveTransactionCleanupDirectory(entry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a new transaction and returns its state as read back from disk. The caller must
        /// already hold the open lock stream. Rhino and Yak must be confirmed closed, and no other
        /// transaction may exist. Rollback backups are made only for parts that exist: the package
        /// root, legacy plugin folders, and legacy registry keys.
        /// </summary>
        private static PackageTransactionState CreatePackageTransaction(
            string packageRoot,
            bool hadPreviousPackage,
            FileStream operationLock,
            LegacyRhiCleanupPlan legacyRhiPlan)
        {
            // A disposed FileStream reports CanRead and CanWrite as false, so a lock that was
            // already released is rejected here.
            if (operationLock == null || !operationLock.CanRead || !operationLock.CanWrite)
            {
                throw new InvalidOperationException("创建事务前必须持有跨会话独占文件锁。");
            }

            string staging = null;
            bool published = false;
            try
            {
                if (HasLegacyTransactionArtifacts())
                {
                    throw new InvalidOperationException(
                        "发现旧版固定标记事务。为避免误判提交状态，拒绝开始新事务；" +
                        "请联系阿准老师处理保留的恢复数据。");
                }
                if (IsRhinoRunningOrUnknown() || IsYakRunningOrUnknown())
                {
                    throw new InvalidOperationException(
                        "Rhino 或 Yak 仍在运行/状态无法确认，拒绝创建安装事务。");
                }
                ValidateLegacyRhiCleanupPlan(legacyRhiPlan);

                string root = GetTransactionRoot();
                Directory.CreateDirectory(root);
                // Abandoned staging must be removed before the emptiness check, which would
                // otherwise reject it as an unhandled transaction.
                CleanupAbandonedTransactionStaging(root);
                EnsureTransactionRootEmpty(root);
                EnsureNoOrphanedLegacyRhiRegistryQuarantineKeys();

                string guid = Guid.NewGuid().ToString("N");
                // The staging name uses a prefix and the published name is the bare GUID. So a
                // half-built transaction can never be mistaken for a published one by
                // ReadPackageTransaction's GUID check.
                staging = Path.Combine(root, TransactionStagingPrefix + guid);
                string publishedDirectory = Path.Combine(root, guid);
                Directory.CreateDirectory(staging);

                string rollback = Path.Combine(staging, "package-root");
                string manifestHash = "-";
                if (hadPreviousPackage)
                {
                    CreateVerifiedRollbackBackup(packageRoot, rollback, guid);
                    // The manifest hash is stored in the ready marker so that a later read can
                    // detect a rollback manifest that changed after creation.
                    manifestHash = ComputeFileSha256(Path.Combine(rollback, RollbackManifestFileName));
                }
                string legacyRollback = Path.Combine(staging, LegacyRhiRollbackDirectoryName);
                string legacyManifestHash = "-";
                bool hadLegacyRhiInstall = legacyRhiPlan.VersionNames.Count > 0;
                if (hadLegacyRhiInstall)
                {
                    CreateVerifiedLegacyRhiRollbackBackup(
                        legacyRhiPlan.RootPath,
                        legacyRollback,
                        guid,
                        GetMaximumOwnedLegacyRhiVersion());
                    legacyManifestHash = ComputeFileSha256(
                        Path.Combine(legacyRollback, RollbackManifestFileName));
                }
                // The legacy cleanup marker is written even when there was no legacy install. It
                // then records "-" as its hash, so a reader can tell "nothing to restore" from a
                // missing marker.
                WriteTransactionMarkerAtomically(
                    Path.Combine(staging, LegacyRhiReadyFileName),
                    "ELRIVIA-RHI-CLEANUP-READY-1",
                    guid,
                    hadLegacyRhiInstall,
                    legacyManifestHash);
                string registrySnapshot = Path.Combine(staging, LegacyRhiRegistrySnapshotFileName);
                bool hadLegacyRhiRegistry = legacyRhiPlan.RegistrySnapshot.Keys.Count > 0;
                string legacyRegistryHash = "-";
                if (hadLegacyRhiRegistry)
                {
                    WriteLegacyRhiRegistrySnapshot(
                        registrySnapshot,
                        legacyRhiPlan.RegistrySnapshot,
                        guid);
                    legacyRegistryHash = ComputeFileSha256(registrySnapshot);
                }
                WriteTransactionMarkerAtomically(
                    Path.Combine(staging, LegacyRhiRegistryReadyFileName),
                    "ELRIVIA-RHI-REGISTRY-ISOLATION-READY-2",
                    guid,
                    hadLegacyRhiRegistry,
                    legacyRegistryHash);
                // The main ready marker is written after the other two markers and after all
                // backups.
                WriteTransactionMarkerAtomically(
                    Path.Combine(staging, TransactionReadyFileName),
                    "ELRIVIA-TRANSACTION-READY-1",
                    guid,
                    hadPreviousPackage,
                    manifestHash);

                // Publishing is a single directory rename. Before it, a crash leaves only staging
                // that the next run deletes; after it, the full transaction is visible.
                Directory.Move(staging, publishedDirectory);
                published = true;
                return ReadPackageTransaction(publishedDirectory);
            }
            catch
            {
                // Once the rename has happened, the published directory is kept even if re-reading
                // it fails.
                if (!published && !string.IsNullOrWhiteSpace(staging))
                {
                    TryDeleteDirectory(staging);
                }
                throw;
            }
        }

        /// <summary>
        /// Deletes every staging directory and throws if any of them remains, because a leftover
        /// staging folder would block EnsureTransactionRootEmpty. Cleanup directories are deleted
        /// on a best-effort basis, and ones that survive are allowed.
        /// </summary>
        private static void CleanupAbandonedTransactionStaging(string root)
        {
            foreach (string staging in Directory.EnumerateDirectories(
                root,
                TransactionStagingPrefix + "*",
                SearchOption.TopDirectoryOnly))
            {
                TryDeleteDirectory(staging);
                if (Directory.Exists(staging))
                {
                    throw new IOException("无法清理尚未发布的事务暂存目录，拒绝开始或恢复事务：" + staging);
                }
            }
            foreach (string cleanup in Directory.EnumerateDirectories(
                root,
                TransactionCleanupPrefix + "*",
                SearchOption.TopDirectoryOnly))
            {
                if (IsInactiveTransactionCleanupDirectory(cleanup))
                {
                    TryDeleteDirectory(cleanup);
                }
            }
        }

        /// <summary>
        /// Rebuilds the transaction state from disk and checks it for consistency. The folder name
        /// must be a GUID, and each marker's mode must be "previous" or "new". A "previous" mode
        /// needs matching backup hashes, while a "new" mode needs a "-" hash and no backup data.
        /// Any mismatch throws instead of guessing.
        /// </summary>
        private static PackageTransactionState ReadPackageTransaction(string directory)
        {
            string id = Path.GetFileName(directory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            Guid unusedGuid;
            if (!Guid.TryParseExact(id, "N", out unusedGuid))
            {
                throw new InvalidOperationException("事务目录名称不是有效的唯一 ID：" + directory);
            }

            // The main marker is required; the fields read below are index 2 for the mode and
            // index 3 for the hash or "-".
            string[] marker = ReadAndValidateTransactionMarker(
                Path.Combine(directory, TransactionReadyFileName),
                "ELRIVIA-TRANSACTION-READY-1",
                id);
            bool hadPreviousPackage;
            if (string.Equals(marker[2], "previous", StringComparison.Ordinal))
            {
                hadPreviousPackage = true;
            }
            else if (string.Equals(marker[2], "new", StringComparison.Ordinal))
            {
                hadPreviousPackage = false;
            }
            else
            {
                throw new InvalidOperationException("事务 ready 标记包含未知模式。");
            }

            string rollback = Path.Combine(directory, "package-root");
            string manifestHash = marker[3];
            if (hadPreviousPackage)
            {
                ValidateRollbackBackup(rollback, id);
                if (!string.Equals(
                    ComputeFileSha256(Path.Combine(rollback, RollbackManifestFileName)),
                    manifestHash,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("事务 ready 标记与回滚清单哈希不匹配。");
                }
            }
            else if (!string.Equals(manifestHash, "-", StringComparison.Ordinal) ||
                Directory.Exists(rollback))
            {
                throw new InvalidOperationException("全新安装事务包含不一致的回滚数据。");
            }
            string legacyRollback = Path.Combine(directory, LegacyRhiRollbackDirectoryName);
            string legacyManifestHash = "-";
            bool hadLegacyRhiInstall = false;
            // The legacy cleanup marker is optional. When it is absent, a legacy rollback
            // directory must not exist, because a rollback with no marker can't be trusted.
            string legacyReady = Path.Combine(directory, LegacyRhiReadyFileName);
            if (File.Exists(legacyReady))
            {
                string[] legacyMarker = ReadAndValidateTransactionMarker(
                    legacyReady,
                    "ELRIVIA-RHI-CLEANUP-READY-1",
                    id);
                if (string.Equals(legacyMarker[2], "previous", StringComparison.Ordinal))
                {
                    hadLegacyRhiInstall = true;
                }
                else if (!string.Equals(legacyMarker[2], "new", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("旧 RHI 清理标记包含未知模式。");
                }
                legacyManifestHash = legacyMarker[3];
                if (hadLegacyRhiInstall)
                {
                    ValidateLegacyRhiRollbackBackup(
                        legacyRollback, id, GetMaximumOwnedLegacyRhiVersion());
                    if (!string.Equals(
                        ComputeFileSha256(Path.Combine(legacyRollback, RollbackManifestFileName)),
                        legacyManifestHash,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("旧 RHI 清理标记与回滚清单哈希不匹配。");
                    }
                }
                else if (!string.Equals(legacyManifestHash, "-", StringComparison.Ordinal) ||
                    Directory.Exists(legacyRollback))
                {
                    throw new InvalidOperationException("无旧 RHI 的事务包含不一致的回滚数据。");
                }
            }
            else if (Directory.Exists(legacyRollback))
            {
                throw new InvalidOperationException("事务包含未绑定 ready 标记的旧 RHI 回滚目录。");
            }
            string registrySnapshotPath = Path.Combine(
                directory, LegacyRhiRegistrySnapshotFileName);
            string legacyRegistryReady = Path.Combine(directory, LegacyRhiRegistryReadyFileName);
            bool hadLegacyRhiRegistry = false;
            string legacyRegistryHash = "-";
            LegacyRhiRegistrySnapshot registrySnapshot = new LegacyRhiRegistrySnapshot();
            if (File.Exists(legacyRegistryReady))
            {
                string[] registryMarker = ReadAndValidateLegacyRhiRegistryIsolationMarker(
                    legacyRegistryReady, id);
                if (string.Equals(registryMarker[2], "previous", StringComparison.Ordinal))
                {
                    hadLegacyRhiRegistry = true;
                }
                else if (!string.Equals(registryMarker[2], "new", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("旧 RHI 注册表标记包含未知模式。");
                }
                legacyRegistryHash = registryMarker[3];
                if (hadLegacyRhiRegistry)
                {
                    if (!string.Equals(
                        ComputeFileSha256(registrySnapshotPath),
                        legacyRegistryHash,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("旧 RHI 注册表标记与快照哈希不匹配。");
                    }
                    // This plan is rebuilt only to check the snapshot when it is read. The version
                    // list comes from the backed-up legacy rollback, or is empty when there was no
                    // legacy folder. In that case, the live plugin root must still be missing.
                    LegacyRhiCleanupPlan plan = new LegacyRhiCleanupPlan
                    {
                        RootPath = GetLegacyRhiPluginRoot(),
                        VersionNames = hadLegacyRhiInstall
                            ? EnsureOwnedLegacyRhiRootAt(
                                legacyRollback, GetMaximumOwnedLegacyRhiVersion(), true, true)
                            : new List<string>(),
                        RegistrySnapshot = new LegacyRhiRegistrySnapshot(),
                        CleanupEnabled = true,
                        RootWasAbsent = !hadLegacyRhiInstall
                    };
                    if (!hadLegacyRhiInstall)
                    {
                        EnsureLegacyRhiRegistryOnlyRootStillAbsent(plan);
                    }
                    registrySnapshot = ReadLegacyRhiRegistrySnapshot(
                        registrySnapshotPath, id, plan);
                }
                else if (!string.Equals(legacyRegistryHash, "-", StringComparison.Ordinal) ||
                    File.Exists(registrySnapshotPath))
                {
                    throw new InvalidOperationException("无旧 RHI 注册项的事务包含不一致的注册表快照。");
                }
            }
            else if (File.Exists(registrySnapshotPath))
            {
                throw new InvalidOperationException(
                    "事务包含未绑定 ready 标记的旧 RHI 注册表快照。");
            }
            return new PackageTransactionState
            {
                Id = id,
                DirectoryPath = directory,
                RollbackDirectory = rollback,
                HadPreviousPackage = hadPreviousPackage,
                RollbackManifestSha256 = manifestHash,
                HadLegacyRhiInstall = hadLegacyRhiInstall,
                LegacyRhiRollbackDirectory = legacyRollback,
                LegacyRhiRollbackManifestSha256 = legacyManifestHash,
                HadLegacyRhiRegistry = hadLegacyRhiRegistry,
                LegacyRhiRegistrySnapshotPath = registrySnapshotPath,
                LegacyRhiRegistrySnapshotSha256 = legacyRegistryHash,
                LegacyRhiRegistrySnapshot = registrySnapshot
            };
        }

        /// <summary>
        /// Only the first line is compared, after stripping carriage returns, so the older protocol
        /// is detected whatever follows. Other content then goes through the normal marker check
        /// with the isolation header.
        /// </summary>
        private static string[] ReadAndValidateLegacyRhiRegistryIsolationMarker(
            string path, string transactionId)
        {
            // The older delete-then-recreate registry marker must not be mistaken for the
            // atomic isolation marker; such transactions are refused.
            if (string.Equals(
                File.ReadAllText(path, Encoding.UTF8)
                    .Replace("\r", string.Empty).Split('\n')[0],
                "ELRIVIA-RHI-REGISTRY-READY-1",
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "检测到旧版注册表删除/重建事务协议。当前安装器不会把它误当成原子隔离事务；" +
                    "请保留事务目录并联系阿准老师完成兼容恢复。");
            }
            return ReadAndValidateTransactionMarker(
                path, "ELRIVIA-RHI-REGISTRY-ISOLATION-READY-2", transactionId);
        }
    }
}
