// Stand-in for the game client: loads the plugin through stubs/Decal.Adapter as the host does,
// runs the Windows Forms message loop and turns each typed line into a host event on that loop.
// What the host would show is printed by the stand-in; this runner only says "(not understood)"
// and "(not eaten: the game gets it)". End of input or "quit" unloads the plugin.
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Mob_Tracker;

namespace DecalHost
{
    static class Program
    {
        /// <summary>The logged-in character's world object id.</summary>
        const int CharacterId = 1;
        static MobTracker Plugin;

        [STAThread]
        static void Main()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext loop = SynchronizationContext.Current;
            Plugin = PluginBase.Load<MobTracker>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    string typed = line;
                    loop.Send(state => Run(typed), null);
                }
                loop.Send(state => { Plugin.Unload(); Application.ExitThread(); }, null);
            });
            reader.IsBackground = true;
            reader.Start();
            Application.Run();
        }

        static void Run(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            CoreManager core = Plugin.Core;
            try
            {
                if (line.StartsWith("/"))
                {
                    if (!core.RaiseCommandLineText(line))
                    {
                        Console.WriteLine("(not eaten: the game gets it)");
                    }
                    return;
                }
                switch (w.Length > 0 ? w[0] : "")
                {
                    case "login":
                        WorldObject character = new WorldObject(CharacterId, Rest(w, 2), ObjectClass.Player, 0, 0);
                        core.WorldFilter.Add(character);
                        core.CharacterFilter.LogIn(w[1], character);
                        break;
                    case "logoff": core.CharacterFilter.LogOff(); break;
                    case "me":
                        core.WorldFilter[CharacterId].MoveTo(Number(w[1]), Number(w[2]));
                        if (w.Length > 3)
                        {
                            Plugin.Host.Actions.Landcell = int.Parse(w[3], NumberStyles.HexNumber);
                        }
                        break;
                    case "spawn":
                        ObjectClass kind = (ObjectClass)Enum.Parse(typeof(ObjectClass), w[2], true);
                        core.WorldFilter.Add(new WorldObject(int.Parse(w[1]), Rest(w, 5), kind, Number(w[3]), Number(w[4])));
                        break;
                    case "kill": core.RaiseItemDestroyed(int.Parse(w[1])); break;
                    case "select": core.RaiseItemSelected(int.Parse(w[1])); break;
                    case "hotkey":
                        if (!core.HotkeySystem.Press(Rest(w, 1)))
                        {
                            Console.WriteLine("(not understood)");
                        }
                        break;
                    case "chat": core.RaiseChatBoxMessage(Rest(w, 2), int.Parse(w[1])); break;
                    case "click": ((ButtonWrapper)Plugin.Controls[w[1]]).RaiseClick(); break;
                    case "type": ((TextBoxWrapper)Plugin.Controls[w[1]]).Text = Rest(w, 2); break;
                    case "choose": ((ChoiceWrapper)Plugin.Controls[w[1]]).Choose(int.Parse(w[2])); break;
                    case "check": ((CheckBoxWrapper)Plugin.Controls[w[1]]).Click(); break;
                    case "pick": ((ListWrapper)Plugin.Controls[w[1]]).Click(int.Parse(w[2]), int.Parse(w[3])); break;
                    case "view":
                        foreach (var control in Plugin.Controls)
                        {
                            Console.WriteLine(control.Key + " " + control.Value);
                        }
                        break;
                    case "reset": Plugin.RaiseGraphicsReset(); break;
                    default: Console.WriteLine("(not understood)"); break;
                }
            }
            catch (SystemException)
            {
                Console.WriteLine("(not understood)");
            }
        }

        static string Rest(string[] words, int from)
        {
            return string.Join(" ", words, from, words.Length - from);
        }

        static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
