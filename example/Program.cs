// The start: runs the plug-in the way H3VR with BepInEx would, and takes typed lines for what the player's
// hands and head do. Usage: dotnet run --project example -- FOLDER (BepInEx's config goes in FOLDER/BepInEx/config).
using System;
using System.Globalization;
using FistVR;
using UnityEngine;

namespace QuakeLoader.Example
{
    static class Program
    {
        /// <summary>
        /// The help text is printed once at start-up and again for any unknown command.
        /// </summary>
        const string Help =
            "tablet LABEL | wrist LABEL | key KEY | frames N | wait SECONDS | where\n" +
            "move X Y Z (feet to a world point) | step METERS (forward) | turn DEGREES | stick X Y SECONDS (walk)\n" +
            "hand L|R X Y Z (hand at a point, from the head) | grip L|R | trigger L|R | drop L|R | quit\n" +
            "mp start MAP [MOD] | mp stop | mp thing INDEX ACTION | mp item INDEX | mp respawn | mp message|print TEXT\n" +
            "  | mp sound SAMPLE (what a multiplayer mod calls; its events are printed)";

        static void Main(string[] args)
        {
            // Without an argument, the folder defaults to "run" in the current directory.
            GameHost.Start(args.Length > 0 ? args[0] : "run");
            // The handlers are attached before the first frame, so events raised from then on are
            // printed.
            QuakeMultiplayer.LevelLoaded += () => Console.WriteLine("  mp: level loaded " + QuakeMultiplayer.LoadedMap);
            QuakeMultiplayer.LocalThingAction += (i, a) => Console.WriteLine("  mp: thing " + i + " action " + a);
            QuakeMultiplayer.LocalItemTaken += i => Console.WriteLine("  mp: item " + i + " taken");
            QuakeMultiplayer.Released += g => Console.WriteLine("  mp: released " + g.name);
            Host.Frame();
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The split yields at most two parts, the command and everything after the first
                // run of spaces. Empty lines and lines starting with # are skipped before the
                // echo.
                var w = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                string rest = w.Length > 1 ? w[1] : "";
                if (w[0] == "quit") break;
                // A bad argument, such as "move 1 2" with no Z or an unparsable number, throws.
                // The exception is caught here, its message is printed and reading continues.
                try { Do(w[0], rest); }
                catch (Exception e) { Console.WriteLine("  " + e.Message); }
            }
        }

        static string Held(FVRViveHand h) { return h.CurrentInteractable != null ? h.CurrentInteractable.name : "empty"; }

        /// <summary>
        /// The invariant culture makes "1.5" parse with a dot whatever the machine's locale.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Anything not starting with L or l, including an empty string, selects the right hand.
        /// </summary>
        static FVRViveHand HandOf(string s) { return s.StartsWith("L", StringComparison.OrdinalIgnoreCase) ? GameHost.Left : GameHost.Right; }

