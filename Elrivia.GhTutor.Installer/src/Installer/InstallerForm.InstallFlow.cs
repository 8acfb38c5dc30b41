/*
 * Runs the install and uninstall flows behind the form's buttons. Each click handler first checks
 * its preconditions on the UI thread, takes a transaction file lock, then runs InstallPackage or
 * UninstallPackage on a worker thread, and finally registers or unregisters the per-user Windows
 * uninstall entry. Both package methods snapshot the plugin folder into a transaction before
 * changing it, call Yak.exe through RunYak, and roll back on any ordinary failure. A
 * YakIndeterminateException instead leaves the transaction, licence and temp files as they are.
 * The embedded package is checked against a fixed file list and SHA-256 hashes before Yak runs,
 * and the installed files are rechecked against those hashes afterwards.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        /// <summary>
        /// This is an async void event handler. Every exit after SetBusy(true) must reach
        /// SetBusy(false), either directly on an early return or through the finally block, or the
        /// buttons stay disabled and the wait cursor stays on.
        /// </summary>
        private async void InstallClick(object sender, EventArgs e)
        {
            // Each await hands control back to the message loop, so without this flag a second
            // click could start a second flow while the first is still pending.
            if (_busy)
            {
                AppendLog("已忽略重复的安装请求；当前安装或修复仍在进行。");
                return;
            }

            SetBusy(true);
            // The environment check comes before any licence or process work, so an unsupported
            // Rhino or an empty Yak path stops the flow with nothing changed.
            if (_rhinoEnvironment == null || !_rhinoEnvironment.IsSupported || string.IsNullOrWhiteSpace(_yakPath))
            {
                MessageBox.Show("当前环境不符合安装要求。需要 Rhino 8 的正式版本。", "lannera 犀牛GH 双语教学助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetBusy(false);
                return;
            }

            // Rhino and then Yak must both be closed before anything is written. If either helper
            // returns false, the flow ends without side effects.
            if (!EnsureRhinoClosed("安装或修复"))
            {
                SetBusy(false);
                return;
            }

            if (!EnsureYakClosed("安装或修复"))
            {
                SetBusy(false);
                return;
            }

            SetProgress(10, "第 1/5 步：正在通过 HTTPS 校时并验证授权…");
            // The token is read from the text box on the UI thread before Task.Run, so the worker
            // lambda never touches the control. Verification here only inspects the token; nothing
            // is saved until the lock is held.
            string token = _token.Text;
            LicenseCheckResult check = await Task.Run(() => ActivationService.VerifyToken(token));
            if (!check.IsValid)
            {
                AppendLog("授权验证失败：" + check.Message);
                SetProgress(0, "授权验证失败，请检查授权码");
                MessageBox.Show(check.Message, "无法安装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetBusy(false);
                return;
            }

            // Conflict detection only reports what it finds. Any answer other than Yes pauses the
            // flow before a lock is taken or any file is changed.
            _localizationConflicts = FindLocalizationConflicts();
            if (_localizationConflicts.Count > 0)
            {
                DialogResult compatibility = MessageBox.Show(
                    "检测到以下其他 GH 汉化/全局补丁内容：\r\n\r\n" + JoinForDialog(_localizationConflicts) +
                    "\r\n\r\n它们可能修改 Grasshopper 全局对象，并影响新版或第三方插件。本安装器不会删除、改名或移动任何竞品文件。建议先完全退出 Rhino，由您自行停用这些内容。\r\n\r\n是否仍继续？选择“否”将暂停安装。",
                    "兼容性检查：等待确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (compatibility != DialogResult.Yes)
                {
                    AppendLog("已暂停安装；未对检测到的其他插件做任何改动。");
                    SetProgress(10, "安装已暂停：请先处理兼容性冲突后重试");
                    SetBusy(false);
                    return;
                }
            }

            // The legacy RHI plan is built before the lock and the licence snapshot. A preflight
            // failure therefore leaves no transaction, saved licence or Yak change behind, as the
            // dialog text states.
            LegacyRhiCleanupPlan legacyRhiPlan;
            try
            {
                legacyRhiPlan = CreateLegacyRhiCleanupPlan();
            }
            catch (Exception ex)
            {
                AppendLog("旧 RHI 升级预检未通过：" + ex.Message);
                SetProgress(10, "安装未开始：请按提示处理旧 RHI 权限或未知内容");
                MessageBox.Show(ex.Message + "\r\n\r\n本次安装尚未创建事务、保存授权、卸载 Yak 或删除任何旧 RHI 文件/注册项。",
                    "旧 RHI 升级预检未通过", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetBusy(false);
                return;
            }

            // These flags drive the generic catch. The licence is restored only when a snapshot
            // exists and InstallPackage has not yet returned. Once packageInstalled is true, a
            // later exception keeps the newly saved licence.
            LicenseFileSnapshot licenseSnapshot = null;
            bool licenseSnapshotCaptured = false;
            bool packageInstalled = false;
            FileStream operationLock = null;
            try
            {
                // The lock is acquired inside try so that finally disposes it on every path. The
                // same stream is passed to InstallPackage for the transaction.
                operationLock = AcquireTransactionFileLock();
                SetProgress(20, "第 2/5 步：授权通过，正在保存本机授权…");
                // The snapshot is taken before SaveToken, so the catch can put back the previous
                // licence file if saving or installation fails.
                licenseSnapshot = CaptureLicenseFile();
                licenseSnapshotCaptured = true;
                // Clock-state bootstrap is allowed only when the detected installed state has no
                // target version. Any install that already has the target version passes false.
                bool allowClockStateBootstrap = !_installedState.HasTargetVersion;
                await Task.Run(() => ActivationService.SaveToken(token, allowClockStateBootstrap));
                // Reading the licence back from disk confirms that the saved file is valid, not
                // just the token in memory. A failure throws, which restores the snapshot.
                LicenseCheckResult savedCheck = await Task.Run(() => ActivationService.LoadInstalledLicense());
                if (!savedCheck.IsValid)
                {
                    throw new InvalidOperationException("授权已写入，但安装器重新读取校验未通过：" + savedCheck.Message);
                }
                AppendLog("本机授权已保存并重新读取校验通过：" + ActivationService.LicensePath);
                AppendLog("授权验证通过：" + check.Payload.Customer);
                // Repair is decided by whether the target install directory already exists.
                // InstallPackage separately checks the package root, and either condition makes
                // the result text say upgrade/repair.
                bool repairRequested = Directory.Exists(GetTargetInstallDirectory());
                AppendLog(repairRequested ? "检测到同版本，开始执行修复安装并重新校验全部文件。" : "开始安装 Rhino 8 双运行时插件包。");
                string installResult = await Task.Run(() => InstallPackage(repairRequested, operationLock, legacyRhiPlan));
                packageInstalled = true;
                AppendLog(installResult);
                string uninstallerRegistrationError;
                // A registration failure is reported but not thrown. The files are installed and
                // verified, so the licence stays and no rollback runs, but the success dialog is
                // skipped. The return still passes through finally, which releases the lock and
                // clears busy.
                if (!TryRegisterPerUserUninstaller(out uninstallerRegistrationError))
                {
                    AppendLog("Windows 当前用户卸载入口登记或重开校验失败：" + uninstallerRegistrationError);
                    // Installed state is refreshed on both the partial and the full success path,
                    // so the version display matches what is on disk.
                    _installedState = DetectInstalledPackageState();
                    UpdateVersionDisplay();
                    SetProgress(95, "插件文件已安装，但 Windows 卸载入口登记失败；安装未完全完成");
                    MessageBox.Show(
                        "插件文件已经写入并通过校验，但 Windows 当前用户卸载入口登记失败，因此本次安装不会显示为“安装成功”。\r\n\r\n" +
                        uninstallerRegistrationError + "\r\n\r\n诊断日志：" + GetInstallerDiagnosticLogPath() +
                        "\r\n\r\n请保留日志并重新运行安装器执行修复。",
                        "安装未完全完成：卸载入口登记失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                AppendLog("已在 Registry64 登记当前用户 Windows 卸载入口，Flush 后关闭并重开逐项校验成功。");
                AppendLog("卸载入口诊断日志：" + GetInstallerDiagnosticLogPath());
                _installedState = DetectInstalledPackageState();
                UpdateVersionDisplay();
                SetProgress(100, "第 5/5 步：安装与文件校验全部完成");
                AppendLog("安装完成并通过精确文件校验。请重启 Rhino 8，然后打开 Grasshopper。");
                AppendLog("lannera · 打造高质量铝单板设计师【微信号：example-tutor】");
                MessageBox.Show((repairRequested ? "修复安装成功！" : "安装成功！") + "\r\n\r\n版本：0.2.23\r\n词库：" + _bundledCatalogVersion + "\r\n已校验：net48 / net7.0 插件与词库文件\r\n\r\nlannera · 打造高质量铝单板设计师【微信号：example-tutor】\r\n\r\n请完全重启 Rhino 8。",
                    repairRequested ? "修复完成" : "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (YakIndeterminateException ex)
            {
                // This catch does no licence restore. Once Yak's state is unknown, the licence
                // file, plugin folder and transaction marker are left untouched so a later run can
                // recover them.
                AppendLog("Yak 超时且未确认退出。为避免与仍在运行的 Yak 并发破坏文件，安装器已停止自动回滚并完整保留恢复数据。进程 PID：" + (ex.ProcessId > 0 ? ex.ProcessId.ToString() : "未知") + "。");
                // Passing _progress.Value keeps the bar where the failure happened instead of
                // resetting it.
                SetProgress(_progress.Value, "安装已安全暂停：请等待 Yak 完全退出，再重新运行安装器自动恢复");
                MessageBox.Show(ex.Message + "\r\n\r\n从 Yak 状态变为未确定起，安装器未再触碰插件目录、回滚副本、授权文件或事务标记。请不要手工删除恢复数据；等待 Yak 完全退出后重新运行安装器。",
                    "Yak 状态未确定，已保留恢复现场", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // A restore error is only logged. It does not replace the original exception
                // message shown below.
                if (licenseSnapshotCaptured && !packageInstalled)
                {
                    try
                    {
                        RestoreLicenseFile(licenseSnapshot);
                        AppendLog("安装未完成，已恢复安装前的授权文件状态。");
                    }
                    catch (Exception restoreError)
                    {
                        AppendLog("授权文件回滚失败：" + restoreError.Message);
                    }
                }
                AppendLog("安装失败：" + ex.Message);
                SetProgress(_progress.Value, "安装未完成：" + ex.Message);
                MessageBox.Show("安装失败：\r\n" + ex.Message, "lannera 犀牛GH 双语教学助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disposing the stream releases the transaction lock before SetBusy re-evaluates
                // the button state.
                if (operationLock != null) operationLock.Dispose();
                SetBusy(false);
            }
        }

        /// <summary>
        /// Follows InstallClick without the licence and compatibility steps. The licence file is
        /// never touched here, so there is nothing to restore on failure.
        /// </summary>
        private async void UninstallClick(object sender, EventArgs e)
        {
            if (_busy)
            {
                AppendLog("已忽略重复的卸载请求；当前安装、修复或卸载仍在进行。");
                return;
            }

            SetBusy(true);
            if (!EnsureRhinoClosed("卸载"))
            {
                SetBusy(false);
                return;
            }

            if (!EnsureYakClosed("卸载"))
            {
                SetBusy(false);
                return;
            }

            // Confirmation is asked only after the Rhino and Yak checks pass, so the user is asked
            // only when the uninstall can actually proceed.
            if (MessageBox.Show("确定卸载犀牛GH双语教学助手吗？授权文件会保留，方便以后重装。", "lannera 犀牛GH 双语教学助手", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                SetBusy(false);
                return;
            }

            FileStream operationLock = null;
            try
            {
                // As in InstallClick, the lock is taken inside try so finally always disposes it.
                operationLock = AcquireTransactionFileLock();
                SetProgress(20, "正在创建卸载回滚副本…");
                string result = await Task.Run(() => UninstallPackage(operationLock));
                AppendLog(result);
                string uninstallerRemovalError;
                // An unregistration failure does not bring back the removed files. It only reports
                // that the 64- and 32-bit registry views were not all cleaned and verified.
                if (!TryUnregisterPerUserUninstaller(out uninstallerRemovalError))
                {
                    AppendLog("Windows 卸载入口清理未完成：" + uninstallerRemovalError);
                    _installedState = DetectInstalledPackageState();
                    UpdateVersionDisplay();
                    SetProgress(95, "插件文件已卸载，但 Windows 卸载入口清理失败；卸载未完全完成");
                    MessageBox.Show("插件文件已卸载，但 Windows 当前用户卸载入口的 64/32 位视图未能全部清理并验证。\r\n\r\n" +
                        uninstallerRemovalError + "\r\n\r\n诊断日志：" + GetInstallerDiagnosticLogPath(),
                        "卸载未完全完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                AppendLog("Windows 当前用户卸载入口的 Registry64/Registry32 视图均已清理并重开验证。 ");
                _installedState = DetectInstalledPackageState();
                UpdateVersionDisplay();
                SetProgress(100, "卸载完成；授权文件已保留");
                AppendLog("插件已卸载；请完全重启 Rhino 8。");
            }
            catch (YakIndeterminateException ex)
            {
                AppendLog("Yak 超时且未确认退出；未执行卸载回滚，恢复数据保持原状。进程 PID：" + (ex.ProcessId > 0 ? ex.ProcessId.ToString() : "未知") + "。");
                SetProgress(_progress.Value, "卸载已安全暂停：请等待 Yak 完全退出，再重新运行安装器自动恢复");
                MessageBox.Show(ex.Message + "\r\n\r\n安装器未触碰插件目录、回滚副本或事务标记。请等待 Yak 完全退出后重新运行安装器。",
                    "Yak 状态未确定，已保留恢复现场", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Ordinary failures are logged and shown in the stage text only. UninstallPackage
                // has already rolled back, or its message says where the transaction was kept.
                AppendLog("卸载失败：" + ex.Message);
                SetProgress(_progress.Value, "卸载未完成：" + ex.Message);
            }
            finally
            {
                if (operationLock != null) operationLock.Dispose();
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs on a worker thread in this order: extract the embedded package to a unique temp
        /// folder, validate it, refuse if an old transaction or Yak is present, snapshot the
        /// package root into a transaction, remove the old version through Yak, install the new
        /// one, verify hashes, clean legacy RHI installs, then mark the transaction committed. A
        /// failure after the transaction is prepared triggers rollback, except for
        /// YakIndeterminateException.
        /// </summary>
        private string InstallPackage(bool repairRequested, FileStream operationLock, LegacyRhiCleanupPlan legacyRhiPlan)
        {
            // A GUID in N format keeps leftover or concurrent temp folders from colliding. The
            // same folder later serves as Yak's --source.
            string tempDirectory = Path.Combine(Path.GetTempPath(), "ElriviaGhTutor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDirectory);
            string packageRoot = GetPackageRoot();
            // existing is captured before any change and passed to both CreatePackageTransaction
            // and RollbackPackageRoot, so both work from the starting state.
            bool existing = Directory.Exists(packageRoot);
            bool transactionPrepared = false;
            bool transactionCommitted = false;
            // When set, finally keeps the temp folder on disk, because Yak's state is unknown and
            // it may still be using the source folder.
            bool mustPreserveYakOutcome = false;
            PackageTransactionState transaction = null;

            try
            {
                SetProgress(32, "第 3/5 步：正在核对内置安装包…");
                string packagePath = Path.Combine(tempDirectory, ReleaseInfo.PackageFileName);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ReleaseInfo.PackageResource))
                {
                    // A null stream means the resource is not embedded. This happens before any
                    // transaction exists, so the catch rethrows without rollback.
                    if (stream == null) throw new InvalidOperationException("安装器内置 Yak 包缺失。");
                    using (FileStream target = File.Create(packagePath)) stream.CopyTo(target);
                }

                // Validation runs on the extracted copy before any state changes, so a package
                // that fails the checks never reaches Yak.
                PackagePayload payload = ReadAndValidatePayload(packagePath);
                // These checks repeat the UI-side checks now that the lock is held, which covers
                // the gap between the click and the worker starting.
                if (HasInterruptedPackageTransaction())
                {
                    throw new InvalidOperationException("检测到未处理或无法隔离的旧事务；拒绝开始新安装。请关闭安装器后重新运行以自动恢复。");
                }
                if (IsYakRunningOrUnknown())
                {
                    throw new InvalidOperationException("Yak 进程仍在运行或状态无法确认；拒绝开始新安装事务。");
                }
                if (existing)
                {
                    // Ownership and unlocked-file checks run before the snapshot. The rollback
                    // copy is therefore only ever taken of an owned folder that no process holds
                    // open.
                    EnsureOwnedPackageRoot(packageRoot);
                    EnsurePackageFilesUnlocked(packageRoot);
                    SetProgress(42, "第 3/5 步：正在创建旧版本回滚副本…");
                }
                // From here on, transactionPrepared tells the catch that a rollback copy exists
                // and must be restored.
                transaction = CreatePackageTransaction(packageRoot, existing, operationLock, legacyRhiPlan);
                transactionPrepared = true;

                if (existing)
                {
                    SetProgress(50, "第 3/5 步：正在安全移除旧版本…");
                    ProcessResult uninstall = RunYak("uninstall elrivia-gh-tutor");
                    // Yak output containing "not installed" counts as success even with a nonzero
                    // exit code. For example, exit code 1 with that text still proceeds, since
                    // only the absence of the old version matters.
                    bool notInstalled = uninstall.Combined.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (uninstall.ExitCode != 0 && !notInstalled)
                    {
                        throw new InvalidOperationException("安装前卸载旧版本失败（" + uninstall.ExitCode + "）：" + uninstall.Combined);
                    }
                    AppendLog(uninstall.Combined);
                    // Any folder left behind after Yak's uninstall is deleted only after ownership
                    // is re-checked, so the new install starts from an empty root.
                    if (Directory.Exists(packageRoot))
                    {
                        EnsureOwnedPackageRoot(packageRoot);
                        Directory.Delete(packageRoot, true);
                    }
                }

                SetProgress(63, "第 4/5 步：正在安装 Rhino 8 插件文件…");
                // The source is the temp folder holding the package that was just validated, so
                // Yak installs exactly those bytes.
                ProcessResult install = RunYak("install --source=\"" + tempDirectory + "\" elrivia-gh-tutor 0.2.23");
                if (install.ExitCode != 0)
                {
                    throw new InvalidOperationException("Yak 安装失败（" + install.ExitCode + "）：" + install.Combined);
                }

                SetProgress(86, "第 5/5 步：正在逐文件核对安装结果…");
                // Yak's exit code alone is not relied on. Every hashed file is re-read from disk
                // and compared.
                int verified = VerifyInstalledPayload(payload);
                SetProgress(96, "第 5/5 步：已校验 " + verified + " 个精确文件");

                // Legacy cleanup runs only after the new files verify. If it fails, the catch
                // still rolls back both the package root and the RHI state.
                int legacyRemoved = RemoveLegacyRhiInstallations(transaction);
                if (legacyRemoved > 0)
                {
                    AppendLog("已安全清理并验证 " + legacyRemoved + " 个本产品旧 RHI 安装版本，避免与 Yak 插件重复加载。");
                }
                VerifyLegacyRhiStateAbsentBeforeCommit(transaction);
                // transactionCommitted is set only after the commit mark. If cleanup fails in finally,
                // the result is still a finished install, so that error is swallowed.
                MarkTransactionCommitted(transaction);
                transactionCommitted = true;
                return (repairRequested || existing ? "升级/修复安装" : "全新安装") + "已完成；Yak 返回：" + (string.IsNullOrWhiteSpace(install.Combined) ? "成功" : install.Combined.Trim());
            }
            catch (YakIndeterminateException)
            {
                mustPreserveYakOutcome = true;
                throw;
            }
            catch (Exception ex)
            {
                // Before the transaction exists, only the temp folder has changed, so the error is
                // rethrown unchanged.
                if (!transactionPrepared) throw;
                try
                {
                    // Restores the package folder, then the legacy RHI entries, then marks the
                    // transaction committed and deletes it. If any step throws, the transaction
                    // directory is left in place and its path goes into the message.
                    RollbackPackageRoot(packageRoot, transaction.RollbackDirectory, existing, transaction.Id);
                    RestoreLegacyRhiInstallations(transaction);
                    MarkTransactionCommitted(transaction);
                    CleanupPackageTransaction(transaction);
                }
                catch (YakIndeterminateException)
                {
                    mustPreserveYakOutcome = true;
                    throw;
                }
                catch (Exception rollback)
                {
                    throw new InvalidOperationException(ex.Message + "\r\n自动回滚未完成：" + rollback.Message + "\r\n恢复事务保留在：" + transaction.DirectoryPath, ex);
                }
                // The original message is kept and annotated, and the original exception becomes
                // the inner exception.
                throw new InvalidOperationException(ex.Message + "\r\n已自动恢复安装前的插件版本。", ex);
            }
            finally
            {
                // Only the committed path cleans up here. The rollback path either deletes the
                // transaction itself or leaves it for recovery.
                if (transactionCommitted && transaction != null && Directory.Exists(transaction.DirectoryPath))
                {
                    try { CleanupPackageTransaction(transaction); } catch { }
                }
                // The temp folder is removed after success and after ordinary failures, but left
                // in place when Yak's state is unknown.
                if (!mustPreserveYakOutcome)
                {
                    try { Directory.Delete(tempDirectory, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Uses the same transaction pattern as InstallPackage with existing set to true and an
        /// empty legacy RHI plan. Rollback therefore restores the whole folder, and RHI state is
        /// never changed.
        /// </summary>
        private string UninstallPackage(FileStream operationLock)
        {
            string packageRoot = GetPackageRoot();
            // With no package folder, this returns before any transaction is created or Yak is
            // called.
            if (!Directory.Exists(packageRoot))
            {
                return "未检测到已安装插件，无需删除文件。";
            }
            if (HasInterruptedPackageTransaction())
            {
                throw new InvalidOperationException("检测到未处理或无法隔离的旧事务，请重新打开安装器完成自动恢复后再卸载。");
            }
            if (IsYakRunningOrUnknown())
            {
                throw new InvalidOperationException("Yak 进程仍在运行或状态无法确认；拒绝开始新卸载事务。");
            }
            EnsureOwnedPackageRoot(packageRoot);
            EnsurePackageFilesUnlocked(packageRoot);
            PackageTransactionState transaction = CreatePackageTransaction(packageRoot, true, operationLock, CreateEmptyLegacyRhiCleanupPlan());
            bool transactionCommitted = false;

            try
            {
                SetProgress(55, "正在通过 Rhino 8 Yak 卸载插件…");
                // Yak is run only when its path is set and the file exists. Otherwise the folder
                // is deleted directly. The result text checks only whether the Yak path is empty.
                if (!string.IsNullOrWhiteSpace(_yakPath) && File.Exists(_yakPath))
                {
                    ProcessResult result = RunYak("uninstall elrivia-gh-tutor");
                    bool notInstalled = result.Combined.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (result.ExitCode != 0 && !notInstalled)
                    {
                        throw new InvalidOperationException("Yak 卸载失败（" + result.ExitCode + "）：" + result.Combined);
                    }
                }
                if (Directory.Exists(packageRoot))
                {
                    EnsureOwnedPackageRoot(packageRoot);
                    Directory.Delete(packageRoot, true);
                }
                // The commit mark is written before transactionCommitted is set, so finally cleans
                // up only once the mark exists.
                MarkTransactionCommitted(transaction);
                transactionCommitted = true;
                return string.IsNullOrWhiteSpace(_yakPath) ? "Rhino 已不存在，已安全删除当前用户的插件目录。" : "插件文件已通过 Yak 安全卸载并完成目录复核。";
            }
            catch (YakIndeterminateException)
            {
                // Rethrown without rollback, so the snapshot and transaction stay on disk for a
                // later run.
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    RollbackPackageRoot(packageRoot, transaction.RollbackDirectory, true, transaction.Id);
                    MarkTransactionCommitted(transaction);
                    CleanupPackageTransaction(transaction);
                }
                catch (YakIndeterminateException)
                {
                    throw;
                }
                catch (Exception rollback)
                {
                    throw new InvalidOperationException(ex.Message + "\r\n卸载回滚未完成：" + rollback.Message + "\r\n恢复事务保留在：" + transaction.DirectoryPath, ex);
                }
                throw new InvalidOperationException(ex.Message + "\r\n已恢复卸载前的插件文件。", ex);
            }
            finally
            {
                if (transactionCommitted && Directory.Exists(transaction.DirectoryPath))
                {
                    try { CleanupPackageTransaction(transaction); } catch { }
                }
            }
        }

        /// <summary>
        /// Static and reads only the zip. The package is accepted only if every file entry is on
        /// the approved list exactly once, sizes stay within bounds, every approved file is
        /// present, and the manifest and both catalogs agree. The returned hashes are what
        /// VerifyInstalledPayload later checks on disk.
        /// </summary>
        private static PackagePayload ReadAndValidatePayload(string packagePath)
        {
            var approved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "manifest.yml",
                "README.txt",
                "net48/Elrivia.GhTutor.gha",
                "net48/Elrivia.GhTutor.Startup.rhp",
                "net48/translations.zh-CN.json",
                "net48/Elrivia.GhTutor.Prompts.dll",
                "net48/0Harmony.dll",
                "net48/LICENSE-Harmony.txt",
                "net7.0/Elrivia.GhTutor.gha",
                "net7.0/Elrivia.GhTutor.Startup.rhp",
                "net7.0/translations.zh-CN.json",
                "net7.0/Elrivia.GhTutor.Prompts.dll",
                "net7.0/0Harmony.dll",
                "net7.0/LICENSE-Harmony.txt"
            };
            // Keys are compared case-insensitively, as in approved, so two entries differing only
            // in letter case count as the same path and trip the duplicate check.
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string manifest;
            string net48Catalog;
            string net7Catalog;
            long expandedBytes = 0L;

            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = NormalizeArchivePath(entry.FullName);
                    // Empty names and names ending in "/" are directory entries and are skipped,
                    // so only files are counted and hashed.
                    if (string.IsNullOrWhiteSpace(relative) || relative.EndsWith("/")) continue;
                    if (!approved.Contains(relative))
                    {
                        throw new InvalidOperationException("内置安装包包含未批准文件：" + relative);
                    }
                    if (hashes.ContainsKey(relative))
                    {
                        throw new InvalidOperationException("内置安装包包含重复路径：" + relative);
                    }
                    // Each entry may be at most 16777216 bytes (16 MiB), and the running total at
                    // most 67108864 bytes (64 MiB). For example, five 15 MiB entries reach 75 MiB
                    // and fail on the fifth.
                    if (entry.Length < 0L || entry.Length > 16777216L)
                    {
                        throw new InvalidOperationException("内置安装包文件大小异常：" + relative);
                    }
                    expandedBytes += entry.Length;
                    if (expandedBytes > 67108864L)
                    {
                        throw new InvalidOperationException("内置安装包解压后大小超过安全限制。");
                    }
                    using (Stream stream = entry.Open()) hashes[relative] = ComputeSha256(stream);
                }
                // This reverse check makes the list exact: extras were rejected above and missing
                // files fail here, so hashes ends with all 14 approved paths.
                foreach (string required in approved)
                {
                    if (!hashes.ContainsKey(required)) throw new InvalidOperationException("内置安装包不完整，缺少：" + required);
                }
                // These texts are read from the still-open archive after hashing. The catalog
                // version is the JSON "version" field.
                manifest = ReadArchiveText(archive, "manifest.yml");
                net48Catalog = ExtractJsonString(ReadArchiveText(archive, "net48/translations.zh-CN.json"), "version");
                net7Catalog = ExtractJsonString(ReadArchiveText(archive, "net7.0/translations.zh-CN.json"), "version");
            }

            string name = ExtractYamlValue(manifest, "name");
            string version = ExtractYamlValue(manifest, "version");
            string platform = ExtractYamlValue(manifest, "platform");
            if (!string.Equals(name, "elrivia-gh-tutor", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("内置安装包名称不匹配：" + (name ?? "未知") + "。");
            if (!string.Equals(version, "0.2.23", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("安装器版本与 Yak 清单不一致：界面 0.2.23，安装包 " + (version ?? "未知") + "。");
            if (!string.Equals(platform, "win", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("内置安装包不是 Windows 专用包。");
            // Both runtimes must carry the same non-empty catalog version. That single value
            // becomes CatalogVersion, which VerifyInstalledPayload compares against the installed
            // net48 catalog.
            if (string.IsNullOrWhiteSpace(net48Catalog) || !string.Equals(net48Catalog, net7Catalog, StringComparison.Ordinal))
                throw new InvalidOperationException("内置安装包的 net48 与 net7.0 词库版本不一致。");

            return new PackagePayload { Hashes = hashes, CatalogVersion = net48Catalog };
        }

        /// <summary>
        /// Returns the number of files whose on-disk SHA-256 matched. This always equals the number
        /// of hashes, because a missing or mismatched file throws.
        /// </summary>
        private static int VerifyInstalledPayload(PackagePayload payload)
        {
            // Trimming separators and then appending exactly one gives a root like C:\x\, so the
            // StartsWith check below cannot match a sibling folder such as C:\x2\.
            string baseRoot = Path.GetFullPath(GetTargetInstallDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = baseRoot + Path.DirectorySeparatorChar;
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("Yak 返回成功，但未找到目标安装目录：" + root);
            }
            int count = 0;
            foreach (KeyValuePair<string, string> item in payload.Hashes)
            {
                string relative = item.Key.Replace('/', Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(Path.Combine(root, relative));
                // GetFullPath resolves any ".." in the key before this prefix check, so a key that
                // resolves outside the install folder is rejected.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("检测到不安全的安装包路径：" + item.Key);
                }
                if (!File.Exists(full)) throw new FileNotFoundException("安装后缺少文件：" + item.Key, full);
                string actual;
                using (FileStream stream = File.OpenRead(full)) actual = ComputeSha256(stream);
                if (!string.Equals(actual, item.Value, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("安装后文件校验失败：" + item.Key);
                }
                count++;
            }
            // The catalog version is read again from the installed net48 file as a final
            // cross-check on top of the hash match.
            string installedCatalog = ReadCatalogVersion(Path.Combine(root, "net48", "translations.zh-CN.json"));
            if (!string.Equals(installedCatalog, payload.CatalogVersion, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("安装后词库版本不一致：预期 " + payload.CatalogVersion + "，实际 " + (installedCatalog ?? "未知") + "。");
            }
            return count;
        }

        /// <summary>
        /// Starts Yak.exe hidden with both streams redirected. A normal exit returns the exit code
        /// and combined output. A timeout whose exit is then confirmed becomes a TimeoutException,
        /// which callers roll back from. Any case where exit cannot be confirmed becomes a
        /// YakIndeterminateException.
        /// </summary>
        private ProcessResult RunYak(string arguments)
        {
            if (string.IsNullOrWhiteSpace(_yakPath) || !File.Exists(_yakPath)) throw new FileNotFoundException("找不到 Rhino 8 Yak.exe。", _yakPath);
            var startInfo = new ProcessStartInfo
            {
                FileName = _yakPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = new Process { StartInfo = startInfo })
            {
                if (!process.Start()) throw new InvalidOperationException("无法启动 Rhino 8 Yak.exe。");
                // Both reads start before waiting. Reading only after WaitForExit could deadlock
                // if Yak filled a pipe buffer.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                // The Id is captured right after start so both exceptions can report it.
                int processId = process.Id;
                bool exited;
                try
                {
                    // If waiting itself throws, the process state is unknown, so this is treated
                    // as indeterminate rather than as a failure that can be rolled back.
                    exited = process.WaitForExit(YakOperationTimeoutMilliseconds);
                }
                catch (Exception waitError)
                {
                    throw new YakIndeterminateException(
                        "无法确认 Rhino 8 Yak 进程状态。安装器不会执行回滚；请等待 Yak 完全退出后重新运行安装器。",
                        processId, waitError);
                }
                if (!exited)
                {
                    // If Kill throws, killed stays false. The later message then says the process
                    // exited on its own, provided the follow-up wait confirms the exit.
                    bool killed = false;
                    try
                    {
                        process.Kill();
                        killed = true;
                    }
                    catch
                    {
                    }
                    bool stopped;
                    try { stopped = process.WaitForExit(YakKillGraceMilliseconds); }
                    catch { stopped = false; }
                    // Without a confirmed exit, a rollback could touch the same files as a live
                    // Yak, so this path throws the exception that callers never roll back from.
                    if (!stopped)
                    {
                        throw new YakIndeterminateException("Rhino 8 Yak 操作超过 120 秒，且无法在 5 秒内确认进程退出。为避免仍在运行的 Yak 与回滚并发修改文件，安装器已保留恢复现场并停止任何目录/授权回滚。", processId, null);
                    }
                    Exception pipeError = null;
                    // After a confirmed exit, draining the pipes is best effort. Any error becomes
                    // the inner exception of the TimeoutException.
                    try { Task.WaitAll(new Task[] { outputTask, errorTask }, YakStreamDrainMilliseconds); }
                    catch (Exception ex) { pipeError = ex; }
                    throw new TimeoutException("Rhino 8 Yak 操作超过 120 秒；" + (killed ? "进程已确认终止，安装器将进入回滚。" : "进程已确认自行退出，安装器将进入回滚。"), pipeError);
                }
                // Even after a normal exit, the output must arrive within the drain limit.
                // Otherwise an ordinary TimeoutException is thrown and the caller rolls back.
                if (!Task.WaitAll(new Task[] { outputTask, errorTask }, YakStreamDrainMilliseconds))
                {
                    throw new TimeoutException("Yak 已退出，但输出管道未在 5 秒内关闭；安装器已停止等待并进入回滚。");
                }
                string output = outputTask.Result;
                string error = errorTask.Result;
                // Output and error are joined with a newline and trimmed, so callers can search
                // one string, for example for "not installed".
                return new ProcessResult { ExitCode = process.ExitCode, Combined = (output + Environment.NewLine + error).Trim() };
            }
        }

        /// <summary>
        /// Only fills the text box and logs an inspection result. An invalid file is still placed
        /// in the box, and InstallClick verifies the token again.
        /// </summary>
        private void LoadLicenseFile(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "阿准授权文件 (*.azhlic;*.txt)|*.azhlic;*.txt|所有文件 (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _token.Text = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                    LicenseCheckResult check = ActivationService.InspectToken(_token.Text);
                    AppendLog(check.IsValid ? "授权文件验证通过。" : "授权文件无效：" + check.Message);
                }
            }
        }

        /// <summary>
        /// Can be called from worker threads. Off the UI thread it re-posts itself with BeginInvoke
        /// and returns, so the message is appended later, in the order it was posted.
        /// </summary>
        private void AppendLog(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), message);
                return;
            }
            string safe = (message ?? string.Empty).Trim();
            // Null or blank messages are dropped, so callers can pass Yak output that may be
            // empty.
            if (safe.Length == 0) return;
            _log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + safe + Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest line visible.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        /// <summary>
        /// Uses the same marshalling as AppendLog. The value is clamped to the bar's range; on a
        /// 0–100 bar, for example, 120 becomes 100 and -5 becomes 0.
        /// </summary>
        private void SetProgress(int value, string stage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, string>(SetProgress), value, stage);
                return;
            }
            _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, value));
            _stage.Text = stage ?? string.Empty;
        }

        /// <summary>
        /// Buttons are enabled only when the form is not busy and the live checks find no Rhino, no
        /// running or unknown Yak, and no interrupted transaction. Install also needs a supported
        /// Rhino and a Yak path, and uninstall also needs the package root to exist.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            bool safe = !busy && !IsRhinoRunning() && !IsYakRunningOrUnknown() && !HasInterruptedPackageTransaction();
            _install.Enabled = safe && _rhinoEnvironment != null && _rhinoEnvironment.IsSupported && !string.IsNullOrWhiteSpace(_yakPath);
            _uninstall.Enabled = safe && Directory.Exists(GetPackageRoot());
            UseWaitCursor = busy;
        }

    }
}
