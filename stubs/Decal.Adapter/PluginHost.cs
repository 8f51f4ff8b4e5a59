// Stand-in for the game client's plugin framework: the host's actions and rendering. Nothing is
// drawn in a game; each call prints what the player would see.
using System;
using System.Drawing;

namespace Decal.Adapter.Wrappers
{
    public class PluginHost
    {
        public HostActions Actions { get; } = new HostActions();
        public RenderService Render { get; } = new RenderService();
    }

    public class HostActions
    {
        /// <summary>The player's landblock and cell, set by the game as the player moves.</summary>
        public int Landcell { get; set; }

        public void AddChatText(string text, int color)
        {
            Console.WriteLine("[chat " + color + "] " + text);
        }

        public void SelectItem(int id)
        {
            Console.WriteLine("[select] " + id);
        }
    }

    public class RenderService
    {
        public Hud CreateHud(Rectangle region)
        {
            Console.WriteLine("[hud] created at " + region.X + "," + region.Y + " size " + region.Width + "x" + region.Height);
            return new Hud();
        }
    }

    public class Hud : IDisposable
    {
        bool enabled;

        public int Alpha { get; set; }
        /// <summary>True once the HUD is gone and has to be created again.</summary>
        public bool Lost { get; private set; }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                Console.WriteLine(value ? "[hud] shown, alpha " + Alpha : "[hud] hidden");
            }
        }

        public void BeginRender()
        {
        }

        public void EndRender()
        {
        }

        /// <summary>The stand-in draws the same way whatever the third argument says.</summary>
        public void DrawImage(Image image, Rectangle region, int option = 0)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            Console.WriteLine("[hud] drew a " + image.Width + "x" + image.Height + " image");
        }

        public void Dispose()
        {
            Lost = true;
            Console.WriteLine("[hud] disposed");
        }
    }

    public class D3DService
    {
        /// <summary>An arrow over the player's head that points at the object.</summary>
        public D3DObj PointToObject(int id, int color)
        {
            Console.WriteLine("[arrow] to " + id + " colour " + color.ToString("X8"));
            return new D3DObj(id);
        }
    }

    public class D3DObj
    {
        readonly int target;
        bool visible = true;

        internal D3DObj(int target) { this.target = target; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                Console.WriteLine("[arrow] to " + target + (value ? " shown" : " hidden"));
            }
        }
    }

    // The event arguments of the plugin's handlers that nothing raises here.
    public class ChangeObjectEventArgs : EventArgs { }
    public class SpellCastEventArgs : EventArgs { }
    public class ChangeEnchantmentsEventArgs : EventArgs { }
    public class ChangeFellowshipEventArgs : EventArgs { }
    public class ChangePlayerEventArgs : EventArgs { }
    public class ChangePortalModeEventArgs : EventArgs { }
    public class SettingsEventArgs : EventArgs { }
    public class ChangeShortcutEventArgs : EventArgs { }
    public class ChangeSpellbarEventArgs : EventArgs { }
    public class ChangeVitalEventArgs : EventArgs { }
    public class ChangeExperienceEventArgs : EventArgs { }
    public class DeathEventArgs : EventArgs { }
    public class SpellbookEventArgs : EventArgs { }
    public class StatusMessageEventArgs : EventArgs { }
}
