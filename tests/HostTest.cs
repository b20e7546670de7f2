/*
 * Each test gets a new temporary config folder and a host started on it. Console output is
 * redirected into `log` first, so the plug-in's startup messages can be read back. `Dispose` stops
 * the host, puts back a real standard output and deletes the folder. The helpers find a drawn
 * control by kind and text, then send the host a command aimed at a point just inside that
 * control.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in through the host program in a config folder of its own.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string folder = Directory.CreateTempSubdirectory("hoverloot").FullName;
    protected readonly StringWriter log = new StringWriter();
    protected Host host;

    protected HostTest()
    {
        // Redirection must come before `Host.Start`, or startup lines such as the hook message
        // checked in the plug-in tests would not be in `log`.
        System.Console.SetOut(log);
        host = Host.Start(folder);
    }

    public void Dispose()
    {
        host.Dispose();
        // A new auto-flushing writer over standard output replaces `log` as the console target, so
        // later tests do not write into this instance's writer.
        System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        Directory.Delete(folder, true);
    }

    protected void Run(params string[] lines) { foreach (string line in lines) host.Run(line); }
    protected string Config => File.ReadAllText(Path.Combine(folder, "local.hoverloot.cfg"));
    /// <summary>
    /// Returns null when nothing drawn matches, in which case `Act` fails on `.rect`.
    /// </summary>
    protected static GUI.Control Find(string kind, string text) => GUI.drawn.FirstOrDefault(c => c.kind == kind && c.text.Contains(text));
    protected void Act(string verb, string kind, string text, string rest = "")
    {
        Rect r = Find(kind, text).rect;
        // Offsetting by one pixel from the rect's top-left corner lands inside the control;
        // invariant culture keeps a dot as the decimal separator in the command.
        host.Run(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", verb, r.x + 1, r.y + 1, rest));
        // Controls drawn before the one acted on show the change in the next frame.
        host.Run("frames 1");
    }
    /// <summary>
    /// Toggle text carries a check prefix such as "[ ] ", so toggles are matched by suffix and
    /// everything else is treated as a button.
    /// </summary>
    protected void Click(string text) => Act("click", GUI.drawn.Any(c => c.kind == "Toggle" && c.text.EndsWith(text)) ? "Toggle" : "Button", text);
    /// <summary>
    /// Gives the first halo command's colour as hex, or null when the drop has no halo.
    /// </summary>
    protected string Rgb(int drop) => host.Halo(drop).Select(c => Host.Rgb(c.color)).FirstOrDefault();
}
