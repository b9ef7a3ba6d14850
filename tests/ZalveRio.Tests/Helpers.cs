using System.IO;
using System.Reflection;

namespace ZalveRio.Tests;

internal static class Helpers
{
    /// <summary>A new temporary file holding the lines joined by \n.</summary>
    public static string WriteFile(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, string.Join("\n", lines));
        return path;
    }

    public static string[] Lines(string prefix, int count) =>
        Enumerable.Range(0, count).Select(i => prefix + i).ToArray();

    /// <summary>Every control below <paramref name="root"/>, depth first.</summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Raises one of a control's protected On... handlers, as Windows Forms does for input.</summary>
    public static void Raise(Control control, string handler, EventArgs args) =>
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, [args.GetType()], null)!
            .Invoke(control, [args]);
}
