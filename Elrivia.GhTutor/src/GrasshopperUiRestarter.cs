using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Closes Grasshopper's editor window and opens a new one on the same document, so that every
    /// menu, toolbar and canvas handler is built again. The documents stay open; only the window
    /// is replaced.
    /// </summary>
    internal static class GrasshopperUiRestarter
    {
        public static string LastStatus { get; private set; } = "本次会话未重启";

        public static void Restart(GH_DocumentEditor editor)
        {
            if (editor == null || editor.IsDisposed)
            {
                LastStatus = "未找到 GH 编辑器窗口";
                return;
            }
            // The menu item that asks for this belongs to the window being closed, so the work
            // waits until its click has finished.
            if (editor.IsHandleCreated) editor.BeginInvoke((Action)(() => RestartNow(editor)));
            else RestartNow(editor);
        }

        private static void RestartNow(GH_DocumentEditor editor)
        {
            try
            {
                GH_Document document = editor.Canvas == null ? null : editor.Canvas.Document;
                Rectangle bounds = editor.Bounds;
                FormWindowState state = editor.WindowState;
                editor.Close();
                if (!editor.IsDisposed && editor.Visible)
                {
                    LastStatus = "GH 编辑器未关闭，界面保持不变";
                    return;
                }
                GH_DocumentEditor reopened = Instances.LoadDocumentEditor(document);
                reopened.StartPosition = FormStartPosition.Manual;
                reopened.Bounds = bounds;
                reopened.WindowState = state;
                reopened.Show();
                LastStatus = DateTime.Now.ToString("HH:mm:ss") + " 已重启，保留文档："
                             + (document == null ? "无" : string.IsNullOrEmpty(document.FilePath) ? "未保存的文档"
                                : System.IO.Path.GetFileName(document.FilePath));
            }
            catch (Exception exception)
            {
                LastStatus = "重启失败：" + exception.Message;
                LocalizationRuntime.SafeLog("GH 界面重启失败", exception);
            }
        }
    }
}
