// Stand-in for the game client's plugin framework, which can't run here. Written from the
// plugin's calls: it loads a plugin as the host does, and prints what the host would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WireUpControlEventsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewAttribute : Attribute
    {
        public ViewAttribute(string resource) { Resource = resource; }
        public string Resource { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ControlReferenceAttribute : Attribute
    {
        public ControlReferenceAttribute(string control) { Control = control; }
        public string Control { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ControlEventAttribute : Attribute
    {
        public ControlEventAttribute(string control, string eventName) { Control = control; EventName = eventName; }
        public string Control { get; private set; }
        public string EventName { get; private set; }
    }

    public abstract class PluginBase
    {
        public CoreManager Core { get; } = new CoreManager();
        public PluginHost Host { get; } = new PluginHost();
        /// <summary>The view's controls by name, in the view's order.</summary>
        public Dictionary<string, ControlWrapper> Controls { get; } = new Dictionary<string, ControlWrapper>();
        public event EventHandler GraphicsReset;

        protected abstract void Startup();
        protected abstract void Shutdown();

        /// <summary>
        /// Loads a plugin as the host does: builds its [View], fills each [ControlReference] field
        /// with the control of that name, subscribes each [ControlEvent] method, calls Startup and
        /// raises PluginInitComplete.
        /// </summary>
        public static T Load<T>() where T : PluginBase, new()
        {
            T plugin = new T();
            ViewAttribute view = typeof(T).GetCustomAttribute<ViewAttribute>();
            XmlDocument viewXml = new XmlDocument();
            using (Stream stream = typeof(T).Assembly.GetManifestResourceStream(view.Resource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("No view resource " + view.Resource);
                }
                viewXml.Load(stream);
            }
            foreach (XmlElement element in viewXml.SelectNodes("//control[@name]"))
            {
                plugin.Controls.Add(element.GetAttribute("name"), ControlWrapper.FromView(element));
            }
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in typeof(T).GetFields(members))
            {
                ControlReferenceAttribute reference = field.GetCustomAttribute<ControlReferenceAttribute>();
                if (reference != null)
                {
                    field.SetValue(plugin, plugin.Control(reference.Control));
                }
            }
            if (typeof(T).GetCustomAttribute<WireUpControlEventsAttribute>() != null)
            {
                foreach (MethodInfo method in typeof(T).GetMethods(members))
                {
                    ControlEventAttribute handler = method.GetCustomAttribute<ControlEventAttribute>();
                    if (handler != null)
                    {
                        ControlWrapper control = plugin.Control(handler.Control);
                        EventInfo controlEvent = control.GetType().GetEvent(handler.EventName);
                        if (controlEvent == null)
                        {
                            throw new InvalidOperationException(handler.Control + " has no event " + handler.EventName);
                        }
                        controlEvent.AddEventHandler(control, Delegate.CreateDelegate(controlEvent.EventHandlerType, plugin, method));
                    }
                }
            }
            plugin.Startup();
            plugin.Core.RaisePluginInitComplete();
            return plugin;
        }

        ControlWrapper Control(string name)
        {
            ControlWrapper control;
            if (!Controls.TryGetValue(name, out control))
            {
                throw new InvalidOperationException("The view has no control " + name);
            }
            return control;
        }

        /// <summary>The host unloads the plugin.</summary>
        public void Unload()
        {
            Shutdown();
        }

        public void RaiseGraphicsReset()
        {
            GraphicsReset?.Invoke(this, EventArgs.Empty);
        }
    }
}
