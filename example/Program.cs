/*
 * Drives both plugins from a script of text commands. Main gathers any --mod assemblies and an
 * optional input file, then boots the game through GameHost with both plugin assemblies plus those
 * mods. After that it reads one command per line. Run splits each line at its first space into a
 * command and its argument, then maps it onto Engine and GameHost calls; most commands then step
 * the engine one or more frames of 1/60 s. The screen, click and Picture commands all read the
 * shared list of drawn items in Engine.Drawn. Status prints the local player's state so a script's
 * outcome can be checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: boots the stand-in game with both plugins through the stand-in Chainloader, then
    /// runs one command a line from standard input or from the file named as the argument.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // "--mod NAME" also loads the stand-in of another mod (stubs/Mods: EpicMMOSystem, PathOfValheiman, ArtisanMastery).
            List<Assembly> mods = new List<Assembly>();
            TextReader input = System.Console.In;
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing --mod with no name fails the bounds test and lands in the else
                // branch, so it is opened as the input file. Any other argument also replaces the
                // input, so only the last file named counts.
                if (args[i] == "--mod" && i + 1 < args.Length)
                {
                    // Assembly.Load takes an assembly name, not a file path, so each mod must be
                    // loadable by name.
                    mods.Add(Assembly.Load(args[++i]));
                }
                else
                {
                    input = new StreamReader(args[i]);
                }
            }
            Boot(mods.ToArray());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped, so a script can carry its own
                // notes.
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                System.Console.WriteLine("> " + line);
                // An exception from one command (a bad number, an unknown key name, a missing
                // argument) is printed, and the script goes on with the next line.
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("error: " + e.Message);
                }
            }
            // Always 0, even when commands failed; failures show only as printed error lines.
            return 0;
        }

        /// <summary>Starts the game on the start screen with Jotunn's stand-in, both plugins and the given mods loaded.</summary>
        public static void Boot(params Assembly[] mods)
        {
            GameHost.Boot(new[] { typeof(OriginalRaces.Plugin).Assembly, typeof(RentaZa.Plugin).Assembly }.Concat(mods).ToArray());
        }

        public static void Run(string line)
        {
            // Only the first space separates: "console spawn Boar 3" gives cmd "console" and rest
            // "spawn Boar 3".
            int space = line.IndexOf(' ');
            string cmd = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (cmd)
            {
                case "frames":
                    Frames(int.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "wait":
                    // Seconds become frames at 60 a second, rounded up: "wait 0.5" runs 30 frames
                    // and "wait 0.01" still runs 1.
                    Frames(Mathf.CeilToInt(float.Parse(rest, CultureInfo.InvariantCulture) * 60f));
                    break;
                case "key":
                    Key(rest);
                    break;
                case "screen":
                    foreach (Engine.DrawnItem d in Engine.Drawn)
                    {
                        System.Console.WriteLine(d.Kind + ": " + d.Text);
                    }
                    break;
                case "click":
                    // Buttons match on a substring of their text, and the first in draw order
                    // wins. When none matches, Picture looks for an image placed before a matching
                    // label instead.
                    Engine.DrawnItem b = Engine.Drawn.FirstOrDefault(d => d.Kind == "Button" && d.Text != null && d.Text.Contains(rest)) ?? Picture(rest);
                    if (b == null)
                    {
                        System.Console.WriteLine("no button with \"" + rest + "\"");
                        break;
                    }
                    // Clicks the centre of the item's rectangle, then steps one frame so the click
                    // is handled before the next command.
                    Engine.Click(b.Rect.center);
                    Frames(1);
                    break;
                case "console":
                    // The game's global Console class, not System.Console: the rest of the line
                    // runs as one of its console commands.
                    global::Console.instance.TryRunCommand(rest);
                    break;
                case "new":
                    GameHost.NewCharacter();
                    Frames(1);
                    break;
                case "done":
                    GameHost.CreateCharacter();
                    Frames(1);
                    break;
                case "play":
                    GameHost.Play("Viking");
                    Frames(1);
                    break;
                case "status":
                    Status();
                    break;
                default:
                    System.Console.WriteLine("unknown command: " + cmd);
                    break;
            }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // A fixed step of 1/60 s makes the same script always advance the same game time,
                // whatever the real elapsed time.
                Engine.Step(1f / 60f);
            }
        }

        /// <summary>
        /// The picture that a label names (a talent's star, the portrait): the last square picture drawn before the
        /// first label holding <paramref name="text"/>, larger than the label is high.
        /// </summary>
        private static Engine.DrawnItem Picture(string text)
        {
            // FindIndex gives -1 when no label holds the text. Math.Max turns that into Take(0),
            // so LastOrDefault sees no items and returns null without ever reading Drawn[label].
            int label = Engine.Drawn.FindIndex(d => d.Kind == "Label" && d.Text.Contains(text));
            // Square means width and height within half a unit of each other. The size test drops
            // small icons: beside a label 20 high, a 64×64 texture qualifies and a 16×16 one does
            // not.
            return Engine.Drawn.Take(Math.Max(0, label)).LastOrDefault(d => d.Kind == "Texture"
                && Mathf.Abs(d.Rect.width - d.Rect.height) < 0.5f && d.Rect.width > Engine.Drawn[label].Rect.height);
        }

        /// <summary>Presses the last key of "A+B+C" for one frame while the others are held.</summary>
        public static void Key(string keys)
        {
            // Key names parse case-insensitively against KeyCode, so "leftshift+tab" works.
            // ToArray parses every name first, so an unknown one throws before any key is held.
            KeyCode[] codes = keys.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            for (int i = 0; i < codes.Length - 1; i++)
            {
                Engine.Hold(codes[i], true);
            }
            // Only the last key is pressed. The others stay held for that single frame so the game
            // sees the combination, then they are released so none stays down into the next
            // command.
            Engine.Press(codes[codes.Length - 1]);
            Frames(1);
            for (int i = 0; i < codes.Length - 1; i++)
            {
                Engine.Hold(codes[i], false);
            }
        }

        public static void Status()
        {
            // m_localPlayer stays null until a character is in the world, which is how the start
            // screen is told apart.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                System.Console.WriteLine("no player (start screen)");
                return;
            }
            string race = p.m_customData.TryGetValue("RotR.Race", out string id) ? id : "none";
            System.Console.WriteLine("name: " + p.GetPlayerName() + ", race: " + race);
            System.Console.WriteLine("looks: hair " + p.GetHair() + ", beard " + p.GetBeard());
            // The 0.# format prints at most one decimal: 25 prints as 25 and 37.56 as 37.6.
            System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "health {0:0.#}/{1:0.#}, stamina {2:0.#}/{3:0.#}, eitr {4:0.#}/{5:0.#}",
                p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(), p.GetEitr(), p.GetMaxEitr()));
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                System.Console.WriteLine("effect: " + se.name + " (" + se.m_name + ")" + Stats(se));
            }
            foreach (Skills.Skill s in p.GetSkills().GetSkillList())
            {
                // The stored level is printed beside GetSkillLevel, so any gap between them is
                // what active effects add.
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "skill: {0} {1:0.#} (with effects {2:0.#})",
                    s.m_info.m_skill, s.m_level, p.GetSkills().GetSkillLevel(s.m_info.m_skill)));
            }
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                System.Console.WriteLine("item: " + item.m_shared.m_name + " x" + item.m_stack + (item.m_equipped ? " (equipped)" : ""));
            }
            foreach (KeyValuePair<string, string> kv in p.m_customData)
            {
                System.Console.WriteLine("data: " + kv.Key + " = " + kv.Value);
            }
        }

        /// <summary>The stat fields of an SE_Stats that differ from a fresh one.</summary>
        private static string Stats(StatusEffect se)
        {
            if (!(se is SE_Stats))
            {
                return "";
            }
            // A newly created SE_Stats supplies the default of every field, so only the fields
            // this effect changed get printed.
            SE_Stats fresh = ScriptableObject.CreateInstance<SE_Stats>();
            List<string> parts = new List<string>();
            foreach (var f in typeof(SE_Stats).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Only fields declared on SE_Stats itself are compared; inherited StatusEffect
                // fields are skipped.
                if (f.DeclaringType != typeof(SE_Stats))
                {
                    continue;
                }
                object v = f.GetValue(se);
                // A damage-modifier list is turned into one string so it compares by content; an
                // empty list becomes null and is skipped. The fresh object's field is still a
                // list, never equal to a string, so any non-empty list always prints.
                if (v is List<HitData.DamageModPair> mods)
                {
                    // The damage modifiers, e.g. "Frost Resistant".
                    v = mods.Count == 0 ? null : string.Join(", ", mods.Select(m => m.m_type + " " + m.m_modifier));
                }
                // Skips null values, values equal to the fresh default, and types other than
                // numbers, flags, enums, vectors and strings. For example, the healing mead's
                // m_healthOverTime of 50 prints as m_healthOverTime=50 when a fresh SE_Stats holds
                // a different value.
                if (v == null || v.Equals(f.GetValue(fresh)) || !(v is float || v is int || v is bool || v is Enum || v is Vector3 || v is string))
                {
                    continue;
                }
                // The invariant culture keeps 0.5 from printing as 0,5 on other locales.
                parts.Add(f.Name + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return parts.Count == 0 ? "" : ": " + string.Join(", ", parts);
        }
    }
}
