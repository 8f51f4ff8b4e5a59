// Stand-in for the game client's plugin framework: the game's events and filters. Each Raise or
// similar method is what the game does; the tests and stubs/DecalHost call them.
using System;
using System.Collections.Generic;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    public class CoreManager
    {
        public WorldFilter WorldFilter { get; } = new WorldFilter();
        public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
        public HotkeySystem HotkeySystem { get; } = new HotkeySystem();
        public D3DService D3DService { get; } = new D3DService();

        public event EventHandler<ItemDestroyedEventArgs> ItemDestroyed;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;
        public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;
        public event EventHandler<EventArgs> PluginInitComplete;

        /// <summary>The object dies or otherwise leaves the world.</summary>
        public void RaiseItemDestroyed(int id)
        {
            ItemDestroyed?.Invoke(this, new ItemDestroyedEventArgs(id));
            WorldFilter.Remove(id);
        }

        /// <summary>The player selects the object in game.</summary>
        public void RaiseItemSelected(int id)
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(id));
        }

        /// <summary>A line arrives in the chat box.</summary>
        public void RaiseChatBoxMessage(string text, int color)
        {
            ChatBoxMessage?.Invoke(this, new ChatTextInterceptEventArgs(text, color));
        }

        /// <summary>The player types a line into the chat bar; true when a plugin ate it.</summary>
        public bool RaiseCommandLineText(string text)
        {
            ChatParserInterceptEventArgs args = new ChatParserInterceptEventArgs(text);
            CommandLineText?.Invoke(this, args);
            return args.Eat;
        }

        public void RaisePluginInitComplete()
        {
            PluginInitComplete?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ItemDestroyedEventArgs : EventArgs
    {
        public ItemDestroyedEventArgs(int itemGuid) { ItemGuid = itemGuid; }
        public int ItemGuid { get; private set; }
    }

    public class ItemSelectedEventArgs : EventArgs
    {
        public ItemSelectedEventArgs(int itemGuid) { ItemGuid = itemGuid; }
        public int ItemGuid { get; private set; }
    }

    public class ChatTextInterceptEventArgs : EventArgs
    {
        public ChatTextInterceptEventArgs(string text, int color) { Text = text; Color = color; }
        public string Text { get; private set; }
        public int Color { get; private set; }
    }

    public class ChatParserInterceptEventArgs : EventArgs
    {
        public ChatParserInterceptEventArgs(string text) { Text = text; }
        public string Text { get; private set; }
        public bool Eat { get; set; }
    }

    public class CheckBoxChangeEventArgs : EventArgs
    {
    }

    public class IndexChangeEventArgs : EventArgs
    {
        public IndexChangeEventArgs(int index) { Index = index; }
        public int Index { get; private set; }
    }

    public class ListSelectEventArgs : EventArgs
    {
        public ListSelectEventArgs(int row, int column) { Row = row; Column = column; }
        public int Row { get; private set; }
        public int Column { get; private set; }
    }
}

namespace Decal.Adapter.Wrappers
{
    public enum ObjectClass
    {
        Unknown,
        Monster,
        Player,
        Npc
    }

    public class CoordsObject
    {
        public CoordsObject(double northSouth, double eastWest) { NorthSouth = northSouth; EastWest = eastWest; }
        /// <summary>Map coordinates: north and east positive, south and west negative.</summary>
        public double NorthSouth { get; private set; }
        public double EastWest { get; private set; }
    }

    public class WorldObject
    {
        CoordsObject coords;

        public WorldObject(int id, string name, ObjectClass objectClass, double northSouth, double eastWest)
        {
            Id = id;
            Name = name;
            ObjectClass = objectClass;
            MoveTo(northSouth, eastWest);
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public ObjectClass ObjectClass { get; private set; }

        public CoordsObject Coordinates() { return coords; }

        public void MoveTo(double northSouth, double eastWest)
        {
            coords = new CoordsObject(northSouth, eastWest);
        }
    }

    public class CreateObjectEventArgs : EventArgs
    {
        public CreateObjectEventArgs(WorldObject created) { New = created; }
        public WorldObject New { get; private set; }
    }

    public class WorldFilter
    {
        readonly Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();
        public event EventHandler<CreateObjectEventArgs> CreateObject;

        public WorldObject this[int id] { get { return objects[id]; } }

        /// <summary>An object comes into view.</summary>
        public void Add(WorldObject created)
        {
            objects[created.Id] = created;
            CreateObject?.Invoke(this, new CreateObjectEventArgs(created));
        }

        internal void Remove(int id)
        {
            objects.Remove(id);
        }

        /// <summary>
        /// The straight line between the two objects, in map coordinate units. The stand-in
        /// measures it the same way whatever the third argument says.
        /// </summary>
        public double Distance(int id1, int id2, bool option = true)
        {
            CoordsObject a = objects[id1].Coordinates();
            CoordsObject b = objects[id2].Coordinates();
            double ns = a.NorthSouth - b.NorthSouth;
            double ew = a.EastWest - b.EastWest;
            return Math.Sqrt(ns * ns + ew * ew);
        }
    }

    public class LoginEventArgs : EventArgs
    {
    }

    public class LogoffEventArgs : EventArgs
    {
    }

    public class CharacterFilter
    {
        public event EventHandler<LoginEventArgs> Login;
        public event EventHandler LoginComplete;
        public event EventHandler<LogoffEventArgs> Logoff;

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Server { get; private set; }
        /// <summary>The characters logged in through this filter.</summary>
        public int ServerPopulation { get; private set; }

        /// <summary>The character enters the world on that server: Login, then LoginComplete.</summary>
        public void LogIn(string server, WorldObject character)
        {
            Server = server;
            Id = character.Id;
            Name = character.Name;
            ServerPopulation++;
            Login?.Invoke(this, new LoginEventArgs());
            LoginComplete?.Invoke(this, EventArgs.Empty);
        }

        public void LogOff()
        {
            Logoff?.Invoke(this, new LogoffEventArgs());
            ServerPopulation--;
        }
    }

    public class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(string title) { Title = title; }
        public string Title { get; private set; }
    }

    public class HotkeySystem
    {
        readonly List<string> titles = new List<string>();
        public event EventHandler<HotkeyEventArgs> Hotkey;

        public void AddHotkey(string plugin, string title, string description)
        {
            titles.Add(title);
        }

        public bool Exists(string title)
        {
            return titles.Contains(title);
        }

        /// <summary>The player presses a hotkey; false when none has that title.</summary>
        public bool Press(string title)
        {
            if (!Exists(title))
            {
                return false;
            }
            Hotkey?.Invoke(this, new HotkeyEventArgs(title));
            return true;
        }
    }
}
