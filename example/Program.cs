/*
 * Console front end for GameHost: it builds one host round, runs a single frame, then reads
 * commands from standard input until input ends. Each line is stripped of its comment, split into
 * words and dispatched by its first word. The reply is printed, and bad or missing numbers only
 * print a message.
 */
using System;
using System.Globalization;

namespace CursedRingPrototype.Example
{
    /// <summary>
    /// The start: loads the plug-in as the loader does, makes a round and then carries out one
    /// command per line from standard input.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // No client id is passed, so the round runs as the host.
            var host = new GameHost(Console.Out);
            Console.WriteLine("Runde bereit. Befehle: wait S, grab, slot N, use, left, right, jump, move X Z, hit N, stun S, look, shop, buy, leave, status");
            // As in the game, a frame runs before the first input: RingNet joins the session and
            // the free ring arrives.
            host.Wait(GameHost.FrameTime);
            string line;
            // ReadLine gives null at the end of input, which ends the program.
            while ((line = Console.ReadLine()) != null)
            {
                // Text after '#' is a comment, and splitting with a null separator splits on any
                // whitespace. For example, "move 3 4 # go" gives the words move, 3 and 4.
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Only number errors are caught here. A missing argument shows up as an index
                // error from words[1] or words[2]. Any other exception ends the program.
                try { Run(host, words); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { Console.WriteLine("Ungueltige Zahl: " + line.Trim()); }
                catch (IndexOutOfRangeException) { Console.WriteLine("Zahl fehlt: " + line.Trim()); }
            }
        }

        private static void Run(GameHost host, string[] words)
        {
            // Parsing uses the invariant culture, so 1.5 is read as one and a half, while 1,5
            // throws FormatException.
            float Number(int i) => float.Parse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            // Command names match exactly, so Wait or WAIT gives the unknown-command reply.
            switch (words[0])
            {
                case "wait": host.Wait(Number(1)); break;
                case "grab": Console.WriteLine(host.Grab()); break;
                // int.Parse rejects fractions, so slot 1.5 is reported as an invalid number.
                case "slot": Console.WriteLine(host.Slot(int.Parse(words[1], CultureInfo.InvariantCulture))); break;
                case "use": Console.WriteLine(host.Use()); break;
                case "left": Console.WriteLine(host.Interact(false)); break;
                case "right": Console.WriteLine(host.Interact(true)); break;
                case "jump": Console.WriteLine(host.Jump()); break;
                case "move": Console.WriteLine(host.Move(Number(1), Number(2))); break;
                case "hit": Console.WriteLine(host.Hit(int.Parse(words[1], CultureInfo.InvariantCulture))); break;
                case "stun": Console.WriteLine(host.Stun(Number(1))); break;
                case "look": Console.WriteLine(host.Look()); break;
                case "shop": Console.WriteLine(host.Shop()); break;
                case "buy": Console.WriteLine(host.Buy()); break;
                case "leave": Console.WriteLine(host.Leave()); break;
                case "status": Console.WriteLine(host.Status()); break;
                default: Console.WriteLine("Unbekannter Befehl: " + words[0]); break;
            }
        }
    }
}
