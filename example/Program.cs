/*
 * The start: `dotnet run --project example -- [GUID ...]` loads the plug-in with those companions
 * installed, sets up the ship, then reads one command a line from standard input (see README) and
 * prints the plug-in's log as it goes.
 */
using System;
using System.Linq;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Reads one command per line and acts on the single host that Main starts.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Every argument is a companion GUID, and the process always runs as the host.
            var host = GameHost.Start(args);
            Console.Write(host.GameRules());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines are skipped. Every other line is echoed trimmed before it runs, and
                // "quit" ends the loop, as does the end of the input.
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") break;
                // A failing command prints its base exception's message, and the loop goes on to
                // the next line.
                try { Run(host, words); }
                catch (Exception e) { Console.WriteLine($"{words[0]}: {e.GetBaseException().Message}"); }
            }
        }

        private static void Run(GameHost host, string[] words)
        {
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "quota":
                    host.QuotaMet();
                    Console.WriteLine($"Quota met. Next quota: {host.Time.profitQuota}, {host.Time.daysUntilDeadline} days.");
                    break;
                case "deadline":
                    // gameStats is read before the deadline runs. The output treats any change to
                    // it as the crew being fired.
                    var stats = host.Round.gameStats;
                    host.DeadlinePassed();
                    Console.WriteLine(stats != host.Round.gameStats ? "The deadline passed: the crew is fired." : "The deadline passed: the firing is held.");
                    break;
                case "lever":
                    // The lever counts as moved only if its pull count went up.
                    int pulled = host.Lever.timesPulled;
                    host.Lever.LeverAnimation();
                    Console.WriteLine(host.Lever.timesPulled > pulled ? "The lever moves." : "The lever is held.");
                    if (host.Hud.LastTip != null) Console.WriteLine("Tip: " + host.Hud.LastTip);
                    break;
                case "key":
                    // key and wait step frames themselves, so they return before the extra frame
                    // at the end of Run.
                    host.Key(Enum.Parse<Key>(rest, true));
                    return;
                case "wait":
                    host.Frames(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                    return;
                case "join":
                    // Without a name, the player is called "Crew" followed by the id.
                    host.Join(ulong.Parse(words[1]), words.Length > 2 ? string.Join(" ", words.Skip(2)) : "Crew " + words[1]);
                    Console.WriteLine($"{host.Round.connectedPlayersAmount + 1} players on the ship.");
                    break;
                case "leave":
                    host.Leave(ulong.Parse(rest));
                    Console.WriteLine($"{host.Round.connectedPlayersAmount + 1} players on the ship.");
                    break;
                case "vote":
                    host.Vote(ulong.Parse(words[1]), int.Parse(words[2]));
                    break;
                case "terminal":
                    Console.WriteLine(host.Type(rest).Trim('\n'));
                    break;
                case "land":
                    // With no moon named, the ship lands on the current level.
                    var level = words.Length > 1 ? host.Level(rest) : host.Round.currentLevel;
                    if (level == null) { Console.WriteLine("No moon called " + rest + "."); return; }
                    Console.Write(host.Land(level));
                    break;
                case "escape":
                    host.Menu.ToggleMenu();
                    Console.WriteLine(host.Menu.isMenuOpen ? "The pause menu is open." : "The pause menu is closed.");
                    break;
                case "save":
                    host.Net.SaveGame();
                    Console.WriteLine("Saved to " + host.Net.currentSaveFileName + ".");
                    break;
                case "fired":
                    host.Round.ResetShip();
                    Console.WriteLine("The ship starts over.");
                    break;
                case "screen":
                    Console.Write(host.Screen());
                    break;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    return;
            }
            // Most commands end with one 1/60 s frame so their effects settle. key, wait, unknown
            // commands and an unmatched moon skip it.
            host.Frames(1f / 60f);
        }
    }
}
