/*
 * Runs the example's console. Each typed line is split into words, looked up by name in a table of
 * commands and run against the game objects. Afterwards, the harness advances one frame for
 * commands that act and prints what appeared since the previous line. The static constructor fills
 * Table once. All commands share helpers that turn words into numbers, peers, characters and
 * items, or throw Refused. Counter fields record how much of each growing list has been printed,
 * so every print shows only new entries. Listen hooks the engine log, so warnings raised during a
 * command are printed after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using InvasionMod.Composition;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InvasionMod.Example
{
    /// <summary>
    /// The typed commands: each calls the stand-in game where the game itself would act (so the
    /// plugin's patches run) or prints what the game would show. After each command that acts one
    /// frame runs, and the new HUD messages, popups and warnings or errors are printed.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so a typed 3.5 means the same
        /// on every machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// One entry per command, in the order help lists them. acts marks commands after which Run
        /// advances one frame. Names are compared with the lowercased first word, so they must be
        /// written in lowercase.
        /// </summary>
        private static readonly List<(string name, string args, string help, bool acts, Action<string[]> run)> Table =
            new List<(string, string, string, bool, Action<string[]>)>();
        /// <summary>
        /// Filled by the engine log hook and emptied by Run after each command.
        /// </summary>
        private static readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Each counter holds the list length at its last print and is the start index of the next
        /// print. _errors is kept apart from _log, so scanning for errors does not hide lines from
        /// the log command.
        /// </summary>
        private static int _hud, _popups, _log, _errors, _routed, _rpc, _sounds, _telemetry;

        /// <summary>
        /// All output goes to this writer, so it has to be assigned before the first command runs.
        /// </summary>
        public static TextWriter Out;

        /// <summary>
        /// Signals that a command cannot run in the current state or with the given words. Run
        /// prints its message alone, while other exceptions also show their type name.
        /// </summary>
        private sealed class Refused : Exception
        {
            public Refused(string message) : base(message) { }
        }

        static Commands()
        {
            // Name and arguments are padded to 34 columns so the descriptions line up.
            Add("help", "", "lists the commands", false, a => Table.ForEach(c => Out.WriteLine("  " + (c.name + " " + c.args).PadRight(34) + c.help)));
            // frames and wait are not marked as acting, since they run frames themselves. wait
            // converts seconds at 60 frames each, so wait 2.5 runs 150 frames and any fraction of
            // a frame is dropped.
            Add("frames", "N", "runs N frames (1/60 s each)", false, a => Start.Frames(Int(a, 0, 1)));
            Add("wait", "S", "runs S seconds of frames", false, a => Start.Frames((int)(Float(a, 0, 1f) * 60f)));
            // The key name is parsed ignoring case, so f7 works like F7. An unknown name throws,
            // and Run prints the exception.
            Add("press", "KEY", "presses a key (KeyCode name: F7, F8, E, Escape...)", true, a => EngineLoop.Press(Enum.Parse<KeyCode>(Need(a, 0, "KEY"), true)));
            Add("click", "LABEL [N]", "clicks the Nth visible button with that label", true, Click);
            Add("type", "TEXT", "types TEXT into the visible input field and submits it", true, Type);
            Add("set", "KEY VALUE", "sets a setting through its config entry (saved to the .cfg)", true, Set);
            Add("host", "WORLD [SEED]", "starts a world as its host from the start menu", false, Host);
            // Runs five frames after Logout, then reports whether the start menu instance exists.
            Add("logout", "", "leaves the world for the start menu (Game.Logout)", false, a => { InWorld(); global::Game.instance.Logout(); Start.Frames(5); Say(FejdStartup.instance != null, "at the start menu", "not at the start menu"); });
            // Client() refuses on a server, and Net() refuses outside a world, so the server's
            // answers only apply to a joined session.
            Add("handshake", "yes|no", "client: the server answers, asking the password or not", true, a => { Client(); GameStandIn.ServerAnswersHandshake(Bool(Need(a, 0, "yes|no"))); });
            Add("accept", "UID NAME WORLD [SEED]", "client: the server accepts (host uid, name, world)", false, Accept);
            // Status accepts a connection status name with or without its Error prefix.
            Add("drop", "STATUS", "client: the server drops the connection (Kicked, Password...)", false, a => { Client(); GameStandIn.ServerDrops(Status(Need(a, 0, "STATUS"))); Start.Frames(2); });
            Add("badlink", "on|off", "client: the link to the server turns bad (or good again)", true, a => { Client(); Net().m_badConnection = Bool(Need(a, 0, "on|off")); });
            Add("join", "UID NAME [PASSWORD]", "server: a peer connects with that password", true, Join);
            Add("appear", "UID [NAME] [X Z]", "a peer's character appears (near the player)", true, Appear);
            Add("leave", "UID", "a peer leaves (ZNet.Disconnect)", true, a => { ZNetPeer p = Peer(a); Net().Disconnect(p); });
            Add("rpc", "UID METHOD [ARGS]", "a routed call arrives from peer UID (see README for ARGS)", true, Rpc);
            // Value turns the typed word into an int, long, bool or other value. The dynamic cast
            // makes the call pick, at run time, the Set overload for that value's type.
            Add("zdo", "UID KEY VALUE", "sets a key of peer UID's character data, as his own game does (b:, i:, l:)", true, a => ((Player)Actor(Need(a, 0, "UID"))).m_nview.GetZDO().Set(Need(a, 1, "KEY"), (dynamic)Value(Need(a, 2, "VALUE"))));
            // A victim of world resolves to null and is refused. An attacker of world stays null
            // and is passed on as a hit without an attacker.
            Add("hit", "VICTIM ATTACKER DAMAGE", "a hit: me, a peer uid, a creature name, or world", true, a => GameStandIn.Hit(Actor(Need(a, 0, "VICTIM")) ?? throw new Refused("no victim"), Actor(Need(a, 1, "ATTACKER")), Float(a, 2, 10f)));
            // 100000 damage is a hit meant to kill at once. The killer defaults to world, meaning
            // no attacker.
            Add("die", "[KILLER]", "the local player dies, killed by KILLER (as for hit)", true, a => GameStandIn.Hit(Me(), Actor(a.Length > 0 ? a[0] : "world"), 100000f));
            Add("spawn", "PREFAB [boss]", "a creature appears near the player", true, a => Spawn(Need(a, 0, "PREFAB"), a.Length > 1));
            // Spawns the creature as a boss, then has the local player hit it with the same
            // killing damage.
            Add("boss", "PREFAB", "a boss appears and the local player kills it", true, a => GameStandIn.Hit(Spawn(Need(a, 0, "PREFAB"), true), Me(), 100000f));
            // DestroyImmediate removes the object within the command, before Run advances the
            // frame.
            Add("destroy", "NAME", "a creature's object is destroyed outside the game (as another mod might)", true, a => UnityEngine.Object.DestroyImmediate(Actor(Need(a, 0, "NAME")).gameObject));
            Add("pickup", "PREFAB [N]", "the player picks up an item lying in the world", true, Pickup);
            Add("move", "PREFAB [N]", "the player moves an item from a chest into his inventory", true, Move);
            // The item is added by prefab name with the stack from the second word, 1 by default.
            // A null result from AddItem is reported as no room.
            Add("give", "PREFAB [N]", "the game adds an item to the inventory (as crafting does)", true, a => Say(Me().GetInventory().AddItem(Item(a).name, Int(a, 1, 1), 1, 0, 0L, "", false, false) != null, "added", "no room"));
            Add("equip", "PREFAB", "the player equips an item of his inventory", true, a => Say(Me().EquipItem(Carried(a)), "equipped", "not equipped"));
            // a.Skip(1) shifts the words so Item reads the prefab from the second word. A UID
            // whose character is not a Humanoid prints not worn.
            Add("wear", "UID PREFAB", "a peer's character takes and equips an item", true, a => Say(Actor(Need(a, 0, "UID")) is Humanoid h && h.EquipItem(h.GetInventory().AddItem(Item(a.Skip(1).ToArray()).name, 1, 1, 0, 0L, "", false, false)), "worn", "not worn"));
            Add("learn", "PREFAB", "the player learns an item (Player.AddKnownItem)", true, a => Me().AddKnownItem(Item(a).GetComponent<ItemDrop>().m_itemData.Clone()));
            // The skill name is parsed ignoring case. The number of levels defaults to 1.
            Add("skill", "SKILL [LEVELS]", "raises a skill (Swords, Axes, Run...) by LEVELS (1)", true, a => Me().GetSkills().RaiseSkill(Enum.Parse<Skills.SkillType>(Need(a, 0, "SKILL"), true), Float(a, 1, 1f)));
            Add("eat", "PREFAB", "the player eats a food of his inventory", true, a => Say(Me().EatFood(Carried(a)), "eaten", "not eaten"));
            Add("setpower", "NAME", "sets the guardian power (GP_Eikthyr...)", true, a => Me().SetGuardianPower(Need(a, 0, "NAME")));
            Add("usepower", "", "uses the guardian power", true, a => Say(Me().StartGuardianPower(), "power used", "power not used"));
            Add("grave", "", "the player interacts with the newest tombstone", true, Grave);
            Add("goto", "stones|X Z", "moves the player (to the pact stones, or to X Z)", true, Goto);
            Add("setkey", "KEY", "sets a global key of the world (a modifier: NoBuildCost...)", true, a => { InWorld(); ZoneSystem.instance.SetGlobalKey(Need(a, 0, "KEY")); });
            Add("pvp", "on|off", "the player sets his PvP flag", true, a => Me().SetPVP(Bool(Need(a, 0, "on|off"))));
            // Prints from index 0 every time and leaves _hud untouched.
            Add("hud", "", "prints every HUD message so far", false, a => Print(MessageHud.m_shown, "", 0));
            Add("ui", "", "prints the visible UI texts, by top-level object", false, a => Ui());
            // Routed and direct calls each keep their own counter, so each list prints only what
            // was sent since its last print.
            Add("sent", "", "prints the outgoing RPCs since the last print", false, a => { _routed = Print(ZRoutedRpc.m_sent.Select(c => c.ToString()).ToList(), "routed ", _routed); _rpc = Print(ZRpc.m_sent, "rpc ", _rpc); });
            Add("lobbies", "", "prints the lobbies of the shared lobby folder", false, a => Lobbies());
            Add("log", "", "prints the log lines since the last print", false, a => _log = Print(Jotunn.Logger.Lines, "", _log));
            Add("player", "", "prints the player: inventory, equipment, skills, PvP...", false, a => PrintPlayer());
            Add("stash", "", "prints the stash file's items", false, a => { Out.WriteLine(ModServices.Stash.Location + ": " + ModServices.Stash.Count + " item(s)"); Print(ModServices.Stash.Load().Select(i => "  " + i.Name + " x" + i.Stack + " q" + i.Quality).ToList(), "", 0); });
            // A missing store file counts as no lines, so the counter returns to 0 and the whole
            // file prints once it appears.
            Add("telemetry", "", "prints the telemetry store's new documents", false, a => _telemetry = Print(File.Exists(TelemetryBackend.TelemetryService.StorePath) ? File.ReadAllLines(TelemetryBackend.TelemetryService.StorePath) : new string[0], "", _telemetry));
            Add("sounds", "", "prints the sounds played since the last print", false, a => _sounds = Print(EngineLoop.Played.Select(c => c.name + " (" + c.length.ToString("0.00", Inv) + " s)").ToList(), "sound ", _sounds));
            Add("state", "", "prints an overview: scene, peers, player, the mod's state", false, a => State());
            // Run returns false after quit, which ends the reading of lines.
            Add("quit", "", "destroys the plugin's GameObject (OnDestroy: UnpatchSelf) and ends", false, a => Quit());
        }

        /// <summary>
        /// Reads the GUID from the plugin type's BepInPlugin attribute. It is used here as the
        /// Harmony id and as the config file name.
        /// </summary>
        private static string PluginGuid => ((BepInPlugin)Attribute.GetCustomAttribute(Start.Plugin.GetType(), typeof(BepInPlugin))).GUID;

        private static void Quit()
        {
            UnityEngine.Object.Destroy(Start.Plugin.gameObject);
            // Reports whether Harmony still holds any patches under the plugin's GUID.
            Say(!HarmonyLib.Harmony.HasAnyPatches(PluginGuid), "the plugin is destroyed and its patches removed", "the plugin is destroyed but its patches stay");
        }

        private static void Add(string name, string args, string help, bool acts, Action<string[]> run) => Table.Add((name, args, help, acts, run));

        /// <summary>Keeps the engine's warnings and errors, printed after the command that raised them.</summary>
        public static void Listen()
        {
            Application.logMessageReceived += (text, stack, type) =>
            {
                // Anything other than a plain Log message (warning, error, assert or exception) is
                // kept with its type.
                if (type != LogType.Log) Warnings.Add("unity " + type + ": " + text);
            };
        }

        /// <summary>Runs one typed line; false after `quit`.</summary>
        public static bool Run(string line)
        {
            string[] words = Words(line);
            // A blank line, or one whose first word starts with #, does nothing and returns true,
            // so reading goes on.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            // When no name matches, FirstOrDefault yields a default tuple whose run is null. The
            // first check in the try block tests for this.
            var command = Table.FirstOrDefault(c => c.name == words[0].ToLowerInvariant());
            try
            {
                if (command.run == null) throw new Refused("no command " + words[0] + " (type help)");
                command.run(words.Skip(1).ToArray());
                // Acting commands get one frame, so the game's reaction is among what is printed
                // next.
                if (command.acts) Start.Frames(1);
            }
            catch (Exception e)
            {
                // Commands that reach the game through reflection, such as Set, fail with a
                // TargetInvocationException. Unwrapping it shows the exception that was actually
                // thrown.
                e = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Out.WriteLine("! " + (e is Refused ? "" : e.GetType().Name + ": ") + e.Message);
            }
            // This output runs even when the command failed: new HUD messages and popups, the
            // collected engine warnings, then the [Error] lines the log gained since the last
            // command.
            _hud = Print(MessageHud.m_shown, "hud: ", _hud);
            _popups = Print(UnifiedPopup.m_pushed.Select(p => p.ToString()).ToList(), "popup: ", _popups);
            Print(Warnings, "", 0);
            Warnings.Clear();
            Print(Jotunn.Logger.Lines.Skip(_errors).Where(l => l.StartsWith("[Error]")).ToList(), "", 0);
            // _errors jumps to the log's current length, so each error line is shown only once
            // here. The log command still shows these lines, since it uses _log.
            _errors = Jotunn.Logger.Lines.Count;
            // An unknown command leaves command.name null, which differs from quit, so reading
            // continues.
            return command.name != "quit";
        }

        /// <summary>Splits a line into words; "double quotes" keep spaces.</summary>
        private static string[] Words(string line)
        {
            var words = new List<string>();
            string word = null;
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                // A quote toggles quoting and is dropped. Opening a word with quotes sets it to
                // empty, so "" yields an empty argument. With the input type "hello world" 2, the
                // words are type, hello world and 2.
                if (c == '"') { quoted = !quoted; word = word ?? ""; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (word != null) words.Add(word); word = null; }
                else word += c;
            }
            // The last word has no whitespace after it, so it is added here.
            if (word != null) words.Add(word);
            return words.ToArray();
        }

        private static int Print(IReadOnlyList<string> lines, string prefix, int from)
        {
            // Prints from index from to the end and returns the count, which callers store as the
            // next from. A list that shrank below from prints nothing.
            for (int i = from; i < lines.Count; i++) Out.WriteLine(prefix + lines[i]);
            return lines.Count;
        }

        private static void Say(bool done, string yes, string no) => Out.WriteLine(done ? yes : no);

        /// <summary>
        /// A missing word throws Refused naming the expected argument, for example missing UID.
        /// </summary>
        private static string Need(string[] a, int i, string what) => a.Length > i ? a[i] : throw new Refused("missing " + what);

        /// <summary>
        /// A missing word gives otherwise. A present but malformed word throws a FormatException,
        /// which Run prints with its type name.
        /// </summary>
        private static int Int(string[] a, int i, int otherwise) => a.Length > i ? int.Parse(a[i], Inv) : otherwise;

        private static float Float(string[] a, int i, float otherwise) => a.Length > i ? float.Parse(a[i], Inv) : otherwise;

        /// <summary>
        /// Only lowercase yes, on and true count as true. Every other word, including Yes, is
        /// false.
        /// </summary>
        private static bool Bool(string word) => word == "yes" || word == "on" || word == "true";

        /// <summary>
        /// Net() is also called just for its check, to refuse commands when no world is loaded.
        /// </summary>
        private static ZNet Net() => ZNet.instance ?? throw new Refused("not in a world");

        private static void InWorld()
        {
            if (global::Game.instance == null) throw new Refused("not in a world");
        }

        private static void Client()
        {
            if (Net().IsServer()) throw new Refused("only a client gets the server's answers");
        }

        private static Player Me() => Player.m_localPlayer ?? throw new Refused("no local player (host or join a world first)");

        private static ZNetPeer Peer(string[] a) => Net().GetPeer(long.Parse(Need(a, 0, "UID"), Inv)) ?? throw new Refused("no peer " + a[0]);

        private static ZNet.ConnectionStatus Status(string name) =>
            Enum.TryParse(name, true, out ZNet.ConnectionStatus status) ? status : Enum.Parse<ZNet.ConnectionStatus>("Error" + name, true);

        /// <summary>me, world (null), a peer's uid (his character) or a creature's prefab name.</summary>
        private static Character Actor(string who)
        {
            // world means no character at all, so callers receive null.
            if (who == "world") return null;
            if (who == "me") return Me();
            // A number is read as a peer uid and matched against the owner of other players'
            // characters. Any other word is a creature name, and the last living character in
            // GetAllCharacters with that m_name is taken.
            Character found = long.TryParse(who, out long uid)
                ? Player.GetAllPlayers().FirstOrDefault(p => p != Player.m_localPlayer && p.GetOwner() == uid)
                : Character.GetAllCharacters().LastOrDefault(c => c.m_name == who && !c.IsDead());
            return found ?? throw new Refused("no character " + who + " here");
        }

        /// <summary>
        /// The spot three units along x from the local player, or from the origin when there is no
        /// player.
        /// </summary>
        private static Vector3 Near() => (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero) + new Vector3(3f, 0f, 0f);

        private static Character Spawn(string prefab, bool boss)
        {
            // Called only for its check, so spawning is refused outside a world.
            Net();
            return GameStandIn.SpawnCreature(prefab, Near(), boss);
        }

        private static GameObject Item(string[] a) =>
            ObjectDB.instance.GetItemPrefab(Need(a, 0, "PREFAB")) ?? throw new Refused("no item " + a[0] + " in example/items.txt");

        private static ItemDrop.ItemData Carried(string[] a)
        {
            GameObject prefab = Item(a);
            // Matches inventory items by their drop prefab and takes the first match.
            return Me().GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab) ?? throw new Refused("no " + a[0] + " in the inventory");
        }

        private static void Click(string[] a)
        {
            // A trailing number picks among buttons sharing a label, counting from 1 in the order
            // of EngineLoop.Objects. click Start game 2 looks for the second visible Start game
            // button. A lone number is taken as the label, since a number counts only when at
            // least two words are given.
            bool numbered = a.Length > 1 && int.TryParse(a[a.Length - 1], out _);
            int n = numbered ? int.Parse(a[a.Length - 1], Inv) : 1;
            string label = string.Join(" ", numbered ? a.Take(a.Length - 1) : a);
            List<Button> found = EngineLoop.Objects.Where(Visible).Select(go => go.GetComponent<Button>())
                .Where(b => b != null && b.enabled && string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase)).ToList();
            // Disabled buttons are skipped as if absent. A button that is found but not
            // interactable is refused, not skipped.
            if (found.Count < n) throw new Refused("no visible button \"" + label + "\"" + (n > 1 ? " number " + n : ""));
            if (!found[n - 1].interactable) throw new Refused("the button \"" + label + "\" is not interactable");
            found[n - 1].onClick.Invoke();
        }

        private static string Label(Button button)
        {
            Text text = button.GetComponentInChildren<Text>();
            TMP_Text tmp = button.GetComponentInChildren<TMP_Text>();
            // A legacy Text child wins over a TextMeshPro child. The button's object name is used
            // when neither exists.
            return text != null ? text.text : tmp != null ? tmp.text : button.name;
        }

        private static void Type(string[] a)
        {
            TMP_InputField field = EngineLoop.Objects.Where(Visible).Select(go => go.GetComponent<TMP_InputField>())
                .LastOrDefault(f => f != null && f.interactable && !f.readOnly) ?? throw new Refused("no input field is visible");
            // Words are joined with single spaces, and OnSubmit runs the field's submit handlers
            // with the new text.
            field.text = string.Join(" ", a);
            field.OnSubmit(new BaseEventData(EventSystem.current));
        }

        /// <summary>Sets Section.Key (or Key) of the plugin's config file through its bound entry, typed as the file says.</summary>
        private static void Set(string[] a)
        {
            string wanted = Need(a, 0, "KEY"), text = string.Join(" ", a.Skip(1));
            string file = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");
            string section = "", typeName = "";
            // The file is scanned in order. A [Section] line sets the current section and a "#
            // Setting type: " comment sets the type, so the first key matching wanted, alone or as
            // Section.Key, takes both.
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Setting type: ")) typeName = line.Substring(16);
                else if (line.Contains('=') && !line.StartsWith("#"))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    if (!string.Equals(key, wanted, StringComparison.OrdinalIgnoreCase) && !string.Equals(section + "." + key, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                    // Boolean, Int32 and String map to their types. Any other type name is
                    // searched as an enum in the engine's and the plugin's assemblies, and First
                    // throws when none matches.
                    Type type = typeName == "Boolean" ? typeof(bool) : typeName == "Int32" ? typeof(int) : typeName == "String" ? typeof(string)
                        : new[] { typeof(KeyCode).Assembly, Start.Plugin.GetType().Assembly }.SelectMany(x => x.GetTypes()).First(t => t.IsEnum && t.Name == typeName);
                    // Enum names are parsed ignoring case. Other text is converted with the
                    // invariant culture, so with Setting type Int32 the text 5 becomes the int 5.
                    object value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, Inv);
                    // Finds the Bind overload taking a ConfigDescription and calls it for the
                    // found type. The value is then set through the returned entry, not written
                    // into the file text.
                    object entry = typeof(ConfigFile).GetMethods().Single(m => m.Name == "Bind" && m.GetParameters()[3].ParameterType == typeof(ConfigDescription))
                        .MakeGenericMethod(type).Invoke(Start.Plugin.Config, new object[] { section, key, value, null });
                    entry.GetType().GetProperty("Value").SetValue(entry, value);
                    // The value is read back from the entry to show what it now holds.
                    Out.WriteLine(section + "." + key + " = " + entry.GetType().GetProperty("Value").GetValue(entry));
                    return;
                }
            }
            // Reached only when no key in the file matches.
            throw new Refused("no setting " + wanted + " in " + file);
        }

        private static void Host(string[] a)
        {
            FejdStartup menu = FejdStartup.instance ?? throw new Refused("not at the start menu (logout first)");
            // Adds a world with the given name and seed (Seed1 by default) and starts it from the
            // menu.
            menu.m_world = SaveSystem.AddWorld(Need(a, 0, "WORLD"), a.Length > 1 ? a[1] : "Seed1");
            menu.OnWorldStart();
            // Runs up to 600 frames, ten seconds at 60 per second, until the local player exists,
            // then five more.
            Until(() => Player.m_localPlayer != null, 600);
            Start.Frames(5);
            Say(Player.m_localPlayer != null, "in world " + a[0] + " as its host", "the world did not start");
        }

        private static void Accept(string[] a)
        {
            Client();
            GameStandIn.ServerAccepts(long.Parse(Need(a, 0, "UID"), Inv), Need(a, 1, "NAME"), Need(a, 2, "WORLD"), a.Length > 3 ? a[3] : "Seed1");
            // Waits at most 120 frames. A player not spawned by then is reported, not treated as
            // an error.
            Until(() => Player.m_localPlayer != null, 120);
            Say(Player.m_localPlayer != null, "spawned in " + a[2], "not spawned yet (frames run on with wait/frames)");
        }

        private static void Until(Func<bool> done, int frames)
        {
            // done is checked before each frame, so no frame runs when it already holds.
            for (int i = 0; i < frames && !done(); i++) Start.Frames(1);
        }

        private static void Join(string[] a)
        {
            if (!Net().IsServer()) throw new Refused("only a server has peers joining");
            // The password defaults to empty. A null peer means the connection was refused.
            ZNetPeer peer = GameStandIn.PeerConnects(long.Parse(Need(a, 0, "UID"), Inv), Need(a, 1, "NAME"), a.Length > 2 ? a[2] : "");
            Say(peer != null, "peer " + a[0] + " joined", "peer " + a[0] + " refused");
        }

        private static void Appear(string[] a)
        {
            long uid = long.Parse(Need(a, 0, "UID"), Inv);
            ZNetPeer peer = Net().GetPeer(uid);
            // The name falls back to the connected peer's name, else to Peer followed by the uid,
            // such as Peer42.
            string name = a.Length > 1 ? a[1] : peer != null ? peer.m_playerName : "Peer" + uid;
            // X and Z come from the third and fourth words. The height is always taken from Near,
            // which is the player's height.
            Vector3 at = a.Length > 3 ? new Vector3(float.Parse(a[2], Inv), Near().y, float.Parse(a[3], Inv)) : Near();
            GameStandIn.SpawnRemotePlayer(uid, name, at);
        }

        /// <summary>
        /// Typed arguments: s:TEXT i:INT l:LONG f:FLOAT b:BOOL v:X,Y,Z, the packages
        /// report:VERSION,FINGERPRINT,TIER,ITEMTIER and skills:MARGIN[,SKILL=LEVEL...]; a plain word
        /// is converted to the type the handler takes.
        /// </summary>
        private static void Rpc(string[] a)
        {
            if (ZRoutedRpc.instance == null) throw new Refused("not in a world");
            // Every word after METHOD goes through Value, and the resulting objects are delivered
            // as a call arriving from UID.
            ZRoutedRpc.instance.Deliver(long.Parse(Need(a, 0, "UID"), Inv), Need(a, 1, "METHOD"), a.Skip(2).Select(Value).ToArray());
        }

        private static object Value(string word)
        {
            int colon = word.IndexOf(':');
            // The text before the first colon picks the type. A word with no colon, or starting
            // with a colon, gets an empty kind and is returned whole, as is one with an unknown
            // prefix. i:5 gives the int 5, and v:1,2,3 gives a Vector3.
            string kind = colon > 0 ? word.Substring(0, colon) : "", v = word.Substring(colon + 1);
            string[] parts = v.Split(',');
            var package = new ZPackage();
            switch (kind)
            {
                case "s": return v;
                case "i": return int.Parse(v, Inv);
                case "l": return long.Parse(v, Inv);
                case "f": return float.Parse(v, Inv);
                case "b": return bool.Parse(v);
                case "v": return new Vector3(float.Parse(parts[0], Inv), float.Parse(parts[1], Inv), float.Parse(parts[2], Inv));
                // Writes the version and fingerprint as strings, then the two tiers as ints, in
                // that order.
                case "report":
                    package.Write(parts[0]);
                    package.Write(parts[1]);
                    package.Write(int.Parse(parts[2], Inv));
                    package.Write(int.Parse(parts[3], Inv));
                    return package;
                // Writes the margin, then the number of pairs, then each skill id and level. A
                // skill is given by number or by SkillType name, so skills:5,Swords=20 writes 5,
                // 1, the Swords id and 20.
                case "skills":
                    package.Write(int.Parse(parts[0], Inv));
                    package.Write(parts.Length - 1);
                    foreach (string[] pair in parts.Skip(1).Select(p => p.Split('=')))
                    {
                        package.Write(int.TryParse(pair[0], out int id) ? id : (int)Enum.Parse<Skills.SkillType>(pair[0], true));
                        package.Write(float.Parse(pair[1], Inv));
                    }
                    return package;
                default: return word;
            }
        }

        private static void Pickup(string[] a)
        {
            // A new drop is placed near the player, with its stack taken from the second word.
            GameObject drop = UnityEngine.Object.Instantiate(Item(a), Near(), Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = Int(a, 1, 1);
            bool taken = Me().Pickup(drop);
            // A drop the player does not take is destroyed, so it does not stay in the scene.
            if (!taken) UnityEngine.Object.Destroy(drop);
            Say(taken, "picked up", "not picked up");
        }

        private static void Move(string[] a)
        {
            // A temporary chest holds the item. The move counts as done when the item is gone from
            // the chest's inventory, and the chest is destroyed either way.
            var chest = new GameObject("Chest");
            Inventory from = chest.AddComponent<Container>().GetInventory();
            ItemDrop.ItemData item = from.AddItem(Item(a).name, Int(a, 1, 1), 1, 0, 0L, "", false, false);
            Me().GetInventory().MoveItemToThis(from, item);
            Say(!from.GetAllItems().Contains(item), "moved into the inventory", "not moved");
            UnityEngine.Object.Destroy(chest);
        }

        private static void Grave(string[] a)
        {
            // Uses the last tombstone in m_graves and prints its owner and contents before
            // interacting.
            TombStone grave = TombStone.m_graves.LastOrDefault() ?? throw new Refused("no tombstone");
            Out.WriteLine("tombstone of " + grave.m_ownerName + ": " + grave.GetComponent<Container>().GetInventory());
            grave.Interact(Me(), false, false);
        }

        private static void Goto(string[] a)
        {
            Vector3 to;
            // stones asks the zone system for the icon position of the start location. Otherwise X
            // and Z are the two words, and the player's height is kept.
            if (Need(a, 0, "stones|X Z") == "stones") ZoneSystem.instance.GetLocationIcon(global::Game.instance.m_StartLocation, out to);
            else to = new Vector3(float.Parse(a[0], Inv), Me().transform.position.y, float.Parse(Need(a, 1, "Z"), Inv));
            Me().transform.position = to;
        }

        private static bool Visible(GameObject go)
        {
            // An object counts as visible when it is active in the hierarchy and no CanvasGroup on
            // it or any ancestor has alpha at or below 0.01. Its own Graphic, if it has one, must
            // not be nearly transparent.
            if (!go.activeInHierarchy) return false;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0.01f) return false;
            }
            Graphic graphic = go.GetComponent<Graphic>();
            return graphic == null || graphic.color.a > 0.01f;
        }

        private static void Ui()
        {
            var groups = new List<(GameObject top, List<string> lines)>();
            foreach (GameObject go in EngineLoop.Objects.Where(Visible).ToList())
            {
                string shown = Shown(go);
                if (shown == null) continue;
                GameObject top = go;
                while (top.transform.parent != null && top.transform.parent.parent != null) top = top.transform.parent.gameObject;
                int at = groups.FindIndex(g => g.top == top);
                if (at < 0) groups.Add((top, new List<string> { shown }));
                else groups[at].lines.Add(shown);
            }
            foreach (var (top, lines) in groups)
            {
                // The header shows root/top, or top alone when top is itself a root.
                Out.WriteLine("[" + (top.transform.parent != null ? top.transform.parent.gameObject.name + "/" : "") + top.name + "]");
                // Lines after the first in a multi-line text are indented further.
                foreach (string line in lines) Out.WriteLine("  " + line.Replace("\n", "\n    "));
            }
        }

        /// <summary>A text (a button's label in brackets), an input field, a toggle or a bar; null for anything else.</summary>
        private static string Shown(GameObject go)
        {
            // Text is tried before TMP_Text. The cast to Graphic lets both share the enabled and
            // colour checks.
            Graphic text = (Graphic)go.GetComponent<Text>() ?? go.GetComponent<TMP_Text>();
            if (text != null && text.enabled)
            {
                string value = text is Text t ? t.text : ((TMP_Text)text).text;
                if (string.IsNullOrEmpty(value)) return null;
                // A text whose parent holds a Button is shown as that button's label in brackets,
                // with a note when it cannot be clicked.
                Button button = go.transform.parent != null ? go.transform.parent.GetComponent<Button>() : null;
                string shown = button == null ? value : "[" + value + "]" + (button.interactable ? "" : " (not interactable)");
                // Non-white text colours are appended as hex, so pure red shows as #FF0000.
                return shown + (text.color == Color.white ? "" : "  " + Hex(text.color));
            }
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            if (field != null) return go.name + ": <" + field.text + ">" + (field.interactable ? "" : " (locked)");
            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null) return go.name + ": " + (toggle.isOn ? "on" : "off") + (toggle.interactable ? "" : " (locked)");
            GuiBar bar = go.GetComponent<GuiBar>();
            // A bar shows its value rounded to a whole number, followed by its colour.
            return bar != null ? go.name + " bar: " + bar.m_value.ToString("0", Inv) + "  " + Hex(bar.m_color) : null;
        }

        private static string Hex(Color color)
        {
            // The Color32 conversion maps each 0–1 channel to 0–255. Alpha is left out.
            Color32 c = color;
            return "#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        private static void Lobbies()
        {
            // Lobby files are listed in name order, and each name without the extension is the
            // lobby id.
            string[] files = Directory.GetFiles(SteamMatchmaking.Folder, "*.lobby").OrderBy(f => f).ToArray();
            if (files.Length == 0) Out.WriteLine("no lobby in " + SteamMatchmaking.Folder);
            foreach (string file in files)
            {
                string id = Path.GetFileNameWithoutExtension(file);
                // A lobby is marked as this world's when its id equals the SteamID of m_myLobby.
                bool mine = ZSteamMatchmaking.instance != null && ZSteamMatchmaking.instance.m_myLobby.m_SteamID.ToString() == id;
                Out.WriteLine("lobby " + id + (mine ? " (this world's)" : ""));
                Print(File.ReadAllLines(file), "  ", 0);
            }
        }

        private static void PrintPlayer()
        {
            Player me = Me();
            Out.WriteLine(me.GetPlayerName() + ": health " + me.m_health.ToString("0", Inv) + "/" + me.m_maxHealth.ToString("0", Inv)
                + ", stamina " + me.m_maxStamina.ToString("0", Inv) + ", at " + me.transform.position + ", PvP " + (me.IsPVPEnabled() ? "on" : "off") + (me.IsDead() ? ", dead" : ""));
            Out.WriteLine("inventory: " + string.Join(", ", me.GetInventory().GetAllItems()));
            Out.WriteLine("equipped: " + string.Join(", ", me.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => i.m_shared.m_name)));
            // Each skill shows its stored level. When GetSkillLevel differs from it by more than
            // 0.01, the level that counts is added in parentheses.
            Out.WriteLine("skills: " + string.Join(", ", me.GetSkills().GetSkillList().Select(s => s.m_info.m_skill + " " + s.m_level.ToString("0.#", Inv)
                + (Math.Abs(me.GetSkills().GetSkillLevel(s.m_info.m_skill) - s.m_level) > 0.01f ? " (counts " + me.GetSkills().GetSkillLevel(s.m_info.m_skill).ToString("0.#", Inv) + ")" : ""))));
            Out.WriteLine("foods: " + string.Join(", ", me.m_foods.Select(f => f.m_name)) + "; guardian power: " + me.GetGuardianPowerName());
            Out.WriteLine("known: " + string.Join(", ", me.m_knownMaterial));
            Out.WriteLine("data: " + string.Join(", ", me.m_customData.Select(p => p.Key + "=" + p.Value)));
        }

        private static void State()
        {
            ZNet net = ZNet.instance;
            // Without ZNet the scene is the start menu, marked as loading while FejdStartup has no
            // instance. On a client GetWorldIfIsHost gives no world, so it shows as (joined).
            Out.WriteLine(net == null ? "scene: start menu" + (FejdStartup.instance == null ? " (loading)" : "")
                : "scene: world " + (ZNet.GetWorldIfIsHost()?.m_name ?? "(joined)") + " as " + (net.IsServer() ? "host" : "client") + ", connection " + ZNet.GetConnectionStatus());
            // The lobby is shown only when m_myLobby is not Nil.
            Out.WriteLine("this peer: uid " + ZNet.GetUID() + ", Steam user " + SteamUser.GetSteamID().m_SteamID + " " + SteamFriends.GetPersonaName()
                + (ZSteamMatchmaking.instance != null && ZSteamMatchmaking.instance.m_myLobby != CSteamID.Nil ? ", lobby " + ZSteamMatchmaking.instance.m_myLobby.m_SteamID : ""));
            if (net != null)
                Out.WriteLine("peers: " + string.Join(", ", net.GetPeers().Select(p => p.m_uid + " " + p.m_playerName + (p.m_characterID.IsNone() ? "" : " (character)"))));
            Player me = Player.m_localPlayer;
            if (me != null) Out.WriteLine("player: " + me.GetPlayerName() + ", health " + me.m_health.ToString("0", Inv) + ", PvP " + (me.IsPVPEnabled() ? "on" : "off"));
            // Gate tier is printed only in a foreign world, and a block reason only when one is
            // set.
            Out.WriteLine("mod: mods fingerprint " + ModServices.Mods.Fingerprint + ", world " + (ModServices.WorldOpen.IsOpen ? "open" : "not open") + " to invasions"
                + (ModServices.Visit.InForeignWorld ? ", in a foreign world with gate tier " + ModServices.Visit.Tier : "") + (ModServices.Visit.IsInvader ? ", invader" : "")
                + ", invaders " + ModServices.Visit.InvaderCount + ", invasion " + (ModServices.StatusProvider.InvasionActive ? "active" : "not active")
                + (ModServices.StatusProvider.BlockReason != null ? ", blocked: " + ModServices.StatusProvider.BlockReason : ""));
            Out.WriteLine("panels: search " + (ModServices.SearchPanel.IsOpen ? "open" : "closed") + ", travel overlay " + (ModServices.Overlay.Active ? "shown" : "hidden"));
        }
    }
}
