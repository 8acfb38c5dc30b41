/*
 * Rhino plug-in that loads at application startup and owns one StartupSession. Loading creates and
 * starts a new session, and shutdown disposes the session and clears the field.
 */
using System;
using Rhino.PlugIns;

namespace Elrivia.GhTutor.Startup
{
    public sealed class ElriviaGhTutorStartupPlugIn : PlugIn
    {
        private StartupSession _session;

        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Disposing the existing session first keeps a repeated load from leaving an earlier
            // session running.
            _session?.Dispose();
            _session = new StartupSession();
            _session.Start();
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            _session?.Dispose();
            _session = null;
            base.OnShutdown();
        }
    }

    internal sealed class StartupRejectedException : InvalidOperationException
    {
        internal StartupRejectedException(string message) : base(message) { }
    }
}
