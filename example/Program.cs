// Runs the mod as the game would, from host events read one a line on standard input (see README.md).
using System;
using System.Globalization;
using System.Linq;
using SuppressionHost;
using UnityEngine;

// Invariant culture makes float.Parse read '0.5' and makes Show print dots on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces count as one separator, and blank or # lines are skipped.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    try
    {
        switch (a[0])
        {
            case "wait":
                host.Wait(float.Parse(a[1]));
                break;
            case "fire":
                // With eight or more words, the eighth is the speed if it parses (otherwise 400)
                // and the last is the hand: 'fire 0 1 0 0 1 10 left' fires at 400 from the left
                // hand.
                float speed = a.Length > 7 && float.TryParse(a[7], out float s) ? s : 400f;
                host.Fire(At(a, 1), At(a, 4), speed, a.Length > 7 ? a[^1] : null);
                break;
            case "cover":
                host.Cover(At(a, 1), float.Parse(a[4]));
                break;
            case "level":
                host.Level();
                break;
            case "menu":
                // The words between 'menu' and the action are joined with single spaces, so names
                // may contain spaces.
                string path = string.Join(" ", a[1..^1]);
                Console.WriteLine(host.Menu(path, a[^1]) ?? "no menu element " + path + " that takes " + a[^1]);
                break;
            case "show":
                Console.WriteLine(host.Show());
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        Console.WriteLine("cannot read: " + line);
    }
}

static Vector3 At(string[] a, int i) => new Vector3(float.Parse(a[i]), float.Parse(a[i + 1]), float.Parse(a[i + 2]));
