/*
 * Decides whether an old RHI version directory and the matching Rhino plug-in registry entries can
 * be proven to belong to this product, and throws InvalidOperationException whenever they cannot.
 * The directory check requires an exact file set with no subdirectories or reparse points, then
 * checks assembly names, versions and version resources, and the bytes of the prompt runtime
 * files. The registry side first copies every key under the product root into a detached snapshot
 * (current-user native view, then the machine-wide views) and validates that copy. Validation
 * checks locations, value kinds, value counts, the exact production values and that all FileName
 * values agree on one owned bootstrap path. A separate probe reopens each snapshotted root with
 * write rights and turns a refusal into guidance for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        private static void EnsureOwnedLegacyRhiVersionDirectory(
            string versionDirectory, Version expectedVersion)
        {
            // Every RHI version directory holds these base files.  Prompt
            // modules and their runtime files are accepted only as a complete set.
            HashSet<string> allowedFiles = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase)
            {
                "Elrivia.GhTutor.RhiBootstrap.rhp",
                "Elrivia.GhTutor.gha",
                "translations.zh-CN.json",
                "LICENSE.txt",
                "PRIVACY.md",
                "README.txt"
            };
            // The order here matters: the Harmony hash loop further down reads entries at offsets
            // 2 to 4, so the two Harmony assemblies and the Harmony licence must stay in the last
            // three slots, in the same order as the digests.
            string[] promptAssemblies =
            {
                "Elrivia.GhTutor.Prompts.Net48.dll",
                "Elrivia.GhTutor.Prompts.NetCore.dll",
                "Elrivia.Harmony.Net48.dll",
                "Elrivia.Harmony.NetCore.dll",
                "LICENSE-Harmony.txt"
            };
            // One present member is enough to mark the prompt set as present. Completeness is not
            // checked here; it follows from the count comparison, because then all five names
            // become mandatory.
            bool hasPromptAssemblies = false;
            foreach (string promptAssembly in promptAssemblies)
            {
                if (File.Exists(Path.Combine(versionDirectory, promptAssembly)))
                {
                    hasPromptAssemblies = true;
                }
            }
            if (hasPromptAssemblies)
            {
                if (expectedVersion < new Version(0, 2, 12, 0))
                {
                    throw new InvalidOperationException(
                        "旧 RHI 版本包含不属于该版本的提示模块。");
                }
                foreach (string promptAssembly in promptAssemblies)
                {
                    allowedFiles.Add(promptAssembly);
                }
            }

            // The search is recursive, but the loop body throws on the first entry, so any
            // subdirectory at any depth rejects the whole version root.
            foreach (string directory in Directory.EnumerateDirectories(
                     versionDirectory, "*", SearchOption.AllDirectories))
            {
                throw new InvalidOperationException(
                    "旧 RHI 版本目录包含未知子目录，拒绝删除：" + directory);
            }
            // Tracks names already seen, ignoring case, so that two entries differing only in case
            // cannot both be counted toward the mandatory set.
            HashSet<string> observedFiles = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(
                     versionDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                // Reparse points such as symbolic links are rejected before the name check, so a
                // link carrying an allowed name cannot redirect later reads or a later delete
                // elsewhere.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException(
                        "旧 RHI 文件是重解析点，拒绝操作：" + file);
                }
                string name = Path.GetFileName(file);
                // Add returns false for a name already seen, so a case variant of an allowed file
                // is treated as unknown instead of as a second copy.
                if (!allowedFiles.Contains(name) || !observedFiles.Add(name))
                {
                    throw new InvalidOperationException(
                        "旧 RHI 版本目录包含未知文件，拒绝删除：" + file);
                }
            }
            // Every allowed file is mandatory.  A subset must reject the whole
            // version root.
            if (observedFiles.Count != allowedFiles.Count)
            {
                // With the base set the expected count is 6, and with the prompt set it is 11. A
                // directory missing README.txt yields 5 observed against 6 allowed and is refused.
                throw new InvalidOperationException(
                    "旧 RHI 版本目录缺少产品文件，拒绝删除：" + versionDirectory);
            }
            if (hasPromptAssemblies)
            {
                string[] promptNames =
                {
                    "Elrivia.GhTutor.Prompts.Net48.dll",
                    "Elrivia.GhTutor.Prompts.NetCore.dll"
                };
                foreach (string name in promptNames)
                {
                    // Both prompt assemblies must carry the simple name Elrivia.GhTutor.Prompts
                    // and exactly the directory's version, including all four parts.
                    AssemblyName prompt = AssemblyName.GetAssemblyName(
                        Path.Combine(versionDirectory, name));
                    // object.Equals also tolerates a null Version. A four-part match is required:
                    // a Version built from 0.2.12 has Revision -1 and does not equal 0.2.12.0.
                    if (prompt.Name != "Elrivia.GhTutor.Prompts" ||
                        !object.Equals(prompt.Version, expectedVersion))
                    {
                        throw new InvalidOperationException(
                            "RHI 提示模块的程序集身份与版本不匹配。");
                    }
                }

                // Recomputing the bytes of the Harmony runtime files binds the
                // prompt-module set to the owned product release.
                string[] harmonySha256 =
                {
                    "77E6901ECC606AEC66C2A972782A3779E4F50C037D2D165EB7ECECDD4D8F794D",
                    "12EED32DE73312B376F616EE8659BA5D3766D96859181728437FA85C6B5CE309",
                    "407DDD98200C9F17F49942B5A7791E288A2BD553B59BF2F462DB87DBB21C50BC"
                };
                // Index i selects digest i and file promptAssemblies[i + 2]. With i = 0, 1, 2 that
                // is the Net48 Harmony assembly, the NetCore Harmony assembly and the Harmony
                // licence text.
                for (int i = 0; i < harmonySha256.Length; i++)
                {
                    using (FileStream stream = File.OpenRead(
                        Path.Combine(versionDirectory, promptAssemblies[i + 2])))
                    {
                        // The digest text is compared ignoring case, so the casing ComputeSha256
                        // produces does not matter. Any mismatch aborts, and a changed file is not
                        // removed automatically.
                        if (!string.Equals(ComputeSha256(stream), harmonySha256[i],
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                "RHI 提示运行库文件发生变更，拒绝自动删除。");
                        }
                    }
                }
            }

            string bootstrapPath = Path.Combine(versionDirectory,
                "Elrivia.GhTutor.RhiBootstrap.rhp");
            string tutorPath = Path.Combine(versionDirectory,
                "Elrivia.GhTutor.gha");
            AssemblyName bootstrap;
            AssemblyName tutor;
            // GetAssemblyName throws for missing or non-managed files. The catch rewraps that as
            // InvalidOperationException with the directory named, keeping the original as the
            // inner exception.
            try
            {
                bootstrap = AssemblyName.GetAssemblyName(bootstrapPath);
                tutor = AssemblyName.GetAssemblyName(tutorPath);
            }
            catch (Exception error)
            {
                throw new InvalidOperationException(
                    "旧 RHI 程序集身份无法读取，拒绝删除：" + versionDirectory,
                    error);
            }
            // Names are compared ignoring case, but both versions must equal the directory's
            // version in all four parts. A directory named for one release that holds another
            // release's binaries is refused.
            if (!string.Equals(bootstrap.Name, LegacyRhiBootstrapAssemblyName,
                    StringComparison.OrdinalIgnoreCase) ||
                !object.Equals(bootstrap.Version, expectedVersion) ||
                !string.Equals(tutor.Name, TutorAssemblyName,
                    StringComparison.OrdinalIgnoreCase) ||
                !object.Equals(tutor.Version, expectedVersion))
            {
                throw new InvalidOperationException(
                    "旧 RHI 程序集名称或版本与目录不匹配，拒绝删除：" +
                    versionDirectory);
            }
            // FileVersionInfo reads the Win32 version resource, not the managed identity already
            // checked. This gives a second, independent match on original file name, product name
            // and company name.
            FileVersionInfo product = FileVersionInfo.GetVersionInfo(
                bootstrapPath);
            // Product and company names use ordinal comparison, so they must match exactly,
            // including case. The GUID text search runs last because it reads the whole file.
            if (!string.Equals(product.OriginalFilename,
                    "Elrivia.GhTutor.RhiBootstrap.rhp",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(product.ProductName,
                    "lannera 犀牛GH 双语教学助手 RHI 引导程序",
                    StringComparison.Ordinal) ||
                !string.Equals(product.CompanyName, "lannera",
                    StringComparison.Ordinal) ||
                !FileContainsAsciiText(bootstrapPath, LegacyRhiPluginGuid))
            {
                throw new InvalidOperationException(
                    "旧 RHI 引导程序产品信息或插件 GUID 不匹配，拒绝删除：" +
                    bootstrapPath);
            }
        }

        /// <summary>
        /// Reads the whole file and decodes it byte for byte as ASCII, where non-ASCII bytes become
        /// '?'. The expected text therefore matches only where it is stored as contiguous
        /// single-byte characters; a UTF-16 copy, with zero bytes between letters, is not found.
        /// The search ignores case.
        /// </summary>
        private static bool FileContainsAsciiText(string path, string expected)
        {
            byte[] bytes = File.ReadAllBytes(path);
            return Encoding.ASCII.GetString(bytes).IndexOf(
                expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the snapshot only after validation against the cleanup plan succeeds; any
        /// invalid shape throws, and the caller receives nothing.
        /// </summary>
        private static LegacyRhiRegistrySnapshot
            CaptureOwnedLegacyRhiRegistrySnapshot(LegacyRhiCleanupPlan plan)
        {
            // The returned value is a detached, validated mirror.  It exposes no
            // RegistryKey, so later changes cannot alter what was validated.
            LegacyRhiRegistrySnapshot snapshot =
                CaptureLegacyRhiRegistrySnapshotRaw();
            ValidateLegacyRhiRegistrySnapshot(snapshot, plan);
            return snapshot;
        }

        /// <summary>
        /// Captures without validating. The order is the current user in the native view, then the
        /// machine-wide location. On 64-bit Windows both the 64-bit and 32-bit machine views are
        /// read, so a 32-bit redirected copy is also found.
        /// </summary>
        private static LegacyRhiRegistrySnapshot CaptureLegacyRhiRegistrySnapshotRaw()
        {
            LegacyRhiRegistrySnapshot snapshot = new LegacyRhiRegistrySnapshot();
            // The per-user root is read only in the OS-native view; the validator later rejects a
            // current-user key seen in any other view.
            RegistryView nativeView = Environment.Is64BitOperatingSystem
                ? RegistryView.Registry64 : RegistryView.Registry32;
            // Read-only discovery checks the current-user location as well as
            // the machine-wide locations.
            CaptureLegacyRhiRegistryLocation(
                snapshot, RegistryHive.CurrentUser, nativeView);
            if (Environment.Is64BitOperatingSystem)
            {
                CaptureLegacyRhiRegistryLocation(snapshot,
                    RegistryHive.LocalMachine, RegistryView.Registry64);
                CaptureLegacyRhiRegistryLocation(snapshot,
                    RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            else
            {
                CaptureLegacyRhiRegistryLocation(snapshot,
                    RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            return snapshot;
        }

        /// <summary>
        /// Fixes the root path to the product's registry path, so every capture reads the same
        /// relative location in each hive and view.
        /// </summary>
        private static void CaptureLegacyRhiRegistryLocation(
            LegacyRhiRegistrySnapshot snapshot, RegistryHive hive,
            RegistryView view)
        {
            CaptureLegacyRhiRegistryLocationAt(snapshot, hive, view,
                LegacyRhiRegistryRelativePath);
        }

        /// <summary>
        /// A missing root key is not an error: OpenSubKey returns null and nothing is added, so an
        /// empty snapshot means no entries exist in any location read. Any exception is rewrapped
        /// with the hive, view and path, and the message states that no plug-in files were changed.
        /// </summary>
        private static void CaptureLegacyRhiRegistryLocationAt(
            LegacyRhiRegistrySnapshot snapshot, RegistryHive hive,
            RegistryView view, string rootPath)
        {
            try
            {
                using (RegistryKey baseKey =
                       RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey root = baseKey.OpenSubKey(rootPath, false))
                {
                    if (root != null)
                    {
                        CaptureLegacyRhiRegistryKeyRecursive(snapshot, root, hive,
                            view, string.Empty);
                    }
                }
            }
            catch (Exception error)
            {
                throw new InvalidOperationException(
                    "无法读取旧 RHI 注册项（" + hive + " / " + view + " / " +
                    rootPath + "）；安装器未修改任何插件文件。", error);
            }
        }

        /// <summary>
        /// Walks the tree depth-first, adding each key before its children. The root gets an empty
        /// RelativePath, and deeper keys get backslash-joined names, so a path like PlugIn\Extra
        /// would be recorded and later rejected by the path whitelist.
        /// </summary>
        private static void CaptureLegacyRhiRegistryKeyRecursive(
            LegacyRhiRegistrySnapshot snapshot, RegistryKey key,
            RegistryHive hive, RegistryView view, string relativePath)
        {
            LegacyRhiRegistryKeySnapshot item = new LegacyRhiRegistryKeySnapshot
            {
                Hive = hive,
                View = view,
                RelativePath = relativePath
            };
            // GetValueNames lists a key's default value under an empty name. It is captured here
            // and later rejected by the validator, which refuses empty value names.
            foreach (string valueName in key.GetValueNames())
            {
                // Do not expand REG_EXPAND_SZ values here.
                item.Values.Add(new LegacyRhiRegistryValueSnapshot
                {
                    Name = valueName,
                    Kind = key.GetValueKind(valueName),
                    Value = key.GetValue(valueName, null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames)
                });
            }
            // Sorting by name, ignoring case, gives each captured key a stable value order that
            // does not depend on how the registry enumerates values.
            item.Values.Sort(delegate(
                LegacyRhiRegistryValueSnapshot left,
                LegacyRhiRegistryValueSnapshot right)
            {
                return string.Compare(left.Name, right.Name,
                    StringComparison.OrdinalIgnoreCase);
            });
            snapshot.Keys.Add(item);

            foreach (string childName in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(childName, false))
                {
                    // The child was listed a moment earlier, so a null here means it was removed
                    // during the capture, and the partial snapshot is refused.
                    if (child == null)
                    {
                        throw new InvalidOperationException(
                            "旧 RHI 注册表子项在读取时消失：" + childName);
                    }
                    // For example, child CommandList under the root becomes "CommandList", and a
                    // child X under CommandList becomes "CommandList\X".
                    string childRelativePath = string.IsNullOrEmpty(relativePath)
                        ? childName : relativePath + "\\" + childName;
                    CaptureLegacyRhiRegistryKeyRecursive(snapshot, child, hive,
                        view, childRelativePath);
                }
            }
        }

        /// <summary>
        /// Probes only root entries, those with an empty RelativePath, so each captured hive and
        /// view pair is reopened once with write rights. The parent is opened without Delete and
        /// the root with Delete. OpenSubKey throws a SecurityException when access is refused and
        /// returns null when the key is missing; both end in the catch below.
        /// </summary>
        private static void EnsureLegacyRhiRegistryWritable(
            LegacyRhiRegistrySnapshot snapshot)
        {
            foreach (LegacyRhiRegistryKeySnapshot key in snapshot.Keys)
            {
                if (key.RelativePath.Length == 0)
                {
                    try
                    {
                        using (RegistryKey baseKey =
                               RegistryKey.OpenBaseKey(key.Hive, key.View))
                        {
                            // Path.GetDirectoryName trims the last backslash segment of the
                            // registry path, giving the parent key's path.
                            string parentPath = Path.GetDirectoryName(
                                LegacyRhiRegistryRelativePath);
                            using (RegistryKey parentKey = baseKey.OpenSubKey(
                                parentPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                                RegistryRights.QueryValues |
                                RegistryRights.SetValue |
                                RegistryRights.CreateSubKey |
                                RegistryRights.EnumerateSubKeys |
                                RegistryRights.Notify |
                                RegistryRights.ReadPermissions))
                            using (RegistryKey rootKey = baseKey.OpenSubKey(
                                LegacyRhiRegistryRelativePath,
                                RegistryKeyPermissionCheck.ReadWriteSubTree,
                                RegistryRights.QueryValues |
                                RegistryRights.SetValue |
                                RegistryRights.CreateSubKey |
                                RegistryRights.EnumerateSubKeys |
                                RegistryRights.Notify |
                                RegistryRights.Delete |
                                RegistryRights.ReadPermissions))
                            {
                                // Turns a null handle, meaning the key was not found, into an
                                // UnauthorizedAccessException, so it reaches the same catch as an
                                // access refusal.
                                RequireLegacyRhiRegistryWriteProbeResult(key.Hive,
                                    key.View, parentKey != null, rootKey != null);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // The message tells machine-wide failures to rerun elevated, and per-user
                        // failures to check that the current Windows user is the one who installed
                        // the RHI.
                        string location =
                            key.Hive == RegistryHive.LocalMachine
                                ? "HKLM（需要管理员权限）" : "HKCU";
                        throw new InvalidOperationException(
                            "检测到本产品旧 RHI 注册项，但当前安装器没有 " + location +
                            " / " + key.View + " 的清理权限。" +
                            "安装已在删除目录前停止；请" +
                            (key.Hive == RegistryHive.LocalMachine
                                ? "使用当前 Windows 账户右键“以管理员身份运行”安装器后重试；若系统要求输入另一账户，请取消并先联系阿准老师，避免把 Yak 安装到错误用户。"
                                : "确认当前 Windows 用户与原 RHI 安装用户一致后重试。"),
                            error);
                    }
                }
            }
        }

        /// <summary>
        /// Requires that both the parent and the root reopened; either flag being false throws
        /// UnauthorizedAccessException naming the hive and view.
        /// </summary>
        private static void RequireLegacyRhiRegistryWriteProbeResult(
            RegistryHive hive, RegistryView view, bool parentWritable,
            bool rootWritable)
        {
            if (!parentWritable || !rootWritable)
            {
                throw new UnauthorizedAccessException(
                    "旧 RHI 注册项或其父项无法以可写方式重新打开：" +
                    hive + " / " + view);
            }
        }

        /// <summary>
        /// Validates in four passes. The first pass checks structure and value kinds for every key.
        /// The second checks each root's exact shape and collects its owned FileName. The third
        /// requires a matching root for every subkey. The last refuses registry entries that have
        /// no verified directory, unless the orphan rules apply.
        /// </summary>
        private static void ValidateLegacyRhiRegistrySnapshot(
            LegacyRhiRegistrySnapshot snapshot, LegacyRhiCleanupPlan plan)
        {
            if (snapshot == null || snapshot.Keys == null ||
                plan == null || plan.VersionNames == null)
            {
                throw new InvalidOperationException("旧 RHI 注册表快照结构无效。");
            }
            // Identity strings combine hive, view and relative path, ignoring case, so paths
            // differing only in case count as the same key.
            Dictionary<string, LegacyRhiRegistryKeySnapshot> byIdentity =
                new Dictionary<string, LegacyRhiRegistryKeySnapshot>(
                    StringComparer.OrdinalIgnoreCase);
            // Holds the first owned FileName found across all roots. Every later root must name
            // the same path, so the HKCU and HKLM entries cannot point at different releases.
            string canonicalFileName = null;
            foreach (LegacyRhiRegistryKeySnapshot key in snapshot.Keys)
            {
                // Only the current-user and local-machine hives, the 64- and 32-bit views, and the
                // root, CommandList and PlugIn paths are accepted; anything else means the
                // snapshot is not this product's layout.
                if (key == null || key.Values == null ||
                    (key.Hive != RegistryHive.CurrentUser &&
                     key.Hive != RegistryHive.LocalMachine) ||
                    (key.View != RegistryView.Registry64 &&
                     key.View != RegistryView.Registry32) ||
                    !IsAllowedLegacyRhiRegistryRelativePath(key.RelativePath))
                {
                    throw new InvalidOperationException(
                        "旧 RHI 注册表快照包含未知位置。");
                }
                string identity = GetLegacyRhiRegistryKeyIdentity(key);
                if (byIdentity.ContainsKey(identity))
                {
                    throw new InvalidOperationException(
                        "旧 RHI 注册表快照包含重复键：" + identity);
                }
                byIdentity.Add(identity, key);
                // Value names must be non-empty and unique, ignoring case, and only REG_SZ and
                // REG_DWORD are allowed. This rejects expandable strings, binary data and the
                // default value.
                HashSet<string> names = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (LegacyRhiRegistryValueSnapshot value in key.Values)
                {
                    if (value == null || string.IsNullOrEmpty(value.Name) ||
                        !names.Add(value.Name) ||
                        (value.Kind != RegistryValueKind.String &&
                         value.Kind != RegistryValueKind.DWord))
                    {
                        throw new InvalidOperationException(
                            "旧 RHI 注册表快照包含重复或未知类型的值。");
                    }
                }
            }
            foreach (LegacyRhiRegistryKeySnapshot key in snapshot.Keys)
            {
                if (key.RelativePath.Length == 0)
                {
                    // Per-user roots take one of three shapes, chosen by value count: 3 for the
                    // compact form, 17 for the full form, and 18 for the full form plus
                    // InstallSerialNumber.
                    if (key.Hive == RegistryHive.CurrentUser)
                    {
                        // Accept the per-user root only in the native registry
                        // view.
                        RegistryView expectedUserView =
                            Environment.Is64BitOperatingSystem
                                ? RegistryView.Registry64
                                : RegistryView.Registry32;
                        if (key.View != expectedUserView)
                        {
                            throw new InvalidOperationException(
                                "HKCU 旧 RHI 注册项位于非规范注册表视图，拒绝删除。");
                        }
                        string userFileName;
                        // The compact form carries its own FileName and allows no CommandList or
                        // PlugIn subkey.
                        if (key.Values.Count == 3)
                        {
                            userFileName = ValidateCurrentUserLegacyRhiRegistryRoot(
                                key, plan);
                            RequireNoRegistryKey(byIdentity, key.Hive, key.View, "CommandList");
                            RequireNoRegistryKey(byIdentity, key.Hive, key.View, "PlugIn");
                        }
                        else if (key.Values.Count == 17 ||
                                 key.Values.Count == 18)
                        {
                            // The count already equals 17 on this path, so the full-value check
                            // runs without another count check.
                            if (key.Values.Count == 17)
                            {
                                ValidateFullLegacyRhiRegistryRoot(key,
                                    RegistryHive.CurrentUser);
                            }
                            else
                            {
                                ValidateExpandedCurrentUserLegacyRhiRegistryRoot(key);
                            }
                            // The full form requires an empty CommandList key and a PlugIn key
                            // whose single value is FileName.
                            if (RequireRegistryKey(byIdentity, key.Hive, key.View,
                                    "CommandList").Values.Count != 0)
                            {
                                throw new InvalidOperationException(
                                    "HKCU 完整旧 RHI CommandList 包含未知值，拒绝删除。");
                            }
                            LegacyRhiRegistryKeySnapshot plugIn =
                                RequireRegistryKey(byIdentity, key.Hive, key.View,
                                    "PlugIn");
                            RequireRegistryValueCount(plugIn, 1);
                            userFileName = EnsureLegacyRhiRegistryFileNameOwned(
                                RequireRegistryStringValue(plugIn, "FileName"),
                                plan);
                        }
                        else
                        {
                            // The count is none of 3, 17 or 18 here, so this call throws the
                            // detailed mismatch message that lists the observed value names and
                            // kinds.
                            RequireRegistryValueCountOneOf(key, 3, 17, 18);
                            throw new InvalidOperationException(
                                "HKCU 旧 RHI 注册项不是受支持的紧凑或完整结构。");
                        }
                        RequireSameLegacyRhiRegistryFileName(ref canonicalFileName,
                            userFileName);
                    }
                    else
                    {
                        // Machine-wide roots accept only the 17-value full form, with the same
                        // empty CommandList and single-value PlugIn requirements as the per-user
                        // full form.
                        ValidateLocalMachineLegacyRhiRegistryRoot(key);
                        if (RequireRegistryKey(byIdentity, key.Hive, key.View,
                                "CommandList").Values.Count != 0)
                        {
                            throw new InvalidOperationException(
                                "旧 RHI CommandList 包含未知值，拒绝删除。");
                        }
                        LegacyRhiRegistryKeySnapshot plugIn =
                            RequireRegistryKey(byIdentity, key.Hive, key.View,
                                "PlugIn");
                        RequireRegistryValueCount(plugIn, 1);
                        string fileName = EnsureLegacyRhiRegistryFileNameOwned(
                            RequireRegistryStringValue(plugIn, "FileName"), plan);
                        RequireSameLegacyRhiRegistryFileName(ref canonicalFileName,
                            fileName);
                    }
                }
            }

            // Every subkey requires its root; a per-user root with subkeys must
            // be the full form.
            foreach (LegacyRhiRegistryKeySnapshot key in snapshot.Keys)
            {
                // RequireRegistryKey throws when the subkey's root in the same hive and view is
                // missing, so an orphaned CommandList or PlugIn is refused.
                if (key.RelativePath.Length != 0)
                {
                    RequireRegistryKey(byIdentity, key.Hive, key.View,
                        string.Empty);
                    if (key.Hive == RegistryHive.CurrentUser)
                    {
                        LegacyRhiRegistryKeySnapshot root =
                            RequireRegistryKey(byIdentity, key.Hive, key.View,
                                string.Empty);
                        // A subkey under a 3-value per-user root is refused; only the 17- and
                        // 18-value forms own subkeys.
                        if (root.Values.Count != 17 &&
                            root.Values.Count != 18)
                        {
                            throw new InvalidOperationException(
                                "HKCU 紧凑旧 RHI 注册项包含未知子项，拒绝删除。");
                        }
                    }
                    else if (key.Hive != RegistryHive.LocalMachine)
                    {
                        throw new InvalidOperationException(
                            "HKCU 旧 RHI 注册项包含未知子项，拒绝删除。");
                    }
                }
            }

            // When entries exist but the plan verified no version directory, they are accepted
            // only if plan.RootWasAbsent is set and some root yielded a FileName. That FileName
            // will have passed the canonical orphan-path check.
            if (snapshot.Keys.Count > 0 && plan.VersionNames.Count == 0)
            {
                if (!plan.RootWasAbsent || string.IsNullOrWhiteSpace(canonicalFileName))
                {
                    throw new InvalidOperationException(
                        "发现旧 RHI 注册项，但对应 RHI 程序集目录不存在或不可验证；为避免误删注册表，安装已停止。");
                }
            }
        }

        /// <summary>
        /// Checks the 3-value shape: Name must equal the bootstrap assembly name,
        /// InstallSerialNumber must be 1, and FileName must resolve to an owned bootstrap path,
        /// which is returned.
        /// </summary>
        private static string ValidateCurrentUserLegacyRhiRegistryRoot(
            LegacyRhiRegistryKeySnapshot root, LegacyRhiCleanupPlan plan)
        {
            RequireRegistryValueCount(root, 3);
            RequireRegistryExactString(root, "Name",
                LegacyRhiBootstrapAssemblyName);
            string fileName = EnsureLegacyRhiRegistryFileNameOwned(
                RequireRegistryStringValue(root, "FileName"), plan);
            RequireRegistryExactDword(root, "InstallSerialNumber", 1);
            return fileName;
        }

        /// <summary>
        /// Machine-wide roots must hold exactly 17 values; the full-value check then fixes each one
        /// by name.
        /// </summary>
        private static void ValidateLocalMachineLegacyRhiRegistryRoot(
            LegacyRhiRegistryKeySnapshot root)
        {
            RequireRegistryValueCount(root, 17);
            ValidateFullLegacyRhiRegistryRoot(root,
                RegistryHive.LocalMachine);
        }

        private static void ValidateExpandedCurrentUserLegacyRhiRegistryRoot(
            LegacyRhiRegistryKeySnapshot root)
        {
            // The expanded per-user shape adds InstallSerialNumber to the full
            // value set; it must be exactly 1.
            RequireRegistryValueCount(root, 18);
            RequireRegistryExactDword(root, "InstallSerialNumber", 1);
            ValidateFullLegacyRhiRegistryRoot(root,
                RegistryHive.CurrentUser);
        }

        /// <summary>
        /// Checks 17 named values: 3 DWORD flags, Name, EnglishName and Organization, 7 empty
        /// contact fields, IsDotNETPlugIn, Description, DirectoryInstall and RegPath. It does not
        /// check the count itself; each caller has already fixed it at 17 or 18.
        /// </summary>
        private static void ValidateFullLegacyRhiRegistryRoot(
            LegacyRhiRegistryKeySnapshot root, RegistryHive expectedRegPathHive)
        {
            // Check the complete production value identity, not merely the
            // fields needed to locate the plug-in.
            RequireRegistryExactDword(root, "AddToHelpMenu", 0);
            RequireRegistryExactDword(root, "LoadMode", 1);
            RequireRegistryExactDword(root, "Type", 16);
            RequireRegistryExactString(root, "Name",
                LegacyRhiBootstrapAssemblyName);
            RequireRegistryExactString(root, "EnglishName",
                LegacyRhiBootstrapAssemblyName);
            RequireRegistryExactString(root, "Organization", "阿准老师课程");
            foreach (string emptyField in new[] {
                "Address", "Country", "Phone", "EMail", "WebSite",
                "UpdateURL", "Fax"
            })
            {
                RequireRegistryExactString(root, emptyField, string.Empty);
            }
            RequireRegistryExactDword(root, "IsDotNETPlugIn", 1);
            RequireRegistryExactString(root, "Description",
                "从 Rhino 官方 RHI 安装目录安全加载 Elrivia.GhTutor Grasshopper 插件");
            RequireRegistryExactDword(root, "DirectoryInstall", 0);
            // Leading backslashes are stripped, so "\HKEY_CURRENT_USER\..." and
            // "HKEY_CURRENT_USER\..." compare the same.
            string regPath = RequireRegistryStringValue(
                root, "RegPath").TrimStart('\\');
            string pinnedHiveName;
            // The hive named inside RegPath must match the hive where the key was found, so a
            // machine-wide key whose RegPath names the current user is refused.
            if (expectedRegPathHive == RegistryHive.CurrentUser)
            {
                pinnedHiveName = "HKEY_CURRENT_USER";
            }
            else if (expectedRegPathHive == RegistryHive.LocalMachine)
            {
                pinnedHiveName = "HKEY_LOCAL_MACHINE";
            }
            else
            {
                throw new InvalidOperationException(
                    "旧 RHI RegPath 校验收到未知注册表根。");
            }

            // RegPath must name this product's GUID under the expected hive;
            // the comparison ignores the case of the Plug-ins spelling.
            string pinnedRegPath =
                (pinnedHiveName +
                 @"\Software\McNeel\Rhinoceros\8.0\" +
                 @"Plug-ins\C624618F-B39E-4A76-957C-90ED4021F072")
                .Replace("Plug-ins", "Plug-Ins");
            if (!string.Equals(regPath, pinnedRegPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    pinnedHiveName + " 旧 RHI RegPath 未绑定本产品 GUID，拒绝删除。");
            }
        }

        /// <summary>
        /// Only the root (null or empty), CommandList and PlugIn are valid relative paths, so any
        /// deeper or differently named key fails validation.
        /// </summary>
        private static bool IsAllowedLegacyRhiRegistryRelativePath(
            string relativePath)
        {
            return string.IsNullOrEmpty(relativePath) ||
                string.Equals(relativePath, "CommandList",
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(relativePath, "PlugIn",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes the registry value and compares it with each verified version's bootstrap
        /// path, ignoring case. It returns the plan-derived path rather than the raw value, so
        /// FileName values from different roots compare consistently.
        /// </summary>
        private static string EnsureLegacyRhiRegistryFileNameOwned(
            string fileName, LegacyRhiCleanupPlan plan)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidOperationException(
                    "旧 RHI 注册表 FileName 为空，拒绝删除。");
            }
            // GetFullPath resolves relative values against the current directory and collapses "."
            // and ".." segments before the comparison.
            string actual = Path.GetFullPath(fileName);
            foreach (string version in plan.VersionNames)
            {
                string expected = Path.GetFullPath(Path.Combine(plan.RootPath, version,
                    "Elrivia.GhTutor.RhiBootstrap.rhp"));
                if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return expected;
                }
            }

            // Without any verified directory, accept an orphaned value only when
            // its exact path is the current root plus a canonical supported
            // four-part version name and the product bootstrap name.
            if (plan.RootWasAbsent && plan.VersionNames.Count == 0)
            {
                return EnsureCanonicalOrphanedLegacyRhiRegistryFileName(
                    fileName, plan);
            }
            throw new InvalidOperationException(
                "旧 RHI 注册表 FileName 未指向本次已验证的产品目录，拒绝删除：" +
                actual);
        }

        private static string EnsureCanonicalOrphanedLegacyRhiRegistryFileName(
            string fileName, LegacyRhiCleanupPlan plan)
        {
            string root = Path.GetFullPath(plan.RootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The rooted check runs on the raw value, before GetFullPath, so a relative FileName
            // cannot be resolved against the current directory and accepted.
            if (!Path.IsPathRooted(fileName))
            {
                throw new InvalidOperationException(
                    "孤儿旧 RHI 注册表 FileName 不是绝对路径，拒绝删除：" + fileName);
            }
            string actual = Path.GetFullPath(fileName);
            string parent = Path.GetDirectoryName(actual);
            string grandParent = string.IsNullOrWhiteSpace(parent)
                ? null : Path.GetDirectoryName(parent);
            string versionComponent = string.IsNullOrWhiteSpace(parent)
                ? null : Path.GetFileName(parent);
            Version parsedVersion;
            if (string.IsNullOrWhiteSpace(grandParent) ||
                !string.Equals(Path.GetFullPath(grandParent).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root,
                    StringComparison.OrdinalIgnoreCase) ||
                !Version.TryParse(versionComponent, out parsedVersion) ||
                parsedVersion.Revision < 0 ||
                !string.Equals(versionComponent, parsedVersion.ToString(4),
                    StringComparison.Ordinal) ||
                parsedVersion > GetMaximumOwnedLegacyRhiVersion())
            {
                throw new InvalidOperationException(
                    "孤儿旧 RHI 注册表 FileName 未指向规范产品根目录下的受支持四段版本：" +
                    fileName);
            }
            string expected = Path.GetFullPath(Path.Combine(root, versionComponent,
                "Elrivia.GhTutor.RhiBootstrap.rhp"));
            // The second comparison checks the raw registry text, so spellings that only normalize
            // to the expected path are refused, such as forward slashes or ".." segments.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(fileName, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "孤儿旧 RHI 注册表 FileName 不是规范产品引导程序路径，拒绝删除：" +
                    fileName);
            }
            return expected;
        }

        /// <summary>
        /// The first non-blank value becomes the reference through the ref parameter. Each later
        /// value must equal it, ignoring case, or validation stops.
        /// </summary>
        private static void RequireSameLegacyRhiRegistryFileName(
            ref string canonicalFileName, string observedFileName)
        {
            if (string.IsNullOrWhiteSpace(canonicalFileName))
            {
                canonicalFileName = observedFileName;
                return;
            }
            if (!string.Equals(canonicalFileName, observedFileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "旧 RHI 多个注册表 FileName 未指向同一规范版本路径，拒绝删除。");
            }
        }

        /// <summary>
        /// Looks up by the composed identity and throws naming that identity when the key is
        /// absent; it never returns null.
        /// </summary>
        private static LegacyRhiRegistryKeySnapshot RequireRegistryKey(
            Dictionary<string, LegacyRhiRegistryKeySnapshot> keys,
            RegistryHive hive, RegistryView view, string relativePath)
        {
            string identity = GetLegacyRhiRegistryKeyIdentity(hive, view,
                relativePath);
            LegacyRhiRegistryKeySnapshot key;
            if (!keys.TryGetValue(identity, out key))
            {
                throw new InvalidOperationException("旧 RHI 注册表缺少预期键：" + identity);
            }
            return key;
        }

        /// <summary>
        /// Throws when the key exists in that hive and view; used where the compact per-user form
        /// must have no CommandList or PlugIn.
        /// </summary>
        private static void RequireNoRegistryKey(
            Dictionary<string, LegacyRhiRegistryKeySnapshot> keys,
            RegistryHive hive, RegistryView view, string relativePath)
        {
            if (keys.ContainsKey(GetLegacyRhiRegistryKeyIdentity(hive, view,
                    relativePath)))
            {
                throw new InvalidOperationException(
                    "旧 RHI 注册表包含未知子项：" + relativePath);
            }
        }

        private static string GetLegacyRhiRegistryKeyIdentity(
            LegacyRhiRegistryKeySnapshot key)
        {
            return GetLegacyRhiRegistryKeyIdentity(key.Hive, key.View,
                key.RelativePath);
        }

        /// <summary>
        /// Produces "hive|view|path" from the enum integers. For example, LocalMachine in the
        /// 64-bit view with PlugIn gives "-2147483646|256|PlugIn", and a null path becomes empty.
        /// </summary>
        private static string GetLegacyRhiRegistryKeyIdentity(
            RegistryHive hive, RegistryView view, string relativePath)
        {
            return ((int)hive).ToString(CultureInfo.InvariantCulture) + "|" +
                   ((int)view).ToString(CultureInfo.InvariantCulture) + "|" +
                   (relativePath ?? string.Empty);
        }

        /// <summary>
        /// Throws through the shared diagnostic builder, giving the expected count as text.
        /// </summary>
        private static void RequireRegistryValueCount(
            LegacyRhiRegistryKeySnapshot key, int expected)
        {
            if (key.Values.Count != expected)
            {
                ThrowRegistryValueCountMismatch(key,
                    expected.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Passes when the count equals any one of the three numbers; otherwise the message lists
        /// all three as the expected choices.
        /// </summary>
        private static void RequireRegistryValueCountOneOf(
            LegacyRhiRegistryKeySnapshot key, int first, int second, int third)
        {
            if (key.Values.Count != first && key.Values.Count != second &&
                key.Values.Count != third)
            {
                ThrowRegistryValueCountMismatch(key,
                    first.ToString(CultureInfo.InvariantCulture) + "、" +
                    second.ToString(CultureInfo.InvariantCulture) + " 或 " +
                    third.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Builds a diagnostic message and always throws. It lists each observed value as
        /// [name:kind] without its data, along with the process ID and bitness, the user name and
        /// SID, the installer path and module version ID, and the key identity.
        /// </summary>
        private static void ThrowRegistryValueCountMismatch(
            LegacyRhiRegistryKeySnapshot key, string expected)
        {
            StringBuilder observed = new StringBuilder();
            foreach (LegacyRhiRegistryValueSnapshot value in key.Values)
            {
                if (observed.Length > 0) observed.Append(", ");
                observed.Append('[').Append(value.Name ?? "<null>")
                    .Append(':').Append(value.Kind).Append(']');
            }

            // Process.GetCurrentProcess returns a disposable handle, so only the ID is copied out
            // and the handle is released at once.
            int processId;
            using (Process current = Process.GetCurrentProcess())
            {
                processId = current.Id;
            }
            Assembly executing = Assembly.GetExecutingAssembly();
            string assemblyLocation = executing == null ? "<未知>" : executing.Location;
            string moduleVersion = executing == null
                ? "<未知>" : executing.ManifestModule.ModuleVersionId.ToString("D");
            throw new InvalidOperationException(
                "旧 RHI 注册表值数量不匹配（预期 " + expected +
                "，实际 " + key.Values.Count.ToString() +
                "，值 " + (observed.Length == 0 ? "<无>" : observed.ToString()) +
                "，PID " + processId.ToString() +
                "，进程 " + (Environment.Is64BitProcess ? "64" : "32") +
                " 位，用户 " + Environment.UserName +
                "，SID " + GetCurrentUserSid() +
                "，安装器 " + assemblyLocation +
                "，MVID " + moduleVersion + "）：" +
                GetLegacyRhiRegistryKeyIdentity(key));
        }

        /// <summary>
        /// Returns the first value whose name matches, ignoring case; the structural pass has
        /// already made names unique within a key. A missing name throws instead of returning null.
        /// </summary>
        private static LegacyRhiRegistryValueSnapshot RequireRegistryValue(
            LegacyRhiRegistryKeySnapshot key, string name)
        {
            foreach (LegacyRhiRegistryValueSnapshot value in key.Values)
            {
                if (string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            throw new InvalidOperationException("旧 RHI 注册表缺少预期值：" + name);
        }
    }
}
