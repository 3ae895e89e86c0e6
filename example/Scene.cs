/*
 * The host's part of the engine: builds the scene the scripts expect, as the engine would load it
 * from the scene file. Objects, names, children and components are what the scripts look up or
 * bind (GameObject.Find names, transform paths, text and button indexes, prefab rows, panels with
 * an "isHidden" animator), buttons carry persistent listeners to their handlers, and art is blank.
 * Everything is built under inactive roots and activated at the end, so Awake and OnEnable run
 * with every field already set, as on a scene load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Leguar.SegmentDisplay;

/// <summary>
/// Static state: Build fills Roots and the public references, and Find, All and PathOf read what it
/// built. Each Build creates new objects.
/// </summary>
public static class Scene
{
    /// <summary>Roots of the built scene; Find walks them, inactive objects included.</summary>
    public static readonly List<GameObject> Roots = new List<GameObject>();

    /// <summary>
    /// Null until Build sets them; the builders read these to wire fields and listeners between
    /// managers and pages.
    /// </summary>
    public static BKManager BK;
    public static BiosManager Bios;
    public static GameInterface Games;
    public static HomebrewInterface Homebrew;
    public static GameObject Electric, Camera;

    /// <summary>
    /// One shared sprite for every Image the builders create; Build assigns it before any builder
    /// runs, so no Image is built with a null sprite.
    /// </summary>
    static Sprite blank;

    // ------------------------------------------------------------------ helpers

    static GameObject Root(string name)
    {
        // Roots start inactive, so nothing built under them wakes until Build activates them at
        // the end.
        GameObject obj = new GameObject(name);
        obj.SetActive(false);
        Roots.Add(obj);
        return obj;
    }

    /// <summary>
    /// The RectTransform makes each object a UI element, and SetParent with worldPositionStays
    /// false keeps its local values. A child built with active false stays inactive after its root
    /// is activated.
    /// </summary>
    static GameObject Obj(string name, GameObject parent, bool active = true)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform));
        obj.transform.SetParent(parent.transform, false);
        obj.SetActive(active);
        return obj;
    }

    /// <summary>A page: shown and hidden with SetActive, faded through its CanvasGroup.</summary>
    static GameObject Page(string name, GameObject parent, bool active)
    {
        // The CanvasGroup is what Program's Show checks for zero alpha and its Blocked checks for
        // interactable.
        GameObject obj = Obj(name, parent, active);
        obj.AddComponent<CanvasGroup>();
        return obj;
    }

    /// <summary>A dialog: always active, shown and hidden by its animator's isHidden bool.</summary>
    static GameObject Panel(string name, GameObject parent)
    {
        GameObject obj = Obj(name, parent);
        obj.AddComponent<CanvasGroup>();
        // isHidden is true from the start, so every dialog begins hidden and Program refuses its
        // controls until a script sets the bool to false.
        obj.AddComponent<Animator>().SetBool("isHidden", true);
        return obj;
    }

    static TMP_Text Text(string name, GameObject parent, string text = "")
    {
        // TextMeshProUGUI is the concrete component added; callers get it as the TMP_Text base
        // type.
        TMP_Text t = Obj(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>
    /// Like a page without the active flag: a container with its own CanvasGroup for fading or
    /// blocking its children.
    /// </summary>
    static GameObject Group(string name, GameObject parent)
    {
        GameObject obj = Obj(name, parent);
        obj.AddComponent<CanvasGroup>();
        return obj;
    }

    /// <summary>A button with an optional label and a persistent onClick listener.</summary>
    static GameObject Button(string name, GameObject parent, string label, UnityEngine.Object target = null,
        string method = null, object arg = null)
    {
        // The Image gets the blank sprite and is also set as the Button's target graphic.
        GameObject obj = Obj(name, parent);
        Image image = obj.AddComponent<Image>();
        image.sprite = blank;
        Button button = obj.AddComponent<Button>();
        button.image = image;
        // The label child is always named Label, which Show prints under its button's name; a null
        // label leaves the button without text, as the row templates need.
        if (label != null)
            Text("Label", obj, label);
        // With no target no listener is added; Listen can add one afterwards.
        if (target != null)
            button.onClick.AddPersistentListener(target, method, arg);
        return obj;
    }

    /// <summary>
    /// The object must already carry a Button, or the onClick access throws NullReferenceException.
    /// Each call adds one more persistent listener to those already there.
    /// </summary>
    static Button Listen(GameObject obj, UnityEngine.Object target, string method, object arg = null)
    {
        Button button = obj.GetComponent<Button>();
        button.onClick.AddPersistentListener(target, method, arg);
        return button;
    }

    /// <summary>A page switch as a scene holds it: two SetActive listeners.</summary>
    static GameObject Switch(string name, GameObject parent, string label, GameObject from, GameObject to)
    {
        // The click hides FROM through a SetActive(false) listener and shows TO through a
        // SetActive(true) listener on the same button.
        GameObject obj = Button(name, parent, label, from, "SetActive", false);
        Listen(obj, to, "SetActive", true);
        return obj;
    }

    /// <summary>
    /// A null target leaves the toggle with no listener, as the homebrew row's Keep toggle is
    /// built.
    /// </summary>
    static Toggle Toggle(string name, GameObject parent, UnityEngine.Object target, string method, object arg = null)
    {
        GameObject obj = Obj(name, parent);
        obj.AddComponent<Image>().sprite = blank;
        Toggle toggle = obj.AddComponent<Toggle>();
        if (target != null)
            toggle.onValueChanged.AddPersistentListener(target, method, arg);
        return toggle;
    }

    /// <summary>A scroll list: NAME (ScrollRect) / Viewport / ItemsButtons, as the scripts find it.</summary>
    static GameObject List(string name, GameObject parent)
    {
        // The ScrollRect is added with no viewport or content assigned; only the child names and
        // nesting are set.
        GameObject obj = Obj(name, parent);
        obj.AddComponent<ScrollRect>();
        Obj("ItemsButtons", Obj("Viewport", obj));
        return obj;
    }

    /// <summary>A progress bar found by name: a Slider with its percent text.</summary>
    static GameObject Bar(string name, GameObject parent)
    {
        // Percent starts at "0%" and sits as a child of the Slider's object.
        GameObject obj = Obj(name, parent);
        obj.AddComponent<Slider>();
        Text("Percent", obj, "0%");
        return obj;
    }

    static GameObject Audio(string name, GameObject parent)
    {
        GameObject obj = Obj(name, parent);
        obj.AddComponent<AudioSource>();
        return obj;
    }

    static Sprite Art(string name)
    {
        // Each call makes a new Sprite with only a name, so sprites built for different uses are
        // distinct objects.
        return new Sprite { name = name };
    }

    /// <summary>A message dialog: its first text, then an OK button closing it through the handler.</summary>
    static GameObject Message(string name, GameObject parent, UnityEngine.Object owner, string text = "")
    {
        // The OK button's name drops "Panel" from the dialog name, so ErrorPanel gets ErrorOK and
        // FirmMsgPanel gets FirmMsgOK; the dialog itself is passed to the owner's CloseDialog.
        GameObject panel = Panel(name, parent);
        Text("Message", panel, text);
        Button(name.Replace("Panel", "") + "OK", panel, "OK", owner, "CloseDialog", panel);
        return panel;
    }

    // ------------------------------------------------------------------ the scene

    public static void Build()
    {
        // Roots are cleared and the blank sprite made before any builder runs.
        Roots.Clear();
        blank = Art("Blank");

        // Root order sets the search order of All and Find: Managers, Canvas, Prefabs, then
        // Effects, which Effects registers itself. NAME#N counts matches in this order.
        GameObject managers = Root("Managers");
        GameObject canvas = Root("Canvas");
        GameObject prefabs = Root("Prefabs");
        GameObject effects = Effects();

        // Managers: always active, as the scene's manager objects
        BK = Obj("BKManager", managers).AddComponent<BKManager>();
        Bios = Obj("BiosManager", managers).AddComponent<BiosManager>();
        GameObject ble = Obj("BLEInterface", managers);
        ble.AddComponent<BLEInterface>();
        GameObject serial = Obj("SerialInterface", managers);
        serial.AddComponent<SerialInterface>();
        GameObject tcp = Obj("TCPInterface", managers);
        tcp.AddComponent<TCPInterface>();
        GameObject api = Obj("APIManager", managers);
        api.AddComponent<APIManager>();
        GameObject config = Obj("ConfigManager", managers);
        config.AddComponent<ConfigManager>();
        GameObject debug = Obj("DebugManager", managers);
        debug.AddComponent<DebugManager>();
        Audio("AudioConnected", managers);
        Audio("AudioDisconnected", managers);
        Audio("AudioError", managers);

        // Pages (one shown at a time) and dialogs (always active, hidden by animator)
        // Version cards: shown with every page, as the scripts fill them from the menu and the updates view
        GameObject cards = Obj("VersionCards", canvas);
        GameObject menu = Page("Menu", canvas, true);
        GameObject help = Page("Help", canvas, false);
        GameObject view = Page("UpdatesView", canvas, false);
        GameObject scoresView = Page("ScoresView", canvas, false);
        GameObject uploader = Page("UploaderView", canvas, false);
        // The games page lies under the menu from the start (its script starts with the scene and
        // fills its lists while the menu is shown); the other pages are switched on and off.
        GameObject games = Page("GamesPage", canvas, true);
        Games = games.AddComponent<GameInterface>();
        GameObject homebrew = Page("HomebrewPage", canvas, false);
        // A plain holder that is never deactivated; dialogs under it are hidden only through their
        // animators.
        GameObject dialogs = Obj("Dialogs", canvas);

        // BK.configManager must be set before BuildMenu, which reads it to wire the link-method
        // dropdown to ConfigManager.
        BK.configManager = config;
        config.GetComponent<ConfigManager>().bkManager = BK.gameObject;
        BuildMenu(menu, help, view, scoresView, uploader, games, dialogs, effects);
        BK.bleInterface = ble;
        BK.serialInterface = serial;
        BK.tcpInterface = tcp;
        BK.biosManager = Bios.gameObject;
        BK.apiManager = api;
        BK.uploader = uploader;

        // BuildUpdates copies BK.bleInterface and BK.serialInterface into BiosManager, so those
        // assignments must come first.
        BuildUpdates(view, cards, menu, scoresView, uploader, dialogs, api, config, debug);
        // BuildGames runs before BuildHomebrew, which looks up the GamesHomebrew button under the
        // games page and reuses the progress, info and space panels that BuildGames stores on
        // Games.
        BuildGames(games, homebrew, menu, dialogs, api, config);
        BuildHomebrew(homebrew, games, menu, dialogs, api, config);
        // The prefab listeners target BK, Bios and Games, so all of them must be built first.
        BuildPrefabs(prefabs);
        // Electric was set by the Effects call at the top of Build, so it is not null here.
        BK.electric = Electric;
        Help(help, menu);

        // Scene load: everything wakes with its fields set
        foreach (GameObject root in Roots)
            root.SetActive(true);
    }

    static void Help(GameObject help, GameObject menu)
    {
        // The version and email are read once, at build time.
        Text("HelpText", help, BKResources.version + "\nConnect, then pick a page: updates, games, scores.\n" +
            "Support: " + BKResources.email);
        Switch("HelpBack", help, "BACK", help, menu);
    }

    static void BuildMenu(GameObject menu, GameObject help, GameObject view, GameObject scoresView,
        GameObject uploader, GameObject games, GameObject dialogs, GameObject effects)
    {
        GameObject number2 = Obj("Number2", menu);
        // Number2 starts fully transparent, so Show skips its line until its alpha is raised.
        number2.AddComponent<CanvasGroup>().alpha = 0f;
        number2.AddComponent<Image>().sprite = blank;
        number2.transform.localScale = new Vector3(167f, 167f, 1f);
        GameObject version = Obj("VersionText", menu);
        version.AddComponent<TextMeshProUGUI>().text = BKResources.version;
        UnityEngine.UI.Text status = Obj("StatusText", menu).AddComponent<UnityEngine.UI.Text>();
        status.text = string.Empty;

        // The connect button stays shown over every page: a link lost on another page resets it
        GameObject connect = Button("MainConnectButton", menu.transform.parent.gameObject, BKResources.ComConnect, BK, "Connect");
        GameObject helpButton = Switch("HelpButton", menu, "HELP", menu, help);

        // Buttons enabled while a board is linked
        GameObject buttons = Obj("Buttons", menu);
        Switch("UpdatesButton", buttons, "UPDATES", menu, view);
        Switch("GamesButton", buttons, "GAMES", menu, games);
        GameObject hss = Switch("ScoresButton", buttons, "HIGH SCORES", menu, scoresView);
        // ADMIN switches to the updates view, the same page as UPDATES.
        GameObject admin = Switch("AdminButton", buttons, "ADMIN", menu, view);
        // DEBUG gets no listener here.
        GameObject debugButton = Button("DebugButton", buttons, "DEBUG");

        // Dialogs of the menu
        GameObject pair = Panel("PairPanel", dialogs);
        GameObject pairText = Obj("PairText", pair);
        Text("DiscoveredText", pairText, BKResources.ComWinDiscovered);
        Text("NotFoundText", pairText, "No device found.");
        Obj("DeviceButtons", pair);
        GameObject pairConnect = Button("ConnectButton", pair, BKResources.ComConnect);
        // The connect button passes itself to PairDevice, and WifiOK does the same, so PairDevice
        // receives whichever button was pressed.
        Listen(pairConnect, BK, "PairDevice", pairConnect);
        Button("PairClose", pair, "CLOSE", BK, "CloseDialog", pair);

        GameObject wifi = Panel("WifiPanel", dialogs);
        Text("WifiText", wifi, BKResources.WiFiConnect1 + BKResources.WiFiConnect2);
        GameObject wifiOk = Button("WifiOK", wifi, "OK");
        Listen(wifiOk, BK, "PairDevice", wifiOk);
        Button("WifiCancel", wifi, "CANCEL", BK, "CloseDialog", wifi);

        GameObject beta = Panel("BetaKeyPanel", dialogs);
        GameObject betaBox = Obj("Panel", beta);
        Text("BetaKeyTitle", betaBox, "BETA KEY");
        Obj("BetaKeyInput", betaBox).AddComponent<TMP_InputField>();
        Text("BetaKeyErrorText", betaBox);
        Button("BetaKeyOK", betaBox, "OK", BK, "SubmitBetaKey");
        Button("BetaKeyCancel", betaBox, "CANCEL", BK, "CancelBetaKey");

        // Settings: the link method (value = ComMethod constant) and the WiFi stream speed (1..3)
        GameObject settings = Panel("SettingsPanel", dialogs);
        // The options sit at indexes 0, 1 and 2, and the dropdown is stored on ConfigManager as
        // well as wired to its SetComMethod.
        TMP_Dropdown method = Obj("LinkMethod", settings).AddComponent<TMP_Dropdown>();
        method.AddOptions(new List<string> { "Bluetooth LE", "Serial", "WiFi" });
        ConfigManager config = BK.configManager.GetComponent<ConfigManager>();
        method.onValueChanged.AddPersistentListener(config, "SetComMethod");
        config.methodDropdown = method;
        // 64 << speed gives 128, 256 and 512, so the buttons are Speed128, Speed256 and Speed512,
        // labeled "128 BYTES" and so on, and they pass speed 1, 2 and 3 to SetComSpeed.
        for (int speed = 1; speed <= 3; speed++)
            Button("Speed" + (64 << speed), settings, (64 << speed) + " BYTES", BK, "SetComSpeed", speed);
        Button("SettingsClose", settings, "OK", BK, "CloseDialog", settings);
        // SETTINGS is a child of Menu, so it is hidden whenever the menu page is off.
        GameObject settingsButton = Button("SettingsButton", menu, "SETTINGS", BK, "OpenDialog", settings);

        GameObject firmMsg = Message("FirmMsgPanel", dialogs, BK, "Firmware files could not be downloaded.\n\nCheck the Internet connection and restart app.");

        BK.menu = menu;
        BK.help = help;
        BK.pairPanel = pair;
        BK.wifiPanel = wifi;
        BK.connectButton = connect;
        BK.buttons = buttons;
        BK.hssButton = hss;
        BK.adminButton = admin;
        BK.debugButton = debugButton;
        BK.versionText = version;
        BK.number2 = number2;
        BK.firmMsgPanel = firmMsg;
        BK.betaKeyPanel = beta;
        BK.connectImage = Art("Connect");
        BK.disconnectImage = Art("Disconnect");
        BK.statusText = status;
        // Only the connect, help and settings buttons are in elements; the page buttons under
        // Buttons are held through BK.buttons.
        BK.elements = new GameObject[] { connect, helpButton, settingsButton };
    }

    static void BuildUpdates(GameObject view, GameObject cards, GameObject menu, GameObject scoresView, GameObject uploader,
        GameObject dialogs, GameObject api, GameObject config, GameObject debug)
    {
        BiosManager b = Bios;
        // The filter dropdown is built with no options.
        Obj("InstallFilter", view).AddComponent<TMP_Dropdown>();

        // Version cards: texts [0] title, [1] version, [2] status (icon under it), [3] button label
        GameObject firm = Obj("FirmInfo", cards);
        Text("FirmTitle", firm, "FIRMWARE");
        Text("FirmVersion", firm, "0");
        Obj("Icon", Text("FirmStatus", firm).gameObject).AddComponent<Image>();
        // DoUpdateScript gets false from the firmware card and true from the BIOS card.
        GameObject firmButton = Button("FirmButton", firm, "UPDATE", b, "DoUpdateScript", false);
        GameObject notesButton = Button("NotesButton", firm, "NOTES");
        GameObject options = Button("OptionsButton", firm, "CORES");
        GameObject wizard = Button("WizardButton", view, "WIZARD", b, "ToggleWizardMode");
        // UPDATE and CORES on the firmware card start non-interactable, so Program refuses them
        // until a script enables them.
        firmButton.GetComponent<Button>().interactable = false;
        options.GetComponent<Button>().interactable = false;

        GameObject bios = Obj("BiosInfo", cards);
        Text("BiosTitle", bios, "BIOS");
        Text("BiosVersion", bios, "0");
        Obj("Icon", Text("BiosStatus", bios).gameObject).AddComponent<Image>();
        GameObject biosButton = Button("BiosButton", bios, "UPDATE", b, "DoUpdateScript", true);

        GameObject infoText = Obj("InfoText", cards);
        Text("Text", infoText);
        // BetaLabel starts inactive under an active page.
        GameObject betaLabel = Obj("BetaLabel", view, false);
        Text("Text", betaLabel, "BETA");

        // Repairs: core groups and script slots of the update script, a local .bin, the recovery core
        GameObject repair = Obj("Repair", view);
        List<GameObject> repairs = new List<GameObject>();
        // Ten groups with two buttons each, plus RECOVERY, make 21 repair buttons, named as
        // Repair224 and RepairLocal224.
        foreach (int group in new int[] { 1, 2, 3, 4, 224, 225, 226, 227, 228, 229 })
        {
            repairs.Add(Button("Repair" + group, repair, "REPAIR " + group, b, "DoRepairScript", group));
            repairs.Add(Button("RepairLocal" + group, repair, "LOCAL " + group, b, "DoRepairLocal", group));
        }
        repairs.Add(Button("RepairRecovery", repair, "RECOVERY", b, "DoRepairRecovery"));

        // Debug read and hardware trace (DebugManager)
        DebugManager d = debug.GetComponent<DebugManager>();
        GameObject dbg = Obj("DebugView", view);
        d.debugText = Text("DebugText", dbg);
        d.pcText = Text("PCText", dbg);
        d.traceStatusText = Text("TraceStatusText", dbg);
        d.traceInput = Obj("TraceInput", dbg).AddComponent<TMP_InputField>();
        // The two debug buttons join the repairs list and so end up in BiosManager's elements.
        repairs.Add(Button("ReadDebug", dbg, "READ DEBUG", d, "ReadDebug"));
        repairs.Add(Button("StartTrace", dbg, "TRACE", d, "StartTrace"));

        GameObject refresh = Button("RefreshButton", view, "REFRESH", b, "Refresh");
        GameObject back = Switch("UpdatesBack", view, "BACK", view, menu);

        // Dialogs of the updates view
        GameObject update = Panel("UpdatePanel", dialogs);
        Text("UpdateTitle", update);
        Bar("ProgressBar_Update", update);
        Text("UpdateMessage", update);

        GameObject opts = Panel("OptionsPanel", dialogs);
        GameObject optsBox = Obj("Panel", opts);
        List("Scroll", optsBox);
        // CheckAll and UncheckAll are groups given a Button with no Image, passing true or false
        // to ToggleOptions. The same names recur in other dialogs, all active, so a command needs
        // a parent, as in "OptionsPanel/CheckAll", or NAME#N.
        Group("CheckAll", optsBox).AddComponent<Button>().onClick.AddPersistentListener(b, "ToggleOptions", true);
        Group("UncheckAll", optsBox).AddComponent<Button>().onClick.AddPersistentListener(b, "ToggleOptions", false);
        Button("OptionsClose", optsBox, "OK", b, "CloseDialog", opts);
        Button("OptionsCancel", optsBox, "CANCEL", b, "CancelDialog", opts);
        // CORES opens this dialog by passing it to BiosManager's OpenDialog.
        Listen(options, b, "OpenDialog", opts);

        // The firmware notes (rows built at Start, so in an active dialog)
        GameObject notesPanel = Panel("NotesPanel", dialogs);
        GameObject notes = List("FirmInfoList", notesPanel);
        Button("NotesClose", notesPanel, "OK", b, "CloseDialog", notesPanel);
        Listen(notesButton, b, "OpenDialog", notesPanel);

        // BiosPanel is owned by BK, so its OK calls BK's CloseDialog; the other three call
        // BiosManager's.
        GameObject info = Message("UpdateInfoPanel", dialogs, b);
        GameObject error = Message("ErrorPanel", dialogs, b);
        GameObject connMsg = Message("ConnMsgPanel", dialogs, b, "Connection lost.\n\nReconnect and try again.");
        GameObject biosPanel = Message("BiosPanel", dialogs, BK);
        // The high-score dialog has a title and a bar but no close button.
        GameObject hss = Panel("HssPanel", dialogs);
        Text("HssTitle", hss, "Reading high scores...");
        Bar("ProgressBar_HSS", hss);

        Button("ReadScores", scoresView, "READ SCORES", b, "DoHSSRequest");
        Button("TestScores", scoresView, "TEST SCORES", BK, "testScores");
        Switch("ScoresBack", scoresView, "BACK", scoresView, menu);
        Switch("UploaderBack", uploader, "BACK", uploader, menu);

        // The uploader view: the board's id and the scores read (shown again on each visit)
        ProfileInterface profile = Obj("Profile", uploader).AddComponent<ProfileInterface>();
        profile.configManager = config;
        profile.idText = Text("IdText", profile.gameObject).gameObject;
        ScoresInterface scores = uploader.AddComponent<ScoresInterface>();
        scores.apiManager = api;
        scores.scoresList = Obj("ScoresList", uploader);
        // ScorePrefab is an inactive template kept under the uploader, with Title and Score texts.
        scores.scorePrefab = Obj("ScorePrefab", uploader, false);
        Text("Title", scores.scorePrefab);
        Text("Score", scores.scorePrefab);
        // BK.scoresInterface gets the uploader page object, the one carrying ScoresInterface.
        BK.scoresInterface = uploader;
        BK.profileInterface = profile.gameObject;

        b.bkManager = BK.gameObject;
        b.bleInterface = BK.bleInterface;
        b.serialInterface = BK.serialInterface;
        b.apiManager = api;
        b.configManager = config;
        b.debugManager = debug;
        b.view = view;
        b.scoresView = scoresView;
        b.uploaderView = uploader;
        b.firmInfo = firm;
        b.biosInfo = bios;
        b.infoText = infoText;
        b.firmButton = firmButton.GetComponent<Button>();
        b.biosButton = biosButton.GetComponent<Button>();
        b.wizardButton = wizard.GetComponent<Button>();
        b.betaLabel = betaLabel;
        b.updatePanel = update;
        b.infoPanel = info;
        b.errorPanel = error;
        b.connMsgPanel = connMsg;
        b.biosPanel = biosPanel;
        b.optionsPanel = opts;
        b.hssPanel = hss;
        b.firmInfoList = notes;
        b.greenButton = Art("GreenButton");
        b.redButton = Art("RedButton");
        b.greenInfo = Art("GreenInfo");
        b.redInfo = Art("RedInfo");
        b.wizardOn = Art("WizardOn");
        b.wizardOff = Art("WizardOff");
        // elements covers notes, wizard, refresh and back, the 21 repair buttons and the two debug
        // buttons; UPDATE, CORES and the BIOS UPDATE button are not among them.
        List<GameObject> elements = new List<GameObject> { notesButton, wizard, refresh, back };
        elements.AddRange(repairs);
        b.elements = elements.ToArray();
        // The download panel is the same object as BiosManager's update panel.
        BK.downloadPanel = update;
    }

    static void BuildGames(GameObject games, GameObject homebrew, GameObject menu, GameObject dialogs,
        GameObject api, GameObject config)
    {
        GameInterface g = Games;
        GameObject installed = Group("InstalledView", games);
        GameObject viewPanel = Obj("ViewPanel", installed);
        Group("CheckAll", viewPanel).AddComponent<Button>().onClick.AddPersistentListener(g, "ToggleInstalledGames", true);
        Group("UncheckAll", viewPanel).AddComponent<Button>().onClick.AddPersistentListener(g, "ToggleInstalledGames", false);
        GameObject installedList = List("InstalledList", installed);
        GameObject installedText = Text("InstalledText", installed).gameObject;
        // EmptyText has its own CanvasGroup, so fading it to zero alpha drops its line from Show.
        GameObject empty = Text("EmptyText", installed, "Connect to see installed games.").gameObject;
        empty.AddComponent<CanvasGroup>();
        GameObject free = Text("FreeText", installed).gameObject;
        GameObject freeBar = Obj("FreeBar", installed);
        // Ten images, Block0 to Block9, under FreeBar.
        for (int i = 0; i < 10; i++)
            Obj("Block" + i, freeBar).AddComponent<Image>();

        // These two objects get their SegmentDisplay components below when the fields are set;
        // Show prints their ShownText in brackets.
        GameObject remove = Obj("SegmentRemove", installed);
        GameObject add = Obj("SegmentAdd", installed);

        GameObject actions = Group("GamesActions", games);
        GameObject zip = Button("GamesZip", actions, "ADD ZIP", g, "AddZip");
        zip.AddComponent<CanvasGroup>();
        GameObject sync = Button("GamesSync", actions, "SYNC", g, "SyncGames");
        GameObject reset = Button("GamesRefresh", actions, "REFRESH", g, "Refresh");
        reset.AddComponent<CanvasGroup>();
        GameObject remixButton = Button("GamesRemix", actions, "REMIX");
        GameObject catalogButton = Button("GamesCatalog", actions, "CATALOG");
        // HOMEBREW gets its listener in BuildHomebrew, from HomebrewInterface.
        Button("GamesHomebrew", actions, "HOMEBREW");
        // BACK only shows Menu; the games page is not deactivated and stays active under it.
        Button("GamesBack", actions, "BACK", menu, "SetActive", true);

        // Dialogs of the games page (progress, info and space error are shared with homebrew)
        GameObject progress = Panel("GamesProgressPanel", dialogs);
        Text("ProgressTitle", progress);
        Bar("ProgressBar_Games", progress);
        Text("ProgressMessage", progress);
        GameObject info = Message("GamesInfoPanel", dialogs, g);
        GameObject space = Message("SpaceErrorPanel", dialogs, g, "Not enough free space on the board.");

        GameObject roms = Panel("RomsPanel", dialogs);
        GameObject romsBox = Obj("Panel", roms);
        // These CheckAll and UncheckAll call ToggleAvailableGames, while those under ViewPanel
        // call ToggleInstalledGames.
        Group("CheckAll", romsBox).AddComponent<Button>().onClick.AddPersistentListener(g, "ToggleAvailableGames", true);
        Group("UncheckAll", romsBox).AddComponent<Button>().onClick.AddPersistentListener(g, "ToggleAvailableGames", false);
        GameObject available = List("AvailableList", romsBox);
        GameObject addButton = Button("AddGamesButton", romsBox, "ADD", g, "AddGames");
        Button("RomsCancel", romsBox, "CANCEL", g, "CancelDialog", roms);

        GameObject romInfo = Panel("RomInfoPanel", dialogs);
        GameObject romInfoList = List("RomInfoList", romInfo);
        Button("RomInfoClose", romInfo, "OK", g, "CloseDialog", romInfo);

        GameObject catalog = Panel("CatalogPanel", dialogs);
        GameObject gameList = List("GameList", catalog);
        Button("CatalogClose", catalog, "CLOSE", g, "CloseDialog", catalog);
        Listen(catalogButton, g, "OpenDialog", catalog);

        GameObject remix = Panel("RemixPanel", dialogs);
        GameObject remixList = List("RemixList", remix);
        Button("RemixClose", remix, "CLOSE", g, "CloseDialog", remix);
        Listen(remixButton, g, "OpenDialog", remix);

        g.bkManager = BK.gameObject;
        g.biosManager = Bios.gameObject;
        g.apiManager = api;
        g.configManager = config;
        g.installedView = installed;
        g.romsPanel = roms;
        g.progressPanel = progress;
        g.infoPanel = info;
        g.romInfoPanel = romInfo;
        g.spaceErrorPanel = space;
        g.segmentRemove = remove.AddComponent<SegmentDisplay>();
        g.segmentAdd = add.AddComponent<SegmentDisplay>();
        g.installedList = installedList;
        g.availableList = available;
        g.gameList = gameList;
        g.remixList = remixList;
        g.romInfoList = romInfoList;
        g.installedText = installedText;
        g.freeText = free;
        g.freeBar = freeBar;
        g.emptyText = empty;
        g.addButton = addButton;
        g.zipButton = zip;
        g.syncButton = sync;
        g.resetButton = reset;
        g.remixButton = remixButton;
        // Only the installed view and the action group are listed; the dialogs are not.
        g.elements = new GameObject[] { installed, actions };
    }

    static void BuildHomebrew(GameObject page, GameObject games, GameObject menu, GameObject dialogs,
        GameObject api, GameObject config)
    {
        // The page component is stored both in the static Homebrew field and in the local h.
        HomebrewInterface h = Homebrew = page.AddComponent<HomebrewInterface>();
        // FindIn searches inactive objects too, and the button exists because BuildGames ran
        // first; a null result would make Listen throw.
        Listen(FindIn(games, "GamesHomebrew"), h, "ShowHomebrew");
        GameObject view = Group("HomebrewView", page);
        GameObject list = List("HomebrewList", view);
        GameObject count = Text("HomebrewCount", view).gameObject;
        GameObject empty = Text("HomebrewEmpty", view, "Connect to see installed homebrew.").gameObject;
        empty.AddComponent<CanvasGroup>();
        GameObject helpText = Text("HomebrewHelp", view, "Click a name to rename it; untick to remove.").gameObject;
        helpText.AddComponent<CanvasGroup>();
        GameObject actions = Group("HomebrewActions", page);
        GameObject zip = Button("HomebrewZip", actions, "ADD ZIP", h, "AddZip");
        zip.AddComponent<CanvasGroup>();
        GameObject sync = Button("HomebrewSync", actions, "SYNC", h, "Sync");
        // GAMES and BACK call page methods instead of Switch listeners.
        Button("HomebrewGames", actions, "GAMES", h, "ShowGames");
        Button("HomebrewBack", actions, "BACK", h, "ShowMenu");

        GameObject picture = Panel("PicturePanel", dialogs);
        GameObject preview = Obj("PreviewImage", picture);
        preview.AddComponent<RawImage>();
        GameObject note = Text("PictureNote", picture).gameObject;
        Button("PictureChoose", picture, "CHOOSE", h, "ChoosePicture");
        Button("PictureOK", picture, "OK", h, "ConfirmAdd");
        Button("PictureCancel", picture, "CANCEL", h, "CancelAdd");

        GameObject name = Panel("NamePanel", dialogs);
        TMP_InputField input = Obj("NameInput", name).AddComponent<TMP_InputField>();
        GameObject nameError = Obj("NameError", name);
        Text("Text", nameError);
        Button("NameOK", name, "OK", h, "SubmitName");
        Button("NameCancel", name, "CANCEL", h, "CancelName");

        h.bkManager = BK.gameObject;
        h.biosManager = Bios.gameObject;
        h.apiManager = api;
        h.configManager = config;
        h.gamesPage = games;
        h.menuPage = menu;
        h.installedList = list;
        h.installedText = count;
        h.emptyText = empty;
        h.helpText = helpText;
        h.zipButton = zip;
        h.syncButton = sync;
        h.elements = new GameObject[] { view, actions };
        // These three dialogs are the same objects the games page uses.
        h.progressPanel = Games.progressPanel;
        h.infoPanel = Games.infoPanel;
        h.spaceErrorPanel = Games.spaceErrorPanel;
        h.addPanel = picture;
        h.previewImage = preview;
        h.addNote = note;
        h.namePanel = name;
        h.nameInput = input;
        h.nameError = nameError;
        // The default picture is a 2 by 2 RGBA32 texture without mipmaps.
        h.defaultPicture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    }

    /// <summary>
    /// Row templates found by name (active, so GameObject.Find sees them); their listeners pass
    /// the row itself, which Instantiate remaps to the clone.
    /// </summary>
    static void BuildPrefabs(GameObject prefabs)
    {
        GameInterface g = Games;

        GameObject device = Button("DevicePrefab", prefabs, "DEVICE");
        Listen(device, BK, "SelectDevice", device);

        GameObject option = Obj("OptionsPrefab", prefabs);
        Text("Label", option);
        Text("Id", option);
        // The option row passes itself to BiosManager's ToggleOption when its toggle changes.
        option.AddComponent<Toggle>().onValueChanged.AddPersistentListener(Bios, "ToggleOption", option);

        Text("Text", Obj("UpdatePrefab", prefabs));
        Text("Text", Obj("RomInfoPrefab", prefabs));
        GameObject mame = Obj("MamePrefab", prefabs);
        Text("Zip", mame);
        Text("Description", mame);
        // A Button with no label, whose Zip and Description texts are added as separate children;
        // its click passes the row to DownloadRemix.
        GameObject remix = Button("RemixPrefab", prefabs, null);
        Text("Zip", remix);
        Text("Description", remix);
        Listen(remix, g, "DownloadRemix", remix);

        // Installed and available rows share one layout: clicking the row calls ToggleOption and
        // the Check toggle calls OnOptionChanged, both with the row.
        foreach (string name in new string[] { "InstalledPrefab", "AvailablePrefab" })
        {
            GameObject row = Button(name, prefabs, null);
            Listen(row, g, "ToggleOption", row);
            Text("Title", row);
            Text("Id", row);
            Toggle("Check", row, g, "OnOptionChanged", row);
        }

        GameObject added = Button("AddedPrefab", prefabs, null);
        Listen(added, g, "ToggleOption", added);
        Text("Title", added);
        Text("Id", added);
        // The remove and sort buttons start inactive, so each clone keeps them hidden until a
        // script shows them.
        Button("RemoveButton", added, null, g, "RemoveOption", added).SetActive(false);
        Button("SortUpButton", added, null, g, "SortUpOption", added).SetActive(false);
        Button("SortDownButton", added, null, g, "SortDownOption", added).SetActive(false);

        GameObject unavailable = Button("UnavailablePrefab", prefabs, null);
        Listen(unavailable, g, "ShowUnavailableDetails", unavailable);
        Text("Title", unavailable);
        Text("Id", unavailable);

        // Homebrew rows: the page mutes these listeners and adds its own
        GameObject brew = Button("HomebrewPrefab", prefabs, null);
        Text("Title", brew);
        Text("Slot", brew);
        // Keep and the three small buttons get no listener here, and only OrientButton carries a
        // label, H.
        Toggle("Keep", brew, null, null);
        Button("SortUpButton", brew, null);
        Button("SortDownButton", brew, null);
        Button("ScreenshotButton", brew, null);
        Button("OrientButton", brew, "H");
    }

    /// <summary>
    /// The root "Effects" (inactive until the scene activates it): the menu's electric effect and the demo objects the effect scripts move, with a camera
    /// orbiting their centre.
    /// </summary>
    public static GameObject Effects()
    {
        GameObject effects = Root("Effects");
        // EffectCenter is the point the camera orbits, set below as rotationCenter.
        GameObject center = Obj("EffectCenter", effects);
        Electric = Obj("Electric", effects);
        // Electric is stored in the static field before Effects returns; Build then passes it to
        // BK.
        Electric.AddComponent<ParticleSystem>();
        Electric.AddComponent<CFX_AutoStopLoopedEffect>();
        Electric.AddComponent<CFX_Demo_Translate>();

        GameObject spark = Obj("Spark", effects);
        spark.AddComponent<CFX_Demo_Translate>();
        GameObject bolt = Obj("Bolt", effects);
        bolt.AddComponent<CFX_Demo_RandomDir>();
        GameObject ember = Obj("Ember", effects);
        ember.AddComponent<CFX_Demo_RandomDirectionTranslate>();

        Camera = Obj("MainCamera", effects);
        Camera.transform.position = new Vector3(0f, 2f, -10f);
        Camera.AddComponent<CFX_Demo_RotateCamera>().rotationCenter = center.transform;
        return effects;
    }

    // ------------------------------------------------------------------ lookups

    static GameObject FindIn(GameObject root, string name)
    {
        // The search includes inactive objects and the root itself, and returns the first match in
        // depth-first order, or null.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name)
                return t.gameObject;
        return null;
    }

    /// <summary>Every object of the scene, inactive too, depth-first from the roots.</summary>
    public static List<GameObject> All()
    {
        List<GameObject> all = new List<GameObject>();
        // A destroyed root compares equal to null in Unity and is skipped.
        foreach (GameObject root in Roots)
            if (root != null)
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    all.Add(t.gameObject);
        return all;
    }

    /// <summary>"Root/Parent/Name" of an object.</summary>
    public static string PathOf(GameObject obj)
    {
        // Built from the object up to its root, as "Canvas/Dialogs/ErrorPanel/ErrorOK".
        string path = obj.name;
        for (Transform t = obj.transform.parent; t != null; t = t.parent)
            path = t.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Finds an object by NAME, "A/B" (B under A, at any depth) or "NAME#N" (the Nth match, from
    /// 1); failing a name, an object showing that text. Among several matches the active ones are
    /// preferred; a choice that stays ambiguous is named in error. Null when not found.
    /// </summary>
    public static GameObject Find(string name, out string error)
    {
        error = null;
        int nth = 0;
        // The suffix splits off only when something precedes # and the rest parses as an int:
        // "Block#2" gives Block and 2, while "#2" and "Title#x" stay literal names. A zero or
        // negative N is cut off but then ignored.
        int hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth))
            name = name.Substring(0, hash);
        string[] parts = name.Split('/');
        List<GameObject> found = new List<GameObject>();
        foreach (GameObject obj in All())
            if (Matches(obj, parts))
                found.Add(obj);
        // The text fallback runs only when no object has the name, and compares the trimmed text
        // to the whole name string; "OK" matches every Label showing OK.
        if (found.Count == 0)
        {
            // a row or label by the text it shows
            foreach (GameObject obj in All())
            {
                TMP_Text t = obj.GetComponent<TMP_Text>();
                if (t != null && t.text != null && t.text.Trim() == name)
                    found.Add(obj);
            }
        }
        // NAME#N picks from all matches in All order before the active filter, so inactive matches
        // are counted too.
        if (nth > 0)
        {
            if (nth <= found.Count)
                return found[nth - 1];
            error = "no match #" + nth + " for '" + name + "' (" + found.Count + " found)";
            return null;
        }
        // The active matches replace the list only when there is at least one; dialogs are active
        // even while hidden, so this does not tell a hidden dialog from a shown one.
        if (found.Count > 1)
        {
            List<GameObject> active = found.FindAll(o => o.activeInHierarchy);
            if (active.Count >= 1)
                found = active;
        }
        if (found.Count == 1)
            return found[0];
        if (found.Count == 0)
            error = "not found: '" + name + "'";
        else
        {
            // The error lists each candidate's full path so the next command can name one.
            error = "'" + name + "' is ambiguous (" + found.Count + "), use NAME#N or PARENT/NAME:";
            foreach (GameObject obj in found)
                error += "\n  " + PathOf(obj);
        }
        return null;
    }

    static bool Matches(GameObject obj, string[] parts)
    {
        // The last part must equal the object's own name; the earlier parts are matched upward,
        // each at any distance above the last one found.
        if (obj.name != parts[parts.Length - 1])
            return false;
        Transform t = obj.transform.parent;
        for (int i = parts.Length - 2; i >= 0; i--)
        {
            while (t != null && t.name != parts[i])
                t = t.parent;
            if (t == null)
                return false;
            // Moving past the matched ancestor means the next part must be strictly higher, so
            // "A/A/X" needs two separate ancestors named A.
            t = t.parent;
        }
        return true;
    }
}