        /// <summary>
        /// Commands that break fall through to one frame at the end. The frames, wait and stick
        /// commands return early because they advance time themselves, and unknown commands return
        /// early having only printed the help.
        /// </summary>
        static void Do(string cmd, string rest)
        {
            // The words in a serve numeric arguments, while rest stays whole for labels that
            // contain spaces.
            var a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var rig = GM.CurrentPlayerRoot;
            var head = GameHost.Body.Head;
            switch (cmd)
            {
                case "tablet":
                    // For an unknown label, every section and its buttons is listed instead.
                    Console.WriteLine("  " + (GameHost.Tablet(rest) ?? "no such button:\n" + GameHost.TabletText()));
                    break;
                case "wrist":
                    if (!GameHost.Wrist(rest)) Console.WriteLine("  no such wrist button");
                    break;
                case "key":
                    // Key names are parsed ignoring case. An unknown name throws, and Main reports
                    // it.
                    Host.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
                    break;
                case "frames":
                    // Runs N frames; zero or a negative N runs none.
                    for (int i = int.Parse(rest); i > 0; i--) Host.Frame();
                    return;
                case "wait":
                    Host.Run(F(rest));
                    return;
                case "where":
                    Console.WriteLine("  feet " + rig.position + ", facing " + head.forward + ", health " + GameHost.Body.Health
                        + ", left hand " + Held(GameHost.Left) + ", right hand " + Held(GameHost.Right));
                    break;
                case "move":
                    GM.CurrentMovementManager.TeleportToPoint(new Vector3(F(a[0]), F(a[1]), F(a[2])), true, head.forward);
                    break;
                case "step":
                    // The head's forward is flattened onto the horizontal plane and normalized, so
                    // looking down still moves the rig exactly METERS across the floor. Looking
                    // straight down flattens it to zero, and the rig doesn't move.
                    rig.position += Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized * F(rest);
                    break;
                case "turn":
                    // The rig turns about world up by pre-multiplying its rotation. Positive
                    // degrees turn from +z toward +x, clockwise seen from above.
                    rig.rotation = Quaternion.AngleAxis(F(rest), Vector3.up) * rig.rotation;
                    break;
                case "stick":
                    // The walk always uses the left hand's touchpad. It is held for SECONDS of
                    // game time and then released.
                    HandOf("L").Input.TouchpadAxes = new Vector2(F(a[0]), F(a[1]));
                    Host.Run(F(a[2]));
                    HandOf("L").Input.TouchpadAxes = Vector2.zero;
                    return;
                case "hand":
                    // Coordinates are in head space: "hand R 0 0 0.5" puts the right hand half a
                    // unit ahead of the head along its facing.
                    HandOf(a[0]).transform.position = head.TransformPoint(new Vector3(F(a[1]), F(a[2]), F(a[3])));
                    break;
                case "grip":
                case "trigger":
                    Press(HandOf(rest), cmd == "grip");
                    break;
                case "drop":
                    var h = HandOf(rest);
                    if (h.CurrentInteractable != null) h.EndInteractionIfHeld(h.CurrentInteractable);
                    break;
                case "mp":
                    // The text is what follows the subcommand. For "mp message hi there", a[0] is
                    // "message" and text is "hi there". A bare "mp stop" gives "".
                    Multiplayer(a, rest.Length > a[0].Length ? rest.Substring(a[0].Length + 1) : "");
                    break;
                default:
                    Console.WriteLine(Help);
                    return;
            }
            Host.Frame();
        }

        /// <summary>What another mod, a multiplayer one, does through the plug-in's API.</summary>
        static void Multiplayer(string[] a, string text)
        {
            // An unknown subcommand does nothing, but the status line below is still printed.
            switch (a[0])
            {
                // A new deathmatch keeps the current scale, and the mod defaults to "".
                case "start": QuakeMultiplayer.StartDeathmatch(a[1], a.Length > 2 ? a[2] : "", QuakeMultiplayer.CurrentScale); break;
                case "stop": QuakeMultiplayer.StopDeathmatch(); break;
                // The action must fit in a byte; a value above 255 throws.
                case "thing": QuakeMultiplayer.ApplyRemoteThing(int.Parse(a[1]), byte.Parse(a[2])); break;
                case "item": QuakeMultiplayer.ApplyRemoteItemTaken(int.Parse(a[1])); break;
                case "respawn": QuakeMultiplayer.Respawned(); break;
                case "message": QuakeMultiplayer.Message(text); break;
                case "print": QuakeMultiplayer.CenterPrint(text); break;
                case "sound": QuakeMultiplayer.Sound(text, GameHost.Body.Head.position); break;
            }
            Console.WriteLine("  mp: maps " + string.Join(" ", QuakeMultiplayer.Maps()) + "; mod '" + QuakeMultiplayer.CurrentMod
                + "', scale " + QuakeMultiplayer.CurrentScale + ", deathmatch " + QuakeMultiplayer.Deathmatch);
        }

        /// <summary>A button held for one frame; the trigger on a held gun fires it, as its mechanism would.</summary>
        static void Press(FVRViveHand hand, bool grip)
        {
            // Grip sets both its down and pressed flags, while the trigger sets only TriggerDown.
            if (grip) { hand.Input.GripDown = hand.Input.GripPressed = true; }
            else
            {
                hand.Input.TriggerDown = true;
                var gun = hand.CurrentInteractable as FVRFireArm;
                // Fire's result picks the printed word, "bang" for true and "click" for false.
                if (gun != null) Console.WriteLine("  " + (gun.Fire() ? "bang" : "click"));
            }
            Host.Frame();
            // The inputs are cleared right after the single frame, so every press lasts exactly
            // one frame.
            hand.Input.GripDown = hand.Input.GripPressed = hand.Input.TriggerDown = false;
        }
    }
}
