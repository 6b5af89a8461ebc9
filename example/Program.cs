// Plays vvvv's part for the RayComposer plug-in: starts its startables, creates the node, then reads
// standard input, one line a frame ("Pin Name=v1,v2;Other Pin=v"), sets those pins, evaluates the node
// and prints its outputs. At the end of input it disposes the node and shuts the startables down.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Reflection;
using VVVV.Core.Logging;
using VVVV.Nodes;
using VVVV.PluginInterfaces.V2;

// Every type marked [Startable] in the plug-in's assembly is created through its public
// parameterless constructor. Startables start before the node exists and shut down only after it
// is disposed.
var startables = typeof(RayComposerNode).Assembly.GetTypes()
    .Where(type => type.GetCustomAttribute<StartableAttribute>() != null)
    .Select(type => (IStartable)Activator.CreateInstance(type)).ToList();
startables.ForEach(startable => startable.Start());

var node = new RayComposerNode();
var container = new CompositionContainer();
container.ComposeExportedValue<ILogger>(new DefaultLogger());
// Fills the node's MEF imports, here the logger, before the first Evaluate.
container.SatisfyImportsOnce(node);

var pins = typeof(RayComposerNode).GetFields()
    .Select(field => (Field: field, Pin: field.GetCustomAttribute<PinAttribute>()))
    .Where(pin => pin.Pin != null).ToList();
// Enum entries are listed once, before any frame, from what has been registered by this point.
foreach (var (_, pin) in pins.Where(pin => pin.Pin.EnumName != null))
{
    Console.WriteLine($"{pin.Name}: {string.Join(", ", EnumManager.GetEntries(pin.EnumName))}");
}

// Every pin gets a spread: inputs and configs one slice of their default, outputs none.
var spreads = pins.ToDictionary(pin => pin.Pin.Name, pin =>
{
    // The spread's element type comes from the field's single generic argument, so ISpread<double>
    // gets a Spread<double>.
    dynamic spread = Activator.CreateInstance(typeof(Spread<>).MakeGenericType(pin.Field.FieldType.GetGenericArguments()));
    if (!(pin.Pin is OutputAttribute))
    {
        // The default is formatted with the invariant culture so that Set parses it back. Enum
        // pins take their default entry's name instead.
        Set(spread, pin.Pin, pin.Pin.DefaultEnumEntry ?? pin.Pin.DefaultValue.ToString(CultureInfo.InvariantCulture));
    }
    // Every pin counts as changed in the first frame, so the node picks up all defaults.
    spread.IsChanged = true;
    pin.Field.SetValue(node, spread);
    return spread;
});

string line;
while ((line = Console.ReadLine()) != null)
{
    // An empty line has no settings but still evaluates one frame.
    var settings = line.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(setting => setting.Split('=', 2)).ToList();
    // A setting without '=' or with an unknown name skips the whole line, and no frame is
    // evaluated for it.
    var unknown = settings.FirstOrDefault(setting => setting.Length < 2 || !spreads.ContainsKey(setting[0]));
    if (unknown != null)
    {
        Console.WriteLine($"No pin named '{unknown[0]}': line skipped.");
        continue;
    }
    foreach (var setting in settings)
    {
        // "Name=" with nothing after it leaves the pin with zero slices.
        Set(spreads[setting[0]], pins.First(pin => pin.Pin.Name == setting[0]).Pin, setting[1]);
        spreads[setting[0]].IsChanged = true;
    }

    node.Evaluate(1);

    var outputs = pins.Where(pin => pin.Pin is OutputAttribute && spreads[pin.Pin.Name].SliceCount > 0)
        .Select(pin => $"{pin.Pin.Name}={Format(spreads[pin.Pin.Name])}");
    Console.WriteLine(string.Join(";", outputs));
    // Flags are cleared only after the outputs are printed. Bang pins go back to one slice of 0,
    // so a bang lasts a single frame.
    foreach (var pin in pins)
    {
        spreads[pin.Pin.Name].IsChanged = false;
        if (pin.Pin.IsBang)
        {
            Set(spreads[pin.Pin.Name], pin.Pin, "0");
        }
    }
}

node.Dispose();
startables.ForEach(startable => startable.Shutdown());

// Sets a spread's slices from "v1,v2,...": numbers, booleans as 0/1, enum entries by name.
static void Set(dynamic spread, PinAttribute pin, string values)
{
    var slices = values.Split(',', StringSplitOptions.RemoveEmptyEntries);
    spread.SliceCount = slices.Length;
    for (int ii = 0; ii < slices.Length; ii++)
    {
        string slice = slices[ii].Trim();
        // Only "1" is true. Enum names are not checked against the enum's entries.
        spread[ii] = pin.EnumName != null ? new EnumEntry(slice)
            : spread is ISpread<bool> ? slice == "1"
            : spread is ISpread<int> ? int.Parse(slice, CultureInfo.InvariantCulture)
            : (dynamic)double.Parse(slice, CultureInfo.InvariantCulture);
    }
}

static string Format(dynamic spread)
{
    var slices = Enumerable.Range(0, (int)spread.SliceCount).Select(ii => (object)spread[ii]);
    return string.Join(",", slices.Select(slice => slice is bool on ? (on ? "1" : "0") : Convert.ToString(slice, CultureInfo.InvariantCulture)));
}
