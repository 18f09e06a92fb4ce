// The start here. It plays BepInEx's part (the config folder, then the plugin created as BepInEx
// creates it) and the game's (a hosted round, players, walls, spawning, time passing), and no
// more; then it reads one command a line from standard input. See the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace EvilTimKeyboard.Example
{
    /// <summary>
    /// Drives a simulated host from standard input. Main sets the config path, logs sounds, creates
    /// the plugin and hosts a round, then hands each line that is not blank and not a # comment to
    /// Run, which prints Usage when the command or its arguments fit no case.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "Commands, one a line:\n" +
            "  player NAME X Z      a player joins at, or walks to, (X, 0, Z); the first is the local player\n" +
            "  wall X1 Z1 X2 Z2     a wall between those corners, blocking sight\n" +
            "  spawn X Z            the game spawns the keyboard there\n" +
            "  wait SECONDS         the game runs that long\n" +
            "  hit NAME [FORCE]     NAME hits the nearest keyboard\n" +
            "  stun SECONDS         a stun grenade goes off on every keyboard\n" +
            "  scan                 each keyboard's scan node and the bestiary file it opens\n" +
            "  status               each keyboard and each player";

        private static void Main()
        {
            // BepInEx's part.
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            // Every sound is printed with the number of the keyboard it belongs to, which is
            // looked up on the parent of the source's transform; if that parent carries no
            // EnemyAI, Number gets null and prints 0.
            AudioSource.Played += (source, clip) =>
                Console.WriteLine($"[sound] keyboard {Number(source.transform.parent.GetComponent<EnemyAI>())} {source.gameObject.name}: {clip.name}");
            // BepInEx places a plugin's config file under Paths.ConfigPath when the plugin is
            // constructed, so the path is set before the component is added.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game's part.
            StartOfRound round = StartOfRound.HostRound();
            // A fixed seed makes Unity's random sequence, and with it the search points picked
            // through GetRandomNavMeshPositionInRadius, repeat from one run to the next.
            UnityEngine.Random.InitState(1);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // With empty entries removed, runs of spaces act as a single separator; tabs are
                // not separators.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + string.Join(" ", words));
                // Run returns false for an unknown command, or for one whose word count or numbers
                // fail its case's guard.
                if (!Run(round, words)) Console.WriteLine(Usage);
            }
        }

        /// <summary>
        /// Each when-guard checks the word count before it calls Numbers, and &amp;&amp; stops at
        /// the first failure. Numbers parses every word from its index to the end, so the exact
        /// count is what fixes how many values come back: for "player A 1 2", words 2 and 3 give n
        /// = {1, 2}.
        /// </summary>
        private static bool Run(StartOfRound round, string[] words)
        {
            float[] n;
            switch (words[0])
            {
                case "player" when words.Length == 4 && Numbers(words, 2, out n):
                    var at = new Vector3(n[0], 0f, n[1]);
                    PlayerControllerB player = FindPlayer(round, words[1]);
                    // A new name joins through AddPlayer, where the first player to join becomes
                    // the local one; a known name is moved at once by setting its transform.
                    // player stays null for a newcomer, which picks the "joins at" wording.
                    if (player == null) round.AddPlayer(words[1], at);
                    else player.transform.position = at;
                    Console.WriteLine($"{words[1]} {(player == null ? "joins at" : "walks to")} {at}");
                    return true;

                case "wall" when words.Length == 5 && Numbers(words, 1, out n):
                    var from = new Vector3(n[0], 0f, n[1]);
                    var to = new Vector3(n[2], 0f, n[3]);
                    round.AddWall(from, to);
                    Console.WriteLine($"wall from {from} to {to}");
                    return true;

                case "spawn" when words.Length == 3 && Numbers(words, 1, out n):
                    // The first registered enemy type is the one spawned. SpawnEnemy returns null
                    // once numberSpawned reaches MaxCount; with MaxCount 2, the third spawn prints
                    // "spawn refused: 2 of at most 2 are out".
                    EnemyType type = Enemies.spawnableEnemies[0].enemy;
                    EnemyAI spawned = RoundManager.Instance.SpawnEnemy(type, new Vector3(n[0], 0f, n[1]));
                    Console.WriteLine(spawned == null
                        ? $"spawn refused: {type.numberSpawned} of at most {type.MaxCount} are out"
                        : $"keyboard {Number(spawned)} spawned at {spawned.transform.position}");
                    return true;

                // A negative duration fails the guard, so Usage is printed.
                case "wait" when words.Length == 2 && Numbers(words, 1, out n) && n[0] >= 0f:
                    Frames.Run(n[0]);
                    Console.WriteLine($"time {Time.time.ToString("F2", CultureInfo.InvariantCulture)} s");
                    return true;

                // && binds tighter than ||, so two words always match, and three words match only
                // when the force parses as an integer; int.Parse below therefore cannot fail.
                case "hit" when words.Length == 2 || words.Length == 3 && int.TryParse(words[2], out _):
                    int force = words.Length == 3 ? int.Parse(words[2]) : 1;
                    PlayerControllerB hitter = FindPlayer(round, words[1]);
                    // Nearest is by straight-line distance, with walls ignored. An unknown hitter
                    // gives null without a look at the keyboards, and on a tie OrderBy, being
                    // stable, keeps SpawnedEnemies order.
                    EvilTimKeyboardAI nearest = hitter == null ? null
                        : Keyboards().OrderBy(k => (k.transform.position - hitter.transform.position).magnitude).FirstOrDefault();
                    if (nearest == null)
                    {
                        Console.WriteLine(hitter == null ? $"no player {words[1]}" : "no keyboard to hit");
                        return true;
                    }
                    Console.WriteLine($"{words[1]} hits keyboard {Number(nearest)} with force {force}");
                    // The hit goes through the keyboard's child collision detector, as a weapon's
                    // would, pointing from the hitter to the keyboard, with the hit sound on and
                    // the hit ID left at -1.
                    nearest.GetComponentInChildren<EnemyAICollisionDetect>()
                        .Hit(force, nearest.transform.position - hitter.transform.position, hitter, true);
                    return true;

                case "stun" when words.Length == 2 && Numbers(words, 1, out n):
                    Console.WriteLine($"a stun grenade goes off for {words[1]} s");
                    // Dead keyboards are included too; SetEnemyStunned, as shown, skips them and
                    // multiplies the time by stunTimeMultiplier, so "stun 3" with a multiplier of
                    // 1 sets stunNormalizedTimer to 3.
                    foreach (EvilTimKeyboardAI keyboard in Keyboards()) keyboard.SetEnemyStunned(true, n[0]);
                    return true;

                case "scan" when words.Length == 1:
                    foreach (EvilTimKeyboardAI keyboard in Keyboards())
                    {
                        // The bestiary file is found by matching the scan node's creatureScanID
                        // against each registered terminal node's creatureFileID; null nodes are
                        // skipped, and the first match wins.
                        ScanNodeProperties scan = keyboard.GetComponentInChildren<ScanNodeProperties>();
                        TerminalNode file = Enemies.spawnableEnemies.Select(e => e.terminalNode)
                            .FirstOrDefault(node => node != null && node.creatureFileID == scan.creatureScanID);
                        Console.WriteLine($"keyboard {Number(keyboard)}: {scan.headerText} - {scan.subText}");
                        // TrimEnd drops trailing newlines so that no empty indented line is
                        // printed, and every inner newline gets a two-space indent.
                        Console.WriteLine(file == null
                            ? $"  no bestiary file {scan.creatureScanID}"
                            : $"  bestiary file {file.creatureFileID}, {file.creatureName}:\n  " + file.displayText.TrimEnd().Replace("\n", "\n  "));
                    }
                    return true;

                case "status" when words.Length == 1:
                    foreach (EvilTimKeyboardAI keyboard in Keyboards())
                    {
                        // The tint is kept in the renderer's property block under
                        // KeyboardModel.BaseColorId rather than in the shared material, which
                        // Build sets to white, so a fresh block is filled from the renderer and
                        // read.
                        var block = new MaterialPropertyBlock();
                        keyboard.keyboardRenderer.GetPropertyBlock(block);
                        // Dead is shown in place of the state; " (stunned)" is added while
                        // stunNormalizedTimer is still above zero, and EnemyAI.Update counts it
                        // down each frame.
                        string state = keyboard.isEnemyDead ? "dead" : keyboard.CurrentState + (keyboard.stunNormalizedTimer > 0f ? " (stunned)" : "");
                        Console.WriteLine($"keyboard {Number(keyboard)}: {state}, HP {keyboard.enemyHP}, at {keyboard.transform.position}, "
                                          + $"target {(keyboard.targetPlayer != null ? keyboard.targetPlayer.playerUsername : "none")}, "
                                          + $"model height {keyboard.modelRoot.localPosition.y.ToString("F2", CultureInfo.InvariantCulture)}, "
                                          + $"tint {block.GetColor(KeyboardModel.BaseColorId)}");
                    }
                    foreach (PlayerControllerB p in round.allPlayerScripts)
                    {
                        Console.WriteLine($"player {p.playerUsername}: health {p.health}{(p.isPlayerDead ? " (dead)" : "")}, "
                                          + $"at {p.transform.position}, knockback {p.externalForceAutoFade}");
                    }
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// ToList takes a snapshot, and OfType drops any other enemy types in SpawnedEnemies.
        /// </summary>
        private static List<EvilTimKeyboardAI> Keyboards() => RoundManager.Instance.SpawnedEnemies.OfType<EvilTimKeyboardAI>().ToList();

        /// <summary>
        /// Numbers are 1-based positions among all spawned enemies, so they stay fixed while
        /// nothing is removed; an enemy not in the list gives -1 + 1 = 0.
        /// </summary>
        private static int Number(EnemyAI keyboard) => RoundManager.Instance.SpawnedEnemies.IndexOf(keyboard) + 1;

        /// <summary>
        /// The first player whose username matches exactly, case included, or null.
        /// </summary>
        private static PlayerControllerB FindPlayer(StartOfRound round, string name) =>
            round.allPlayerScripts.FirstOrDefault(p => p.playerUsername == name);

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under any locale. Parsing stops at the
        /// first bad word and returns false: for {"wall", "0", "0", "5", "x"} from 1 it fails at
        /// the fourth number, leaving that entry 0.
        /// </summary>
        private static bool Numbers(string[] words, int first, out float[] numbers)
        {
            numbers = new float[words.Length - first];
            for (int i = 0; i < numbers.Length; i++)
            {
                if (!float.TryParse(words[first + i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return false;
            }
            return true;
        }
    }
}
