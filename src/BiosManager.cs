/*
 * Connects the app to the board and runs every exchange with it: the handshake, the version and
 * FAT query, firmware and bios installs, repairs, file transfers, high-score reads, debug reads
 * and traces. Each exchange is a small state machine that Update advances once per frame through
 * the shared requestState. SendCommand sets isCMDRequest, and OnDataReceived clears it once the
 * reply ends in '>'. Because requestState, cmdResponse and cmdResponseData are shared, only one
 * exchange may run at a time. LoadUpdateXML fills the target table and the core buttons.
 * DownloadFirmwareFiles fetches and CRC-checks the files, and RunUpdateScript sends them with the
 * commands the install filter and core selection keep.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using IngameDebugConsole;
using TMPro;
using SimpleFileBrowser;

public class BiosManager : MonoBehaviour
{
    /// <summary>
    /// Rebuilt on every LoadUpdateXML. AssembleScript appends command clones into its script, so
    /// each Reset starts again from an unmodified copy.
    /// </summary>
    public XmlDocument xmlUpdate;
    public GameObject bkManager;
    public GameObject bleInterface;
    public GameObject serialInterface;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject debugManager;
    public GameObject view;
    public GameObject scoresView;
    public GameObject uploaderView;
    public GameObject firmInfo;
    public GameObject biosInfo;
    public GameObject infoText;
    public Button firmButton;
    public Button biosButton;
    public Button wizardButton;
    public GameObject betaLabel;
    public GameObject updatePanel;
    public GameObject infoPanel;
    public GameObject errorPanel;
    public GameObject connMsgPanel;
    public GameObject biosPanel;
    public GameObject optionsPanel;
    public GameObject hssPanel;
    public GameObject firmInfoList;
    public Sprite greenButton;
    public Sprite redButton;
    public Sprite greenInfo;
    public Sprite redInfo;
    public Sprite wizardOn;
    public Sprite wizardOff;
    public GameObject[] elements;
    public List<GameObject> firmInfoItems = new List<GameObject>();
    /// <summary>
    /// The id attribute of the first script in the update xml. The board's pkgVersion counts as
    /// current when it is at or above this value.
    /// </summary>
    public int updateID = 0;
    /// <summary>
    /// The integer part of the script's bios attribute. A board bios at or above it counts as
    /// updated.
    /// </summary>
    public int biosID = 0;
    /// <summary>
    /// Read from the script's app attribute. When it is above 10, Start shows the app-update panel
    /// instead of enabling firmware updates.
    /// </summary>
    public float appID = 0.0f;
    public float bundleID = 0.0f;
    /// <summary>
    /// The board's reply to "get-pref pkg". ToggleUpdateInfo parses it as an int, and text that
    /// does not parse reads as 0.
    /// </summary>
    public string pkgVersion;
    public int biosVersion = 0;
    public bool isBiosReady = false;
    public bool isUpdateValid = false;
    public bool isACKRequest = false;
    public bool isBiosRequest = false;
    public bool isUpdateRequest = false;
    public bool isDownloadRequest = false;
    public bool isFetchFirmware = false;
    public bool isBiosUpdate = false;
    /// <summary>
    /// The script node that commands are assembled from. It points at the bios script or at the
    /// updateID script before RunUpdateScript starts.
    /// </summary>
    private XmlNode _script;
    private int fileIndex = 0;
    private int downloaded = 0;
    private bool retryDownload = false;
    /// <summary>
    /// A clone of the root from the first successful download. Later loads re-parse its OuterXml
    /// instead of going to the network again.
    /// </summary>
    private XmlNode _xmlUpdate;
    private XmlNodeList commands;
    private int cmdIndex = 0;
    private int targetIdx = 0;
    /// <summary>
    /// 0 for a full update, 1 to 223 for a core repair group, 224 and above for a script slot id,
    /// as AssembleScript interprets it.
    /// </summary>
    private int cmdGroup = 0;
    /// <summary>
    /// When true, every target is uploaded even if the board's stored CRC already matches the
    /// published one.
    /// </summary>
    private bool skipCRC = false;
    private string localTarget;
    private string localPath;
    private bool isDownloading = false;
    private bool isFirmwareDownloaded = false;
    private bool isXMLDownloaded = false;
    /// <summary>
    /// Maps a target id to its url or file name, then to the local path once the file is
    /// downloaded. AssembleScript removes the entries of skipped cores.
    /// </summary>
    private Hashtable targets = new Hashtable();
    /// <summary>
    /// Maps a target id to its "low,high" checksum text from the xml. LoadUpdateXML only adds to
    /// this table and never clears it.
    /// </summary>
    private Hashtable crcs = new Hashtable();
    private List<string> keys = new List<string>();
    private List<string> failed = new List<string>();
    private float ackTime = 0.0f;
    private float timer = 0.0f;
    private int timeout = 0;
    private string cmdCRC = string.Empty;
    private string cmdTarget = string.Empty;
    private string cmdUpdate = string.Empty;
    private bool isCMDRequest = false;
    private bool isVersionRequest = false;
    private bool isHSSRequest = false;
    private bool isDebugTerminal = false;
    private bool isPageDump = false;
    private bool isDebugRequest = false;
    private bool isBetaUpdate = false;
    private bool isBetaFetched = false;
    /// <summary>
    /// The last Xmodem packet number seen. DoUpdateRequest compares against it to count frames
    /// without progress.
    /// </summary>
    private int packet = -1;
    /// <summary>
    /// Shared by every request state machine. -1 means idle, 0 to 5 are ordinary steps, and 10 to
    /// 13 are the trace steps.
    /// </summary>
    private int requestState = -1;
    /// <summary>
    /// -1 idle, 1 assemble, 2 run, 3 finished, 4 error. Update only drives the script while this is
    /// not -1, so the first step is called directly.
    /// </summary>
    private int scriptState = -1;
    private string pkgCacheName = "PKGCache";
    private string downloadPath;
    private string cmdString;
    private string cmdResponse;
    /// <summary>
    /// Holds a binary reply. At 520 bytes it fits the longest expected reply, Fat2ReplyLen (515).
    /// </summary>
    private byte[] cmdResponseData = new byte[520];
    private bool isBinary = false;
    /// <summary>
    /// The size of a get-fat reply for bios 11 and later: 2 leading bytes, 255 records and the
    /// 3-byte terminator (2 + 255 + 3 = 260).
    /// </summary>
    private const int FatReplyLen = 260;
    private const int Fat2ReplyLen = 515; // get-fat2 reply
    private bool fatWide = false; // get-fat2 was used
    /// <summary>
    /// A binary reply is accepted only once at least this many bytes have arrived, so terminator
    /// bytes inside the data cannot end it early. It is reset to 3 after every binary request.
    /// </summary>
    private int binaryMinLen = 3;
    /// <summary>
    /// 261 bytes in all.
    /// </summary>
    private const int PageReplyLen = 256 + 2 + 3; // pc, page, "CR,LN,>"
    private const int TracePages = 10;
    private const int TracePageSize = 255;
    /// <summary>
    /// 10 pages of 255 bytes, which is 2550 bytes of captured trace.
    /// </summary>
    private byte[] traceData = new byte[TracePages * TracePageSize];
    private int tracePage = 0;
    private float traceTimer = 0.0f;
    private float tracePollTimer = 0.0f;
    private const int DebugReplyLen = 260;
    private const int RegReplyLen = 7;
    private const int TraceStatusLen = 6;
    private const float TracePollTime = 0.5f;
    /// <summary>
    /// These values sit apart from -1 and 0 to 5 so the trace states never collide with the idle
    /// state or the page-read state 0.
    /// </summary>
    private const int TraceArm = 10, TracePoll = 11, TraceWait = 12, TraceRewind = 13;
    private int readCnt = 0;
    private byte[] cmdBuffer = new byte[1];
    private int cmdIdx = 0;
    private bool cmdSent = false;
    /// <summary>
    /// True means a command is sent in one piece. False means it is sent one byte at a time, each
    /// byte after a byte arrives from the board.
    /// </summary>
    private bool isBios76 = false;
    private IComInterface helper;
    private BKStreamManager stream;
    private List<GameObject> optionsButtons = new List<GameObject>();
    private List<string> optionIDS = new List<string>();
    private List<string> coreIDS = new List<string>();
    private HashSet<string> knownCoreIDS = new HashSet<string>();
    private TMP_Dropdown installFilter;
    private bool viewShown = false;
    public bool isWizardMode = true;
    private GameObject progressBar;
    /// <summary>
    /// The number of packets a download is expected to take, used only as the progress-bar
    /// denominator.
    /// </summary>
    private int downloadBlocks = 512;
    private string downloadBar = DefaultDownloadBar;
    private bool downloadKeepsPanel = false;
    private const string DefaultDownloadBar = "ProgressBar_Update";
    private bool isAppCurrent = false;
    private bool isBiosUpdated = false;
    /// <summary>
    /// Counts "vn" replies that lacked the bios banner. After the third one, the version is parsed
    /// anyway.
    /// </summary>
    private int versionTries = 0;
    private bool ackTimeout = false;
    public bool isTestMode = false;
    /// <summary>
    /// Raised whenever test mode installs a canned FAT or ends, so listeners can refresh from the
    /// new state.
    /// </summary>
    public static event Action OnTestFat;

    /// <summary>
    /// Returns every request flag to idle and reloads the update xml. It then decides whether the
    /// firmware files must be fetched or are already on disk.
    /// </summary>
    void Reset() 
    {
        isCMDRequest = false;
        isVersionRequest = false;
        isUpdateRequest = false;
        isBiosUpdate = false;
        isDownloading = false;
        isFetchFirmware = false;
        isFirmwareDownloaded = false;
        retryDownload = false;
        stream.isReceiveRequest = false;
        stream.isSendRequest = false;
        ackTimeout = false;
        requestState = -1;
        scriptState = -1;
        cmdGroup = 0;
        // While a send error stands, the xml reload and the file check are skipped.
        if (stream.isSendError)
            return;

        LoadUpdateXML();
        // The cache holds GetBundleID from the last complete published download, for example
        // "42-3". A different value forces a fresh fetch.
        string pkg = PlayerPrefs.GetString(pkgCacheName, string.Empty);

        // A beta is never cached as verified; always fetch the beta package
        if (isBetaUpdate ? !isBetaFetched : !pkg.Equals(GetBundleID()))
        {
            isFetchFirmware = true;
            return;
        }

        // A single missing target file, the bios file included, triggers a fetch. A first attempt
        // re-downloads every target, not just the missing one.
        bool downloaded_all = true;
        foreach (string key in targets.Keys)
        {
            if (!FileBrowserHelpers.FileExists(GetTargetPath(key)))
                downloaded_all = false;
        }

        if (downloaded_all)
            isFirmwareDownloaded = true;
        else
            isFetchFirmware = true;
    }

    /// <summary>
    /// The stream component is added here so it exists before Start's Reset sets its flags.
    /// </summary>
    void Awake()
    {
        // Stream manager
        stream = gameObject.AddComponent<BKStreamManager>();
    }

    void Start()
    {
        // Console commands
        DebugLogConsole.AddCommand("path", "Displays temporary files path", DisplayPath);
        DebugLogConsole.AddCommand<int>("speed", "Set stream speed", SetStreamSpeed);
        DebugLogConsole.AddCommand<string>("cmd", "Execute terminal command", TerminalCmd);
        DebugLogConsole.AddCommand<string>("testfat", "Test mode without a board, canned FAT with h (horizontal), v (vertical) or hv games; Disconnect ends it", TestFat);
        // Reset must run before the appID check below, because appID is read from the xml that
        // Reset loads.
        Reset();
        ToggleViewActions();

        // Install filter dropdown
        installFilter = view.transform.Find("InstallFilter").GetComponent<TMP_Dropdown>();
        installFilter.ClearOptions();
        installFilter.AddOptions(new List<string>(BKResources.InstallFilterNames));
        installFilter.onValueChanged.AddListener(v => {
            Debug.Log("Install filter: " + BKResources.InstallFilterNames[v]);
            // In test mode, each filter change logs the install plan again. Outside test mode the
            // filter only takes effect when an update is assembled.
            if (isTestMode) FilterPlan(true);
        });

        // isAppCurrent stays false when the app is too old, and ToggleUpdateInfo then keeps the
        // firmware buttons disabled.
        if (appID > BKResources.AppVersion)
        {
            biosPanel.GetComponentInChildren<TMP_Text>().text = ("App version (%) is available\n" +
                "from dalmeto.com/downloads\n\n" +
                "Firmware update and High Score uploading disabled.\n").Replace("%", appID.ToString());
            bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
        }
        else
        {
            isAppCurrent = true;
        }
    }

    void Update()
    {
        // While the handshake is pending, no other request runs. After 5 s a single CR/LF is sent,
        // and after 10 s the link is dropped and the failure reported.
        if (isACKRequest)
        {
            ackTime += Time.deltaTime;
            timer += Time.deltaTime;
            if (ackTime > BKResources.ComAck1Timeout && !ackTimeout)
            {
                Debug.Log("ACK TIMEOUT.. SENDING CR/LN");
                ackTimeout = true;
                helper.SendByte(13);
                helper.SendByte(10);
            }
            else if (ackTime > BKResources.ComAck2Timeout)
            {
                Debug.Log("ACK TIMEOUT");
                ackTimeout = false;
                helper.Disconnect();
                // OnConnectionFailed shows the retry text while isACKRequest is set, then clears it
                bkManager.GetComponent<BKManager>().OnConnectionFailed();
            }
            return;
        }

        // Edge detection. The install filter is recomputed from the board's FAT each time the view
        // becomes visible, not every frame.
        if (view.activeInHierarchy != viewShown)
        {
            viewShown = view.activeInHierarchy;
            if (viewShown) SetInstallFilter();
        }

        if (isVersionRequest)
            DoVersionRequest();

        if (isUpdateRequest)
            DoUpdateRequest(string.Empty, string.Empty, 0, string.Empty);

        if (isBiosRequest)
            DoBiosRequest(string.Empty, false);

        if (isFetchFirmware)
            DownloadFirmwareFiles();

        // A lost connection during a script resets all state and replaces the progress panel with
        // the connection message.
        if (scriptState != -1)
        {
            if (!helper.IsDeviceConnected()) // Handle disconnection
            {
                Reset();
                CloseDialog(updatePanel);
                OpenDialog(connMsgPanel);
            }
            else
            {
                RunUpdateScript();
            }
        }   

        if (isHSSRequest || isDownloadRequest)
        {
            if (isHSSRequest)
                DoHSSRequest();
            else
                DoDownloadRequest(string.Empty, string.Empty);

            // While a receive is open (state 1) and Xmodem is idle, a 'C' is sent every 2 s. In
            // Xmodem's CRC mode this asks the sender to start or restart.
            if (requestState == 1 && Xmodem.state == -1)
            {
                if (timer > 2.0f)
                {
                    timer = 0;
                    Xmodem.SendC(helper);
                }
                else
                {
                    timer += Time.deltaTime;
                }
            }
        }

        // Each frame the flag is set, DoDebugRequest advances one step. Its last step clears
        // doDebug.
        if (helper.IsDeviceConnected() && debugManager.GetComponent<DebugManager>().doDebug)
        {
            isDebugRequest = true;
            DoDebugRequest();
        }

        if (helper.IsDeviceConnected() && debugManager.GetComponent<DebugManager>().doTrace)
        {
            DoTraceRequest();
        }

        // Updates/Bios Disabled
        if (!apiManager.GetComponent<APIManager>().hssTable.isManifestValid || !isUpdateValid)
        {
            // The panel is opened only while it is hidden, so the dialog is not reopened every
            // frame.
            if (biosPanel.GetComponent<Animator>().GetBool("isHidden"))
            {
                biosPanel.GetComponentInChildren<TMP_Text>().text = BKResources.ComLoadData;
                bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
            }
        }
        // High Score Disabled
        else if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi && Application.internetReachability == NetworkReachability.NotReachable && biosPanel.GetComponent<Animator>().GetBool("isHidden"))
        {
            biosPanel.GetComponentInChildren<TMP_Text>().text = BKResources.ComNetwork;
            bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
        }

        if (stream != null && stream.isSendError && errorPanel.GetComponent<Animator>().GetBool("isHidden"))
        {
            errorPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.UpdatesSendError;
            OpenDialog(errorPanel);
        }
    }

    /// <summary>
    /// Must run before any request. OnDataReceived becomes the helper's data callback, and the
    /// stream shares the same helper.
    /// </summary>
    public void ConfigHelper()
    {
        helper = bkManager.GetComponent<BKManager>().GetComInstance();
        helper.SetOnDataCallback(OnDataReceived);
        stream.SetHelper(helper);
    }

    /// <summary>
    /// On each button, text[1] holds the core id and text[0] the label. The xml name is used when
    /// the core is in the current script.
    /// </summary>
    public List<string> GetCoreNames()
    {
        List<string> list = new List<string>();
        foreach (GameObject obj in optionsButtons)
        {
            TMP_Text[] texts = obj.GetComponentsInChildren<TMP_Text>(true);
            XmlNode core = CoreNode(texts[1].text);
            list.Add(core is not null ? core.Attributes["name"].Value : texts[0].text);
        }

        return list;
    }

    public List<int> GetCoreIds() // Set by xml script
    {
        List<int> list = new List<int>();
        foreach (GameObject obj in optionsButtons)
        {
            int id;
            // An id that does not parse is added as 0.
            int.TryParse(obj.GetComponentsInChildren<TMP_Text>(true)[1].text, out id);
            list.Add(id);
        }

        return list;
    }

    /// <summary>
    /// Fills the firmware and bios cards. For example, pkgVersion "41" against updateID 42 shows
    /// UPDATE, and "42" shows RE-INSTALL.
    /// </summary>
    void ToggleUpdateInfo()
    {
        int pkg;
        int.TryParse(pkgVersion, out pkg);
        firmInfo.GetComponentsInChildren<TMP_Text>()[1].text = pkg.ToString();
        biosInfo.GetComponentsInChildren<TMP_Text>()[1].text = biosVersion.ToString();

        if(pkg >= updateID)
        {
            firmInfo.GetComponentsInChildren<TMP_Text>()[3].text = BKResources.UpdatesButtonReinstall;
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].text = BKResources.UpdatesFirmReinstall;
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
            firmInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
        }
        else
        {
            firmInfo.GetComponentsInChildren<TMP_Text>()[3].text = BKResources.UpdatesButtonUpdate;
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].text = BKResources.UpdatesFirmUpdate.Replace("%", updateID.ToString());
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
            firmInfo.GetComponentInChildren<Button>().image.sprite = redButton;
        }

        if(isBiosUpdated)
        {
            biosInfo.GetComponentsInChildren<TMP_Text>()[3].text = BKResources.UpdatesButtonReinstall;
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].text = BKResources.UpdatesBiosReinstall;
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
            biosInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
        }
        else
        {
            biosInfo.GetComponentsInChildren<TMP_Text>()[3].text = BKResources.UpdatesButtonUpdate;
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].text = BKResources.UpdatesBiosUpdate.Replace("%", biosID.ToString());
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
            biosInfo.GetComponentInChildren<Button>().image.sprite = redButton;
        }

        // The firmware buttons are enabled only when both the app and the bios are current.
        // Nothing in this method turns them off again.
        if (!isAppCurrent || !isBiosUpdated)
        {
            if (!isAppCurrent)
                infoText.GetComponentInChildren<TMP_Text>().text = BKResources.UpdatesAppExpired;
            else
                infoText.GetComponentInChildren<TMP_Text>().text = BKResources.UpdatesBiosExpired;
        }
        else
        {
            // Enable update buttons
            firmInfo.GetComponentsInChildren<Button>()[0].interactable = true;
            firmInfo.GetComponentsInChildren<Button>()[2].interactable = true;
            infoText.GetComponentInChildren<TMP_Text>().text = string.Empty;
        }
    }

    /// <summary>
    /// For the options panel, the toggles are rebuilt from the committed coreIDS. optionIDS is the
    /// working copy that ToggleOption edits, CloseDialog commits and CancelDialog discards.
    /// </summary>
    public void OpenDialog(GameObject obj) // Dialog events
    {
        if (obj.name.Contains("OptionsPanel"))
        {
            // Show every core button; the install filter toggles hidden ones off
            foreach (GameObject btn in optionsButtons)
                btn.SetActive(true);

            // Set toggles
            foreach (GameObject btn in optionsButtons)
                btn.GetComponentInChildren<Toggle>().isOn = false;
            // Nested scan: every committed id is matched against every button's id text.
            foreach (string id in coreIDS)
            {
                foreach (GameObject btn in optionsButtons)
                {
                    if (btn.GetComponentsInChildren<TMP_Text>()[1].text.Equals(id))
                        btn.GetComponentInChildren<Toggle>().isOn = true;
                }
            }

            // The working copy is refreshed from the committed selection each time the panel
            // opens.
            optionIDS.Clear();
            foreach (string id in coreIDS)
                optionIDS.Add(id);

            // Core list: each core hidden while the install filter is on
            // and the core does not match that orientation
            foreach (GameObject btn in optionsButtons)
            {
                TMP_Text[] texts = btn.GetComponentsInChildren<TMP_Text>();
                XmlNode core = CoreNode(texts[1].text);
                if (core is not null)
                    texts[0].text = CoreLabel(core);
                // A hidden core keeps its selection state in optionIDS. ToggleOptions and
                // ToggleViewActions look only at visible buttons.
                btn.SetActive(FilterKeepsCore(core));
            }

            ToggleViewActions();
        }

        // Every dialog, not just the options panel, dims the view and locks its buttons until
        // CloseDialog.
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    // Core name; with an install filter set, the game count
    // on the name is the number of games of the chosen orientation
    string CoreLabel(XmlNode core)
    {
        // With no filter (value 0), the plain name is returned.
        string name = core.Attributes["name"].Value;
        if (installFilter == null || installFilter.value == BKResources.InstallFull)
            return name;
        // Value 1 is the vertical filter and reads vgames; value 2 reads hgames.
        XmlAttribute attr = core.Attributes[installFilter.value == BKResources.InstallVertical ? "vgames" : "hgames"];
        int count;
        if (attr is null || !int.TryParse(attr.Value, out count))
            return name;
        // For example, "Core A (12 games)" with vgames "1" becomes "Core A (1 game)". A name
        // without a "(n games)" part comes back unchanged.
        return Regex.Replace(name, @"\(\d+ games?\)", "(" + count + (count == 1 ? " game)" : " games)"));
    }

    // The core's xml node for this update script, null when not in the script
    XmlNode CoreNode(string id)
    {
        // Without a valid update xml, every lookup yields null, and callers fall back to the
        // button label.
        if (!isUpdateValid)
            return null;
        // updateID is compared unquoted and the core id as a quoted string.
        return xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]/core[@id=\"" + id + "\"]");
    }

    /// <summary>
    /// DoUpdateScript reads the mode: wizard on lets matching CRCs skip uploads, and wizard off
    /// sends every file.
    /// </summary>
    public void ToggleWizardMode()
    {
        isWizardMode = !isWizardMode;

        if (isWizardMode)
            wizardButton.image.sprite = wizardOn;
        else
            wizardButton.image.sprite = wizardOff;
    }

    // Type of installation suggested by the board's own FAT
    void SetInstallFilter()
    {
        // Sets the filter from the orientations of the board's games. Only vertical gives 1, only
        // horizontal gives 2, and both or none gives 0.
        string[] fat = configManager.GetComponent<ConfigManager>().GetFat();
        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;

        if (installFilter == null || fat is null || hss is null || !hss.isManifestValid)
            return;

        Homebrew.LocalCopy local = null;
        bool horizontal = false;
        bool vertical = false;
        foreach (string rec in fat)
        {
            int id;
            if (!int.TryParse(rec, out id) || !BKResources.IsGameId(id))
                continue;
            // Ids 186 to 193 are local copy slots. Homebrew's table is loaded at most once per
            // call, and a negative baseId skips the slot.
            if (Homebrew.IsSlotId(id))
            {
                // A local copy slot maps to its base game
                if (local is null)
                    local = Homebrew.LoadLocal(configManager.GetComponent<ConfigManager>().cex);
                id = local.slots[id - BKResources.HomebrewFirst].baseId;
                if (id < 0)
                    continue;
            }
            XmlNode game = hss.GetGameByID(id);
            if (game is not null)
            {
                if (Homebrew.IsHorizontal(game))
                    horizontal = true;
                else
                    vertical = true;
            }
        }

        // For example, a FAT with one horizontal and one vertical game leaves the filter at 0, so
        // all cores show.
        int filter = 0;
        if (vertical && !horizontal)
            filter = BKResources.InstallVertical;
        else if (horizontal && !vertical)
            filter = BKResources.InstallHorizontal;
        // Set without notifying, so the listener neither logs nor prints a test plan for this
        // automatic change.
        installFilter.SetValueWithoutNotify(filter);
        Debug.Log("Install filter from the FAT (" + (vertical ? "vertical " : "") +
            (horizontal ? "horizontal " : "") + "games): " + BKResources.InstallFilterNames[filter]);
    }

    // True when the core's orientation is in the active install filter
    bool FilterKeepsCore(XmlNode core)
    {
        // With no filter, or no dropdown yet, every core stays.
        if (installFilter == null || installFilter.value == BKResources.InstallFull)
            return true;
        if (core is null || core.Attributes["rot"] is null)
            return true; // keeping a core is the safe side of the filter
        // A rot of "hv" contains both letters, so it passes either filter.
        return core.Attributes["rot"].Value.ToLower()
            .Contains(installFilter.value == BKResources.InstallVertical ? "v" : "h");
    }

    // Test mode: replaces a board's FAT with h, v or hv games, no device needed
    void TestFat(string arg)
    {
        // Builds a canned FAT from active app games in the loaded manifest, sets fake versions
        // that show a firmware update as available, and arms test mode.
        arg = arg.Trim().ToLower();
        if (arg != "h" && arg != "v" && arg != "hv")
        {
            Debug.Log("testfat: h, v or hv");
            return;
        }
        // A live board would overwrite the canned FAT, so test mode can only start while
        // disconnected. Once in test mode, it can be re-run.
        if (!isTestMode && helper is not null && helper.IsDeviceConnected())
        {
            Debug.Log("testfat: disconnect the board first");
            return;
        }
        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;
        if (hss is null || !hss.isManifestValid)
        {
            Debug.Log("testfat: the manifest is not loaded yet");
            return;
        }
        List<int> ids = new List<int>();
        // Game ids above 255 are skipped because each FAT record is a single byte.
        foreach (XmlNode game in hss.manifest.SelectNodes("//manifest/game[@app=\"1\" and @active=\"1\"]"))
        {
            int id = Homebrew.GameId(game);
            if (!BKResources.IsGameId(id) || id > 255)
                continue;
            if (arg.Contains(Homebrew.IsHorizontal(game) ? "h" : "v"))
                ids.Add(id);
        }
        // The board's FAT layout: romset 255, the menu records, games
        byte[] fat = new byte[FatReplyLen];
        // Records start at index 2, after the two leading bytes of a reply. The last three bytes
        // stay 255.
        for (int i = 0; i < fat.Length; i++)
            fat[i] = 255; // romset 255 = Menus
        int di = 2;
        // Ids 224 to 243 without 239 give 19 menu records. Of the 255 record slots (indexes 2 to
        // 256), 236 are left for games, and extra games are dropped.
        for (int id = 224; id <= 243; id++)
        {
            if (id == 239)
                continue; // UTIL
            fat[di++] = (byte)id;
        }
        foreach (int id in ids)
        {
            if (di < 257)
                fat[di++] = (byte)id;
        }
        configManager.GetComponent<ConfigManager>().SetFat(fat);
        OnTestFat?.Invoke();
        // The bios is faked as current and pkgVersion as one behind updateID, so ToggleUpdateInfo
        // enables the update buttons.
        biosVersion = biosID;
        isBiosUpdated = true;
        pkgVersion = (updateID - 1).ToString();
        // The arming steps run only on the first call. Later calls just swap the FAT and refresh.
        if (!isTestMode)
        {
            // No handshake in test mode: arm the streamers, like a connected board
            isTestMode = true;
            isBiosReady = true;
            bkManager.GetComponent<BKManager>().StartTestMode();
        }
        Debug.Log("testfat " + arg + ": " + string.Join(",", ids));
        SetInstallFilter();
        ToggleUpdateInfo();
        FilterPlan(true);
    }

    /// <summary>
    /// Clears the flags that TestFat set. The canned FAT stays in ConfigManager until a board
    /// replaces it.
    /// </summary>
    public void EndTestMode()
    {
        isTestMode = false;
        isBiosReady = false;
        OnTestFat?.Invoke();
        Debug.Log("testfat: test mode off");
    }

    // Which cores the install filter selects from the loaded update script
    string FilterPlan(bool log)
    {
        // Lists which cores of the current script would install. It uses the same rule as
        // AssembleScript for a full update: the filter keeps the core and it is in the committed
        // coreIDS.
        XmlNode script = isUpdateValid ? xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]") : null;
        if (script is null)
            return "Test mode: no update script loaded.";
        List<string> install = new List<string>();
        List<string> skip = new List<string>();
        foreach (XmlNode core in script.SelectNodes("core"))
        {
            string mark = core.Attributes["id"].Value + " " + CoreLabel(core) +
                " [rot=" + (core.Attributes["rot"] is not null ? core.Attributes["rot"].Value : "none") + "]";
            // Uses the committed selection, so changes still pending in the options panel do not
            // count.
            if (FilterKeepsCore(core) && coreIDS.Contains(core.Attributes["id"].Value))
                install.Add(mark);
            else
                skip.Add(mark);
        }

        // installFilter must exist here, because it is indexed without a null check.
        string filter = BKResources.InstallFilterNames[installFilter.value];
        if (log)
            Debug.Log("Install plan (" + filter + "): " + install.Count + " cores installed\n  + " +
                string.Join("\n  + ", install) + (skip.Count > 0 ? "\nskipped:\n  - " + string.Join("\n  - ", skip) : string.Empty));
        return "Test mode: " + filter + "\n" + install.Count + " of " + (install.Count + skip.Count) +
            " cores would install.\n(details in the console)";
    }

    /// <summary>
    /// Closing the options panel commits the working selection into coreIDS, which AssembleScript
    /// and FilterPlan read.
    /// </summary>
    public void CloseDialog(GameObject obj)
    {
        if (obj.name.Contains("OptionsPanel"))
        {
            // Update options
            coreIDS.Clear();
            foreach (string id in optionIDS)
                coreIDS.Add(id);
        }
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }

    /// <summary>
    /// The working copy is first restored from coreIDS, so the commit inside CloseDialog writes
    /// back the unchanged selection.
    /// </summary>
    public void CancelDialog(GameObject obj)
    {
        if (obj.name.Contains("OptionsPanel"))
        {
            // Restore options
            optionIDS.Clear();
            foreach (string id in coreIDS)
                optionIDS.Add(id);
        }
        CloseDialog(obj);
    }

    /// <summary>
    /// Reloads the xml and rebuilds the core buttons through Reset, then redraws the version cards.
    /// </summary>
    public void Refresh()
    {
        Reset();
        ToggleUpdateInfo();
    }

    // --------------------- UPDATE OPERATIONS ---------------------

    void UpdateProgressBar(float value, string msg1, string msg2)
    {
        // For example, a value of 0.5 shows "50%". An empty message keeps the text already shown.
        updatePanel.GetComponentInChildren<Slider>().value = value;
        updatePanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100.0f)).ToString() + "%";
        if (msg1 != string.Empty)
            updatePanel.GetComponentsInChildren<TMP_Text>()[0].text = msg1;
        if (msg2 != string.Empty)
            updatePanel.GetComponentsInChildren<TMP_Text>()[2].text = msg2;
    }

    /// <summary>
    /// Locks every listed button and the filter, and fades the view to 10% so the dialog stands
    /// out.
    /// </summary>
    void DisableElements()
    {
        // UI elements
        foreach (GameObject obj in elements)
            obj.GetComponent<Button>().interactable = false;
        if (installFilter != null)
            installFilter.interactable = false;
        view.GetComponent<CanvasGroup>().alpha = 0.10f;
    }

    public void EnableElements()
    {
        // UI elements
        foreach (GameObject obj in elements)
            obj.GetComponent<Button>().interactable = true;
        if (installFilter != null)
            installFilter.interactable = true;
        view.GetComponent<CanvasGroup>().alpha = 1.0f;
    }

    /// <summary>
    /// Keeps the screen awake during long uploads and restores the system setting afterwards.
    /// </summary>
    void DisableDim(bool disable)
    {
        if (disable)
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        else
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    /// <summary>
    /// A toggle that is off removes its id, and one that is on adds it if absent, so the list never
    /// holds duplicates.
    /// </summary>
    public void ToggleOption(GameObject option)
    {
        string id = option.GetComponentsInChildren<TMP_Text>()[1].text;
        bool isOn = option.GetComponentInChildren<Toggle>().isOn;

        if (optionIDS.Contains(id) && !isOn)
            optionIDS.Remove(id);
        else if (!optionIDS.Contains(id) & isOn)
            optionIDS.Add(id);

        ToggleViewActions();
    }

    /// <summary>
    /// Only visible buttons change, so Check All never selects cores the install filter hides.
    /// </summary>
    public void ToggleOptions(bool on)
    {
        foreach (GameObject obj in optionsButtons)
        {
            if (obj.GetComponentInChildren<Toggle>() != null && obj.activeSelf)
                obj.GetComponentInChildren<Toggle>().isOn = on;
        }
    }

    /// <summary>
    /// Counts visible buttons and how many of them are selected, then fades whichever of Check All
    /// and Uncheck All would do nothing.
    /// </summary>
    void ToggleViewActions()
    {
        GameObject check = optionsPanel.transform.GetChild(0).Find("CheckAll").gameObject;
        GameObject uncheck = optionsPanel.transform.GetChild(0).Find("UncheckAll").gameObject;
        int total = 0, count = 0;
        foreach (GameObject obj in optionsButtons)
        {
            if (obj.activeSelf)
            {
                ++total;
                if (optionIDS.Contains(obj.GetComponentsInChildren<TMP_Text>()[1].text))
                    ++count;
            }
        }
        // For example, 3 visible and 3 selected fade Check All to 0.2 and leave Uncheck All at
        // 1.0. None selected does the reverse.
        if (count == 0)
        {
            check.GetComponent<CanvasGroup>().alpha = 1.0f;
            uncheck.GetComponent<CanvasGroup>().alpha = 0.2f;
            return;
        }
        else if (count == total)
        {
            check.GetComponent<CanvasGroup>().alpha = 0.2f;
        }
        else
        {
            check.GetComponent<CanvasGroup>().alpha = 1.0f;
        }

        uncheck.GetComponent<CanvasGroup>().alpha = 1.0f;
    }

    /// <summary>
    /// Starts the handshake. All request state is cleared, and OnDataReceived ends the handshake
    /// when a reply ends in '&gt;'.
    /// </summary>
    public void DoACKRequest()
    {
        isCMDRequest = false;
        isBiosRequest = false;
        isUpdateRequest = false;
        isDownloadRequest = false;
        isBiosUpdate = false;
        stream.isReceiveRequest = false;
        stream.isSendRequest = false;
        Xmodem.state = -1;
        requestState = -1;
        readCnt = 0;
        isPageDump = false;
        ackTime = 0;
        // From here Update does nothing else until the handshake ends or times out.
        isACKRequest = true;

        // Send Acknowledge
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodSerial)
        {
            isBios76 = true;
            helper.SendByte(5); // Flush Xmodem
        }
        else
        {
            isBios76 = false;
            helper.SendByte(15); // Flush Xmodem
        }
    }

    /// <summary>
    /// Two steps: state -1 sends the command, and state 0 runs on the next frame after the reply
    /// has ended.
    /// </summary>
    public void DoBiosRequest(string cmd, bool binary = false)
    {
        if (isCMDRequest)
            return;

        switch(requestState)
        {
            case -1:

                requestState = 0;
                isBiosRequest = true;

                isBinary = binary;
                // A plain "get-fat" is rewritten to the command this bios speaks. The minimum
                // length becomes 515 for get-fat2, 260 for bios 11 to 13, and 133 (2 + 128 + 3)
                // before bios 11.
                if (binary && cmd.Equals("get-fat"))
                {
                    cmd = FatCommand();
                    fatWide = cmd != "get-fat";
                    binaryMinLen = fatWide ? Fat2ReplyLen
                        : 2 + FatRecords() + 3;
                }
                else if (binary && cmd.StartsWith("get-page"))
                    binaryMinLen = PageReplyLen;

                SendCommand(cmd);
                break;

            case 0:
                // A page dump requested from the terminal prints the 256 data bytes after the two
                // leading bytes.
                if (isPageDump)
                {
                    isPageDump = false;
                    // Page after the two leading bytes
                    Debug.Log(HexDump(cmdResponseData, 2, 256));
                }
                // Binary mode and the minimum length are returned to the text defaults for the
                // next command.
                isBiosRequest = false;
                isBinary = false;
                binaryMinLen = 3;
                requestState = -1;
                break;
        }
    }

    // Hex dump of count bytes from offset, 16 per row
    private string HexDump(byte[] data, int offset, int count)
    {
        // Each row starts with its offset within the dump, so 256 bytes give 16 rows labelled 00
        // to F0.
        StringBuilder sb = new StringBuilder();
        for (int r = 0; r < count; r += 16)
        {
            sb.Append(r.ToString("X2")).Append(": ");
            for (int i = 0; i < 16 && r + i < count; i++)
                sb.Append(data[offset + r + i].ToString("X2")).Append(' ');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The first call prepares the key list and opens the panel. Later frames start one download
    /// coroutine per frame until all have started, then wait for every one to finish.
    /// </summary>
    public void DownloadFirmwareFiles()
    {
        if(!isDownloading)
        {
            keys.Clear();

            // A retry covers only the keys that failed in the previous pass.
            if (!retryDownload)
            {
                foreach (string key in targets.Keys)
                    keys.Add(key);
            }
            else
            {
                foreach (string fail in failed)
                    keys.Add(fail);
            }
            failed.Clear();

            fileIndex = 0;
            downloaded = 0;

            // Start download
            OpenDialog(updatePanel);
            UpdateProgressBar(0.0f, BKResources.UpdatesDownloadTitle, BKResources.UpdatesDownloading);
            isDownloading = true;
        }
        else
        {
            // downloaded grows when a coroutine finishes, whatever its outcome, so completion is
            // detected even when files fail.
            if (fileIndex < keys.Count)
                StartCoroutine(DownloadFile(keys[fileIndex++]));
            else if (downloaded == keys.Count)
            {
                // Download Finished
                isDownloading = false;
                // On success, a beta run is remembered only for this session. A published run
                // stores its bundle id, so later Resets skip the fetch.
                if (failed.Count == 0)
                {
                    isFetchFirmware = false;
                    isFirmwareDownloaded = true;
                    retryDownload = false;
                    CloseDialog(updatePanel);

                    // FetchRecovery then refreshes the recovery core copy after every complete
                    // download.
                    if (isBetaUpdate)
                        isBetaFetched = true; // fresh on every Beta open
                    else
                        PlayerPrefs.SetString(pkgCacheName, GetBundleID());

                    Debug.Log("Firmware files downloaded.");
                    StartCoroutine(FetchRecovery());
                }
                else
                {
                    // The first failure sets retryDownload, and the next frame restarts with only
                    // the failed keys. A second failure disables the update buttons.
                    if (!retryDownload)
                        retryDownload = true; // retry the whole batch once
                    else
                    {
                        isFetchFirmware = false;
                        isFirmwareDownloaded = false;
                        retryDownload = false;
                        firmButton.interactable = false;
                        biosButton.interactable = false;
                        CloseDialog(updatePanel);
                        bkManager.GetComponent<BKManager>().ShowDownloadError();
                        Debug.Log("Firmware download failed for " + failed.Count + " files.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Run by Update once per frame while scriptState is not -1. Each frame it does at most one
    /// step or sends at most one command.
    /// </summary>
    public void RunUpdateScript()
    {
        switch (scriptState)
        {
            // Every target is pointed at its local file, so uploads read the downloaded copies.
            case -1: // Start

                keys.Clear();
                foreach (string key in targets.Keys)
                    keys.Add(key);

                foreach (string key in keys)
                {
                    // Ensure file paths are set
                    targets[key] = GetTargetPath(key);
                }

                scriptState = 1;
                break;

            // AssembleScript changes _script and the target table. Reset reloads both before the
            // next run.
            case 1: // Assemble the script
                commands = AssembleScript(_script, targets, cmdGroup, isBiosUpdate);
                foreach (XmlNode xn in commands)
                    Debug.Log(xn.OuterXml);
                cmdIndex = 0;
                targetIdx = 0;
                scriptState = 2;
                OpenDialog(updatePanel); // Show the update panel
                break;

            case 2: // Running

                // A command is sent only while no other request is pending. A target upload is
                // then driven by Update's DoUpdateRequest calls until it finishes.
                if (cmdIndex < commands.Count && !isCMDRequest && !isUpdateRequest && !isDownloadRequest && !stream.isSendError)
                {
                    XmlNode command = commands[cmdIndex++];

                    if (command.Attributes["target"] is not null) // Needs special update routine
                    {
                        // Update progress bar
                        if (!isBiosUpdate)
                        {
                            int group = 0;
                            string group_msg = "FPGA file";
                            string count_msg;
                            // The total is the remaining target count less one, after
                            // AssembleScript has removed skipped cores.
                            int total = targets.Count - 1;

                            if (command.Attributes["group"] is not null)
                                int.TryParse(command.Attributes["group"].InnerText, out group);

                            if(group == 1)
                                group_msg = "System data";
                            else if(group == 2)
                                group_msg = "System core";

                            // In a repair, the total is the number of target commands in the
                            // group, for example "1 of 2" then "2 of 2". A script slot repair
                            // counts 1.
                            if (cmdGroup != 0)
                            {
                                total = 1;
                                if(cmdGroup < 224) // Multiple target repair
                                    total = _script.SelectNodes("terminal/cmd[boolean(@target) and @group=\"" + cmdGroup + "\"]").Count;
                            }

                            // A local repair names the picked file instead of the target group.
                            if (command.Attributes["target"].Value == localTarget)
                                group_msg = "local " + Path.GetFileName(localPath);

                            // targetIdx is reset when the script is assembled, so it counts from 1
                            // on each run.
                            count_msg = (++targetIdx + " of " + total);

                            UpdateProgressBar(0.0f, BKResources.UpdatesUploadTitle, "Uploading " + group_msg + " (" + count_msg + ")");
                        }
                        else
                            UpdateProgressBar(0.0f, BKResources.UpdatesUploadTitle, BKResources.UpdatesBiosUpload);

                        string id = command.Attributes["target"].Value;
                        string url = (string)targets[id];
                        string crc = (string)crcs[id];
                        // For a local copy, the CRC text "local" makes state 3 store "local" on
                        // the board. A later wizard update then finds no match and sends the
                        // published file again.
                        if (id == localTarget)
                        {
                            url = localPath;
                            crc = "local";
                        }
                        bool crc_check = false;
                        if (crc is not null && crc != string.Empty)
                        {
                            // The board stores the pair with ':' in place of ',', so "12,34" is
                            // compared and saved as "12:34".
                            cmdCRC = crc.Replace(',', ':');
                            cmdTarget = id;
                            crc_check = true;
                        }

                        // 512 blocks is the default when the size attribute is missing, empty or
                        // does not parse.
                        int blocks = 512;
                        string sizeStr = command.Attributes["size"]?.Value;
                        if (sizeStr is not null && sizeStr != string.Empty)
                            int.TryParse(sizeStr, out blocks);

                        // DoUpdateRequest starts from its idle state here. Update keeps calling it
                        // with empty arguments, which only matter in that first state.
                        DoUpdateRequest(url, crc_check, command.InnerText, blocks, DefaultDownloadBar);
                    }
                    else
                    {
                        // Send command
                        SendCommand(command.InnerText);
                    }

                    Debug.Log(command.OuterXml);
                }
                else if (cmdIndex == commands.Count && !isCMDRequest && !isUpdateRequest && !isDownloadRequest && !stream.isSendError)
                {
                    // Reached only after the last command's request has fully finished.
                    scriptState = 3; // Finish
                    CloseDialog(updatePanel);
                    // The version shown on the firmware card is set locally. The board's own pkg
                    // preference is not read back.
                    if (!isBiosUpdate)
                    {
                        pkgVersion = updateID.ToString();
                        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.UpdatesFirmUpdated;
                    }
                    else // Bios update requires restart !
                    {
                        biosVersion = biosID;
                        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.UpdatesBiosUpdated;
                    }
                }
                else if (stream.isSendError)
                {
                    scriptState = 4; // Error
                    CloseDialog(updatePanel);
                }
                break;

            // Refresh resets scriptState to -1, so this state runs once. A repair (cmdGroup not 0)
            // finishes without the info panel.
            case 3: // Finish
                if (cmdGroup == 0)
                    OpenDialog(infoPanel);
                // The board is disconnected after a bios install.
                if (isBiosUpdate)
                    helper.Disconnect();
                Refresh();
                Debug.Log("Update finished.");
                break;

            case 4: // Error
                Refresh();
                helper.Disconnect();
                Debug.Log("Upload error - Update aborted.");
                break;
        }
    }

    // Assemble a script for the command group
    private XmlNodeList AssembleScript(XmlNode script, Hashtable tgts, int group, bool bios)
    {
        // Remove unchecked elements
        foreach (XmlNode node in script.SelectNodes("core"))
        {
            // Each kept core has its cmd cloned into the terminal list. Each dropped core has its
            // target removed from tgts, so it is neither uploaded nor counted.
            string id = node.Attributes["id"].Value;
            if (node.Attributes["rot"] is null)
                Debug.LogWarning("Install filter: core " + id + " has no rot attribute, always installed");
            // The install filter applies only to a full firmware update, not to repairs or the
            // bios.
            bool filtered = group == 0 && !bios && !FilterKeepsCore(node);
            if (filtered)
                Debug.Log("Install filter " + BKResources.InstallFilterNames[installFilter.value] + ": skipping core " + id);

            // Drop rules: in a full update, unselected cores are dropped. Above 224, every core
            // but the one whose id equals the group is dropped. From 1 to 223, all core commands
            // are dropped. A group of exactly 224 drops none.
            if (filtered || (group == 0 && !coreIDS.Contains(id)) || (group > 224 && group.ToString() != id)
                    || (group > 0 && group < 224))
            {
                string target = node.SelectSingleNode("cmd").Attributes["target"].Value;
                tgts.Remove(target); // Skip it
            }
            else
            {
                // The clone keeps the original core node in place in the script.
                XmlNode content = node.SelectSingleNode("cmd").Clone();
                script.SelectSingleNode("terminal").AppendChild(content);
            }
        }

        // A full update runs every terminal command, including the core commands just appended.
        if (group == 0)
            return script.SelectNodes("terminal/cmd");
        // A core repair runs only the terminal commands tagged with that group.
        if (group < 224) // Core update/repair
            return script.SelectNodes("terminal/cmd[@group=\"" + group + "\"]");

        // A script repair runs the commands whose id equals the group number.
        return script.SelectNodes("terminal/cmd[@id=\"" + group + "\"]"); // Script update/repair
    }

    // The assembled script as the board would receive it, logged to the console
    void DumpTestScript()
    {
        // Works on clones, so the live script and target table are left as they were for a real
        // run.
        XmlNode script = isUpdateValid ? xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]") : null;
        if (script is null)
            return;

        script = script.Clone(); // AssembleScript detaches the children it keeps
        Hashtable tgts = (Hashtable)targets.Clone(); // keep the download table for the sizes
        XmlNodeList commands = AssembleScript(script, tgts, 0, false);

        StringBuilder dump = new StringBuilder();
        dump.Append("Test update script ").Append(updateID).Append(" (")
            .Append(BKResources.InstallFilterNames[installFilter.value]).Append(", wizard ")
            .Append(isWizardMode ? "on: the CRC check would skip files already on the board" : "off: every file sent")
            .Append("), ").Append(commands.Count).Append(" commands:\n");
        int n = 0;
        foreach (XmlNode cmd in commands)
        {
            // Each line shows the command with its target file, block size and published CRC when
            // the command has a target.
            dump.Append(++n).Append(": ").Append(cmd.InnerText);
            if (cmd.Attributes["target"] is not null)
            {
                string target = cmd.Attributes["target"].Value;
                dump.Append("   <- ").Append(target).Append(' ')
                    .Append(tgts[target] is not null ? Path.GetFileName((string)tgts[target]) : "(no file)");
                if (cmd.Attributes["size"] is not null)
                    dump.Append(", size ").Append(cmd.Attributes["size"].Value);
                if (crcs[target] is not null)
                    dump.Append(", crc ").Append((string)crcs[target]);
            }
            dump.Append('\n');
        }
        Debug.Log(dump.ToString());
        Debug.Log(script.OuterXml);
    }

    /// <summary>
    /// In test mode nothing is sent: the plan is shown, and for firmware the assembled script is
    /// dumped.
    /// </summary>
    public void DoUpdateScript(bool bios)
    {
        if (isTestMode)
        {
            infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = bios ? "Test mode: no BIOS upload."
                : FilterPlan(true);
            if (!bios)
                DumpTestScript();
            OpenDialog(infoPanel);
            return;
        }

        if (bios)
            _script = xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]");
        else
            _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");

        isBiosUpdate = bios;
        // Wizard mode lets matching CRCs skip files, so turning it off forces every upload.
        skipCRC = !isWizardMode; // Wizard off: update all files
        cmdGroup = 0;
        localTarget = null;

        // Called directly because Update only drives scripts once scriptState has left -1. Reset
        // left it at -1, so this call runs the start step.
        RunUpdateScript();
    }

    /// <summary>
    /// A published-file repair. localTarget is cleared so no earlier local pick leaks into this
    /// run.
    /// </summary>
    public void DoRepairScript(int group) // Core or script repair
    {
        if (isTestMode)
        {
            Debug.Log("Test mode: no repair upload (group " + group + ")");
            return;
        }

        localTarget = null;
        RunRepair(group);
    }

    // Repair from a local copy the user picks
    public void DoRepairLocal(int group)
    {
        // A coroutine, because the file picker is awaited before anything is sent.
        StartCoroutine(RepairLocalCoroutine(group));
    }

    private IEnumerator RepairLocalCoroutine(int group)
    {
        XmlNode script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");
        XmlNode cmd = null;
        if (script is not null)
        {
            // A core group uses the first terminal command with a target in that group. A script
            // slot uses the cmd of the core whose id equals the group.
            cmd = group < 224
                ? script.SelectSingleNode("terminal/cmd[@target and @group=\"" + group + "\"]") // core FPGA
                : script.SelectSingleNode("core[@id=\"" + group + "\"]/cmd");                   // script slot
        }
        if (cmd is null)
        {
            Debug.LogWarning("Local repair: no target for group " + group);
            yield break;
        }
        string targetID = cmd.Attributes["target"].Value;
        // Sizes are in 128-byte blocks, and 512 is the default.
        int size = 512;
        if (cmd.Attributes["size"] is not null)
            int.TryParse(cmd.Attributes["size"].Value, out size);

        FileBrowser.SetFilters(true, new FileBrowser.Filter("Core files", ".bin"));
        FileBrowser.SetDefaultFilter(".bin");
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, null, null, "Select " + targetID + " file", "Install");
        // The picker's filter goes back to ZIP files before the result is checked, so a cancelled
        // pick also restores it.
        FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
        FileBrowser.SetDefaultFilter(".zip");

        if (!FileBrowser.Success)
            yield break;

        string path = FileBrowser.Result[0];
        long length = FileBrowserHelpers.GetFilesize(path);
        // The file must fall within the last 8 blocks of the target size. For 512 blocks, (512 −
        // 8) × 128 = 64512 and 512 × 128 = 65536, so 64513 to 65536 bytes are accepted.
        bool okSize = length > (size - 8) * 128L
                      && length <= size * 128L;
        if (!okSize)
        {
            Debug.LogWarning("Local repair: " + path + " is " + length + " bytes, " + targetID + " takes " + (size * 128L));
            infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = Path.GetFileName(path) +
                " is " + length + " bytes, not a " + targetID + " file (" + (size * 128L) + " bytes).";
            OpenDialog(infoPanel);
            yield break;
        }
        if (isTestMode)
        {
            Debug.Log("Test mode: no local repair upload (" + targetID + " <- " + path + ")");
            yield break;
        }

        Debug.Log("Local repair: " + targetID + " <- " + path);
        // RunUpdateScript swaps the published url for this path when it reaches this target.
        localTarget = targetID;
        localPath = path;
        RunRepair(group);
    }

    // Update the Recovery core from the downloaded copy
    public void DoRepairRecovery()
    {
        // Refreshes the downloaded recovery core and uploads it as a single target, outside the
        // script machinery.
        if (isTestMode)
        {
            Debug.Log("Test mode: no recovery upload");
            return;
        }
        StartCoroutine(RepairRecoveryCoroutine());
    }

    private IEnumerator RepairRecoveryCoroutine()
    {
        OpenDialog(updatePanel);
        UpdateProgressBar(0.0f, BKResources.UpdatesDownloadTitle, BKResources.UpdatesDownloading);
        // Downloaded every time. A failed download leaves any older good copy in place, and that
        // copy is then used.
        yield return FetchRecovery();

        string path = RecoveryPath();
        if (!File.Exists(path))
        {
            CloseDialog(updatePanel);
            infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.UpdatesRecoveryMissing;
            OpenDialog(infoPanel);
            yield break;
        }

        // Let any running transfer finish before starting this one
        yield return new WaitUntil(() => !isCMDRequest && !isUpdateRequest && !isDownloadRequest);

        UpdateProgressBar(0.0f, BKResources.UpdatesUploadTitle, "Uploading Recovery core (1 of 1)");
        // No CRC is passed, so none is checked or stored. 5124 blocks matches the size
        // ShowLoadDialogCoroutine gives a "save" command whose second field is 11.
        DoUpdateRequest(path, "save 239,11", BKResources.CoreSize, DefaultDownloadBar);
        yield return new WaitUntil(() => !isUpdateRequest);

        CloseDialog(updatePanel);
        // Refresh runs before the send-error check, which reads stream.isSendError as the upload
        // left it.
        Refresh();
        if (stream.isSendError)
        {
            helper.Disconnect();
            Debug.Log("Upload error - Recovery repair aborted.");
        }
        else
        {
            Debug.Log("Recovery core installed.");
        }
    }

    /// <summary>
    /// A fixed file in persistent storage that FetchRecovery writes and RepairRecoveryCoroutine
    /// reads.
    /// </summary>
    private string RecoveryPath()
    {
        return Path.Combine(Application.persistentDataPath, BKResources.RecoveryFile);
    }

    /// <summary>
    /// Downloads to a side file and copies it over the kept copy only when its size fits. Errors
    /// are logged, not thrown.
    /// </summary>
    private IEnumerator FetchRecovery()
    {
        string path = RecoveryPath();
        string part = path + ".part"; // never overwrite a good copy with a bad download
        bool ok = false;
        using (UnityWebRequest uwr = new UnityWebRequest(BKResources.recoveryURL, UnityWebRequest.kHttpVerbGET))
        {
            // A timeout of 20 s bounds the wait. The side file is removed if the request aborts.
            uwr.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
            uwr.timeout = 20;
            yield return uwr.SendWebRequest();
            ok = uwr.result == UnityWebRequest.Result.Success;
        }
        try
        {
            // Keep only a download of the expected size
            if (ok && File.Exists(part))
            {
                long got = new FileInfo(part).Length;
                // The bounds are (5124 − 8) × 128 = 654848 and 5124 × 128 = 655872, the same
                // window the local repair check uses for 5124 blocks.
                if (got > 654848L && got <= 655872L)
                    File.Copy(part, path, true);
                else
                    Debug.LogWarning("Recovery core download is " + got + " bytes: not kept");
            }
            // The side file is always removed, whether or not it was kept.
            if (File.Exists(part))
                File.Delete(part);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Recovery core download: " + e.Message);
        }
    }

    /// <summary>
    /// Repairs always re-upload, whatever the board's CRC, and they never use the install filter.
    /// </summary>
    private void RunRepair(int group)
    {
        _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");
        isBiosUpdate = false;
        skipCRC = true; // repair always re-uploads the target
        cmdGroup = group;
        RunUpdateScript();
    }

    // --------------------- END UPDATE OPERATIONS ---------------------

    public void DoHSSRequest()
    {
        // Reads the board's high scores over Xmodem, parses them into the HSS table, then switches
        // to the uploader view.
        if (isCMDRequest)
            return;

        switch(requestState)
        {
            case -1:
                requestState = 0;
                isHSSRequest = true;
                SendCommand("get-hss");
                break;

            // The get-hss reply has ended, so the receiver is opened. Update sends the 'C' that
            // starts the transfer.
            case 0:
                // Open Xmodem receive
                requestState = 1;
                stream.StartReceive();
                stream.isReceiveRequest = true;
                Screen.sleepTimeout = SleepTimeout.NeverSleep;
                Xmodem.packet_number = 0;
                OpenDialog(hssPanel);
                break;

            case 1:
                // Update progress bar
                GameObject progressBar = GameObject.Find("ProgressBar_HSS");
                // Progress is out of 512 packets, which is 256 pages × 256 bytes ÷ 128 bytes per
                // packet.
                progressBar.GetComponent<Slider>().value = Xmodem.packet_number / 512f;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)((Xmodem.packet_number / 512f) * 100.0f)).ToString() + "%";

                if(stream.receiveComplete)
                {
                    stream.isReceiveRequest = false;
                    Screen.sleepTimeout = SleepTimeout.SystemSetting;
                    Xmodem.state = -1;
                    CloseDialog(hssPanel);

                    // Read the scores
                    HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;
                    hss.ResetScores();
                    byte[] data = new byte[256];
                    // The received data is read as 256 pages of 256 bytes, and every page is
                    // parsed as one record.
                    for (int i = 0; i < 256; ++i)
                    {
                        stream.GetPage(i, data);
                        hss.ParseRecord(data);
                    }
                    apiManager.GetComponent<APIManager>().XmlScores = hss.GetScoresXml(false);

                    requestState = 2;
                }
                break;

            // Runs a frame after parsing.
            case 2:
                // Finish
                isHSSRequest = false;
                requestState = -1;
                scoresView.SetActive(false);
                uploaderView.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Runs after the handshake: vn, then the cex and pkg preferences, then the FAT. It then
    /// enables output and marks the bios ready.
    /// </summary>
    private void DoVersionRequest()
    {
        if (isCMDRequest)
            return;

        switch (requestState)
        {
            case -1:
                requestState = 0;
                isBinary = false;
                biosVersion = 0;
                SendCommand("vn");
                break;

            case 0:
                // Up to three vn commands are sent. If the banner is still missing after the
                // third, the reply is parsed anyway and usually yields version 0.
                if (!cmdResponse.Contains("BitKit Bios") && ++versionTries < 3)
                {
                    Debug.Log("No version in the vn reply, asking again");
                    requestState = -1;
                    break;
                }
                versionTries = 0;
                requestState = 1;
                biosVersion = GetBiosVersion(cmdResponse);
                isBiosUpdated = CheckBiosVersion(biosVersion);
                // An outdated bios only raises the panel. The query still goes on, so the FAT and
                // versions are still read.
                if (!isBiosUpdated)
                {
                    biosPanel.GetComponentInChildren<TMP_Text>().text = BKResources.ComBiosVersion.Replace("%", biosID.ToString().TrimStart('0'));
                    bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
                    break;
                }
                break;

            case 1:
                requestState = 2;
                SendCommand("get-pref cex");
                break;

            // The reply text is handed to ConfigManager unparsed.
            case 2:
                configManager.GetComponent<ConfigManager>().SetCEX(cmdResponse);
                requestState = 3;
                break;

            case 3:
                requestState = 4;
                SendCommand("get-pref pkg");
                break;

            case 4:
                requestState = 5;
                pkgVersion = cmdResponse;
                // get-fat2 from bios 14 on, get-fat before
                isBinary = true;
                // The FAT is read in binary mode, so the reply length must be known before
                // sending: 515 for get-fat2, or 2 + records + 3.
                fatWide = FatCommand() != "get-fat";
                binaryMinLen = fatWide ? Fat2ReplyLen
                    : 2 + FatRecords() + 3; // records vary with bios revision
                SendCommand(FatCommand());
                break;

            // Only now is the board ready. The filter and version cards are computed from the FAT
            // and versions just read.
            case 5:
                configManager.GetComponent<ConfigManager>().SetFat(cmdResponseData, fatWide, FatRecords());
                isBinary = false;
                binaryMinLen = 3;
                requestState = -1;
                SetInstallFilter();
                ToggleUpdateInfo();
                isVersionRequest = false;
                bkManager.GetComponent<BKManager>().StartOutput();
                isBiosReady = true;
                break;
        }
    }

    /// <summary>
    /// The path without a CRC check. The recovery repair and the terminal uploads use it.
    /// </summary>
    public void DoUpdateRequest(string path, string cmd, int size, string panel)
    {
        DoUpdateRequest(path, false, cmd, size, panel);
    }

    /// <summary>
    /// Uploads one file: optional CRC query, the board command, the Xmodem send, then optionally
    /// storing the new CRC. Update calls it each frame while isUpdateRequest holds.
    /// </summary>
    public void DoUpdateRequest(string path, bool crc, string cmd, int size, string panel)
    {
        if (isCMDRequest)
            return;

        switch (requestState)
        {
            // The arguments are read only in this state. With a CRC but skipCRC set, cmdCRC is
            // kept, so state 3 still stores it.
            case -1: // Start
                requestState = 0;
                isUpdateRequest = true;
                progressBar = GameObject.Find(panel);
                stream.SetFilePath(path);
                stream.blocks = size;
                cmdUpdate = cmd;
                // CRC check
                if (crc && !skipCRC)
                    SendCommand("get-pref " + cmdTarget);
                else if (!crc)
                    cmdCRC = string.Empty;
                break;

            // cmdResponse holds the get-pref reply only when one was sent. The skipCRC and
            // empty-cmdCRC checks keep a stale reply from matching.
            case 0: // Check CRC

                requestState = 1;
                // Skip file
                if (!skipCRC && cmdCRC != string.Empty && 
                    cmdResponse.Equals(cmdCRC))
                {
                    // A match jumps straight to the finish, with no command, transfer or CRC
                    // write.
                    requestState = 4;
                    progressBar.GetComponentInChildren<TMP_Text>().text = "100%";
                    Debug.Log("Skipping file - CRC Match");
                    break;
                }
                SendCommand(cmdUpdate);

                break;

            // Runs once the board's reply to the command has ended, which includes the Xmodem
            // start text that OnDataReceived also accepts as an end.
            case 1: // Open Xmodem send
                requestState = 2;
                stream.isSendRequest = true;
                Xmodem.packet_number = 0;
                packet = -1;
                DisableDim(true);
                break;

            // The bar shows the packets sent out of stream.blocks.
            case 2: // Send file

                progressBar.GetComponent<Slider>().value = Xmodem.packet_number / (float)stream.blocks;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)((Xmodem.packet_number / (float)stream.blocks) * 100.0f)).ToString() + "%";

                // Check timeout
                if (packet != Xmodem.packet_number)
                {
                    timeout = 0;
                    packet = Xmodem.packet_number;
                }
                else
                {
                    // Counts frames without a new packet. At 1050 frames the transfer is abandoned
                    // and marked as a send error.
                    ++timeout;
                }

                // Xmodem state 2 ends the send normally. A stall ends it too.
                if(Xmodem.state == 2 || timeout == BKResources.ComUpdateTimeout)
                {
                    requestState = 3;
                    Xmodem.state = -1;
                    stream.isSendRequest = false;
                    // After a bios upload no reply is awaited, and the request ends at once.
                    if (isBiosUpdate)
                    {
                        isUpdateRequest = false; // bios id
                        requestState = -1;
                    }
                    else
                    {
                        // Otherwise the board's closing reply is awaited through isCMDRequest
                        // before state 3.
                        isCMDRequest = true; // cmd id
                        cmdResponse = string.Empty;
                    }
                    DisableDim(false);
                    if(isDebugTerminal)
                    {
                        CloseDialog(updatePanel);
                        isDebugTerminal = false;
                    }
                    // A stall leaves requestState at 3. State 3 then skips the CRC write, and
                    // RunUpdateScript sees the send error.
                    if (timeout == BKResources.ComUpdateTimeout)
                    {
                        stream.isSendError = true;
                        break;
                    }
                }
                break;

            // Stores the new CRC only after a transfer that did not stall, so a later wizard run
            // can skip the file.
            case 3: // Update CRC

                requestState = 4;
                if (cmdCRC != string.Empty && timeout != BKResources.ComUpdateTimeout)
                {
                    SendCommand("set-pref " + cmdTarget + "," + cmdCRC);
                    break;
                }
                break;

            // Clearing isUpdateRequest lets RunUpdateScript send its next command.
            case 4: // Finish
                isUpdateRequest = false;
                requestState = -1;
                break;
        }
    }

    // Download a file to an external path
    public void DoDownloadRequest(string path, string cmd, string progressBar)
    {
        // The bar and panel handling are taken only when a new request starts. A request already
        // running keeps its settings.
        if (requestState == -1 && !isCMDRequest)
        {
            downloadBar = progressBar;
            downloadKeepsPanel = true; // caller drives the panel
        }
        DoDownloadRequest(path, cmd);
    }

    /// <summary>
    /// Receives a file from the board over Xmodem and writes it to path. Update drives the steps
    /// and sends 'C' while the receiver waits.
    /// </summary>
    public void DoDownloadRequest(string path, string cmd)
    {
        if (isCMDRequest)
            return;

        switch (requestState)
        {
            case -1:
                requestState = 0;
                isDownloadRequest = true;

                downloadPath = path;
                // A config download takes ConfigBlocks packets, and any other download is counted
                // out of 512 for progress.
                downloadBlocks = cmd.StartsWith("get-config") ? ConfigBlocks() // config file views
                    : 512;

                SendCommand(cmd);
                break;

            // Only the receive is opened here. The transfer starts when Update's 'C' reaches the
            // board.
            case 0:
                // Open Xmodem receive
                requestState = 1;
                stream.StartReceive();
                stream.isReceiveRequest = true;
                Screen.sleepTimeout = SleepTimeout.NeverSleep;
                Xmodem.packet_number = 0;
                break;

            case 1:
                // Update progress bar
                GameObject progressBar = GameObject.Find(downloadBar);
                progressBar.GetComponent<Slider>().value = Xmodem.packet_number / (float)downloadBlocks;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)((Xmodem.packet_number / (float)downloadBlocks) * 100.0f)).ToString() + "%";

                if (stream.receiveComplete)
                {
                    stream.isReceiveRequest = false;
                    Screen.sleepTimeout = SleepTimeout.SystemSetting;
                    Xmodem.state = -1;
                    if (!downloadKeepsPanel)
                        CloseDialog(updatePanel);

                    string filename = Path.GetFileName(downloadPath);
                    // The directory part is found by removing the file name from the path, and the
                    // file is created before its bytes are appended.
                    FileBrowserHelpers.CreateFileInDirectory(downloadPath.Substring(0, downloadPath.Length - filename.Length), filename);
                    // Writes stream.receivedBytes bytes from the stream's shared sector buffer.
                    FileBrowserHelpers.AppendBytesToFile(downloadPath, BKStreamManager.sector, stream.receivedBytes);
                    requestState = 2;
                }
                break;

            // The bar and panel handling go back to their defaults for the next download.
            case 2:
                // Finish
                isDownloadRequest = false;
                downloadBar = DefaultDownloadBar;
                downloadKeepsPanel = false;
                requestState = -1;
                break;
        }
    }

    /// <summary>
    /// A coroutine: the reset command gets one second to go out before the link is dropped.
    /// </summary>
    public IEnumerator ResetConnection()
    {
        SendCommand("reset");
        yield return new WaitForSeconds(1.0f);
        helper.Disconnect();
    }

    /// <summary>
    /// False while the handshake or the version query is still running, even though the link itself
    /// is up.
    /// </summary>
    public bool IsConnected()
    {
        return helper is not null && helper.IsDeviceConnected() && !isVersionRequest
            && !isACKRequest; // handshake not done
    }

    /// <summary>
    /// The trimmed text of the last reply, without its '&gt;'.
    /// </summary>
    public string GetBiosResponse()
    {
        return cmdResponse;
    }

    // The FAT command this bios speaks: get-fat2 from bios 14 on, get-fat before
    public string FatCommand()
    {
        // For example, bios 13 gives "get-fat" and bios 14 gives "get-fat2".
        return biosVersion >= 14 ? "get-fat2" : "get-fat";
    }

    // FAT records the bios sends
    public int FatRecords()
    {
        // For example, bios 10 sends 128 records and bios 11 sends 255.
        return biosVersion >= BKResources.FatBios ? BKResources.FatRecords : BKResources.FatRecordsOld;
    }

    // True when the board answered get-fat2
    public bool IsFatWide()
    {
        // Set when the last FAT read used get-fat2. ConfigManager gets it along with the reply.
        return fatWide;
    }

    /// <summary>
    /// The shared binary buffer, which the next binary command overwrites.
    /// </summary>
    public byte[] GetBiosResponseData()
    {
        return cmdResponseData;
    }

    /// <summary>
    /// Loads the update xml, then rebuilds from it the version ids, the target and CRC tables, the
    /// core buttons, the release notes and the bios target.
    /// </summary>
    private void LoadUpdateXML()
    {
        xmlUpdate = new XmlDocument();

        // Only the first successful load reads the network. SetBetaUpdate clears the flag to force
        // another load.
        if (!isXMLDownloaded) // Only load once per session
        {
            string url = isBetaUpdate ? BKResources.betaURL : BKResources.updateURL;
            try
            {
                // XmlDocument.Load fetches the url synchronously, so the frame waits for the
                // server.
                xmlUpdate.Load(url);
                _xmlUpdate = xmlUpdate.DocumentElement.Clone();
                isUpdateValid = true;
                isXMLDownloaded = true;
                // Recovery core copy, fetched once for every board
                if (!File.Exists(RecoveryPath()))
                    StartCoroutine(FetchRecovery());
            }
            catch (System.Exception ex)
            {
                // On failure the document stays empty and isUpdateValid is cleared, so nothing
                // below runs and no update uses the old script.
                isUpdateValid = false;
                Debug.Log("Error loading update xml: " + ex.ToString());
                return;
            }
        }
        else
        {
            // Later loads re-parse the cached copy, which gives the script a fresh terminal list
            // for AssembleScript.
            xmlUpdate.LoadXml(_xmlUpdate.OuterXml);
        }

        // update id
        int.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["id"].Value, out updateID);
        float biosVal;
        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bios"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out biosVal);
        // The bios attribute is parsed as a float and truncated, so "14.5" gives 14.
        biosID = (int)biosVal;
        // When the xml arrives after the board reported its bios, the bios check is redone with
        // the new biosID.
        if (!isTestMode && biosVersion > 0 && helper is not null && helper.IsDeviceConnected()) // re-check when update loads after
            isBiosUpdated = CheckBiosVersion(biosVersion);
        // Check for app update
        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["app"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out appID);
        // bundleID together with updateID forms the cache key from GetBundleID.
        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bundle"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out bundleID);

        // The script whose id matches updateID. updateID came from the first script, so this
        // selects that same script.
        _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");

        // Match targets
        targets.Clear();
        crcs.Clear();
        foreach (XmlNode node in _script.SelectNodes("target"))
        {
            string id = string.Empty;
            string url = string.Empty;
            string crc = string.Empty;

            if (node.Attributes["id"] is not null)
                id = node.Attributes["id"].Value; // Internal target id
            if (node.Attributes["crc"] is not null)
                crc = node.Attributes["crc"].Value; // Checksum

            if (node.Attributes["url"] is not null)
                url = node.Attributes["url"].Value; // Filename or url

            // A target needs both an id and a url. A CRC is optional, and a target without one is
            // never CRC-checked.
            if (!id.Equals(string.Empty) && !url.Equals(string.Empty))
            {
                targets[id] = url;
                if (!crc.Equals(string.Empty))
                    crcs[id] = crc;
            }
        }

        // Update core buttons
        foreach (GameObject obj in optionsButtons)
            Destroy(obj);
        // The old buttons are destroyed. coreIDS survives, so a selection carries over to the
        // rebuilt list.
        optionsButtons.Clear();
        optionIDS.Clear();

        // Refill
        GameObject prefab = GameObject.Find("OptionsPrefab");
        GameObject viewPort = optionsPanel.transform.GetChild(0).GetChild(0).gameObject;
        GameObject content = viewPort.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (XmlNode node in _script.SelectNodes("core"))
        {
            string coreId = node.Attributes["id"].Value;
            string label = node.Attributes["name"].Value;

            GameObject newOption = Instantiate(prefab);
            newOption.transform.SetParent(content.transform, false);
            newOption.GetComponentsInChildren<TMP_Text>()[0].text = label;
            newOption.GetComponentsInChildren<TMP_Text>()[1].text = coreId;

            // knownCoreIDS makes a core pre-selected only the first time it is seen. A core the
            // user deselected stays deselected when the xml reloads.
            optionsButtons.Add(newOption);

            // Cores not in the saved selection come pre-selected, once per core ever
            if (knownCoreIDS.Add(coreId) && !coreIDS.Contains(coreId))
            {
                coreIDS.Add(coreId); // New/missing cores pre-selected
            }
        }

        viewPort.GetComponent<ScrollRect>().verticalNormalizedPosition = 1.0f;

        // Update firmware description
        foreach (GameObject obj in firmInfoItems)
            Destroy(obj);
        firmInfoItems.Clear();

        // Each note becomes one item in the firmware description list.
        XmlNodeList nodes = _script.SelectNodes("note");
        content = firmInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (XmlNode node in nodes)
        {
            if (node is not null)
            {
                GameObject item = Instantiate(GameObject.Find("UpdatePrefab"));
                item.transform.SetParent(content.transform, false);
                item.GetComponentsInChildren<TMP_Text>()[0].text = node.InnerText;
                firmInfoItems.Add(item);
            }
        }

        firmInfoList.GetComponent<ScrollRect>().verticalNormalizedPosition = 0.0f;

        // Bios
        XmlNode bios_target = xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]/target");
        // The bios file joins the target table, so Reset's file check and the firmware download
        // include it.
        if(bios_target is not null && bios_target.Attributes["url"] is not null)
            targets["bios"] = bios_target.Attributes["url"].Value;
    }

    /// <summary>
    /// The helper's data callback. It routes incoming bytes by what is pending: handshake, command
    /// reply, Xmodem receive, or Xmodem send.
    /// </summary>
    private void OnDataReceived()
    {
        if(helper.Available())
        {
            byte[] data;

            // ACK check
            if (isACKRequest)
            {
                data = helper.Read();
                // A lone CR or LF during the handshake is ignored.
                if (data.Length == 1 && (data[0] == 10 || data[0] == 13))
                    return;

                // A prompt ends the handshake. The input is drained, and the next Update starts
                // the version query.
                if (data[data.Length-1] == '>')
                {
                    Debug.Log("ACK!");
                    isACKRequest = false;
                    isCMDRequest = false;
                    isVersionRequest = true;

                    // Flush Xmodem buffer
                    while(helper.Available())
                        helper.Read();
                    return;
                }
            }
            else if (isCMDRequest)
            {
                // Handle bios 7.5 ACK echo
                if (!isBios76 && !cmdSent)
                {
                    // In byte-at-a-time mode, a received LF (10) marks the command as fully sent.
                    // Any other byte triggers sending the next character.
                    data = helper.Read();
                    if (data[0] == 10)
                    {
                        cmdSent = true;
                        return;
                    }
                    // Send command
                    cmdBuffer[0] = (byte)cmdString[cmdIdx++];
                    helper.SendData(cmdBuffer);
                    return;
                }

                // Binary replies accumulate in cmdResponseData and end when at least binaryMinLen
                // bytes have arrived and the last three are 10, 13 and '>'.
                if (isBinary)
                {
                    while (helper.Available())
                    {
                        data = helper.Read();

                        // readCnt returns to 0 when a binary reply ends or a handshake starts.
                        data.CopyTo(cmdResponseData, readCnt);
                        readCnt += data.Length;

                        // Check end character "CR,LN,>"
                        if (readCnt >= binaryMinLen && cmdResponseData[readCnt - 3] == 10 &&
                            cmdResponseData[readCnt - 2] == 13 && cmdResponseData[readCnt - 1] == '>')
                        {
                            readCnt = 0;
                            isCMDRequest = false;
                        }
                    }
                }
                else
                {
                    while (helper.Available())
                    {
                        // Text replies end when a chunk's last character is '>'. The full reply is
                        // then trimmed of the prompt and whitespace.
                        string responseData = helper.ReadString();
                        cmdResponse += responseData;
                        if (responseData[responseData.Length - 1] == '>')
                        {
                            isCMDRequest = false;
                            cmdResponse = cmdResponse.TrimEnd('>').Trim();
                            Debug.Log("[" + cmdResponse + "]");
                        }
                        Debug.Log("[" + responseData + "]");
                    }
                    // These banners also end the command, because the board starts Xmodem instead
                    // of returning a prompt. DoUpdateRequest and DoDownloadRequest wait for this.
                    if (cmdResponse.Contains("Xmodem file receive\n\r")
                        || cmdResponse.Contains("Start Xmodem file transfer"))
                    {
                        isCMDRequest = false; // Clear command flag (write halt)
                        Debug.Log("[" + cmdResponse + "]");
                    }
                }
                return;
            }
            else if (stream.isReceiveRequest)
            {
                // Stream receive update
                stream.ReceiveData(helper.Read());
                // During a transfer, every chunk goes to the stream, which runs the Xmodem side.
                return;
            }
            else if (stream.isSendRequest)
            {
                // Stream send update
                stream.SendData(helper.Read());
                return;
            }
            else
            {
                Debug.Log("UNEXPECTED: [" + helper.ReadString() + "]");
            }
        }
    }

    /// <summary>
    /// Clears the previous reply and marks a command pending until OnDataReceived sees its end.
    /// </summary>
    public void SendCommand(string cmd)
    {
        Debug.Log("CMD: " + cmd);
        // The command is terminated with a line feed.
        cmdString = cmd + "\n";
        cmdResponse = string.Empty;
        isCMDRequest = true;

        if (isBios76)
        {
            // Send the whole command
            helper.SendString(cmdString);
        }
        else // Bios 7.5 Uses ACK for each byte received
        {
            // Only the first byte is sent here. OnDataReceived sends each following byte as the
            // board answers.
            cmdIdx = 0;
            cmdSent = false;
            cmdBuffer[0] = (byte)cmdString[cmdIdx++];
            helper.SendData(cmdBuffer);
        }
    }

    /// <summary>
    /// Downloads one target into persistent storage and CRC-checks it. Success replaces the table
    /// entry with the local path, and failure adds the key to failed.
    /// </summary>
    IEnumerator DownloadFile(string key)
    {
        string url = (string)targets[key];
        UnityWebRequest uwr = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET);
        string path = GetTargetPath(key);

        // Creates the beta subfolder when needed. DownloadHandlerFile writes straight to the
        // target path.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        uwr.downloadHandler = new DownloadHandlerFile(path);
        yield return uwr.SendWebRequest();

        // A network error or a CRC mismatch both count as failures.
        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(uwr.error);
            failed.Add(key);
        }
        else if (crcs[key] is not null && !CheckFileCRC(path, (string)crcs[key]))
        {
            Debug.Log("Failed CRC !!");
            failed.Add(key);
        }
        else
        {
            // The local path has the same file name, so a later GetTargetPath on this key gives
            // the same path.
            targets[key] = path; // Update target path
            failed.Remove(key);
        }
        uwr.Dispose();
        downloaded++;
        // Progress is finished downloads over downloads started so far.
        UpdateProgressBar((downloaded / (float)fileIndex), string.Empty, string.Empty);
    }

    /// <summary>
    /// Takes the text after the last slash or backslash of the url or path. For example, a url
    /// ending in "/files/core.bin" gives persistentDataPath/core.bin, or beta/core.bin for a beta.
    /// </summary>
    string GetTargetPath(string key)
    {
        string url = (string)targets[key]; // Filename or url
        string filename = url.Substring(url.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        // Beta files live apart so a switch back never mixes them with the published set
        string folder = isBetaUpdate
            ? Path.Combine(Application.persistentDataPath, "beta")
            : Application.persistentDataPath;
        return Path.Combine(folder, filename);
    }

    // The local copy of a target, null unless the file is on disk
    public string LocalTarget(string id)
    {
        // Null when the id is not a target or its file has not been downloaded.
        if (!targets.ContainsKey(id))
            return null;
        string path = GetTargetPath(id);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// crc_str holds the low and high bytes as decimal text, for example "52,18". They are compared
    /// with the CRC's low byte (vl) and high byte (vh).
    /// </summary>
    bool CheckFileCRC(string path, string crc_str)
    {
        int crc = 0;
        string[] tokens = crc_str.Split(',', System.StringSplitOptions.None);
        try
        {
            int expectedLow = int.Parse(tokens[0]);
            int expectedHigh = int.Parse(tokens[1]);
            int filesize = (int)FileBrowserHelpers.GetFilesize(path);
            using (FileStream file = File.OpenRead(path))
            {
                // The file is read in 8 KB chunks, and the running CRC over the bytes read is
                // carried from one chunk to the next.
                byte[] data = new byte[8192];
                int total = 0, read = -1;

                while (file is not null && total < filesize && read != 0)
                {
                    read = file.Read(data, 0, 8192);
                    total += read;
                    if (read != 0)
                        crc = CalcCRC(data, read, crc);
                }
            }

            // Only the low 16 bits are used.
            byte vh = (byte)(crc >> 8);
            byte vl = (byte)crc;

            Debug.Log("Downloaded " + path + " = " + vl + "," + vh);

            // Malformed CRC text or a read error lands in the catch and returns false, which
            // DownloadFile treats as a failed file.
            if ((expectedLow == vl) && (expectedHigh == vh))
                return true;
        }
        catch(System.Exception ex)
        {
            Debug.Log(ex.ToString());
        }
        return false;
    }

    /// <summary>
    /// Bitwise CRC-16 with polynomial 0x1021, MSB first, as Xmodem uses it. Bits above 16 are not
    /// masked, but they never affect the low 16 bits.
    /// </summary>
    private int CalcCRC(byte[] buffer, int count, int crc)
    {
        int i;
        int ptr = 0;

        while ( --count >= 0)
        {
            // Each byte is XORed into the high byte, then 8 shift steps apply the polynomial
            // whenever bit 15 is set.
            crc = crc ^ buffer[ptr++] << 8;
            i = 8;
            do
            {
                if ((crc & 0x8000) != 0)
                    crc = crc << 1 ^ 0x1021;
                else
                    crc = crc << 1;
            } while (--i > 0);
        }
        return crc;
    }

    /// <summary>
    /// Only modes 1 to 3 are accepted. Any other value leaves the mode unchanged, though it is
    /// still logged.
    /// </summary>
    private void SetStreamSpeed(int speed)
    {
        if(speed is 1 || speed is 2 || speed is 3) // 4 is not used
            stream.mode = (byte)speed;

        // Mode 3 is logged as SOH4.
        Debug.Log("Stream speed = SOH" + (stream.mode == 3 ? "4" : stream.mode.ToString()));
    }

    public void SetBetaUpdate(bool b)
    {
        isBetaUpdate = b;
        // A new beta choice always needs a fresh beta fetch before updating.
        isBetaFetched = false;
        // The beta may be another script or fixed packages, so make neither permanent
        isXMLDownloaded = false;
        if (betaLabel != null)
            betaLabel.SetActive(b);
        if (b)
        {
            // Beta files are downloaded fresh every time; drop the previous set
            string dir = Path.Combine(Application.persistentDataPath, "beta");
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    try { File.Delete(file); } catch (System.Exception e) { Debug.Log("Could not delete beta file " + file + ": " + e.ToString()); }
                }
            }
        }
        // Refresh reloads the xml from the chosen source and decides again whether files must be
        // fetched.
        Refresh();
        Debug.Log((b ? "Enabled" : "Disabled") + " Beta update");
    }

    /// <summary>
    /// Loads the beta xml synchronously and returns the script's key attribute. It returns null
    /// when the attribute is missing or the load fails.
    /// </summary>
    public string GetBetaKey()
    {
        try
        {
            XmlDocument beta = new XmlDocument();
            beta.Load(BKResources.betaURL);
            XmlNode script = beta.DocumentElement.SelectSingleNode("//script");
            return script is not null && script.Attributes["key"] is not null ? script.Attributes["key"].Value : null;
        }
        catch (System.Exception ex)
        {
            Debug.Log("Error loading beta xml: " + ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Console command "path": logs where update files are stored.
    /// </summary>
    private void DisplayPath()
    {
        Debug.Log("Temp Path: " + Application.persistentDataPath);
    }

    // Custom terminal command operation
    private void TerminalCmd(string cmdString)
    {
        // Routes a console command: uploads open a file picker, plain reads of data open a save
        // picker, and everything else goes to DoBiosRequest as text or binary.
        bool binary = false;

        // Quotes are stripped so the console can pass commands containing spaces or commas.
        string cmd = cmdString.Replace("\"", "");

        // Any command containing update, write or save is treated as an upload, for example "save
        // 239,11".
        if (cmd.Contains("update") || cmd.Contains("write") || cmd.Contains("save"))
        {
            isDebugTerminal = true;
            StartCoroutine(ShowLoadDialogCoroutine(cmd));
            return;
        }

        // Binary page reads
        else if(cmd.StartsWith("get-page"))
        {
            // Checked before the general "get" rule, so page reads are printed to the console
            // instead of saved.
            isPageDump = true;
            binary = true;
        }
        else if (cmd.Contains("get") && !cmd.Contains("pref"))
        {
            StartCoroutine(ShowSaveDialogCoroutine(cmd));
            return;
        }

        // These replies are binary. The page and FAT sizes are set in DoBiosRequest, and these
        // keep the default minimum of 3.
        if(cmd.Equals("get-debug") || cmd.Equals("get-reg"))
            binary = true;

        // Ignored while another command is still awaiting its reply.
        DoBiosRequest(cmd, binary);
    }

    /// <summary>
    /// Picks a file and uploads it with a block count taken from the command.
    /// </summary>
    private IEnumerator ShowLoadDialogCoroutine(string cmd)
    {
        // Show a load file dialog and wait for a response
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, BKResources.GamesLoadTitle, BKResources.GamesLoadButton);

        // Only the first picked entry is uploaded.
        if (FileBrowser.Success)
        {
            // Files selected
            string path = FileBrowser.Result[0];

            OpenDialog(updatePanel);
            UpdateProgressBar(0.0f, string.Empty, "Uploading file...");
            // Sector size
            int blocks = 512;
            // For "save", the field after the comma sets the count. "save 5,3" gives 512 × 3 =
            // 1536 blocks, and a field that does not parse gives 512.
            if (cmd.Contains("save"))
            {
                string[] tokens = cmd.Split(',', System.StringSplitOptions.None);
                int sectors = 1;
                if (tokens.Length > 1)
                    int.TryParse(tokens[1].Trim(), out sectors);
                // A second field of 11 is a special size of 5124 blocks, the same as the recovery
                // core upload.
                if (tokens.Length > 1 && tokens[1].Trim().Equals("11"))
                    blocks = BKResources.CoreSize;
                else
                    blocks = 512 * System.Math.Max(1, sectors);
            }
            else if (cmd.Equals("update-config"))
                blocks = ConfigBlocks(); // device config
            else if (cmd.Equals("update-fpga"))
                blocks = BKResources.CoreSize;
            else if (cmd.Equals("update-sys"))
                blocks = BKResources.SysSize;
            else if (cmd.Equals("update-bios"))
                blocks = BKResources.BiosSize;

            // No CRC is checked or stored for a terminal upload.
            DoUpdateRequest(path, cmd, blocks, DefaultDownloadBar);
        }
    }

    /// <summary>
    /// Picks a destination and downloads the command's data there.
    /// </summary>
    private IEnumerator ShowSaveDialogCoroutine(string cmd)
    {
        // Show a save file dialog and wait for a response
        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, null, "Save", "Save");

        if (FileBrowser.Success)
        {
            // File selected
            string path = FileBrowser.Result[0];
            OpenDialog(updatePanel);
            UpdateProgressBar(0.0f, string.Empty, "Downloading file...");
            // Uses the default bar. The update panel is closed when the transfer completes.
            DoDownloadRequest(path, cmd);
        }
    }

    /// <summary>
    /// Reads the debug block with "gd" (260 bytes), then the registers with "gr" (7 bytes), and
    /// hands each reply to DebugManager.
    /// </summary>
    private void DoDebugRequest()
    {
        if (isCMDRequest)
            return;

        switch (requestState)
        {
            case -1:
                requestState = 0;
                isBinary = true;
                binaryMinLen = DebugReplyLen;
                SendCommand("gd");
                break;

            // The gd reply goes to DebugManager before the buffer is reused for gr.
            case 0:
                requestState = 1;
                debugManager.GetComponent<DebugManager>().UpdateDebug(cmdResponseData);
                binaryMinLen = RegReplyLen;
                SendCommand("gr");
                break;

            // Clearing doDebug stops Update from starting another read.
            case 1:
                requestState = -1;
                debugManager.GetComponent<DebugManager>().doDebug = false;
                debugManager.GetComponent<DebugManager>().UpdatePC(cmdResponseData);
                isBinary = false;
                binaryMinLen = 3;
                isDebugRequest = false;
                break;
        }
    }

    // Hardware trace: arm, poll the run status, then download the captured buffer
    private void DoTraceRequest()
    {
        // Arms a trace at the start PC and polls until the capture stops, then reads 10 pages and
        // saves them. Without a start PC it reads the buffer directly.
        if (isCMDRequest)
        {
            // No reply data arrived: give up instead of re-sending forever
            traceTimer += Time.deltaTime;
            // Each send resets traceTimer, so the 5 s limit applies to each reply on its own.
            if (traceTimer > 5.0f)
            {
                Debug.Log("Trace: no reply for page " + tracePage);
                isCMDRequest = false;
                readCnt = 0;
                EndTraceRequest();
            }
            return;
        }
        DebugManager dbg = debugManager.GetComponent<DebugManager>();

        switch (requestState)
        {
            // A negative traceStartPC means no trace is armed, and the current buffer is read.
            case -1:
                traceTimer = 0.0f;
                if (dbg.traceStartPC >= 0)
                {
                    requestState = TraceArm;
                    isBinary = false;
                    dbg.UpdateTraceStatus("ARMED $" + dbg.traceStartPC.ToString("X4"));
                    SendCommand("trace " + dbg.traceStartPC.ToString());
                }
                else
                {
                    // Just download what is in the buffer
                    requestState = 0;
                    tracePage = 0;
                    isBinary = true;
                    binaryMinLen = DebugReplyLen;
                    SendCommand("gd");
                }
                break;

            // Waits TracePollTime (0.5 s) between status requests.
            case TraceWait:
                // Poll at intervals until the capture stops
                tracePollTimer += Time.deltaTime;
                if (tracePollTimer >= TracePollTime)
                    RequestTraceStatus();
                break;

            // The reply to the trace command has arrived, so the first status request follows at
            // once.
            case TraceArm:
                RequestTraceStatus();
                break;

            // The status reply is 6 bytes. If bytes 3 to 5 are not 10, 13 and '>', the board does
            // not support tracing.
            case TracePoll:
                // echo2 + flags: check for "CR,LN,>"
                if (cmdResponseData[3] != 10
                    || cmdResponseData[4] != 13
                    || cmdResponseData[5] != '>')
                {
                    dbg.UpdateTraceStatus("Trace needs BIOS update");
                    EndTraceRequest();
                    break;
                }
                // Bit 0 set means the capture has stopped. Bit 1 set means it is recording rather
                // than only armed.
                int flags = cmdResponseData[2];
                if ((flags & 1) != 0)
                {
                    // Stopped: download the buffer
                    dbg.UpdateTraceStatus("Reading trace...");
                    requestState = TraceRewind;
                    traceTimer = 0.0f;
                    binaryMinLen = RegReplyLen;
                    SendCommand("gr");
                    break;
                }
                dbg.UpdateTraceStatus(((flags & 2) != 0 ? "RECORDING $" : "ARMED $") + dbg.traceStartPC.ToString("X4"));
                requestState = TraceWait;
                tracePollTimer = 0.0f;
                break;

            // Runs after the gr reply has ended, then restarts the page reads at page 0.
            case TraceRewind:
                // Start reading from the first buffer page
                requestState = 0;
                tracePage = 0;
                traceTimer = 0.0f;
                binaryMinLen = DebugReplyLen;
                SendCommand("gd");
                break;

            // Each gd reply holds one page of 255 bytes after two leading bytes. For example, page
            // 3 lands at offset 3 × 255 = 765.
            case 0:
                // Collect one captured page per round trip, then save to a chosen file
                Array.Copy(cmdResponseData, 2, traceData, tracePage * TracePageSize, TracePageSize);
                // After the tenth page, the 2550 bytes are saved.
                tracePage++;
                if (tracePage < TracePages)
                {
                    traceTimer = 0.0f;
                    SendCommand("gd");
                }
                else
                {
                    EndTraceRequest();
                    StartCoroutine(SaveTraceCoroutine());
                }
                break;
        }
    }

    // Ask the board for the trace run status
    private void RequestTraceStatus()
    {
        // Sets up a 6-byte binary read. The TracePoll state checks the reply.
        requestState = TracePoll;
        traceTimer = 0.0f;
        isBinary = true;
        binaryMinLen = TraceStatusLen;
        SendCommand("trace-status");
    }

    // Leave the trace state machine idle; caller shows the outcome
    private void EndTraceRequest()
    {
        // Leaves isCMDRequest alone. The timeout path clears it before calling here.
        requestState = -1;
        isBinary = false;
        binaryMinLen = 3;
        debugManager.GetComponent<DebugManager>().doTrace = false;
    }

    /// <summary>
    /// Writes the whole 2550-byte buffer to the picked file, then clears the trace status line.
    /// </summary>
    private IEnumerator SaveTraceCoroutine()
    {
        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.Files, false, null, "trace.bin", "Save Trace", "Save");
        if (FileBrowser.Success)
        {
            string path = FileBrowser.Result[0];
            // Overwrites any existing file at the chosen path.
            File.WriteAllBytes(path, traceData);
            Debug.Log("Trace saved: " + path + " (" + traceData.Length + " bytes)");
        }
        debugManager.GetComponent<DebugManager>().UpdateTraceStatus(string.Empty);
    }

    /// <summary>
    /// Parses the vn reply and, as a side effect, switches to whole-command mode and sets the
    /// stream speed for newer bios versions.
    /// </summary>
    private int GetBiosVersion(string reply)
    {
        float v;
        // Text after the first '-' is dropped and the banner removed. A reply ending in "
        // 14.2-abc" gives 14.2, and the version returned is 14.
        float.TryParse(reply.Split('-', System.StringSplitOptions.None)[0].Replace("BitKit Bios", string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        // Above 7.5, commands go in one piece. Serial uses mode 3, TCP the configured speed, and
        // anything else mode 2.
        if (v > 7.5f)
        {
            isBios76 = true;

            // Bios sets speed
            if (helper is SerialInterface)
                SetStreamSpeed(3);
            else if (helper is TCPInterface)
                SetStreamSpeed(configManager.GetComponent<ConfigManager>().GetComSpeed());
            else
                SetStreamSpeed(2);

            // Sent right after switching, before the next command.
            helper.SendByte(5); // Flush Xmodem
            Debug.Log("Enabled Bios76 mode.");
        }
        return (int)v;
    }

    /// <summary>
    /// Equal versions count as current.
    /// </summary>
    private bool CheckBiosVersion(int version)
    {
        return version >= biosID;
    }

    // Config xml size depends on the bios revision
    public int ConfigBlocks()
    {
        // For example, bios 13 gives 1536 blocks for config transfers.
        if (biosVersion >= BKResources.ConfigBios4) return BKResources.ConfigSize; // bios 14+
        if (biosVersion >= BKResources.ConfigBios3) return BKResources.ConfigSize3; // bios 12-13
        return BKResources.ConfigSize2; // earlier bios
    }

    /// <summary>
    /// For example, updateID 42 and bundleID 3 give "42-3". Reset compares this with the cached
    /// value.
    /// </summary>
    private string GetBundleID()
    {
        return updateID.ToString() + "-" + bundleID.ToString();
    }
}
