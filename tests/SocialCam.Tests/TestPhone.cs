using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace SocialCam.Tests
{
    /// <summary>
    /// The phone (stubs/PhoneHost) booted in this process on a new folder. Each phone loads the app's assemblies
    /// anew, as its own process would, so the main looper, Forms and the view model of one test are not another's.
    /// </summary>
    sealed class TestPhone : AssemblyLoadContext, IDisposable
    {
        readonly object host;
        readonly MethodInfo run;

        /// <summary>
        /// Boots the phone once prepare has filled its folder.
        /// </summary>
        public TestPhone(Action<string> prepare = null) : base("phone")
        {
            TestServer.WaitReady();
            Folder = Directory.CreateTempSubdirectory("phone").FullName;
            prepare?.Invoke(Folder);
            var type = LoadFromAssemblyName(new AssemblyName("PhoneHost")).GetType("PhoneHost.Host");
            host = type.GetMethod("Boot").Invoke(null, new object[] { Folder });
            run = type.GetMethod("Run");
        }

        public string Folder { get; }

        /// <summary>
        /// The app's settings as stored now.
        /// </summary>
        public string Prefs => File.ReadAllText(PrefsFile(Folder));

        static string PrefsFile(string folder) => Path.Combine(folder, "shared_prefs", "SocialCam.xml");

        /// <summary>
        /// Prepares a phone whose owner "+1 phone" is stored, as a login leaves it.
        /// </summary>
        public static Action<string> Owner(string firstName, string phone) => folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "shared_prefs"));
            File.WriteAllText(PrefsFile(folder), "<map><string name=\"OwnerInfo\">{\"FirstName\":\""
                + firstName + "\",\"CountryCode\":\"+1\",\"Phone\":\"" + phone + "\"}</string></map>");
        };

        /// <summary>
        /// Prepares a phone whose stored settings (an owner's) also hold the setting.
        /// </summary>
        public static Action<string> Pref(string name, string value) => folder => File.WriteAllText(PrefsFile(folder),
            File.ReadAllText(PrefsFile(folder)).Replace("</map>", "<string name=\"" + name + "\">" + value + "</string></map>"));

        /// <summary>
        /// The app's view model (MainViewModel.Instance), for what the screen does not show.
        /// </summary>
        public dynamic Model =>
            LoadFromAssemblyName(new AssemblyName("SocialCam")).GetType("SocialCam.ViewModels.MainViewModel").GetProperty("Instance").GetValue(null);

        /// <summary>
        /// Runs a phone command; returns what the phone shows then.
        /// </summary>
        public string Run(string command) => (string)run.Invoke(host, new object[] { command });

        /// <summary>
        /// Runs a command, then lets the phone run until its screen (with what happened since) shows the text, for at
        /// most the given time; returns all it showed.
        /// </summary>
        public string RunUntil(string command, string text, int ms = 10000) => RunUntil(command, screen => screen.Contains(text), ms);

        /// <summary>
        /// Runs a command, then lets the phone run until what it showed is done, for at most the given time; returns
        /// all it showed.
        /// </summary>
        public string RunUntil(string command, Func<string, bool> done, int ms = 10000)
        {
            var screen = Run(command);
            for (var waited = 0; !done(screen) && waited < ms; waited += 100)
                screen += Run("wait 100");
            return screen;
        }

        protected override Assembly Load(AssemblyName name)
        {
            var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        public void Dispose()
        {
            Run("quit");
        }
    }
}
