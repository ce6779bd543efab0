// Stand-in of the game's script host (not the real one, and not part of the project). It does the host's part and
// no more: it sets up the stand-in world the game would have, creates every script class of the script assembly
// (the constructor runs as in the game), then runs commands, one a line:
//   tick [N]        N frames (1 by default): the game clock moves on a frame, then each script's Tick is raised
//   key NAME        KeyDown with System.Windows.Forms.Keys.NAME (e.g. "key F5", "key F5, Shift")
//   control NAME    the control GTA.Control.NAME is pressed for the next frame
//   hold NAME / release NAME   the control goes down from the next frame and stays down until released (from the
//                   frame after "release"), so a script sees it just pressed, then just released
//   axis NAME VALUE the value (-1..1) the axis control GTA.Control.NAME reads until set again
// The player's part; N is an entity handle as "world" prints it (#1 is the player), and each prints the changed
// entity's "world" line:
//   face N          the player turns to face entity N (the camera and the aim ray follow the heading)
//   place N X Y [HEADING]   entity N stands at (X, Y) on the ground (a seated ped is taken out of its seat first)
//   speed N V       entity N's velocity is V m/s along its heading, so its speed reads V (until set again; only
//                   walking peds move)
//   health N VALUE  entity N's health
//   kill N [BY]     ped N dies, killed by entity BY when given
//   weapon N NAME   ped N gets the weapon GTA.WeaponHash.NAME with ammo, in hand
//   seat N VEHICLE SEAT   ped N sits on the free seat GTA.VehicleSeat.SEAT of vehicle VEHICLE
//   wanted N        the player's wanted level (0..5)
//   model NAME      the player's model GTA.PedHash.NAME
//   input TEXT      the text the next on-screen keyboard returns (empty when no text is given)
//   call CONTACT    the player calls a phone contact (by name, or by its number in the list "call" prints)
//   screen          what the screen received since the last "screen": notifications, subtitles and help text,
//                   then the text and menus drawn in the last frame
//   world           the peds, vehicles, props and blips of the world with their state
//   quit            raises Aborted on each script (the host unloads them) and ends
// Blank lines and lines starting with '#' are skipped. Every exception a script throws is printed with its stack,
// and the run goes on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Control = GTA.Control;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Screen = GTA.UI.Screen;
using iFruitAddon2;

namespace Host
{
    /// <summary>Runs the scripts of a script assembly against the stand-in world, from commands.</summary>
    public sealed class ScriptHost
    {
        private static readonly Dictionary<string, string> Usages = new Dictionary<string, string>
        {
            ["face"] = "face N (an entity other than the player)",
            ["place"] = "place N X Y [HEADING]",
            ["speed"] = "speed N V",
            ["health"] = "health N VALUE",
            ["kill"] = "kill N [BY] (N a ped, BY an entity)",
            ["weapon"] = "weapon N NAME (N a ped, NAME a WeaponHash)",
            ["seat"] = "seat N VEHICLE SEAT (N a ped, SEAT a free VehicleSeat of the vehicle)",
            ["wanted"] = "wanted N (0..5)",
            ["model"] = "model NAME (a PedHash)",
        };

        private readonly TextWriter _out;
        private readonly List<Script> _scripts = new List<Script>();
        private readonly Dictionary<Script, int> _nextTick = new Dictionary<Script, int>();
        private readonly List<Control> _queuedControls = new List<Control>();
        private readonly List<Control> _heldControls = new List<Control>();
        private readonly Dictionary<Control, bool> _queuedHolds = new Dictionary<Control, bool>();
        private readonly List<ShownEntry> _shown = new List<ShownEntry>();
        private List<ScreenEntry> _drawn = new List<ScreenEntry>();
        private string _scriptDirectory;
        private int _frames;

        /// <summary>A host writing its output to the given writer.</summary>
        public ScriptHost(TextWriter output)
        {
            _out = output ?? TextWriter.Null;
        }

