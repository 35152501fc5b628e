// Stands in for the game's executable (not the game): a console host. It points the loader
// stand-in at a root folder, puts the two plugin assemblies into its plugins folder and loads them,
// starts a world through the game stand-in, then steps frames and plays commands read from
// standard input, one a line, for keyboard, mouse and screen (README.md, "Start"). System.Console
// is spelled out: the game has a Console class of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    static class Program
    {
        const float Dt = 1f / 30f;
        const string PluginDll = "ValheimAnno.dll", CityDll = "ValheimAnno.City.dll";

        const string Usage =
            "usage: Host [--root DIR] [--world NAME | --new-world NAME] [--seed N] [--no-city]";

        const string Help =
            "commands: key K | hold K | release K | type TEXT | mouse X Y | click X Y | rclick X Y | " +
            "drag X1 Y1 X2 Y2 | scroll N | frames N | wait SECONDS | screen | log | quit  " +
            "(X Y: screen pixels from the top left, as 'screen' prints them; # starts a comment)";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static int Main(string[] args)
        {
            string root = Path.Combine(Environment.CurrentDirectory, "run"), world = "Host";
            int seed = 0;
            bool city = true;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                bool hasValue = i + 1 < args.Length;
                if (a == "--no-city") city = false;
                else if (a == "--root" && hasValue) root = args[++i];
                else if ((a == "--world" || a == "--new-world") && hasValue) world = args[++i];
                else if (a == "--seed" && hasValue && int.TryParse(args[i + 1], NumberStyles.Integer, Inv, out seed)) i++;
                else
                {
                    System.Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            root = Path.GetFullPath(root);
            Paths.SetRoot(root);
            UnityEngine.Application.persistentDataPath = Path.Combine(root, "persistent");
            System.Console.WriteLine("[Host] root " + root + ", screen " + Screen.width + "x" + Screen.height);

            PreparePlugins(city);
            Chainloader.LoadPlugins(Paths.PluginPath);
            Frames(3);   // the plugins' Start (Harmony patches) before the world

            // GameWorld.Start names the world through the new-world dialog (FejdStartup.OnNewWorldDone)
            System.Console.WriteLine("[Host] starting world '" + world + "'");
            GameWorld.Start(world, seed);
            Frames(3);   // Start of everything the world made

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                if (!Run(line)) break;
            }

            System.Console.WriteLine("[Host] quit");
            EngineLoop.Quit();   // OnApplicationQuit, then OnDisable/OnDestroy of every object
            return 0;
        }

        /// <summary>Copies the plugin assemblies from the host's folder into the plugins folder (the
        /// city builder and its blueprints folder only with city, else they are removed from there)
        /// and loads them from the host's folder first, so the loader reuses these assemblies and
        /// their types are the ones the host's other references see.</summary>
        static void PreparePlugins(bool city)
        {
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string dll in new[] { PluginDll, CityDll })
            {
                string target = Path.Combine(Paths.PluginPath, dll);
                if (dll == CityDll && !city)
                {
                    if (File.Exists(target)) File.Delete(target);
                    continue;
                }
                string source = Path.Combine(AppContext.BaseDirectory, dll);
                if (!File.Exists(target) || !File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                    File.Copy(source, target, true);
                Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(dll)));
            }
            // the city builder's shipped blueprints go beside it, in a "blueprints" folder
            string shipped = Path.Combine(AppContext.BaseDirectory, "blueprints"), bps = Path.Combine(Paths.PluginPath, "blueprints");
            if (!city || !Directory.Exists(shipped))
            {
                if (Directory.Exists(bps)) Directory.Delete(bps, true);
                return;
            }
            Directory.CreateDirectory(bps);
            foreach (string f in Directory.GetFiles(shipped))
                File.Copy(f, Path.Combine(bps, Path.GetFileName(f)), true);
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                try { EngineLoop.Step(Dt); }
                catch (Exception e) { System.Console.Error.WriteLine("[Host] frame failed: " + e); }
            }
        }

        /// <summary>Plays one command; false ends the run.</summary>
        static bool Run(string line)
        {
            int space = line.IndexOf(' ');
            string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] arg = rest.Length == 0 ? Array.Empty<string>() : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var kb = Keyboard.current;
            var ms = Mouse.current;
            Key key;
            float[] n;

            switch (cmd)
            {
                case "quit":
                    return false;
                case "help":
                    System.Console.WriteLine(Help);
                    break;
                case "key" when arg.Length == 1 && ParseKey(arg[0], out key):
                    kb.Press(key);
                    Frames(1);
                    kb.Release(key);
                    Frames(1);
                    break;
                case "hold" when arg.Length == 1 && ParseKey(arg[0], out key):
                    kb.Press(key);
                    Frames(1);
                    break;
                case "release" when arg.Length == 1 && ParseKey(arg[0], out key):
                    kb.Release(key);
                    Frames(1);
                    break;
                case "type" when rest.Length > 0:
                    kb.TypeText(rest.Replace("\\n", "\n"));
                    Frames(1);
                    break;
                case "mouse" when Numbers(arg, 2, out n):
                    MoveTo(n[0], n[1]);
                    Frames(1);
                    break;
                case "click" when Numbers(arg, 2, out n):
                    Click(0, n[0], n[1]);
                    break;
                case "rclick" when Numbers(arg, 2, out n):
                    Click(1, n[0], n[1]);
                    break;
                case "drag" when Numbers(arg, 4, out n):
                    MoveTo(n[0], n[1]);
                    Frames(1);
                    ms.SetButton(0, true);
                    Frames(1);
                    const int steps = 10;
                    for (int i = 1; i <= steps; i++)
                    {
                        MoveTo(n[0] + (n[2] - n[0]) * i / steps, n[1] + (n[3] - n[1]) * i / steps);
                        Frames(1);
                    }
                    ms.SetButton(0, false);
                    Frames(2);
                    break;
                case "scroll" when Numbers(arg, 1, out n):
                    ms.AddScroll(n[0] * 120f);   // notches, positive away from the user; 120 units each
                    Frames(1);
                    break;
                case "frames" when Numbers(arg, 1, out n) && n[0] >= 0:
                    Frames((int)n[0]);
                    break;
                case "wait" when Numbers(arg, 1, out n) && n[0] >= 0:
                    Frames((int)Math.Ceiling(n[0] / Dt - 1e-3));
                    break;
                case "screen":
                    System.Console.WriteLine("screen " + Screen.width + "x" + Screen.height + ", frame " + Time.frameCount +
                                      ", " + GUIRecorder.LastFrame.Count + " controls:");
                    System.Console.Write(GUIRecorder.Dump());
                    break;
                case "log":
                    foreach (string m in MessageHud.instance?.m_messages ?? new List<string>()) System.Console.WriteLine(m);
                    break;
                case "key": case "hold": case "release": case "type": case "mouse": case "click": case "rclick":
                case "drag": case "scroll": case "frames": case "wait":
                    System.Console.WriteLine("error: bad arguments for '" + cmd + "': " + line + " (help lists the commands)");
                    break;
                default:
                    System.Console.WriteLine("error: unknown command '" + cmd + "' (help lists the commands)");
                    break;
            }
            return true;
        }

        /// <summary>Moves the pointer to screen pixels counted from the top left (as GUIRecorder prints
        /// rects); the mouse device counts y up from the bottom.</summary>
        static void MoveTo(float x, float y) => Mouse.current.SetPosition(new Vector2(x, Screen.height - y));

        /// <summary>Move (one frame), press (one frame), release (one frame), then one more frame.</summary>
        static void Click(int button, float x, float y)
        {
            MoveTo(x, y);
            Frames(1);
            Mouse.current.SetButton(button, true);
            Frames(1);
            Mouse.current.SetButton(button, false);
            Frames(2);
        }

        /// <summary>A Key name, case-insensitive; a single digit means that digit key.</summary>
        static bool ParseKey(string s, out Key key)
        {
            if (s.Length == 1 && char.IsDigit(s[0])) s = "Digit" + s;
            string name = Enum.GetNames(typeof(Key)).FirstOrDefault(k => string.Equals(k, s, StringComparison.OrdinalIgnoreCase));
            key = name != null ? Enum.Parse<Key>(name) : Key.None;
            return key != Key.None;
        }

        static bool Numbers(string[] arg, int count, out float[] values)
        {
            values = new float[count];
            if (arg.Length != count) return false;
            for (int i = 0; i < count; i++)
                if (!float.TryParse(arg[i], NumberStyles.Float, Inv, out values[i])) return false;
            return true;
        }
    }
}
