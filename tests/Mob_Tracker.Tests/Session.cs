/*
 * Gives each test one loaded plugin instance. The constructor writes a settings file into a fresh
 * temporary folder, points XDG_CONFIG_HOME there, installs a Windows Forms synchronization
 * context, routes Console output into a buffer and loads the plugin. Tests drive it with Login,
 * Spawn and Command, read the buffered output with Take, wait with Until, and read datagrams with
 * Sighting and Rare. Dispose unloads the plugin if it is still loaded, restores the console,
 * closes both sockets and deletes the folder. Test parallelization is off because every Session
 * binds the same two loopback ports.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Mob_Tracker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mob_Tracker.Tests
{
    /// <summary>
    /// One plugin loaded through the host stand-in, with its own settings folder under a temporary
    /// ApplicationData, its chat captured and the log server's two UDP ports received on loopback.
    /// </summary>
    sealed class Session : IDisposable
    {
        /// <summary>
        /// Me is the world object id given to the logged-in character.
        /// </summary>
        public const int Me = 1;
        const string BaseSettings = "<MobNames><Name>Wolf</Name></MobNames>"
            + "<ActiveMobGroups><GroupName>Undead</GroupName></ActiveMobGroups>"
            + "<NameGroup Name=\"Undead\"><Name>Skeleton</Name></NameGroup><NameGroup Name=\"Bandits\"><Name>Bandit</Name></NameGroup>"
            + "<LogServer><Name>127.0.0.1</Name><Port>21354</Port></LogServer><ShowArrows>True</ShowArrows><MobMaxTime>30</MobMaxTime>";

        /// <summary>
        /// The "N" format of a fresh Guid gives each session its own folder, so settings never
        /// carry over between tests.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mobtracker-" + Guid.NewGuid().ToString("N"));
        readonly string folder;
        readonly StringWriter chat = new StringWriter();
        /// <summary>
        /// The console writer is saved here and put back in Dispose.
        /// </summary>
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// Both sockets are bound when the Session is constructed, and a second live Session would
        /// fail to bind the same ports.
        /// </summary>
        readonly UdpClient sightings = Receiver(21354);
        readonly UdpClient rares = Receiver(21345);
        /// <summary>
        /// Dispose uses this flag to skip Unload when the test has already unloaded.
        /// </summary>
        bool loaded;

        public MobTracker Plugin { get; private set; }

        /// <summary>Settings elements given here come first, so they win over the base ones.</summary>
        public Session(string settings = "")
        {
            folder = Path.Combine(root, "Quillmoor Addons", "Mob Tracker");
            Directory.CreateDirectory(folder);
            // The caller's elements are placed before BaseSettings in the file.
            File.WriteAllText(Path.Combine(folder, "MobTrackerSettings.xml"), "<PluginSettings>" + settings + BaseSettings + "</PluginSettings>");
            // The settings land at root/Quillmoor Addons/Mob Tracker, and this process-wide
            // variable names the root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            // Work posted to this context runs only when the message loop is pumped, which Until
            // does through Application.DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Output is redirected before Load, so everything the plugin prints goes into the chat
            // buffer.
            Console.SetOut(chat);
            Load();
        }

        public string Settings { get { return File.ReadAllText(Path.Combine(folder, "MobTrackerSettings.xml")); } }
        /// <summary>
        /// Both properties reread the file on each access, and File.ReadAllText throws if the file
        /// does not exist.
        /// </summary>
        public string ErrorLog { get { return File.ReadAllText(Path.Combine(folder, "MobTrackerErrorLog.txt")); } }

        public void Load()
        {
            Plugin = PluginBase.Load<MobTracker>();
            loaded = true;
        }

        public void Unload()
        {
            Plugin.Unload();
            loaded = false;
        }

        public void Login(string server = "Thistledown")
        {
            // The character is placed at the origin and added to the WorldFilter before LogIn is
            // raised.
            WorldObject character = new WorldObject(Me, "Hero", ObjectClass.Player, 0, 0);
            Plugin.Core.WorldFilter.Add(character);
            Plugin.Core.CharacterFilter.LogIn(server, character);
        }

        public void Spawn(int id, string name, double northSouth = 0, double eastWest = 0, ObjectClass kind = ObjectClass.Monster)
        {
            Plugin.Core.WorldFilter.Add(new WorldObject(id, name, kind, northSouth, eastWest));
        }

        public bool Command(string text)
        {
            return Plugin.Core.RaiseCommandLineText(text);
        }

        public T Control<T>(string name) where T : ControlWrapper
        {
            // The cast throws if the control is not of type T.
            return (T)Plugin.Controls[name];
        }

        /// <summary>What the host showed since the last call.</summary>
        public string Take()
        {
            string shown = chat.ToString();
            // The buffer is cleared so the next Take returns only newer output.
            chat.GetStringBuilder().Clear();
            return shown;
        }

        /// <summary>Pumps the message loop until the condition holds or five seconds pass.</summary>
        public bool Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!done())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                // DoEvents lets posted work run, then the loop sleeps 20 ms before checking again.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public string Sighting() { return Next(sightings); }
        public string Rare() { return Next(rares); }

        static UdpClient Receiver(int port)
        {
            UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // After 3000 ms Receive throws instead of blocking, so a missing datagram fails the
            // test rather than hanging it.
            client.Client.ReceiveTimeout = 3000;
            return client;
        }

        static string Next(UdpClient client)
        {
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(client.Receive(ref from));
        }

        public void Dispose()
        {
            if (loaded)
            {
                Unload();
            }
            Console.SetOut(console);
            sightings.Close();
            rares.Close();
            // The recursive delete removes the settings file, the error log and the folders.
            Directory.Delete(root, true);
        }
    }
}
