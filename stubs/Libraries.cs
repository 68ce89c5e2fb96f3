// Stand-ins for the libraries the plug-in calls that no registry serves: PluginConfigurator (PluginConfig.API),
// GOOPYlib (UltrakillModLib.DebugLog, which writes to the console) and Steamworks (Friend).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        internal static readonly List<PluginConfigurator> all = new();
        public string displayName { get; private set; }
        public ConfigPanel rootPanel { get; private set; }
        public Sprite image;

        public static PluginConfigurator Create(string displayName, string guid)
        {
            var config = new PluginConfigurator { displayName = displayName };
            config.rootPanel = new ConfigPanel(null, displayName, guid);
            all.Add(config);
            return config;
        }
    }

    public class ConfigField
    {
        public string displayName { get; }
        internal readonly string guid;
        // a field is known by its guid: a panel takes no second field with the same one
        public ConfigField(ConfigPanel parentPanel, string displayName, string guid)
        {
            this.displayName = displayName;
            this.guid = guid;
            if (parentPanel != null && parentPanel.fields.Exists(f => f.guid == guid))
                throw new ArgumentException("Duplicate field guid: " + guid);
            parentPanel?.fields.Add(this);
        }
    }

    public class ConfigPanel : ConfigField
    {
        public enum PanelFieldType { Standard, BigButton }
        public delegate void OpenPanelEventDelegate(bool openedExternally);
        public event OpenPanelEventDelegate onPannelOpenEvent;
        internal readonly List<ConfigField> fields = new();

        public ConfigPanel(ConfigPanel parentPanel, string displayName, string guid, PanelFieldType fieldType = PanelFieldType.Standard)
            : base(parentPanel, displayName, guid) { }

        public void OpenPanel() => onPannelOpenEvent?.Invoke(false);
        /// <summary>
        /// ClosePanel does nothing in this stub, and OpenPanel only raises onPannelOpenEvent with
        /// false. In PluginConfigurator they close and open the panel in the config menu.
        /// </summary>
        public void ClosePanel() { }
    }
}

namespace PluginConfig.API.Fields
{
    public class BoolField : ConfigField
    {
        public bool value;
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue) : base(parentPanel, displayName, guid)
            => value = defaultValue;
    }
}

namespace UltrakillModLib
{
    public class DebugLog
    {
        readonly string name;
        readonly ConsoleColor color;
        readonly bool showDebug;

        public DebugLog(string name, ConsoleColor color, bool showDebug)
        {
            this.name = name;
            this.color = color;
            this.showDebug = showDebug;
        }

        public void WriteLine(string message, ConsoleColor messageColor) => Console.WriteLine($"[{name}] {message}");
        public void Log(string message) => WriteLine(message, color);
        public void LogDebug(string message)
        {
            if (showDebug) WriteLine(message, ConsoleColor.Gray);
        }
        public void Warn(string message) => WriteLine("WARNING: " + message, ConsoleColor.Yellow);
        public void Error(string message) => WriteLine("ERROR: " + message, ConsoleColor.Red);
    }
}

namespace Steamworks
{
    public struct Friend
    {
        /// <summary>
        /// Facepunch.Steamworks gives Friend its Id as a SteamId along with other members; this
        /// stub has a bare ulong only.
        /// </summary>
        public ulong Id;
    }
}
