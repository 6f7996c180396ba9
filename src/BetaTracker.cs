/*
 * Records which City Builder features the player uses in each game mode, collects the player's
 * "works" or "problem" verdicts on them, and reports both to the beta website. Use events from
 * Features go into a pending list. Once the game mode is known they go through Add, which updates
 * the persisted seen, rated and queue lists and may queue a popup. Update runs a send countdown
 * that registers a tester code first and then posts batches of queued entries. OnGUI draws either
 * the panel or the popup; popup button clicks are stored and applied in the next Update. While the
 * panel is open, the static open flag lets the Harmony patches block player input and mouse
 * capture.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using ValheimAnno;

namespace CityBuilderBeta
{
    // Beta feedback for the City Builder mod's features.
    [BepInPlugin(Guid, "CityBuilder Beta Tracker", Version)]
    [BepInDependency("rusty.worldedit", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("rusty.valheimcitybuilder", BepInDependency.DependencyFlags.HardDependency)]
    public class BetaTracker : BaseUnityPlugin
    {
        public const string Guid = "selmeto.citybuilder.betatracker";
        public const string Version = "1.3.6";
        /// <summary>
        /// Cap for a tester name, both for the name field in the panel and for a name taken from
        /// Steam.
        /// </summary>
        private const int MaxNameLength = 32;
        public const string Site = "https://citybuilder-beta.example/beta";
        private const string Api = "https://citybuilder-beta.example/api/rpc/";

        /// <summary>
        /// One queued report line. With verdict 0 it only counts uses; 1 is a "works" verdict and
        /// -1 is a "problem" verdict, which may carry a note. The entry is sent as part of
        /// ReportBody.p_entries.
        /// </summary>
        [Serializable]
        public class Entry
        {
            public string id; public string mode; public string ver; public int uses; public int verdict; public string note = "";
        }

        /// <summary>
        /// Persisted as JSON in the config folder by Save and Load. Entries in seen have the form
        /// "id|mode|version", where version is the mod version the feature was used with.
        /// </summary>
        [Serializable]
        public class State
        {
            public List<Entry> queue = new List<Entry>();
            public List<string> seen = new List<string>();
            // "id|mode|version|n" - the tester's verdict per feature, mode and mod version
            public List<string> rated = new List<string>();
        }
        /// <summary>
        /// Replaced as a whole by Load; a file that is missing or unreadable leaves a fresh empty
        /// State.
        /// </summary>
        State state = new State();
        /// <summary>
        /// Feature ids reported by Features.Used before the game mode is known. Update hands them
        /// to Add once a mode exists.
        /// </summary>
        readonly List<string> pending = new List<string>();

        /// <summary>
        /// Fetched by reflection; each is null when Features has no such field, and Block then does
        /// nothing.
        /// </summary>
        static readonly FieldInfo fiOverlayRect = typeof(Features).GetField("OverlayRect");
        static readonly FieldInfo fiOverlayFrame = typeof(Features).GetField("OverlayFrame");
        /// <summary>
        /// Static because the Harmony patch methods NoInput and SkipCapture are static and read it.
        /// </summary>
        private static bool open;
        ConfigEntry<string> cfgName;
        ConfigEntry<string> cfgCode;
        ConfigEntry<string> cfgApi;
        ConfigEntry<Key> cfgKey;
        ConfigEntry<bool> cfgPopups;
        ConfigEntry<float> cfgPopupSeconds;

        ConfigEntry<Key> cfgWorksKey, cfgProblemKey;
        string statePath;
        string mode;                 // sp, mp_host, mp_client, dedicated - known a few seconds into the world
        /// <summary>
        /// Time.time at which the local player and ZNet were first both present. -1 means not in a
        /// world.
        /// </summary>
        float inWorldT = -1;
        /// <summary>
        /// Countdown to the next Send in unscaled seconds. The first attempt comes 20 s after load,
        /// and later timers come from Send, Register, Add and the panel buttons.
        /// </summary>
        float sendT = 20f;
        /// <summary>
        /// busy is true while Post has a request in flight, so Update starts no second one. placed
        /// records that the window was centred once.
        /// </summary>
        bool busy, placed;
        string lastResult = "nothing sent yet";
        /// <summary>
        /// Default size; OnGUI shrinks it to the screen and centres it the first time the panel
        /// opens.
        /// </summary>
        Rect win = new Rect(0, 0, 900, 660);
        Vector2 scroll;
        int area;
        string noteFor;   // feature whose text-in-box is open
        string noteText = "";
        int noteVerdict;
        ConfigEntry<bool> cfgSteamName;
        string nameField = "";
        // popups: features used for the first time in a mode that still need a verdict
        readonly List<string> popups = new List<string>();
        float popT;
        string popAction;                         // works / problem / later / skip, applied in the next Update
        string focusId;            // set while the panel goes straight to the problem text box

        GUIStyle sWin, sText, sDim, sHead, sRow, sRowAlt, sBox, sTab, sBtn, sField;

        /// <summary>
        /// Runs Init only when the Features type is found in an assembly named WorldEdit. Otherwise
        /// the plugin disables itself, and active stays false, so OnDestroy does not save.
        /// </summary>
        void Awake()
        {
            // Needs the beta hooks in World Edit (Valheim City Builder 1.8.0 and newer).
            if (AccessTools.TypeByName("ValheimAnno.Features")?.Assembly.GetName().Name != "WorldEdit")
            {
                Logger.LogWarning("This Valheim City Builder is older than 1.8.0 (no beta hooks in World Edit), the Beta Tracker stays off. Update the mod to take part.");
                enabled = false;
                return;
            }
            active = true;
            Init();
        }

        /// <summary>
        /// Keeping Init from being inlined keeps its references to the mod's types out of Awake.
        /// Those types are then only needed once the check in Awake has passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Init()
        {
            cfgName = Config.Bind("Tester", "Name", "", "Your tester name on the website. Nothing is sent while it is empty.");
            cfgCode = Config.Bind("Tester", "Code", "", "Filled in by the tracker when it first reaches the website. Keep it to stay the same tester.");
            cfgApi = Config.Bind("Tester", "Api", Api, "Address of the beta website's API that registrations and reports go to");
            cfgSteamName = Config.Bind("Tester", "UseSteamName", true, "When Name is empty, takes your Steam name as tester name. False: nothing is sent until you set a name yourself.");
            cfgKey = Config.Bind("Tester", "PanelKey", Key.F9, "Opens the list of features to rate");
            cfgPopups = Config.Bind("Popup", "Enabled", true, "Show a popup the first time you use a feature in a game mode, to rate it right away");
            cfgPopupSeconds = Config.Bind("Popup", "Seconds", 20f, "How long each popup stays before the next one (it stays in the F9 list either way)");
            cfgWorksKey = Config.Bind("Popup", "WorksKey", Key.PageUp, "Rates the feature in the popup as working (None = off)");
            cfgProblemKey = Config.Bind("Popup", "ProblemKey", Key.PageDown, "Opens the panel to describe a problem with the feature in the popup (None = off)");
            nameField = cfgName.Value;
            statePath = Path.Combine(Paths.ConfigPath, "citybuilder_beta_state.json");
            // Load runs before the Used handler is attached, so no use event can reach the state
            // before it is read from disk.
            Load();
            Features.Used += OnUsed;
            // our own panel must not move the player / look around / fire tools while it is open
            var harmony = new Harmony(Guid);
            // TakeInput gets a postfix that forces a false result while the panel is open.
            // UpdateMouseCapture gets a prefix that skips the original while the panel is open.
            Patch(harmony, typeof(Player), "TakeInput", nameof(NoInput), false);
            Patch(harmony, typeof(PlayerController), "TakeInput", nameof(NoInput), false);
            Patch(harmony, typeof(GameCamera), "UpdateMouseCapture", nameof(SkipCapture), true);
            Logger.LogInfo("Beta Tracker " + Version + " for Valheim City Builder " + Features.Version + ", "
                + Features.All.features.Count + " features"
                + (Named ? ", tester " + cfgName.Value : " – set a tester name (F9 or config) to take part"));
        }

        /// <summary>
        /// Applies the named static method of this class as a prefix or a postfix. A method that
        /// cannot be found or patched only logs a warning, so the tracker keeps running without
        /// that block.
        /// </summary>
        void Patch(Harmony harmony, Type t, string method, string patch, bool prefix)
        {
            try
            {
                var patchMethod = new HarmonyMethod(typeof(BetaTracker), patch);
                harmony.Patch(AccessTools.Method(t, method), prefix ? patchMethod : null, prefix ? null : patchMethod);
            }
            catch (Exception e) { Logger.LogWarning("Patch " + t.Name + "." + method + ": " + e.Message); }
        }
        static void NoInput(ref bool __result) { if (open) __result = false; }
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the camera does not
        /// capture the mouse while the panel is open.
        /// </summary>
        static bool SkipCapture() { return !open; }

        /// <summary>
        /// A name counts only with at least 2 characters after trimming. For example, " a " is not
        /// enough, and nothing is sent while Named is false.
        /// </summary>
        bool Named { get { return !string.IsNullOrEmpty(cfgName.Value) && cfgName.Value.Trim().Length >= 2; } }

        static string KeyHint(Key k) { return k == Key.None ? "" : "  (" + k + ")"; }

        static readonly string[] ModeNames = { "sp", "mp_host", "mp_client", "dedicated" };

        void OnUsed(string id)
        {
            // At 1000 pending ids, further uses are dropped until Update flushes the list.
            if (pending.Count < 1000) pending.Add(id);
        }

        /// <summary>
        /// The order of the checks matters. Single player comes first. Any other server instance
        /// reports mp_host. A client reports mp_client, or "dedicated" when the server it joined is
        /// dedicated.
        /// </summary>
        static string Mode()
        {
            if (ZNet.IsSinglePlayer) return "sp";
            if (ZNet.instance.IsServer()) return "mp_host";
            if (!ZNet.instance.IsCurrentServerDedicated()) return "mp_client";
            return "dedicated";
        }

        void Update()
        {
            TryTakeSteamName();
            // Leaving the world clears the mode, so it is detected again for the next world.
            if (Player.m_localPlayer == null || ZNet.instance == null) { inWorldT = -1; mode = null; }
            else
            {
                if (inWorldT < 0) inWorldT = Time.time;
                // The mode is fixed only after 8 s in the world. Uses from those first seconds
                // wait in pending and are then credited to the detected mode.
                if (mode == null && Time.time - inWorldT > 8f)
                {
                    mode = Mode();
                    Logger.LogInfo("Game mode: " + ModeText(mode));
                }
            }
            if (mode != null && pending.Count > 0)
            {
                // Each pending use counts as one use without a verdict. The state is saved once
                // for the whole batch.
                foreach (var id in pending) Add(id, mode, 1, 0, "");
                pending.Clear();
                Save();
            }
            var kb = Keyboard.current;
            // The panel key is ignored while the chat, the console or a text input has focus, so
            // typing its key there does not toggle the panel.
            if (kb != null && kb[cfgKey.Value].wasPressedThisFrame && !Typing())
            {
                open = !open;
                noteFor = null; focusId = null;
            }
            if (open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

            TickPopup(kb);

            sendT -= Time.unscaledDeltaTime;
            // While a request is running, the timer keeps running below zero, so the next Update
            // after busy clears sends at once.
            if (sendT <= 0f && !busy) { sendT = 60f; Send(); }
        }

        const float SteamNameRetrySeconds = 10f;
        float steamNameRetryAt;

        // Steam name only once a name is actually needed (name empty, sending off): no Steam
        // scan at every startup, retried quietly while Steam is not there yet
        void TryTakeSteamName()
        {
            // Only an empty or whitespace name with UseSteamName on triggers a lookup, at most
            // once every 10 s. A one-letter name set by hand leaves Named false and is not
            // replaced.
            if (Named || !cfgSteamName.Value || !string.IsNullOrWhiteSpace(cfgName.Value) || Time.unscaledTime < steamNameRetryAt) return;
            steamNameRetryAt = Time.unscaledTime + SteamNameRetrySeconds;
            var steam = SteamPersonaName();
            // A Steam name shorter than 2 characters would not make Named true, so it is not
            // stored.
            if (steam.Length < 2) return;
            cfgName.Value = steam;
            nameField = steam;
            Config.Save();
            Logger.LogInfo("Tester name taken from Steam: " + steam);
        }

        // Resolved by name so the build's Steamworks API surface does not have to match.
        static string SteamPersonaName()
        {
            try
            {
                // Looks up the SteamFriends type by name, so a missing type or method gives an
                // empty string through the null checks. Any exception from the call does the same.
                var friends = AccessTools.TypeByName("Steamworks.SteamFriends");
                var name = friends?.GetMethod("GetPersonaName", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, null) as string;
                name = (name ?? "").Trim();
                return name.Substring(0, Math.Min(MaxNameLength, name.Length));
            }
            catch (Exception) { return ""; }
        }

        static bool Typing()
        {
            // A failing check counts as "not typing", so the keys keep working.
            try { if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()) return true; }
            catch { }
            return false;
        }

        void TickPopup(Keyboard kb)
        {
            // Popups pause while the panel is open: no action is applied and the timer does not
            // run.
            if (popups.Count == 0 || open) return;
            // Without a mode, or with popups turned off, queued popups are discarded rather than
            // kept.
            if (mode == null || !cfgPopups.Value) { popups.Clear(); return; }
            // popAction is set by DrawPopup during OnGUI and applied here in the next Update. It
            // is cleared first so a click acts only once.
            var action = popAction;
            popAction = null;
            if (action == "works") { RateWorks(popups[0]); return; }
            if (action == "problem") { AskProblem(popups[0]); return; }
            if (action == "later") { NextPopup(); return; }
            if (action == "skip") { popups.Clear(); return; }
            if (kb != null && !Typing())
            {
                if (Pressed(kb, cfgWorksKey.Value)) { RateWorks(popups[0]); return; }
                if (Pressed(kb, cfgProblemKey.Value)) { AskProblem(popups[0]); return; }
            }
            popT -= Time.unscaledDeltaTime;
            // With Seconds at 20, each popup stays 20 s. Values below 5 still give 5 s.
            if (popT <= 0f) NextPopup();
        }

        static bool Pressed(Keyboard kb, Key k) { return k != Key.None && kb[k].wasPressedThisFrame; }

        /// <summary>
        /// Drops the front popup and restarts the timer for the next one. On an empty list only the
        /// timer is reset.
        /// </summary>
        void NextPopup()
        {
            if (popups.Count > 0) popups.RemoveAt(0);
            popT = Mathf.Max(5f, cfgPopupSeconds.Value);
        }

        /// <summary>
        /// Stores a "works" verdict without a note and moves to the next popup.
        /// </summary>
        void RateWorks(string id)
        {
            Add(id, mode, 0, 1, "");
            Save();
            NextPopup();
        }

        /// <summary>
        /// Removes the popup and opens the panel with a problem note box (verdict -1) for this
        /// feature above the list.
        /// </summary>
        void AskProblem(string id)
        {
            NextPopup();
            open = true;
            focusId = id;
            noteFor = id; noteVerdict = -1; noteText = "";
        }

        // Whether the tester has a verdict on this feature in this mode that still counts (see RatingOf)
        bool Rated(string id, string m) { return RatingOf(id, m) != null; }

        /// <summary>
        /// Returns the stored verdict line for this feature and mode with the highest version,
        /// among those whose version is at least the feature's changed version. When the feature
        /// has no changed version, the current mod version is used. So a verdict given before the
        /// feature last changed no longer counts, and the feature asks again.
        /// </summary>
        string RatingOf(string id, string m)
        {
            var feature = FeatureInfo(id);
            var since = feature != null && !string.IsNullOrEmpty(feature.changed) ? feature.changed : Features.Version;
            var prefix = id + "|" + m + "|";
            return state.rated.Where(r => r.StartsWith(prefix) && VerAtLeast(r.Substring(prefix.Length).Split('|')[0], since))
                .OrderByDescending(r => ParseVer(r.Substring(prefix.Length).Split('|')[0])).FirstOrDefault();
        }
        /// <summary>
        /// An unparsable version counts as 0.0. Such a verdict counts only when the version it is
        /// compared against also parses to 0.0 or lower.
        /// </summary>
        static System.Version ParseVer(string v) { System.Version x; return System.Version.TryParse(v, out x) ? x : new System.Version(0, 0); }
        static bool VerAtLeast(string a, string b) { return ParseVer(a) >= ParseVer(b); }

        /// <summary>
        /// Central update for a use or a verdict. It marks the feature as seen for this mode and
        /// mod version, records a verdict, and queues an entry to send.
        /// </summary>
        void Add(string id, string m, int uses, int verdict, string note)
        {
            var ver = Features.Version;
            var seenKey = id + "|" + m + "|" + ver;
            // Only the first use per feature, mode and mod version marks it as seen and may raise
            // a popup. Later uses only add to the queue count.
            if (uses > 0 && !state.seen.Contains(seenKey))
            {
                state.seen.Add(seenKey);
                // A popup is raised only when the feature has no counting verdict in this mode, is
                // not already waiting, and fewer than 50 popups are waiting.
                if (verdict == 0 && cfgPopups.Value && !Rated(id, m) && !popups.Contains(id) && popups.Count < 50)
                {
                    // When the list was empty the timer starts fresh. A list that is already
                    // showing keeps its running timer.
                    if (popups.Count == 0) popT = Mathf.Max(5f, cfgPopupSeconds.Value);
                    popups.Add(id);
                }
            }
            if (verdict != 0)
            {
                // A new verdict replaces any earlier verdict for the same feature, mode and mod
                // version. Verdicts under other versions stay.
                state.rated.RemoveAll(r => r.StartsWith(seenKey + "|"));
                state.rated.Add(seenKey + "|" + verdict);
            }
            // Plain uses are merged into an unsent use entry with the same feature, mode and
            // version. Verdicts always become entries of their own, so each one is sent. At 2000
            // queued entries, new entries are not queued.
            var prev = verdict == 0 ? state.queue.FirstOrDefault(e => e.id == id && e.mode == m && e.ver == ver && e.verdict == 0) : null;
            if (prev != null) prev.uses += uses;
            else if (state.queue.Count < 2000)
                state.queue.Add(new Entry { id = id, mode = m, ver = ver, uses = uses, verdict = verdict, note = (note ?? "").Trim() });
            // A verdict brings the next send forward to at most 2 s from now.
            if (verdict != 0) sendT = Mathf.Min(sendT, 2f);
        }

        void Send()
        {
            if (!Named) return;
            // Without a tester code, this round registers instead. Send runs again when Register
            // sets the timer.
            if (string.IsNullOrEmpty(cfgCode.Value)) { StartCoroutine(Register()); return; }
            if (state.queue.Count == 0) return;
            // Each report carries a single mod version: up to 200 entries with the version of the
            // oldest queued entry. Entries with other versions wait for later rounds, which come
            // after 5 s while the queue is not empty.
            var ver = state.queue[0].ver;
            var batch = state.queue.Where(e => e.ver == ver).Take(200).ToList();
            // Snapshot of the use counts as sent. For example, an entry sent with 3 uses that
            // gains 2 more during the request keeps 5 - 3 = 2 and stays queued. Verdict entries
            // have 0 uses and are removed.
            var sent = batch.Select(e => e.uses).ToList();
            var env = new ReportBody { p_code = cfgCode.Value, p_version = ver, p_valheim = global::Version.GetVersionString(false), p_entries = batch };
            StartCoroutine(Post("report", MiniJson.Write(env), (ok, text) =>
            {
                if (ok)
                {
                    // Removes exactly the entries that were sent. Uses added to one of them and
                    // entries queued while the request ran stay for the next round.
                    for (int i = 0; i < batch.Count; i++)
                        if ((batch[i].uses -= sent[i]) <= 0) state.queue.Remove(batch[i]);
                    lastResult = "sent " + batch.Count + " at " + DateTime.Now.ToString("HH:mm");
                    Save();
                    if (state.queue.Count > 0) sendT = 5f;
                }
                else
                {
                    lastResult = "not sent: " + Short(text);
                    // the server does not know this tester code: register again with the same name.
                    if (text.Contains("unknown tester code")) { cfgCode.Value = ""; sendT = 5f; }
                    else sendT = 120f;
                }
            }));
        }

        /// <summary>
        /// Run as a coroutine from Send. It waits for Post and only then looks at the answer.
        /// </summary>
        IEnumerator Register()
        {
            var name = cfgName.Value.Trim();
            yield return Post("register_tester", MiniJson.Write(new RegisterBody { p_name = name }), (ok, t) =>
            {
                // The answer has whitespace and quotes trimmed. Only a result of at least 16
                // characters is kept as the tester code. Anything else counts as a failure and is
                // retried after 300 s.
                var answer = t.Trim().Trim('"');
                if (ok && answer.Length >= 16)
                {
                    cfgCode.Value = answer;
                    Config.Save();
                    lastResult = "registered as " + cfgName.Value.Trim() + " – on the website once selmeTo approves you";
                    sendT = 2f;
                    Logger.LogInfo("Registered as beta tester " + cfgName.Value.Trim());
                }
                else { lastResult = "registration failed: " + Short(t); sendT = 300f; }
            });
        }

        /// <summary>
        /// Turns a response into one line for the panel. A 120-character text shows its first 90
        /// characters plus an ellipsis.
        /// </summary>
        static string Short(string s) { s = (s ?? "").Replace("\n", " "); return s.Length > 90 ? s.Substring(0, 90) + "…" : s; }

        void Load()
        {
            try
            {
                // A missing file leaves the current empty state, and a file that reads as null
                // gives a fresh one. A read or parse error is logged, and the state starts fresh.
                if (File.Exists(statePath)) state = MiniJson.Read<State>(File.ReadAllText(statePath)) ?? new State();
            }
            catch (Exception e) { Logger.LogWarning("Beta tracker state: " + e.Message); state = new State(); }
        }
        void Save()
        {
            // A failed write is only logged; the state stays in memory and is written again on the
            // next Save.
            try { File.WriteAllText(statePath, MiniJson.Write(state)); }
            catch (Exception e) { Logger.LogWarning("Beta tracker state: " + e.Message); }
        }
        void OnDestroy() { if (active) Save(); }
        bool active;

        static string ModeText(string m)
        {
            switch (m)
            {
                case "sp": return "singleplayer";
                case "mp_host": return "multiplayer (host)";
                case "mp_client": return "multiplayer (client)";
                case "dedicated": return "dedicated server";
                default: return "not in a world";
            }
        }

        // ---- GUI ----

        static Texture2D Tex(Color c)
        {
            // HideAndDontSave keeps the texture out of the scene and out of unloads of unused
            // assets, so the styles that use it keep working.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        void Styles()
        {
            // Built once, inside OnGUI, because GUI.skin can only be read during GUI calls.
            if (sWin != null) return;
            var light = new Color(0.94f, 0.91f, 0.85f);
            var muted = new Color(0.76f, 0.73f, 0.67f);
            var gold = new Color(0.98f, 0.83f, 0.48f);
            sWin = new GUIStyle(GUI.skin.window)
            {
                fontSize = 16, fontStyle = FontStyle.Bold, padding = new RectOffset(16, 16, 34, 14),
                border = new RectOffset(0, 0, 0, 0)
            };
            sWin.normal.background = sWin.onNormal.background = Tex(new Color(0.09f, 0.085f, 0.075f, 0.98f));
            sWin.normal.textColor = sWin.onNormal.textColor = gold;
            sText = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true, alignment = TextAnchor.MiddleLeft };
            sText.normal.textColor = light;
            sDim = new GUIStyle(sText) { fontSize = 13, wordWrap = true }; sDim.normal.textColor = muted;
            sHead = new GUIStyle(sText) { fontSize = 16 }; sHead.normal.textColor = gold;
            sRow = new GUIStyle { padding = new RectOffset(8, 8, 2, 2), margin = new RectOffset(0, 0, 0, 0) };
            sRow.normal.background = Tex(new Color(1f, 1f, 1f, 0.06f));
            // Rows alternate between a faint background and none, based on the row counter in
            // DrawWindow.
            sRowAlt = new GUIStyle(sRow); sRowAlt.normal.background = null;
            sBox = new GUIStyle { padding = new RectOffset(14, 14, 10, 10) };
            sBox.normal.background = Tex(new Color(0.15f, 0.14f, 0.12f, 0.98f));
            sBtn = new GUIStyle(GUI.skin.button) { fontSize = 14, fixedHeight = 26 };
            sBtn.normal.textColor = sBtn.hover.textColor = sBtn.active.textColor = light;
            sTab = new GUIStyle(sBtn);
            // The "on" states colour the selected area tab in SelectionGrid.
            sTab.onNormal.background = sTab.onHover.background = sTab.onActive.background = Tex(new Color(0.78f, 0.62f, 0.3f, 1f));
            sTab.onNormal.textColor = sTab.onHover.textColor = sTab.onActive.textColor = new Color(0.1f, 0.09f, 0.07f);
            sField = new GUIStyle(GUI.skin.textField) { fontSize = 14, fixedHeight = 26 };
        }

        void OnGUI()
        {
            Styles();
            // A lower depth draws on top of other OnGUI output.
            GUI.depth = -1000;
            if (open)
            {
                // The window is centred and fitted once. On an 800×600 screen it becomes 780×580
                // at (10, 10). After that, the position the player drags it to is kept.
                if (!placed)
                {
                    placed = true;
                    win.width = Mathf.Min(win.width, Screen.width - 20);
                    win.height = Mathf.Min(win.height, Screen.height - 20);
                    win.x = (Screen.width - win.width) / 2;
                    win.y = (Screen.height - win.height) / 2;
                }
                // GUI.Window returns the rectangle after dragging, so storing it in win keeps the
                // move.
                win = GUI.Window(1128749, win, DrawWindow, "CityBuilder Beta Tracker " + Version + "  ·  mod " + Features.Version, sWin);
                Block(win);
            }
            else if (popups.Count > 0 && mode != null && cfgPopups.Value)
                DrawPopup();
        }

        /// <summary>
        /// Writes the rectangle and the current frame number to the static Features fields fetched
        /// by reflection. This is done every frame the panel or popup is drawn.
        /// </summary>
        static void Block(Rect r)
        {
            if (fiOverlayRect == null || fiOverlayFrame == null) return;
            fiOverlayRect.SetValue(null, r);
            fiOverlayFrame.SetValue(null, Time.frameCount);
        }

        static Features.Info FeatureInfo(string id) { return Features.All.features.FirstOrDefault(f => f.id == id); }

        void DrawPopup()
        {
            var feature = FeatureInfo(popups[0]);
            // A popup for an id that is no longer in the feature list is dropped through the
            // "later" action in the next Update.
            if (feature == null) { popAction = "later"; return; }
            float bw = Mathf.Min(640f, Screen.width - 40f);
            Rect r = new Rect((Screen.width - bw) / 2f, 90f, bw, 122f);
            Block(r);
            GUILayout.BeginArea(r, sBox);
            GUILayout.Label("Tested: <b>" + feature.title_en + "</b>"
                + (popups.Count > 1 ? "  <color=#b3b0a3>(" + (popups.Count - 1) + " more)</color>" : ""), sHead);
            GUILayout.Label(feature.desc_en + "  <color=#8d8a80>·  " + ModeText(mode) + "</color>", sDim);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Works" + KeyHint(cfgWorksKey.Value), sBtn, GUILayout.Width(170))) popAction = "works";
            if (GUILayout.Button("Problem" + KeyHint(cfgProblemKey.Value), sBtn, GUILayout.Width(190))) popAction = "problem";
            if (GUILayout.Button("Later", sBtn, GUILayout.Width(80))) popAction = "later";
            GUILayout.FlexibleSpace();
            if (popups.Count > 1 && GUILayout.Button("Skip all", sBtn, GUILayout.Width(90))) popAction = "skip";
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            // countdown bar at the bottom edge of the popup (gold)
            float left = Mathf.Clamp01(popT / Mathf.Max(5f, cfgPopupSeconds.Value));
            GUI.DrawTexture(new Rect(r.x, r.yMax - 3f, r.width * left, 3f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.98f, 0.83f, 0.48f, 0.8f), 0, 0);
            // clicking on the popup must not hit the world behind it
            var ev = Event.current;
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                // Clicks and scrolls inside the popup are consumed here, so later GUI handling
                // does not receive them.
                if (r.Contains(ev.mousePosition)) ev.Use();
            }
        }

        /// <summary>
        /// True when the feature was used with the current mod version in any of the given modes.
        /// </summary>
        bool Used(string id, params string[] modes)
        {
            var ver = Features.Version;
            return modes.Any(m => state.seen.Contains(id + "|" + m + "|" + ver));
        }

        string Badge(string label, string id, params string[] modes)
        {
            // The MP badge passes both the host and the client mode, so it lights up for either.
            return Used(id, modes)
                ? "<color=#7ddc6a><b>" + label + "</b></color>"
                : "<color=#8d8a80>" + label + "</color>";
        }

        // one row for a coming verdict: optional text, then "Send"
        void NoteRow(Features.Info feature)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(noteVerdict > 0 ? "Works – note (optional):" : "What went wrong?", sText, GUILayout.Width(200));
            noteText = GUILayout.TextField(noteText ?? "", 300, sField, GUILayout.Width(470));
            // Send only acts while a mode is known, because the verdict is stored under that mode.
            if (GUILayout.Button("Send", sBtn, GUILayout.Width(70)) && mode != null)
            {
                Add(feature.id, mode, 0, noteVerdict, noteText);
                Save();
                sendT = Mathf.Min(sendT, 2f);
                noteFor = null;
                // A box opened from a popup closes the whole panel after sending, so play
                // continues at once.
                if (focusId == feature.id) { focusId = null; open = false; }
            }
            // The cancel button discards the typed text without storing a verdict.
            if (GUILayout.Button("×", sBtn, GUILayout.Width(30))) { noteFor = null; focusId = null; }
            GUILayout.EndHorizontal();
        }

        void DrawWindow(int id)
        {
            GUILayout.Label("Tester: <b>" + (Named ? cfgName.Value.Trim() : "–") + "</b>   ·   Mode: <b>" + ModeText(mode)
                + "</b>   ·   " + state.queue.Count + " waiting, " + lastResult, sText);
            // The name row stays visible until there is both a valid name and a tester code.
            if (!Named || string.IsNullOrEmpty(cfgCode.Value))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Named ? "Registering soon – or change the name:" : "Pick a tester name to take part:", sText, GUILayout.Width(300));
                nameField = GUILayout.TextField(nameField ?? "", MaxNameLength, sField, GUILayout.Width(220));
                if (GUILayout.Button("Save name", sBtn, GUILayout.Width(110)) && nameField.Trim().Length >= 2)
                {
                    cfgName.Value = nameField.Trim();
                    // A changed name drops the old tester code, and the timer brings the
                    // registration to within 1 s.
                    cfgCode.Value = "";   // new name: register fresh
                    Config.Save();
                    sendT = 1f;
                }
                GUILayout.EndHorizontal();
            }
            // Problem from a popup: the box for exactly this feature, above the list
            var focus = focusId != null ? FeatureInfo(focusId) : null;
            if (focus != null)
            {
                GUILayout.BeginVertical(sBox);
                GUILayout.Label("Problem with: <b>" + focus.title_en + "</b>  <color=#8d8a80>(" + ModeText(mode) + ")</color>", sHead);
                GUILayout.Label(focus.desc_en, sDim);
                NoteRow(focus);
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }
            var areas = new List<string> { "All" };
            // Tabs are "All" followed by each distinct area, in the order it first appears in the
            // feature list.
            areas.AddRange(Features.All.features.Select(f => f.area).Distinct());
            // The stored index is clamped so it stays within the list of tabs.
            area = GUILayout.SelectionGrid(Mathf.Clamp(area, 0, areas.Count - 1), areas.ToArray(), 5, sTab);
            GUILayout.Space(4);
            GUILayout.Label("Green = you used it in this mode with this version. Works / Problem: your verdict for " + ModeText(mode) + " (kept until the feature changes).", sDim);
            scroll = GUILayout.BeginScrollView(scroll);
            int row = 0;
            foreach (var feature in Features.All.features)
            {
                if (area > 0 && feature.area != areas[area]) continue;
                var rated = mode != null ? RatingOf(feature.id, mode) : null;
                GUILayout.BeginHorizontal(row++ % 2 == 0 ? sRow : sRowAlt);
                GUILayout.Label(
                    Badge("SP", feature.id, "sp") + "  "
                    + Badge("MP", feature.id, "mp_host", "mp_client") + "  "
                    + Badge("DS", feature.id, "dedicated"), sText, GUILayout.Width(100));
                // Verdict lines end in "|1" for works. Any other stored verdict is shown as a
                // problem. The description becomes the tooltip shown below the list.
                GUILayout.Label(new GUIContent(feature.title_en + (feature.kind == "fix" ? "  <color=#8d8a80>(fix)</color>" : "")
                    + (rated == null ? "" : rated.EndsWith("|1") ? "  <color=#7ddc6a>works</color>" : "  <color=#ff7a62>problem</color>"), feature.desc_en),
                    sText, GUILayout.Width(530));
                // Rating needs a known mode, so the buttons are greyed out outside a world and
                // during the first seconds in it.
                GUI.enabled = mode != null;
                if (GUILayout.Button("Works", sBtn, GUILayout.Width(80))) { noteFor = feature.id; noteVerdict = 1; noteText = ""; }
                if (GUILayout.Button("Problem", sBtn, GUILayout.Width(90))) { noteFor = feature.id; noteVerdict = -1; noteText = ""; }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // The feature already shown in the problem box at the top gets no second note row
                // in the list.
                if (noteFor == feature.id && focusId != feature.id)
                    NoteRow(feature);
            }
            GUILayout.EndScrollView();
            GUILayout.BeginVertical(sBox, GUILayout.Height(44));
            // GUI.tooltip holds the description of the row under the mouse, set by the GUIContent
            // labels above.
            GUILayout.Label(string.IsNullOrEmpty(GUI.tooltip) ? "Point at a feature to read what it does." : GUI.tooltip, sDim);
            GUILayout.EndVertical();
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open website", sBtn, GUILayout.Width(140))) Application.OpenURL(Site);
            // A zero timer makes the next Update call Send, unless a request is still running.
            if (GUILayout.Button("Send now", sBtn, GUILayout.Width(110))) sendT = 0f;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close (" + cfgKey.Value + ")", sBtn, GUILayout.Width(130))) { open = false; focusId = null; }
            GUILayout.EndHorizontal();
            // Called last so the whole window can be dragged without blocking the buttons drawn
            // before it.
            GUI.DragWindow();
        }

        // ---- JSON envelopes ----

        [Serializable] public class ReportBody { public string p_code, p_version, p_valheim; public List<Entry> p_entries; }
        [Serializable] public class RegisterBody { public string p_name; }

        /// <summary>
        /// Posts the JSON to the configured API address plus the function name. The callback gets
        /// success and either the response body or, when that is empty, the error text.
        /// </summary>
        IEnumerator Post(string fn, string json, Action<bool, string> done)
        {
            busy = true;
            using (var req = new UnityWebRequest(cfgApi.Value + fn, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The request is given up after 20 s and then counts as a failure.
                req.timeout = 20;
                yield return req.SendWebRequest();
                var ok = req.result == UnityWebRequest.Result.Success;
                var text = req.downloadHandler != null && !string.IsNullOrEmpty(req.downloadHandler.text)
                    ? req.downloadHandler.text : (req.error ?? "");
                // busy is cleared before the callback, so a send started by it is not blocked.
                busy = false;
                // An exception in the callback is logged and the coroutine finishes normally.
                try { done(ok, text); } catch (Exception e) { Logger.LogWarning("Beta tracker: " + e.Message); }
            }
        }
    }
}
