using System;
using System.IO;
using System.Linq;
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

        public Hub(string data = null)
        {
            Data = data ?? Directory.CreateTempSubdirectory("hub-test").FullName;
            Environment.SetEnvironmentVariable("ZALMEVEL_DATA", Data);
            Environment.SetEnvironmentVariable("ZALMEVEL_CREDENTIALS", Path.Combine(Data, "credentials"));
            Driver.Boot();
            Driver.Wait(0.5);
        }

        public string Run(string command) => Driver.Execute(command);
        public string Tree() => Driver.Tree();
        public GameObject Find(string name) => Driver.Find(name);
        public T Component<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
        public void Click(string name) => Xunit.Assert.Equal("", Run("click " + name));
        public bool WaitFor(Func<bool> condition, double seconds = 20) => Driver.WaitFor(condition, seconds);
        public bool WaitForText(string text, double seconds = 20) => WaitFor(() => Tree().Contains(text), seconds);
        public string Preferences => File.ReadAllText(Path.Combine(Data, "hub-preferences.json"));

        public void Dispose() => Driver.Shutdown();
    }
}
