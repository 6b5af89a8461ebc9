// Stand-in for vvvv's plug-in interfaces (VVVV.PluginInterfaces and VVVV.Core): vvvv, the host
// program, can't be had here. It holds the types the plug-in names, with the members it calls,
// and what the host's part (example/) needs to fill the pins and list the enums.
using System;
using System.Collections.Generic;

namespace VVVV.PluginInterfaces.V1
{
    public interface IPluginBase
    {
    }
}

namespace VVVV.PluginInterfaces.V2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Help { get; set; }
        public string Author { get; set; }
        public string Tags { get; set; }
        public bool AutoEvaluate { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StartableAttribute : Attribute
    {
    }

    public enum PinVisibility
    {
        True,
        Hidden,
        OnlyInspector
    }

    // What the Input, Output and Config attributes share: the pin's name and settings.
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PinAttribute : Attribute
    {
        protected PinAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double DefaultValue { get; set; }
        public bool IsSingle { get; set; }
        public bool IsBang { get; set; }
        public bool IsToggle { get; set; }
        public PinVisibility Visibility { get; set; }
        public string EnumName { get; set; }
        public string DefaultEnumEntry { get; set; }
    }

    public class InputAttribute : PinAttribute
    {
        public InputAttribute(string name) : base(name) { }
    }

    public class OutputAttribute : PinAttribute
    {
        public OutputAttribute(string name) : base(name) { }
    }

    public class ConfigAttribute : PinAttribute
    {
        public ConfigAttribute(string name) : base(name) { }
    }

    public interface ISpread<T>
    {
        int SliceCount { get; set; }
        T this[int index] { get; set; }
    }

    public interface IDiffSpread<T> : ISpread<T>
    {
        bool IsChanged { get; }
    }

    // The host's spread: it sets IsChanged in each frame whose input changed the pin.
    public class Spread<T> : IDiffSpread<T>
    {
        private T[] slices = new T[0];

        public bool IsChanged { get; set; }

        public int SliceCount
        {
            get { return slices.Length; }
            set { Array.Resize(ref slices, value); }
        }

        /// <summary>
        /// Past the slice count, the index throws in this stub, unlike vvvv, whose spreads wrap it
        /// around the slice count.
        /// </summary>
        public T this[int index]
        {
            get { return slices[index]; }
            set { slices[index] = value; }
        }
    }

    public class EnumEntry
    {
        public EnumEntry(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    // Keeps each enum's entries, so that the host can list and pick them.
    public static class EnumManager
    {
        private static readonly Dictionary<string, string[]> enums = new Dictionary<string, string[]>();

        /// <summary>
        /// The default entry is ignored here. vvvv keeps it as the enum's default.
        /// </summary>
        public static void UpdateEnum(string enumName, string defaultEntry, string[] entries)
        {
            enums[enumName] = entries;
        }

        public static string[] GetEntries(string enumName)
        {
            string[] entries;
            return enums.TryGetValue(enumName, out entries) ? entries : new string[0];
        }
    }

    public interface IPluginEvaluate
    {
        void Evaluate(int SpreadMax);
    }

    public interface IStartable
    {
        void Start();
        void Shutdown();
    }
}

namespace VVVV.Core.Logging
{
    public enum LogType
    {
        Debug
    }

    public interface ILogger
    {
        void Log(LogType logType, string message, params object[] args);
    }

    // Writes each message to the console as "Debug: message".
    public class DefaultLogger : ILogger
    {
        public void Log(LogType logType, string message, params object[] args)
        {
            Console.WriteLine("{0}: {1}", logType, string.Format(message, args));
        }
    }
}
