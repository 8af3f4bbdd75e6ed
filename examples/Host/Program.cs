// The host's part of a BepInEx start, for the stand-in game (README.md, "The start"): it points BepInEx's
// paths at a folder, loads the Airport scene, creates the plug-in as BepInEx does and runs frames, reading
// typed lines from standard input as the keyboard, mouse and screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GarreLor;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace GarreLor.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(Path.GetTempPath(), "garrelor-host");
            Boot(folder, args.Contains("--tfa"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string output = Do(line);
                if (output.Length > 0) Console.Write(output);
            }
            return 0;
        }

        /// <summary>What BepInEx and the game do before the plug-in runs.</summary>
        public static SaveManagerPlugin Boot(string folder, bool tfa = false)
        {
            Directory.CreateDirectory(folder);
            Paths.SetStandInRoot(folder);
            StandInHost.PersistentDataPath = Path.Combine(folder, "persistent");
            Levels.Install();
            SceneManager.LoadScene("Airport");
            StandInHost.Step();
            if (tfa) Chainloader.LoadPlugin(typeof(TrueFinalAscent.TrueFinalAscentPlugin));
            var plugin = (SaveManagerPlugin)Chainloader.LoadPlugin(typeof(SaveManagerPlugin));
            Frames(10);
            return plugin;
        }

        public static void Frames(int count)
        {
            // A frame takes at least a millisecond, so that the plug-in's background file writes keep up.
            for (int i = 0; i < count; i++)
            {
                StandInHost.Step();
                Thread.Sleep(1);
            }
        }

        /// <summary>Carries out one typed line; returns what it prints.</summary>
        public static string Do(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "key":
                    StandInHost.PressKey(Enum.Parse<KeyCode>(arg, true));
                    break;
                case "click":
                case "rightclick":
                    // A label that no uGUI button carries goes to IMGUI: its button of that text answers in the next frame.
                    if (!StandInScreen.Click(arg, verb == "click" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right))
                        StandInHost.ClickGuiButton(arg);
                    break;
                case "type":
                    StandInHost.TypedText = arg;
                    break;
                case "scene":
                    SceneManager.LoadScene(arg);
                    break;
                case "player":
                    PhotonNetwork.StandInAddPlayer(arg);
                    break;
                case "tfa":
                    // What a player does through the TFA mod's own menu: tfa run SEED VARIANTS | tfa daily | tfa end |
                    // tfa apocalypse DIFFICULTY | tfa apocalypse off
                    string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    switch (words.FirstOrDefault())
                    {
                        case "run": TrueFinalAscent.TrueFinalAscentPlugin.StartRun(int.Parse(words[1]), words.Length > 2 ? words[2] : ""); break;
                        case "daily": TrueFinalAscent.TrueFinalAscentPlugin.StartDailyRun(); break;
                        case "end": TrueFinalAscent.TrueFinalAscentPlugin.EndRun(); break;
                        case "apocalypse" when words.Length > 1 && words[1] == "off": TrueFinalAscent.TrueFinalAscentPlugin.StopApocalypse(); break;
                        case "apocalypse": TrueFinalAscent.TrueFinalAscentPlugin.StartApocalypse(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                        default: return "unknown line: " + line + "\n";
                    }
                    break;
                case "frames":
                    Frames(int.Parse(arg));
                    return "";
                case "screen":
                    return StandInScreen.Describe() + string.Join("", StandInHost.GuiTexts.Select(s => s + "\n"));
                case "":
                    return "";
                default:
                    return "unknown line: " + line + "\n";
            }
            Frames(5);
            return "";
        }
    }
}