        /// <summary>The scripts created, in the order created.</summary>
        public IReadOnlyList<Script> Scripts => _scripts;

        /// <summary>
        /// Sets up the world the game has when scripts load: the player's character standing at a position, three
        /// peds on foot near it, a parked motorbike and a police car with a driver.
        /// </summary>
        public void SetUpWorld()
        {
            Ped player = Game.Player.Character;
            player.Position = new Vector3(250f, -1000f, World.GroundHeight);
            player.Heading = 90f;

            World.CreatePed(PedHash.Cop01SMY, player.GetOffsetPosition(new Vector3(1.5f, 4f, 0f)), 270f);
            World.CreatePed(PedHash.Sheriff01SMY, player.GetOffsetPosition(new Vector3(-3f, 6f, 0f)), 180f);
            World.CreatePed(PedHash.Armymech01SMY, player.GetOffsetPosition(new Vector3(5f, -2f, 0f)), 0f);

            World.CreateVehicle(VehicleHash.Bati, player.GetOffsetPosition(new Vector3(-4f, 2f, 0f)), 90f);
            Vehicle police = World.CreateVehicle(VehicleHash.Police, player.GetOffsetPosition(new Vector3(6f, 10f, 0f)), 90f);
            police?.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Cop01SMY);
            if (police != null)
            {
                police.IsEngineRunning = true;
            }
        }

