// Plain stand-in for the CAD host's SpaceClaim.Api.V17 assembly (the host program is not part of
// this build and is not rebuilt): only the members Melmedex.MaterialDesigner.Wrapper calls. No CAD
// program is started; a "session" is this process, and add-ins are created here on request.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SpaceClaim.Api.V17
{
    public static class Api
    {
        private static bool initialized;

        /// <summary>The session this application domain is attached to, or null.</summary>
        public static Session Session { get; private set; }

        public static void Initialize()
        {
            initialized = true;
        }

        public static void AttachToSession(Session session)
        {
            if (!initialized)
                throw new InvalidOperationException("Api.Initialize must be called first.");
            Session = session;
        }
    }

    [Serializable]
    public class StartupOptions
    {
        public StartupOptions(int timeoutMilliseconds)
        {
            TimeoutMilliseconds = timeoutMilliseconds;
        }

        public int TimeoutMilliseconds { get; }
        public bool ShowApplication { get; set; }
        public bool ShowSplashScreen { get; set; }
        public string ExecutableFolder { get; set; }
        public string AdditionalArguments { get; set; }
    }

    [Serializable]
    public class Session
    {
        private static readonly List<Session> started = new List<Session>();

        private Session(uint id)
        {
            Id = id;
        }

        /// <summary>Host process id; the wrapper knows a session as "SpaceClaim[Id]".</summary>
        public uint Id { get; }

        public bool IsAttachable { get { return true; } }

        /// <summary>The sessions started from this application domain.</summary>
        public static IEnumerable<Session> GetSessions()
        {
            return started.ToArray();
        }

        /// <summary>Stand-in: starts no CAD program; the session is the current process.</summary>
        public static Session Start(StartupOptions options)
        {
            var session = new Session((uint)Process.GetCurrentProcess().Id);
            started.Add(session);
            return session;
        }
    }
}

namespace SpaceClaim.Api.V17.Extensibility
{
    /// <summary>Base of the host's add-ins; an instance belongs to the session it was got from.</summary>
    [Serializable]
    public abstract class AddIn
    {
        public Session Session { get; private set; }

        /// <summary>The add-in of type T in the attached session, or null when none is attached.</summary>
        public static T GetInstance<T>() where T : AddIn, new()
        {
            if (Api.Session == null)
                return null;
            return new T { Session = Api.Session };
        }
    }
}
