// Stand-in for the host SDK's environment, login and server connection (VideoOS.Platform), which cannot be had here.
// It keeps the servers the code adds and logs in to those; it does not reach a real management server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace VideoOS.Platform
{
    public enum EnvironmentType { Service, SmartClient, Administration, Standalone }

    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        /// <summary>Set by the host before it initializes the plug-ins.</summary>
        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.Standalone;

        public void Log(bool isError, string source, string message)
        {
            Trace.WriteLine((isError ? "ERROR " : "") + source + ": " + message);
        }
    }
}

namespace VideoOS.Platform.SDK
{
    public static class Environment
    {
        /// <summary>The servers added so far, with the credentials they were added with.</summary>
        public static Dictionary<Uri, ICredentials> Servers { get; } = new Dictionary<Uri, ICredentials>();

        /// <summary>The servers logged in to.</summary>
        public static HashSet<Uri> LoggedIn { get; } = new HashSet<Uri>();

        public static void AddServer(Uri uri, ICredentials credentials)
        {
            Servers[uri] = credentials;
        }

        public static void Login(Uri uri)
        {
            if (!Servers.TryGetValue(uri, out ICredentials credentials))
                throw new Platform.ServerNotFoundMIPException("Server not added: " + uri);
            if (credentials == null)
                throw new Platform.InvalidCredentialsMIPException("No credentials for " + uri);
            LoggedIn.Add(uri);
        }
    }
}

namespace VideoOS.Platform.SDK.Platform
{
    public class ServerNotFoundMIPException : Exception
    {
        public ServerNotFoundMIPException(string message) : base(message) { }
    }

    public class InvalidCredentialsMIPException : Exception
    {
        public InvalidCredentialsMIPException(string message) : base(message) { }
    }
}

namespace VideoOS.Platform.Login
{
    public static class Util
    {
        public static CredentialCache BuildCredentialCache(Uri uri, string user, string password, string authenticationType)
        {
            var cache = new CredentialCache();
            cache.Add(uri, authenticationType, new NetworkCredential(user, password));
            return cache;
        }
    }
}
