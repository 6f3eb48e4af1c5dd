using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Zalmevel.Player;

namespace Zalmevel.CentralHub.Tests
{
    /// <summary>Starts the hub in process as the player does, on its own data folder.</summary>
    public sealed class Hub : IDisposable
    {
        public readonly Driver Driver = new Driver();
        public readonly string Data;
        readonly StringWriter output = new StringWriter();

        [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

        /// <summary>Sets a setting for managed code and for the native stand-ins, which read the C environment.</summary>
        public static void Setting(string name, string value) { Environment.SetEnvironmentVariable(name, value); setenv(name, value, 1); }

        public Hub(string data = null, bool server = false, string address = null)
        {
            Data = data ?? Directory.CreateTempSubdirectory("hub-test").FullName;
            Setting("ZALMEVEL_DATA", Data);
            Setting("ZALMEVEL_CREDENTIALS", Path.Combine(Data, "credentials"));
            Setting("ZALMEVEL_SERVER", address ?? (server ? Services.Address : "http://127.0.0.1:9"));
            Driver.Boot();
            Driver.Wait(0.5);
        }

        public string Run(string command) => Driver.Execute(command);
        public string Tree() => Driver.Tree();
        public GameObject Find(string name) => Driver.Find(name);
        public T Component<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
        /// <summary>Clicks as soon as the object is there and a pointer reaches it, as a person waits for it.</summary>
        public void Click(string name)
        {
            string result = null;
            WaitFor(() => (result = Run("click " + name)) == "", 10);
            Xunit.Assert.True(result == "", name + ": " + result);
        }
        public bool WaitFor(Func<bool> condition, double seconds = 20) => Driver.WaitFor(condition, seconds);
        public bool WaitForText(string text, double seconds = 20) => WaitFor(() => Tree().Contains(text), seconds);
        public string Preferences => File.ReadAllText(Path.Combine(Data, "hub-preferences.json"));

        /// <summary>Signs in through the Welcome dialog, approving the code on the server's page as a person would.</summary>
        public void SignIn(string user, string password)
        {
            Click("Sign in");
            Click("Use ZALMEVEL username and password");
            var account = Component<HubSignIn>();
            Xunit.Assert.True(WaitFor(() => account.Code != null, 10));
            Xunit.Assert.Contains("approved", Services.Approve(account.Code, user, password));
            Xunit.Assert.True(WaitFor(() => account.Username == user && !account.IsCheckingAccess, 30), account.Message);
        }

        public void Dispose() => Driver.Shutdown();
    }

    /// <summary>The server replacement, started once in this process on a free port, keeping its grants in State.</summary>
    public static class Services
    {
        public static readonly string State = Directory.CreateTempSubdirectory("hub-server").FullName;
        static readonly Lazy<string> address = new Lazy<string>(() => { Hub.Setting("ZALMEVEL_SERVER_STATE", State); return ReplacementServer.Start("http://127.0.0.1:0").Urls.First(); });
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
        public static string Address => address.Value;

        public static string Send(string host, string path, params (string, string)[] form) => SendTo(Address, host, path, form);

        public static string SendTo(string address, string host, string path, params (string, string)[] form)
        {
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, address + path) { Content = new System.Net.Http.FormUrlEncodedContent(form.Select(f => new System.Collections.Generic.KeyValuePair<string, string>(f.Item1, f.Item2))) };
            request.Headers.Host = host;
            return http.Send(request).Content.ReadAsStringAsync().Result;
        }

        public static string Approve(string code, string user, string password, string action = "approve") =>
            Send("auth.zalmevel.example", "/o/device/", ("user_code", code), ("username", user), ("password", password), ("action", action));
    }

    /// <summary>The server replacement in a process of its own on a free port, as start.sh runs it: a restarted server.</summary>
    public sealed class ServerProcess : IDisposable
    {
        public readonly string Address;
        readonly System.Diagnostics.Process process;

        public ServerProcess(string state)
        {
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            Address = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Server.dll"));
            start.ArgumentList.Add("--urls=" + Address);
            start.Environment["ZALMEVEL_SERVER_STATE"] = state;
            process = System.Diagnostics.Process.Start(start);
            process.StandardOutput.ReadLine();
        }

        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }
}