        /// <summary>
        /// Loads the script assembly and creates each non-abstract <see cref="Script"/> class in it with its
        /// parameterless constructor, as the game's script host does. A script whose constructor throws is not run.
        /// </summary>
        public void Load(string assemblyPath)
        {
            string fullPath = Path.GetFullPath(assemblyPath);
            _scriptDirectory = Path.GetDirectoryName(fullPath);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBesideScripts;
            _out.WriteLine("loading " + fullPath);

            Assembly assembly = Assembly.LoadFrom(fullPath);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                foreach (Exception loaderException in ex.LoaderExceptions.Where(e => e != null).Distinct())
                {
                    PrintException("loading " + assembly.GetName().Name, loaderException);
                }
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(Script).IsAssignableFrom(t)))
            {
                try
                {
                    var script = (Script)Activator.CreateInstance(type);
                    _scripts.Add(script);
                    _nextTick[script] = Game.GameTime;
                    _out.WriteLine("script " + type.FullName + " started");
                }
                catch (TargetInvocationException ex)
                {
                    PrintException(type.FullName + " constructor", ex.InnerException ?? ex);
                }
                catch (Exception ex)
                {
                    PrintException(type.FullName + " constructor", ex);
                }
            }
            if (_scripts.Count == 0)
            {
                _out.WriteLine("no script class in " + Path.GetFileName(fullPath));
            }
            CollectScreen(false);
        }

        /// <summary>Runs the commands read from a reader until its end or "quit".</summary>
        public void Run(TextReader commands)
        {
            string line;
            while ((line = commands.ReadLine()) != null)
            {
                if (!Execute(line))
                {
                    return;
                }
            }
        }

        /// <summary>Runs one command line; false after "quit".</summary>
        public bool Execute(string line)
        {
            string text = (line ?? string.Empty).Trim();
            if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }
            _out.WriteLine("> " + text);
            int space = text.IndexOf(' ');
            string command = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string argument = space < 0 ? string.Empty : text.Substring(space + 1).Trim();

            switch (command)
            {
                case "tick":
                    Tick(argument);
                    return true;
                case "key":
                    Key(argument);
                    return true;
                case "control":
                    PressControl(argument);
                    return true;
                case "hold":
                case "release":
                    HoldControl(argument, command == "hold");
                    return true;
                case "axis":
                    Axis(argument);
                    return true;
                case "face":
                case "place":
                case "speed":
                case "health":
                case "kill":
                case "weapon":
                case "seat":
                case "wanted":
                case "model":
                    PlayerPart(command, argument);
                    return true;
                case "input":
                    Game.UserInput = argument;
                    return true;
                case "call":
                    Call(argument);
                    return true;
                case "screen":
                    PrintScreen();
                    return true;
                case "world":
                    PrintWorld();
                    return true;
                case "quit":
                    Quit();
                    return false;
                default:
                    _out.WriteLine("unknown command: " + command + " (tick [N], key NAME, control NAME, hold NAME, release NAME, axis NAME VALUE, face N, place N X Y [HEADING], speed N V, health N VALUE, kill N [BY], weapon N NAME, seat N VEHICLE SEAT, wanted N, model NAME, input TEXT, call CONTACT, screen, world, quit)");
                    return true;
            }
        }

        /// <summary>Runs one frame: the clock moves on, controls held or released from this frame and those pressed for it change, each script due ticks.</summary>
        public void Frame()
        {
            Game.AdvanceFrame(Game.FrameTimeMs);
            foreach (Control control in _heldControls)
            {
                Game.ReleaseControl(control);
            }
            _heldControls.Clear();
            foreach (KeyValuePair<Control, bool> hold in _queuedHolds)
            {
                if (hold.Value)
                {
                    Game.PressControl(hold.Key);
                }
                else
                {
                    Game.ReleaseControl(hold.Key);
                }
            }
            _queuedHolds.Clear();
            foreach (Control control in _queuedControls)
            {
                Game.PressControl(control);
                _heldControls.Add(control);
            }
            _queuedControls.Clear();

            foreach (Script script in _scripts)
            {
                // A script with an Interval ticks once that time has passed since its last tick.
                if (script.Interval > 0 && Game.GameTime < _nextTick[script])
                {
                    continue;
                }
                _nextTick[script] = Game.GameTime + script.Interval;
                try
                {
                    script.RaiseTickInFrame();
                }
                catch (Exception ex)
                {
                    PrintException(script.GetType().Name + ".Tick", ex);
                }
            }
            _frames++;
            CollectScreen(true);
        }

        private void Tick(string argument)
        {
            int count = 1;
            if (argument.Length > 0 && (!int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 0))
            {
                _out.WriteLine("tick takes a number of frames: " + argument);
                return;
            }
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
            _out.WriteLine("frame " + _frames + ", game time " + Game.GameTime + " ms");
        }

        private void Key(string argument)
        {
            Keys keys;
            try
            {
                keys = (Keys)Enum.Parse(typeof(Keys), argument, true);
            }
            catch (ArgumentException)
            {
                _out.WriteLine("unknown key: " + argument);
                return;
            }
            var args = new KeyEventArgs(keys);
            foreach (Script script in _scripts)
            {
                try
                {
                    script.RaiseKeyDown(args);
                }
                catch (Exception ex)
                {
                    PrintException(script.GetType().Name + ".KeyDown", ex);
                }
            }
            CollectScreen(false);
        }

        private void PressControl(string argument)
        {
            if (TryControl(argument, out Control control))
            {
                _queuedControls.Add(control);
            }
        }

        private void HoldControl(string argument, bool hold)
        {
            if (TryControl(argument, out Control control))
            {
                _queuedHolds[control] = hold;
            }
        }

        private void Axis(string argument)
        {
            string[] words = Words(argument);
            if (words.Length != 2 || !Number(words[1], out float value) || value < -1f || value > 1f)
            {
                _out.WriteLine("usage: axis NAME VALUE (VALUE -1..1)");
                return;
            }
            if (TryControl(words[0], out Control control))
            {
                Game.SetControlValue(control, value);
            }
        }

        private bool TryControl(string name, out Control control)
        {
            if (!Enum.TryParse(name, true, out control) || !Enum.IsDefined(typeof(Control), control))
            {
                _out.WriteLine("unknown control: " + name);
                return false;
            }
            return true;
        }

        /// <summary>Does the player's part a command names (see the header) and prints the changed entity's world line.</summary>
        private void PlayerPart(string command, string argument)
        {
            Entity changed = ChangeEntity(command, Words(argument));
            _out.WriteLine(changed != null ? WorldLine(changed) : "usage: " + Usages[command]);
        }

        /// <summary>Changes the world as a command asks; the entity changed, or null when the arguments are bad.</summary>
        private static Entity ChangeEntity(string command, string[] words)
        {
            Ped player = Game.Player.Character;
            Entity entity = words.Length > 0 ? FindEntity(words[0]) : null;
            Ped ped = entity as Ped;
            float x = 0f, y = 0f, heading = entity?.Heading ?? 0f;
            switch (command)
            {
                case "face":
                    if (words.Length != 1 || entity == null || entity == player)
                    {
                        return null;
                    }
                    player.Heading = (entity.Position - player.Position).ToHeading();
                    return player;
                case "place":
                    if (entity == null || words.Length < 3 || words.Length > 4 || !Number(words[1], out x) || !Number(words[2], out y)
                        || (words.Length == 4 && !Number(words[3], out heading)))
                    {
                        return null;
                    }
                    if (ped?.CurrentVehicle != null)
                    {
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, ped, ped.CurrentVehicle, (int)LeaveVehicleFlags.WarpOut);
                    }
                    entity.Position = new Vector3(x, y, World.GroundHeight);
                    entity.Heading = heading;
                    return entity;
                case "speed":
                    if (entity == null || words.Length != 2 || !Number(words[1], out x))
                    {
                        return null;
                    }
                    entity.Speed = x;
                    return entity;
                case "health":
                    if (entity == null || words.Length != 2 || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int health))
                    {
                        return null;
                    }
                    entity.Health = health;
                    return entity;
                case "kill":
                    Entity killer = words.Length == 2 ? FindEntity(words[1]) : null;
                    if (ped == null || words.Length > 2 || (words.Length == 2 && killer == null))
                    {
                        return null;
                    }
                    ped.Killer = killer;
                    ped.Kill();
                    return ped;
                case "weapon":
                    if (ped == null || words.Length != 2 || !Enum.TryParse(words[1], true, out WeaponHash weapon) || !Enum.IsDefined(typeof(WeaponHash), weapon))
                    {
                        return null;
                    }
                    ped.Weapons.Give(weapon, 250, true, true);
                    return ped;
                case "seat":
                    Vehicle vehicle = words.Length == 3 ? FindEntity(words[1]) as Vehicle : null;
                    if (ped == null || vehicle == null || !Enum.TryParse(words[2], true, out VehicleSeat seat) || seat < VehicleSeat.Driver
                        || (int)seat >= vehicle.PassengerCapacity || !vehicle.IsSeatFree(seat))
                    {
                        return null;
                    }
                    Function.Call(Hash.SET_PED_INTO_VEHICLE, ped, vehicle, seat);
                    return ped;
                case "wanted":
                    if (words.Length != 1 || !int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) || level < 0 || level > 5)
                    {
                        return null;
                    }
                    Game.Player.Wanted.SetWantedLevel(level, false);
                    Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                    return player;
                case "model":
                    if (words.Length != 1 || !Enum.TryParse(words[0], true, out PedHash model) || !Enum.IsDefined(typeof(PedHash), model))
                    {
                        return null;
                    }
                    Game.Player.ChangeModel(new Model(model));
                    return player;
                default:
                    return null;
            }
        }

        /// <summary>The entity of a handle as "world" prints it ("#2" or "2"), or null.</summary>
        private static Entity FindEntity(string word)
        {
            return int.TryParse(word.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int handle) ? Entity.FromHandle(handle) : null;
        }

        private static bool Number(string word, out float value) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static string[] Words(string argument) => argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        private void Call(string argument)
        {
            List<iFruitContact> contacts = CustomiFruit.Phones.SelectMany(p => p.Contacts).ToList();
            iFruitContact contact = contacts.FirstOrDefault(c => string.Equals((c.Name ?? string.Empty).Trim(), argument, StringComparison.OrdinalIgnoreCase));
            if (contact == null && int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && number >= 1 && number <= contacts.Count)
            {
                contact = contacts[number - 1];
            }
            if (contact == null)
            {
                _out.WriteLine("no contact " + argument + "; the phone's contacts:");
                for (int i = 0; i < contacts.Count; i++)
                {
                    _out.WriteLine("  " + (i + 1) + ". " + Quote(contacts[i].Name) + (contacts[i].Active ? string.Empty : " (inactive)"));
                }
                return;
            }
            if (!contact.Active)
            {
                _out.WriteLine("contact " + Quote(contact.Name) + " is inactive: it does not answer");
            }
            try
            {
                contact.Answer();
            }
            catch (Exception ex)
            {
                PrintException("contact " + Quote(contact.Name) + " Answered", ex);
            }
            CollectScreen(false);
        }

        private void Quit()
        {
            foreach (Script script in _scripts)
            {
                try
                {
                    script.RaiseAborted();
                }
                catch (Exception ex)
                {
                    PrintException(script.GetType().Name + ".Aborted", ex);
                }
            }
            CollectScreen(false);
            _out.WriteLine("scripts aborted at game time " + Game.GameTime + " ms");
        }

        /// <summary>
        /// Takes what the stand-in's screen recorded. Notifications, subtitles and help text are kept until the
        /// next "screen" (a repeat of the last of its kind is counted, not listed again); drawn text and menus are what
        /// the last frame drew.
        /// </summary>
        private void CollectScreen(bool endOfFrame)
        {
            List<ScreenEntry> entries = Screen.TakeEntries();
            var drawn = new List<ScreenEntry>();
            foreach (ScreenEntry entry in entries)
            {
                if (entry.Kind == ScreenEntryKind.Text || entry.Kind == ScreenEntryKind.Menu)
                {
                    drawn.Add(entry);
                    continue;
                }
                ShownEntry last = _shown.LastOrDefault(s => s.Entry.Kind == entry.Kind);
                if (last != null && last.Entry.Text == entry.Text)
                {
                    last.Count++;
                }
                else
                {
                    _shown.Add(new ShownEntry(entry));
                }
            }
            if (endOfFrame)
            {
                _drawn = drawn;
            }
            else
            {
                _drawn.AddRange(drawn);
            }
        }

        private void PrintScreen()
        {
            _out.WriteLine("-- screen at game time " + Game.GameTime + " ms --");
            if (_shown.Count == 0)
            {
                _out.WriteLine("(no notification, subtitle or help text since the last screen)");
            }
            foreach (ShownEntry shown in _shown)
            {
                _out.WriteLine("[" + shown.Entry.Kind + " at " + shown.Entry.GameTime + " ms" + (shown.Count > 1 ? ", shown " + shown.Count + " times" : string.Empty) + "] " + Indent(shown.Entry.Text));
            }
            _shown.Clear();
            _out.WriteLine("-- drawn in the last frame --");
            if (_drawn.Count == 0)
            {
                _out.WriteLine("(no text, no open menu)");
            }
            foreach (ScreenEntry entry in _drawn)
            {
                _out.WriteLine("[" + entry.Kind + "] " + Indent(entry.Text));
            }
        }

        private void PrintWorld()
        {
            _out.WriteLine("-- world at game time " + Game.GameTime + " ms --");
            foreach (Entity entity in World.Entities.OrderBy(e => e.Handle))
            {
                _out.WriteLine(WorldLine(entity));
            }
            foreach (Blip blip in World.GetAllBlips().OrderBy(b => b.Handle))
            {
                _out.WriteLine("blip #" + blip.Handle + (blip.Entity != null ? " on #" + blip.Entity.Handle : string.Empty)
                    + " at " + Format(blip.Position) + " sprite " + blip.Sprite + " colour " + blip.Color + " scale " + Format(blip.Scale)
                    + (string.IsNullOrEmpty(blip.Name) ? string.Empty : " name " + Quote(blip.Name))
                    + (blip.IsFlashing ? " flashing" : string.Empty) + (blip.IsShortRange ? " short-range" : string.Empty));
            }
        }

        /// <summary>The line "world" prints for an entity.</summary>
        private static string WorldLine(Entity entity)
        {
            if (entity is Ped ped)
            {
                WeaponHash weapon = ped.Weapons.Current?.Hash ?? WeaponHash.Unarmed;
                return (ped.IsPlayer ? "player ped #" : "ped #") + ped.Handle + " " + ModelName(ped.Model) + " type " + ped.PedType + Place(ped)
                    + (weapon != WeaponHash.Unarmed ? " armed " + weapon : string.Empty)
                    + (ped.IsPlayer ? " wanted " + Game.Player.Wanted.WantedLevel + (Game.Player.IsInvincible ? " invincible" : string.Empty) : string.Empty)
                    + (ped.IsRagdoll ? " ragdoll" : string.Empty)
                    + (ped.IsInVehicle() ? " in vehicle #" + ped.CurrentVehicle.Handle + " (" + ped.SeatIndex + ")" : string.Empty)
                    + " task " + (ped.Task.Current?.ToString() ?? "none");
            }
            if (entity is Vehicle vehicle)
            {
                return "vehicle #" + vehicle.Handle + " " + ModelName(vehicle.Model) + Place(vehicle)
                    + " engine " + (vehicle.IsEngineRunning ? "on" : "off")
                    + (vehicle.IsSirenActive ? " siren" : string.Empty)
                    + " occupants [" + string.Join(", ", vehicle.Occupants.Select(p => "#" + p.Handle)) + "]";
            }
            return "prop #" + entity.Handle + " " + ModelName(entity.Model) + Place(entity);
        }

        private static string Place(Entity entity)
        {
            return " at " + Format(entity.Position) + " heading " + Format(entity.Heading)
                + (entity.Speed > 0f ? " speed " + Format(entity.Speed) : string.Empty)
                + " health " + entity.Health + "/" + entity.MaxHealth + (entity.IsDead ? " dead" : " alive")
                + (entity.IsPersistent ? " mission" : string.Empty)
                + (entity.IsVisible ? string.Empty : " invisible")
                + (entity.IsAttached() ? " attached" : string.Empty);
        }

        private static string ModelName(Model model)
        {
            uint hash = unchecked((uint)model.Hash);
            if (Enum.IsDefined(typeof(PedHash), hash))
            {
                return ((PedHash)hash).ToString();
            }
            if (Enum.IsDefined(typeof(VehicleHash), hash))
            {
                return ((VehicleHash)hash).ToString();
            }
            return model.ToString();
        }

        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Format(Vector3 v) => "(" + Format(v.X) + ", " + Format(v.Y) + ", " + Format(v.Z) + ")";

        private static string Quote(string text) => "\"" + (text ?? string.Empty) + "\"";

        private static string Indent(string text) => (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "    ");

        private void PrintException(string where, Exception ex)
        {
            _out.WriteLine("!! exception in " + where + " at game time " + Game.GameTime + " ms:");
            _out.WriteLine(ex.ToString());
        }

        private Assembly ResolveBesideScripts(object sender, ResolveEventArgs args)
        {
            if (_scriptDirectory == null)
            {
                return null;
            }
            string candidate = Path.Combine(_scriptDirectory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }

        /// <summary>A notification, subtitle or help text, and how many times in a row it was shown.</summary>
        private sealed class ShownEntry
        {
            internal ShownEntry(ScreenEntry entry)
            {
                Entry = entry;
                Count = 1;
            }

            internal ScreenEntry Entry { get; }

            internal int Count { get; set; }
        }
    }
}
