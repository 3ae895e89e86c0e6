/*
 * The host: builds the scene, runs frames at the target rate and reads lines from stdin on a
 * reader thread, handled between frames. Settings come from the environment (PERSISTENT_DATA_PATH,
 * UPDATES_HOST, BOARD_ADDRESS, BOARD_SERIAL_PORT, BOARD_BLE), read where the scripts use them.
 * Lines: click NAME, toggle NAME on|off, choose NAME N, type NAME TEXT, key [shift+]K,
 * pick PATH... (answers an open file dialog; alone it cancels), wait SECONDS, show NAME,
 * /console line, quit. End of input quits after the pending lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SimpleFileBrowser;
using IngameDebugConsole;

public static class Program
{
    /// <summary>
    /// Lines from the reader thread wait here until the main loop takes them between frames; the
    /// concurrent queue lets both threads share it without a lock.
    /// </summary>
    static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Set by the reader thread once stdin returns null, and volatile so the main loop sees the
    /// change. The loop stops on it only when the queue is also empty, so lines enqueued before end
    /// of input still run.
    /// </summary>
    static volatile bool inputEnded;

    public static int Main(string[] args)
    {
        Console.WriteLine("persistent data: " + Application.persistentDataPath);
        // The scene is built before the reader starts and before the first frame, because every
        // command looks its objects up through Scene.Find over the built roots.
        Scene.Build();

        // ReadLine blocks, so reading runs on its own thread and frames keep running while no
        // input arrives.
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                lines.Enqueue(line);
            inputEnded = true;
        });
        // A background thread does not keep the process alive while its ReadLine is still blocked.
        reader.IsBackground = true;
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        bool quit = false;
        // Each pass handles at most one line and then runs one frame, so two commands never run
        // without an engine update between them. With the queue empty and input still open, passes
        // run idle frames.
        while (!quit)
        {
            string line;
            if (lines.TryDequeue(out line))
            {
                // Handle returns true only for quit; that pass still runs its frame before the
                // loop condition ends the loop.
                quit = Handle(line.Trim());
                // a frame between lines, as between a person's actions
            }
            else if (inputEnded && lines.IsEmpty)
                break;
            Frame(clock);
        }
        // Reached on quit and on end of input alike, after the last frame.
        EngineHost.Clear();
        // Output is flushed before the process exits, so the last printed lines are written out.
        Console.Out.Flush();
        // transports may hold threads of their own
        Environment.Exit(0);
        return 0;
    }

    /// <summary>One frame, then a sleep to the target frame rate.</summary>
    static void Frame(Stopwatch clock)
    {
        // Restarting here makes ElapsedMilliseconds measure only this frame's own work.
        clock.Restart();
        EngineHost.Frame();
        // A target rate of 0 or below falls back to 30, which also keeps the division below from
        // dividing by zero.
        int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
        // Integer math: at 60 the budget is 1000 / 60 = 16 ms, and a frame that took 5 ms sleeps
        // 11 ms. A frame longer than its budget gives a negative value and no sleep, and the lost
        // time is not made up later.
        int left = 1000 / rate - (int)clock.ElapsedMilliseconds;
        if (left > 0)
            Thread.Sleep(left);
    }

    /// <summary>Runs one input line; true to quit.</summary>
    public static bool Handle(string line)
    {
        // Blank lines and lines starting with # are skipped without being echoed.
        if (line.Length == 0 || line.StartsWith("#"))
            return false;
        // Each command is echoed with "> " so its output can be matched to the line that caused
        // it.
        Console.WriteLine("> " + line);
        // A line starting with / goes, without the slash, to the debug console's own command
        // parser and is not split here.
        if (line.StartsWith("/"))
        {
            DebugLogConsole.ExecuteCommand(line.Substring(1));
            return false;
        }
        // cmd is the first word and rest is everything after the first space, trimmed; "type Name
        // hello" gives cmd "type" and rest "Name hello".
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        try
        {
            // The match is exact and case-sensitive, so "Click" lands in the unknown-command
            // branch.
            switch (cmd)
            {
                case "quit": return true;
                case "wait":
                    // The invariant culture makes "0.5" parse the same on every system locale; a
                    // bad number throws FormatException, which the catch below prints.
                    EngineHost.Run(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "click": Click(rest); break;
                case "toggle": SetToggle(rest); break;
                case "choose": Choose(rest); break;
                case "type": Type(rest); break;
                case "key": Key(rest); break;
                case "pick": Pick(rest); break;
                case "show": Show(rest); break;
                default: Console.WriteLine("unknown command: " + cmd + " (click, toggle, choose, type, key, pick, wait, show, /console, quit)"); break;
            }
        }
        catch (Exception e)
        {
            // Any exception from a command becomes one error line, and the run carries on with the
            // next line.
            Console.WriteLine("error: " + e.Message);
        }
        return false;
    }

    /// <summary>Splits "NAME ARG": NAME may be quoted to hold spaces.</summary>
    static string Name(string rest, out string arg)
    {
        string name;
        // With a leading quote, the name runs to the next quote and the trimmed text after it is
        // the argument: "\"High Score\" on" gives name High Score and arg on. With no closing
        // quote, the whole remainder is the name and arg is empty.
        if (rest.StartsWith("\""))
        {
            int end = rest.IndexOf('"', 1);
            name = end < 0 ? rest.Substring(1) : rest.Substring(1, end - 1);
            arg = end < 0 ? string.Empty : rest.Substring(end + 1).Trim();
        }
        else
        {
            // Unquoted, the name ends at the first space; an empty rest gives an empty name and an
            // empty arg.
            int space = rest.IndexOf(' ');
            name = space < 0 ? rest : rest.Substring(0, space);
            arg = space < 0 ? string.Empty : rest.Substring(space + 1).Trim();
        }
        return name;
    }

    /// <summary>
    /// Wraps Scene.Find and prints its error, either not found or an ambiguity with candidate
    /// paths, so callers need only a null check.
    /// </summary>
    static GameObject Get(string name)
    {
        string error;
        GameObject obj = Scene.Find(name, out error);
        if (obj == null)
            Console.WriteLine(error);
        return obj;
    }

    /// <summary>The first T on the object or its ancestors, or (for rows) in an ancestor's subtree.</summary>
    static T Near<T>(GameObject obj) where T : Component
    {
        // On the named object only its own component counts; on each ancestor, the ancestor and
        // its whole subtree, inactive parts included, are searched. Naming a button's Label thus
        // finds the Button on its parent, and naming a row's Title finds the Check toggle beside
        // it through the row.
        for (Transform t = obj.transform; t != null; t = t.parent)
        {
            T c = t.GetComponent<T>();
            if (c == null && t != obj.transform)
                c = t.GetComponentInChildren<T>(true);
            if (c != null)
                return c;
        }
        return null;
    }

    /// <summary>Why a person could not use the control now, or null when usable.</summary>
    static string Blocked(Selectable control)
    {
        // The checks run in this order and the first failing one is reported.
        if (!control.gameObject.activeInHierarchy)
            return control.name + " is not shown (inactive)";
        if (!control.interactable)
            return control.name + " is not interactable";
        // Every object from the control up to the root is checked, so one non-interactable
        // CanvasGroup or one animator with isHidden true anywhere above refuses the control.
        for (Transform t = control.transform; t != null; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && !group.interactable)
                return control.name + " is not interactable (" + t.name + ")";
            Animator animator = t.GetComponent<Animator>();
            if (animator != null && animator.GetBool("isHidden"))
                return control.name + " is on a hidden panel (" + t.name + ")";
        }
        return null;
    }

    static void Click(string rest)
    {
        string arg;
        GameObject obj = Get(Name(rest, out arg));
        if (obj == null)
            return;
        // A Button near the object takes priority: the click goes to it or is refused with a
        // reason, and no toggle is tried.
        Button button = Near<Button>(obj);
        if (button != null)
        {
            string why = Blocked(button);
            if (why != null)
                Console.WriteLine(why);
            else
                button.onClick.Invoke();
            return;
        }
        Toggle toggle = Near<Toggle>(obj);
        // With no button near, a usable toggle is flipped; in Unity, assigning isOn a new value
        // invokes onValueChanged.
        if (toggle != null && Blocked(toggle) == null)
        {
            toggle.isOn = !toggle.isOn;
            return;
        }
        Console.WriteLine(obj.name + " has no button");
    }

    static void SetToggle(string rest)
    {
        string arg;
        GameObject obj = Get(Name(rest, out arg));
        if (obj == null)
            return;
        Toggle toggle = Near<Toggle>(obj);
        if (toggle == null)
        {
            Console.WriteLine(obj.name + " has no toggle");
            return;
        }
        string why = Blocked(toggle);
        if (why != null)
            Console.WriteLine(why);
        else
            toggle.isOn = arg == "on" || arg == "1" || arg == "true";
    }

    static void Choose(string rest)
    {
        string arg;
        GameObject obj = Get(Name(rest, out arg));
        if (obj == null)
            return;
        TMP_Dropdown dropdown = Near<TMP_Dropdown>(obj);
        if (dropdown == null)
        {
            Console.WriteLine(obj.name + " has no dropdown");
            return;
        }
        int n;
        // A number is taken as an index; otherwise FindIndex looks for an option whose text equals
        // the argument and gives -1 when none does. With options Bluetooth LE, Serial, WiFi, both
        // "2" and "WiFi" select index 2.
        if (!int.TryParse(arg, out n))
            n = dropdown.options.FindIndex(o => o.text == arg);
        // The range is checked before Blocked, so a bad option is reported even on a refused
        // control; an empty dropdown reports the range 0..-1.
        if (n < 0 || n >= dropdown.options.Count)
        {
            Console.WriteLine("no option '" + arg + "' in " + obj.name + " (0.." + (dropdown.options.Count - 1) + ")");
            return;
        }
        string why = Blocked(dropdown);
        if (why != null)
            Console.WriteLine(why);
        else
            dropdown.value = n;
    }

    /// <summary>Types TEXT into an input field as a person would: each character validated.</summary>
    static void Type(string rest)
    {
        string text;
        GameObject obj = Get(Name(rest, out text));
        if (obj == null)
            return;
        TMP_InputField input = Near<TMP_InputField>(obj);
        if (input == null)
        {
            Console.WriteLine(obj.name + " has no input field");
            return;
        }
        // typed holds what the field would contain so far; each character is passed to
        // onValidateInput with that text and the insert position at its end, and a returned '\0'
        // drops it. A validator that rejects digits turns "a1b" into "ab".
        StringBuilder typed = new StringBuilder();
        foreach (char c in text)
        {
            char ch = input.onValidateInput != null ? input.onValidateInput(typed.ToString(), typed.Length, c) : c;
            if (ch != '\0')
                typed.Append(ch);
        }
        // The validated text replaces the field's whole content in one assignment rather than
        // being added to what was there.
        input.text = typed.ToString();
    }

    static void Key(string rest)
    {
        // The shift+ prefix is matched case-insensitively and its six characters are cut off
        // before parsing.
        bool shift = rest.StartsWith("shift+", StringComparison.OrdinalIgnoreCase);
        string name = shift ? rest.Substring(6) : rest;
        // A single digit becomes AlphaN, so "key 5" means the top-row 5 key rather than a keypad
        // key.
        if (name.Length == 1 && char.IsDigit(name[0]))
            name = "Alpha" + name;
        KeyCode key;
        // Parsing ignores case, so "space" and "Space" both give KeyCode.Space; .NET also accepts
        // a numeric string here as a raw enum value.
        if (!Enum.TryParse(name, true, out key))
        {
            Console.WriteLine("unknown key: " + name);
            return;
        }
        // Shift goes down before the key and up after it; the key is held for one frame and
        // released before a second frame, so input polled per frame sees a press on one frame and
        // a release on the next.
        if (shift)
            Input.SetKey(KeyCode.LeftShift, true);
        Input.SetKey(key, true);
        EngineHost.Frame();
        Input.SetKey(key, false);
        if (shift)
            Input.SetKey(KeyCode.LeftShift, false);
        EngineHost.Frame();
    }

    /// <summary>Answers the open file dialog, waiting a few seconds for one to open.</summary>
    static void Pick(string rest)
    {
        // A false result from RunUntil within the 5-second limit is reported as no open dialog and
        // nothing is answered.
        if (!EngineHost.RunUntil(() => FileBrowser.IsOpen, 5f))
        {
            Console.WriteLine("no file dialog is open");
            return;
        }
        List<string> paths = new List<string>();
        string arg = rest;
        // Each Name call takes one path, quoted when it holds spaces, and leaves the remainder in
        // arg, so the loop ends once the remainder is used up. An empty rest answers with an empty
        // array.
        while (arg.Length > 0)
            paths.Add(Name(arg, out arg));
        FileBrowser.Answer(paths.ToArray());
    }

    /// <summary>Prints the shown texts under NAME, with toggles, dropdowns and inputs.</summary>
    static void Show(string rest)
    {
        string arg;
        GameObject obj = Get(Name(rest, out arg));
        if (obj == null)
            return;
        // The heading line is the object's full path, flagged when it is inactive or its animator
        // has isHidden set.
        Animator animator = obj.GetComponent<Animator>();
        Console.WriteLine(Scene.PathOf(obj) + (!obj.activeInHierarchy ? " (inactive)" : "")
            + (animator != null && animator.GetBool("isHidden") ? " (hidden)" : ""));
        // Without the includeInactive flag, inactive objects are skipped, so an inactive NAME
        // prints only its heading line.
        foreach (Transform t in obj.GetComponentsInChildren<Transform>())
        {
            GameObject o = t.gameObject;
            string shown = null;
            TMP_InputField input = o.GetComponent<TMP_InputField>();
            TMP_Dropdown dropdown = o.GetComponent<TMP_Dropdown>();
            Toggle toggle = o.GetComponent<Toggle>();
            TMP_Text tmp = o.GetComponent<TMP_Text>();
            UnityEngine.UI.Text text = o.GetComponent<UnityEngine.UI.Text>();
            Leguar.SegmentDisplay.SegmentDisplay segment = o.GetComponent<Leguar.SegmentDisplay.SegmentDisplay>();
            CanvasGroup group = o.GetComponent<CanvasGroup>();
            // The walk is flat, so a zero-alpha CanvasGroup skips only its own object's line; its
            // descendants are still visited one by one.
            if ((group != null && group.alpha == 0f) || (tmp != null && tmp.alpha == 0f))
                continue; // faded out
            // One line per object at most, by precedence: input [text], dropdown <option>, toggle
            // [x] or [ ], segment display [text], then TMP text, then legacy text; empty texts
            // print nothing.
            if (input != null)
                shown = "[" + input.text + "]";
            else if (dropdown != null)
                shown = "<" + (dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : dropdown.value.ToString()) + ">";
            else if (toggle != null)
                shown = toggle.isOn ? "[x]" : "[ ]";
            else if (segment != null)
                shown = "[" + segment.ShownText + "]";
            else if (tmp != null && !string.IsNullOrEmpty(tmp.text))
                shown = tmp.text;
            else if (text != null && !string.IsNullOrEmpty(text.text))
                shown = text.text;
            // a label is named by its button
            string name = o.name == "Label" && t.parent != null ? t.parent.name : o.name;
            if (shown != null)
                Console.WriteLine("  " + name + ": " + shown.Replace("\n", "\n    "));
        }
    }
}
