/*
 * Nested helpers of the installer form: an in-memory registry backend, the backend interface,
 * release constants, a process-linked exception, holders for package state and process output, and
 * a painted image control. The memory backend keeps three snapshots (live state, quarantine and
 * archive) and moves the keys of one hive and view between them. DeleteLocation moves them from
 * state to quarantine, RestoreLocation moves them back to state, and FinalizeLocation moves them
 * on to the archive. Restore and finalize compare the moved keys with the expected snapshot and
 * throw rather than overwrite keys already at the target. Flags let a caller force a delete denial
 * or a one-time conflicting write during restore.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        private sealed partial class MemoryLegacyRhiRegistryBackend : ILegacyRhiRegistryBackend
        {
            /// <summary>
            /// Moves every key of one hive and view from live state into the quarantine. The
            /// location must have keys and no quarantined copy yet, so a second delete of the same
            /// location throws instead of replacing the first quarantine.
            /// </summary>
            public void DeleteLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                // The injected denial is checked before anything is read, so a matching hive and
                // view leaves state and quarantine unchanged.
                if (FailDeleteEnabled && hive == FailDeleteHive && view == FailDeleteView)
                {
                    throw new UnauthorizedAccessException("Injected registry delete denial.");
                }

                LegacyRhiRegistrySnapshot source = SelectLegacyRhiRegistryLocation(_state, hive, view);
                if (source.Keys.Count == 0)
                {
                    throw new InvalidOperationException("Injectable registry source location is absent.");
                }

                if (SelectLegacyRhiRegistryLocation(_quarantine, hive, view).Keys.Count != 0)
                {
                    throw new InvalidOperationException("Injectable registry quarantine already exists.");
                }

                // Copying finishes before removal starts, so a key is in the quarantine before it
                // leaves live state.
                foreach (LegacyRhiRegistryKeySnapshot key in source.Keys)
                {
                    _quarantine.Keys.Add(CloneLegacyRhiRegistryKey(key));
                }

                // Walks backwards so RemoveAt does not shift indexes still to be visited; keys of
                // other hives or views stay.
                for (int index = _state.Keys.Count - 1; index >= 0; index--)
                {
                    LegacyRhiRegistryKeySnapshot key = _state.Keys[index];
                    if (key.Hive == hive && key.View == view)
                    {
                        _state.Keys.RemoveAt(index);
                    }
                }
            }

            /// <summary>
            /// Moves a quarantined location back into live state, but only when live state is empty
            /// there and the quarantine still equals the expected snapshot for that location.
            /// </summary>
            public void RestoreLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                LegacyRhiRegistrySnapshot expectedLocation = SelectLegacyRhiRegistryLocation(expected, hive, view);
                LegacyRhiRegistrySnapshot current = SelectLegacyRhiRegistryLocation(_state, hive, view);
                LegacyRhiRegistrySnapshot quarantined = SelectLegacyRhiRegistryLocation(_quarantine, hive, view);

                // One-shot injection, since the flag is cleared here. It adds a changed copy of
                // the first quarantined key to the live state, as a concurrent writer would. A
                // DWord first value is incremented; beside a first value of another kind, a
                // string value is added.
                if (InjectRestoreConflictEnabled && quarantined.Keys.Count != 0)
                {
                    InjectRestoreConflictEnabled = false;
                    LegacyRhiRegistryKeySnapshot conflicting = CloneLegacyRhiRegistryKey(quarantined.Keys[0]);
                    if (conflicting.Values.Count == 0
                        || (conflicting.Values[0].Kind != RegistryValueKind.String && !(conflicting.Values[0].Value is int)))
                    {
                        conflicting.Values.Add(new LegacyRhiRegistryValueSnapshot
                        {
                            Name = "ConcurrentValue",
                            Kind = RegistryValueKind.String,
                            Value = "CONCURRENT"
                        });
                    }
                    else if (conflicting.Values[0].Kind == RegistryValueKind.String)
                    {
                        conflicting.Values[0].Value = "CONCURRENT";
                    }
                    else
                    {
                        conflicting.Values[0].Value = (int)conflicting.Values[0].Value + 1;
                    }

                    _state.Keys.Add(conflicting);
                    // Reselected because current was taken before the conflicting key was added;
                    // now current is non-empty, so the check below throws.
                    current = SelectLegacyRhiRegistryLocation(_state, hive, view);
                }

                // With nothing quarantined, a live location equal to the expected one counts as
                // already restored and returns quietly, so repeating a restore is harmless.
                if (quarantined.Keys.Count == 0)
                {
                    if (!LegacyRhiRegistrySnapshotsEqual(current, expectedLocation))
                    {
                        throw new InvalidOperationException("Injectable registry original and quarantine are both unavailable.");
                    }
                    return;
                }

                // Refuses rather than merge if anything now lives at the location or the
                // quarantine no longer matches the expected snapshot.
                if (current.Keys.Count != 0 || !LegacyRhiRegistrySnapshotsEqual(quarantined, expectedLocation))
                {
                    throw new InvalidOperationException("Injectable registry restore refuses to overwrite concurrent state.");
                }

                foreach (LegacyRhiRegistryKeySnapshot key in quarantined.Keys)
                {
                    _state.Keys.Add(CloneLegacyRhiRegistryKey(key));
                }

                for (int index = _quarantine.Keys.Count - 1; index >= 0; index--)
                {
                    LegacyRhiRegistryKeySnapshot key = _quarantine.Keys[index];
                    if (key.Hive == hive && key.View == view)
                    {
                        _quarantine.Keys.RemoveAt(index);
                    }
                }
            }

            /// <summary>
            /// Commits a delete by moving the quarantined location into the archive. With nothing
            /// quarantined, it returns when the archive is empty or already equals the expected
            /// snapshot, so repeating it is harmless. Otherwise the archive must be empty and the
            /// quarantine must equal the expected snapshot.
            /// </summary>
            public void FinalizeLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view)
            {
                LegacyRhiRegistrySnapshot expectedLocation = SelectLegacyRhiRegistryLocation(expected, hive, view);
                LegacyRhiRegistrySnapshot quarantined = SelectLegacyRhiRegistryLocation(_quarantine, hive, view);
                LegacyRhiRegistrySnapshot archived = SelectLegacyRhiRegistryLocation(_archive, hive, view);

                if (quarantined.Keys.Count == 0)
                {
                    if (archived.Keys.Count != 0 && !LegacyRhiRegistrySnapshotsEqual(archived, expectedLocation))
                    {
                        throw new InvalidOperationException("Injectable committed archive differs from the exact snapshot.");
                    }
                    return;
                }

                if (archived.Keys.Count != 0 || !LegacyRhiRegistrySnapshotsEqual(quarantined, expectedLocation))
                {
                    throw new InvalidOperationException("Injectable committed quarantine cannot be archived safely.");
                }

                foreach (LegacyRhiRegistryKeySnapshot key in quarantined.Keys)
                {
                    _archive.Keys.Add(CloneLegacyRhiRegistryKey(key));
                }

                // Same reverse removal as in DeleteLocation; other locations' quarantined keys
                // stay.
                for (int index = _quarantine.Keys.Count - 1; index >= 0; index--)
                {
                    LegacyRhiRegistryKeySnapshot key = _quarantine.Keys[index];
                    if (key.Hive == hive && key.View == view)
                    {
                        _quarantine.Keys.RemoveAt(index);
                    }
                }
            }
        }

        /// <summary>
        /// Registry operations over snapshots of legacy keys. In the in-memory implementation,
        /// DeleteLocation takes a location from live state to quarantine, and from there
        /// RestoreLocation returns it or FinalizeLocation archives it.
        /// </summary>
        private interface ILegacyRhiRegistryBackend
        {
            LegacyRhiRegistrySnapshot Capture();
            void EnsureWritable(LegacyRhiRegistrySnapshot snapshot);
            void EnsureMutationAllowed();
            void EnsureIsolationAvailable(LegacyRhiRegistrySnapshot expected);
            void DeleteLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view);
            void RestoreLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view);
            void FinalizeLocation(LegacyRhiRegistrySnapshot expected, RegistryHive hive, RegistryView view);
        }

        /// <summary>
        /// Compile-time constants. PackageFileName is built from PackageName and PackageVersion,
        /// PackageResource from PackageName alone.
        /// </summary>
        private static class ReleaseInfo
        {
            public const string ProductTitle = "lannera 犀牛GH 双语教学助手";
            public const string Slogan = "lannera · 打造高质量铝单板设计师【微信号：demo-wechat-id】";
            public const string WebsiteUrl = "https://tutor-site.example/";
            public const string ProfileTitle = "【万准教育科技】负责人｜《铝单板设计系列课程》作者";
            public const string ProfileBody =
                "专注幕墙铝单板设计职业成长\r\n" +
                "市场不缺设计师，缺的是高质量设计师\r\n" +
                "零基础｜转行｜在职提升｜企业技术内训\r\n" +
                "软件只是工具，框架思维决定职业价值\r\n" +
                "不仅培养会画图的人，而是培养能够改变职业命运的人";
            public const string PackageName = "elrivia-gh-tutor";
            public const string PackageVersion = "0.2.23";
            public const string MinimumRhinoVersion = "8.0";
            /// <summary>
            /// For example "elrivia-gh-tutor-0.2.23-rh8-win.yak".
            /// </summary>
            public const string PackageFileName = PackageName + "-" + PackageVersion + "-rh8-win.yak";
            /// <summary>
            /// With PackageName "elrivia-gh-tutor" this is
            /// "Elrivia.GhTutor.Installer.elrivia-gh-tutor-rh8.yak", which has no version in it.
            /// </summary>
            public const string PackageResource = "Elrivia.GhTutor.Installer." + PackageName + "-rh8.yak";
            /// <summary>
            /// A subkey path under the standard Windows Uninstall registry key.
            /// </summary>
            public const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElriviaGhTutorRhino8";
            public const string StableInstallerFileName = "ElriviaGhTutorRhino8Installer.exe";
        }
        /// <summary>
        /// Carries the ID of the process involved along with the message and inner exception; the
        /// private setter fixes it at construction.
        /// </summary>
        private sealed class YakIndeterminateException : Exception
        {
            public YakIndeterminateException(string message, int processId, Exception innerException)
                : base(message, innerException)
            {
                ProcessId = processId;
            }

            public int ProcessId { get; private set; }
        }

        private sealed class InstalledPackageState
        {
            public bool HasTargetVersion { get; set; }
            public string DisplayVersion { get; set; }
            public string CatalogVersion { get; set; }
            /// <summary>
            /// One shared instance for the no-package case: no target version, no catalog version,
            /// and a display text meaning not installed.
            /// </summary>
            public static readonly InstalledPackageState Empty = new InstalledPackageState
            {
                HasTargetVersion = false,
                DisplayVersion = "未安装",
                CatalogVersion = null
            };
        }

        private sealed class ProcessResult
        {
            public int ExitCode { get; set; }
            public string Combined { get; set; }
        }
        /// <summary>
        /// Draws a fixed square region of the given image, scaled inside an inset border, and can
        /// take keyboard focus.
        /// </summary>
        private sealed class TeacherQrControl : Control
        {
            private readonly Image _original;
            internal TeacherQrControl(Image original)
            {
                _original = original;
                // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer keeps all drawing
                // in OnPaint through a buffer, avoiding flicker; Selectable lets the control
                // receive focus.
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.Selectable |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                BackColor = Color.White;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Crop the white margins before display.
                const int sourceLeft = 140;
                const int sourceTop = 390;
                const int sourceSize = 1010;
                // A twelfth of the client width, at least 8: a 240-pixel control gets 20 and draws
                // into 20,20,200,200; a 60-pixel one gets 8 instead of 5.
                int displayInset = Math.Max(8, ClientSize.Width / 12);
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The 1010-pixel source square is scaled into the destination rectangle, so a
                // non-square control stretches it.
                e.Graphics.DrawImage(
                    _original,
                    new Rectangle(
                        displayInset,
                        displayInset,
                        Width - displayInset * 2,
                        Height - displayInset * 2),
                    new Rectangle(sourceLeft, sourceTop, sourceSize, sourceSize),
                    GraphicsUnit.Pixel);
                if (Focused)
                {
                    ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
                }
            }
        }
    }
}
