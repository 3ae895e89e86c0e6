/*
 * Mirrors the homebrew slots stored on a connected board as a list of Entry objects, lets the
 * player edit that list locally, and then turns the differences into a queue of board commands.
 * Update polls the connection, starts a board read when one is due, and advances the step queue by
 * one check per frame. Each Step is sent through BiosManager, and its done callback runs once
 * BiosManager reports it is idle again. Every entry records both the slot it was read from and the
 * slot it should end up in, so Sync can compare a final layout with a previous one slot by slot.
 * From that comparison it derives the erase, upload, rename, clear and picture work. After a sync,
 * the packs and slot records that were written are kept in a local store keyed by the config's cex
 * value, and ApplyFat rebuilds the list from the board's file table plus that store.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using IngameDebugConsole;
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HomebrewInterface : MonoBehaviour
{
    public GameObject bkManager;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject gamesPage;
    public GameObject menuPage;
    public GameObject installedList;
    public GameObject installedText;
    public GameObject emptyText;
    public GameObject helpText;
    public GameObject zipButton;
    public GameObject syncButton;
    public GameObject[] elements;
    public GameObject progressPanel;
    public GameObject infoPanel;
    public GameObject spaceErrorPanel;
    public GameObject addPanel;
    public GameObject previewImage;
    public GameObject addNote;
    public GameObject namePanel;
    public TMP_InputField nameInput;
    public GameObject nameError;
    public Texture2D defaultPicture;

    /// <summary>
    /// One homebrew game as the page sees it: either read from the board, or added from a ZIP and
    /// not yet written.
    /// </summary>
    private class Entry
    {
        /// <summary>
        /// Slot the entry should occupy after the next sync. For installed entries it starts equal
        /// to from.
        /// </summary>
        public int slot;
        /// <summary>
        /// Slot the entry was read from on the board. The value -1 marks an entry added in this
        /// session, which makes Installed false.
        /// </summary>
        public int from = -1;
        /// <summary>
        /// Cleared when the player unticks an installed entry. The entry stays in the list as a
        /// pending removal and can be ticked again.
        /// </summary>
        public bool keep = true;
        public string title = string.Empty;
        public int baseId = -1;
        public string pack;
        /// <summary>
        /// Pack size in 512-byte units: Sync uploads 512 * blocks bytes and adds this value to the
        /// free-space demand. BuildPack never accepts more than MaxBlocks.
        /// </summary>
        public int blocks;
        /// <summary>
        /// Encoded picture block that gets patched into the screenshot sector. When it is null,
        /// Sync and the preview use DefaultBlock instead.
        /// </summary>
        public byte[] grx;
        /// <summary>
        /// Source image file, kept so that Turn can re-encode the picture for the other
        /// orientation.
        /// </summary>
        public string image;
        public GrxCodec.Options options = new GrxCodec.Options();
        /// <summary>
        /// The two change flags are only set on installed entries. A new entry is fully uploaded,
        /// including its name and picture, without them.
        /// </summary>
        public bool pictureChanged;
        public bool titleChanged;
        public bool flip;

        public bool Installed => from >= 0;
        public bool Live => keep;
        /// <summary>
        /// Installed entries only ever take a new slot through SetKeep resetting them to from,
        /// because Move and the displacement in SetKeep both require CanMove. A live installed
        /// entry therefore always sits at its original slot.
        /// </summary>
        public bool Moved => Installed && slot != from;
        public bool CanMove => !Installed;
    }

    /// <summary>
    /// Starts as true so that the first connected Update switches the page on and draws the list.
    /// </summary>
    private bool interfaceDisabled = true;
    private BiosManager bios;
    private HSSTable manifest;
    private Homebrew.LocalCopy local;
    /// <summary>
    /// The cex value the local copy was loaded for. When the config reports a different value,
    /// OnEnable loads another store.
    /// </summary>
    private string localKey;
    /// <summary>
    /// When false, the next idle Update reads the board again.
    /// </summary>
    private bool boardRead;
    /// <summary>
    /// Set after a failed sync so that the next read asks the board for its file table instead of
    /// reusing the one cached in ConfigManager.
    /// </summary>
    private bool fatStale;
    private readonly List<Entry> entries = new List<Entry>();
    private readonly List<GameObject> rows = new List<GameObject>();
    private Entry naming;
    /// <summary>
    /// Panel opened through ShowShared. Update watches its animator until the panel is hidden and
    /// then re-enables the page elements.
    /// </summary>
    private GameObject sharedDialog;
    private const string ProgressBar = "ProgressBar_Games";
    private const string RowPrefab = "HomebrewPrefab";
    private const int MaxBlocks = 48;
    /// <summary>
    /// Counter that gives each extraction folder and pack file a unique name within the session.
    /// </summary>
    private int fileCount;
    private Entry dialogEntry;
    /// <summary>
    /// Picture encoded from a file chosen in the dialog, kept until ConfirmAdd applies it. It stays
    /// null until a file has been chosen.
    /// </summary>
    private GrxCodec.Result pictureResult;
    private string pictureImage;

    /// <summary>
    /// Bios expects a text reply and BiosBinary a data reply. Upload sends a file, Download
    /// receives one into a path, and Action runs its callback locally without contacting the board.
    /// </summary>
    private enum Kind { Bios, BiosBinary, Upload, Download, Action }

    private class Step
    {
        public Kind kind;
        public string cmd;
        public string path;
        public int size;
        public string label;
        public System.Action done;
    }

    /// <summary>
    /// Queue of pending steps. current is the step being run, and started records whether its
    /// request has already gone out.
    /// </summary>
    private readonly List<Step> steps = new List<Step>();
    private Step current;
    private bool started;
    /// <summary>
    /// Message stored by Fail. EndSteps shows it once the queue drains.
    /// </summary>
    private string failure;
    private System.Action finished;

    private void Add(Kind kind, string cmd, System.Action done = null, string path = null, int size = 0,
        string label = null)
    {
        steps.Add(new Step { kind = kind, cmd = cmd, done = done, path = path, size = size, label = label });
    }

    /// <summary>
    /// Puts steps at the front of the queue, so that follow-up work decided inside a done callback
    /// runs before anything already queued. In Sync, for example, the cat check and the write steps
    /// land ahead of the local-save Action.
    /// </summary>
    private void Insert(List<Step> more)
    {
        steps.InsertRange(0, more);
    }

    /// <summary>
    /// True while a step is running or queued. Navigation and every editing action check this flag,
    /// so the list cannot change under a running sync.
    /// </summary>
    private bool Busy => current != null || steps.Count > 0;

    private bool BiosBusy => bios.isBiosRequest || bios.isUpdateRequest || bios.isDownloadRequest;

    /// <summary>
    /// Advances the queue by one stage per Update: take the next step, send it once BiosManager is
    /// idle, then finish it when BiosManager becomes idle again. Action steps finish in the same
    /// frame they are taken.
    /// </summary>
    private void RunSteps()
    {
        if (current == null)
        {
            if (steps.Count == 0)
            {
                return;
            }
            current = steps[0];
            steps.RemoveAt(0);
            started = false;
            if (current.label != null)
            {
                SetProgress(current.label);
            }
            SetPercent(0);
        }

        if (!started)
        {
            if (current.kind == Kind.Action)
            {
                Finish();
                return;
            }
            // A request from elsewhere is still running, so sending is retried on the next frame.
            if (BiosBusy)
            {
                return;
            }
            switch (current.kind)
            {
                case Kind.Bios: bios.DoBiosRequest(current.cmd, false); break;
                case Kind.BiosBinary: bios.DoBiosRequest(current.cmd, true); break;
                case Kind.Upload: bios.DoUpdateRequest(current.path, current.cmd, current.size, ProgressBar); break;
                case Kind.Download: bios.DoDownloadRequest(current.path, current.cmd, ProgressBar); break;
            }
            // If BiosManager is still not busy after the call, the step counts as not started and
            // is sent again on the next frame.
            started = BiosBusy;
        }
        else if (!BiosBusy)
        {
            // Uploads and downloads are given the ProgressBar name. Text commands report no
            // progress, so the bar jumps to full when they finish.
            if (current.kind == Kind.Bios || current.kind == Kind.BiosBinary)
            {
                SetPercent(1);
            }
            Finish();
        }
    }

    private void SetPercent(float value)
    {
        progressPanel.GetComponentInChildren<Slider>().value = value;
        progressPanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100)).ToString() + "%";
    }

    /// <summary>
    /// current is cleared before the callback runs, so a callback may Insert follow-up steps or
    /// clear the queue. An exception inside a callback becomes a Fail rather than breaking Update.
    /// </summary>
    private void Finish()
    {
        Step step = current;
        current = null;
        try
        {
            step.done?.Invoke();
        }
        catch (System.Exception e)
        {
            Fail(BKResources.HomebrewError);
            Debug.Log("Homebrew: " + e);
        }
        // The sequence ends only when the callback has queued nothing more.
        if (steps.Count == 0)
        {
            EndSteps();
        }
    }

    /// <summary>
    /// Drops every pending step and queues a lone spi-close, so the remaining work of a sync is
    /// skipped, its local-save Action included. The message is shown when that last step ends.
    /// </summary>
    private void Fail(string msg)
    {
        failure = msg;
        steps.Clear();
        steps.Add(new Step { kind = Kind.Bios, cmd = "spi-close" });
    }

    /// <summary>
    /// Sets up the panel and the end callback only. The steps themselves must already be queued, or
    /// be queued in the same frame, because the queue starts on the next Update.
    /// </summary>
    private void StartSteps(string title, System.Action then)
    {
        failure = null;
        finished = then;
        SetPercent(0);
        // Text index 0 of the progress panel holds the title, index 1 the percentage and index 2
        // the status line.
        progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = title;
        SetProgress(string.Empty);
        OpenDialog(progressPanel);
    }

    private void EndSteps()
    {
        CloseDialog(progressPanel);
        // finished is cleared before it is invoked, so the callback can start a new sequence
        // without it being overwritten afterwards.
        System.Action then = finished;
        finished = null;
        if (failure != null)
        {
            ShowInfo(failure);
        }
        then?.Invoke();
    }

    private void SetProgress(string msg)
    {
        TMP_Text[] texts = progressPanel.GetComponentsInChildren<TMP_Text>();
        if (texts.Length > 2)
        {
            texts[2].text = msg;
        }
    }

    public void ShowHomebrew()
    {
        gamesPage.SetActive(false);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Leaving is refused while steps run, because hiding this object stops Update and with it the
    /// queue.
    /// </summary>
    public void ShowGames()
    {
        if (Busy)
        {
            return;
        }
        gameObject.SetActive(false);
        gamesPage.SetActive(true);
    }

    public void ShowMenu()
    {
        if (Busy)
        {
            return;
        }
        gameObject.SetActive(false);
        menuPage.SetActive(true);
    }

    private void Awake()
    {
        bios = biosManager.GetComponent<BiosManager>();
        // Each typed character is upper-cased, and anything outside the allowed set is returned as
        // '\0', which the input field rejects.
        nameInput.onValidateInput += (text, index, ch) =>
        {
            ch = char.ToUpperInvariant(ch);
            return Homebrew.TitleChars.IndexOf(ch) < 0 ? '\0' : ch;
        };
    }

    private void OnEnable()
    {
        // The local store is reloaded and the board read again only when the cex value differs
        // from the one already loaded.
        manifest = apiManager.GetComponent<APIManager>().hssTable;
        string cex = configManager.GetComponent<ConfigManager>().cex;
        if (local == null || localKey != cex)
        {
            local = Homebrew.LoadLocal(cex);
            localKey = cex;
            boardRead = false;
        }
        addPanel.GetComponent<Animator>().SetBool("isHidden", true);
        namePanel.GetComponent<Animator>().SetBool("isHidden", true);
        DrawList();
    }

    private void Update()
    {
        // On disconnect, the list and the queue are dropped at once. On reconnect, the page comes
        // back only when no steps remain.
        bool connected = bios.IsConnected();
        if (!connected && !interfaceDisabled)
        {
            interfaceDisabled = true;
            boardRead = false;
            bool running = Busy;
            steps.Clear();
            current = null;
            entries.Clear();
            DrawList();
            // A running sequence ends as failed: its panel closes and its end callback runs.
            if (running)
            {
                failure = BKResources.HomebrewError;
                EndSteps();
            }
        }
        else if (connected && interfaceDisabled && !Busy)
        {
            interfaceDisabled = false;
            DrawList();
        }
        if (connected && !boardRead && !Busy)
        {
            // Reads from the board when a failed sync marked the table stale, and otherwise from
            // ConfigManager's cached table.
            ReadBoard(fatStale);
        }
        RunSteps();

        // A shared panel is closed by its own button. Once its animator reports it hidden, the
        // page elements come back unless a sequence is still running.
        if (sharedDialog != null && sharedDialog.GetComponent<Animator>().GetBool("isHidden"))
        {
            sharedDialog = null;
            if (!Busy)
            {
                EnableElements();
            }
        }
        UpdateActions();
    }

    private int LiveCount()
    {
        return entries.FindAll(e => e.Live).Count;
    }

    /// <summary>
    /// Any new entry, pending removal, moved entry or edited name or picture counts as something to
    /// sync.
    /// </summary>
    private bool Changed()
    {
        return entries.Exists(e => !e.Installed || !e.keep || e.Moved || e.pictureChanged || e.titleChanged);
    }

    private void UpdateActions()
    {
        bool usable = !interfaceDisabled && boardRead && !Busy;
        // Adding is only allowed while fewer live entries exist than the board has slots.
        bool canAdd = usable && LiveCount() < SlotLimit();
        zipButton.GetComponent<Button>().interactable = canAdd;
        zipButton.GetComponent<CanvasGroup>().alpha = canAdd ? 1.0f : 0.4f;
        syncButton.GetComponent<Button>().interactable = usable && Changed();
    }

    public void OpenDialog(GameObject obj)
    {
        foreach (GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 0.1f;
            element.GetComponent<CanvasGroup>().interactable = false;
        }
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }

    private void EnableElements()
    {
        foreach (GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 1.0f;
            element.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    private void ShowShared(GameObject panel)
    {
        OpenDialog(panel);
        sharedDialog = panel;
    }

    private void ShowInfo(string msg)
    {
        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = msg;
        ShowShared(infoPanel);
    }

    private int SlotLimit()
    {
        // The slot count depends on the reported BIOS version: 8 slots from version 14 on,
        // otherwise 4.
        return bios.biosVersion >= BKResources.HomebrewSlotsBios ? BKResources.HomebrewSlots : BKResources.HomebrewSlotsBase;
    }

    /// <summary>
    /// Returns the first slot that no live entry (other than except) holds and that no installed
    /// entry came from. Failing that, it returns the first slot free of live entries that was
    /// installed before, or -1. For example, with slot 0 installed but dropped, slot 1 installed
    /// and live, and 4 slots: slot 0 becomes the fallback, slot 1 is skipped, and slot 2 is
    /// returned.
    /// </summary>
    private int FreeSlot(Entry except = null)
    {
        int fallback = -1;
        for (int slot = 0; slot < SlotLimit(); slot++)
        {
            if (entries.Exists(e => e != except && e.Live && e.slot == slot))
            {
                continue;
            }
            if (!entries.Exists(e => e.Installed && e.from == slot))
            {
                return slot;
            }
            if (fallback < 0)
            {
                fallback = slot;
            }
        }
        return fallback;
    }

    private List<Entry> LiveOrder()
    {
        List<Entry> order = entries.FindAll(e => e.Live);
        order.Sort((a, b) => a.slot.CompareTo(b.slot));
        return order;
    }

    /// <summary>
    /// Swaps slot numbers with the live neighbour in slot order, and only when both entries are
    /// new. For example, new entries at slots 2 and 3 end at slots 3 and 2 after Move(second, -1).
    /// </summary>
    private void Move(Entry e, int dir)
    {
        List<Entry> order = LiveOrder();
        int index = order.IndexOf(e);
        int target = index + dir;
        if (index < 0 || target < 0 || target >= order.Count || !e.CanMove || !order[target].CanMove)
        {
            return;
        }
        int tmp = e.slot;
        e.slot = order[target].slot;
        order[target].slot = tmp;
        DrawList();
    }

    private GameObject NewRow()
    {
        // Each row is a clone of the scene object named by RowPrefab. The listeners stored on its
        // controls are switched off, so only the listeners DrawList adds respond.
        GameObject obj = Instantiate(GameObject.Find(RowPrefab));
        foreach (Button button in obj.GetComponentsInChildren<Button>(true))
        {
            Mute(button.onClick);
        }
        foreach (Toggle toggle in obj.GetComponentsInChildren<Toggle>(true))
        {
            Mute(toggle.onValueChanged);
        }
        obj.transform.SetParent(installedList.transform.Find("Viewport").Find("ItemsButtons"), false);
        rows.Add(obj);
        return obj;
    }

    private static void Mute(UnityEngine.Events.UnityEventBase e)
    {
        for (int i = 0; i < e.GetPersistentEventCount(); i++)
        {
            e.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
        }
    }

    /// <summary>
    /// Rebuilds every row from scratch. Each row's listeners capture their own entry, so a redraw
    /// after any change keeps the buttons pointing at the right entries.
    /// </summary>
    private void DrawList()
    {
        foreach (GameObject row in rows)
        {
            Destroy(row);
        }
        rows.Clear();

        List<Entry> shown = interfaceDisabled ? new List<Entry>() : new List<Entry>(entries);
        // Rows are sorted by slot. When a dropped entry and a live one share a slot, the dropped
        // one (Live false) comes first.
        shown.Sort((a, b) => a.slot == b.slot ? a.Live.CompareTo(b.Live) : a.slot.CompareTo(b.slot));
        Color red = configManager.GetComponent<ConfigManager>().redColor;
        List<Entry> order = LiveOrder();
        foreach (Entry entry in shown)
        {
            GameObject row = NewRow();
            TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>(true);
            texts[0].text = RowTitle(entry);
            texts[1].text = Homebrew.SlotId(entry.slot).ToString();
            // Red marks a pending removal, green a new entry or one with pending changes, and
            // white an entry that will not be touched.
            texts[0].color = !entry.keep ? red
                : (!entry.Installed || entry.Moved || entry.pictureChanged || entry.titleChanged
                    ? Color.green
                    : Color.white);

            Toggle toggle = row.GetComponentInChildren<Toggle>(true);
            toggle.SetIsOnWithoutNotify(entry.keep);
            toggle.onValueChanged.AddListener(on => SetKeep(entry, on, toggle));

            GameObject up = row.transform.Find("SortUpButton").gameObject;
            GameObject down = row.transform.Find("SortDownButton").gameObject;
            GameObject picture = row.transform.Find("ScreenshotButton").gameObject;
            // index is -1 for dropped entries, which have no place in the live order. Their arrows
            // are hidden anyway.
            int index = order.IndexOf(entry);
            up.SetActive(entry.Live && entry.CanMove);
            down.SetActive(entry.Live && entry.CanMove);
            picture.SetActive(entry.Live);
            // The arrows apply the same rule as Move: both this entry and its neighbour must be
            // new.
            SetButton(up, entry.CanMove && index > 0 && order[index - 1].CanMove, () => Move(entry, -1));
            SetButton(down, entry.CanMove && index >= 0 && index + 1 < order.Count && order[index + 1].CanMove,
                () => Move(entry, 1));
            SetButton(picture, true, () => OpenPicture(entry));

            // The orientation button is optional in the row object, so it is only wired when
            // present.
            Transform flip = row.transform.Find("OrientButton");
            if (flip != null)
            {
                flip.gameObject.SetActive(entry.Live);
                flip.GetComponentInChildren<TMP_Text>(true).text = Horizontal(entry) ? "H" : "V";
                flip.GetComponent<Button>().onClick.AddListener(() => Turn(entry));
            }

            row.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (entry.Live)
                {
                    OpenName(entry);
                }
            });
        }

        // The count covers every installed entry, including those marked for removal.
        installedText.GetComponent<TMP_Text>().text = interfaceDisabled
            ? string.Empty
            : "(" + entries.FindAll(e => e.Installed).Count + ")";
        emptyText.GetComponent<TMP_Text>().text = interfaceDisabled
            ? BKResources.HomebrewNoConnect : BKResources.HomebrewEmpty;
        emptyText.GetComponent<CanvasGroup>().alpha = interfaceDisabled || shown.Count == 0 ? 1.0f : 0.0f;
        helpText.GetComponent<CanvasGroup>().alpha = interfaceDisabled || shown.Count == 0 ? 0.0f : 1.0f;
    }

    private static void SetButton(GameObject obj, bool on, UnityEngine.Events.UnityAction click)
    {
        Button button = obj.GetComponent<Button>();
        button.interactable = on;
        Image image = obj.GetComponent<Image>();
        Color color = image.color;
        // A disabled button is shown by fading its image to a quarter of full opacity.
        color.a = on ? 1.0f : 0.25f;
        image.color = color;
        button.onClick.AddListener(click);
    }

    // The name the player chose, then the official name without its parentheses.
    private string RowTitle(Entry e)
    {
        XmlNode baseGame = e.baseId >= 0 && manifest != null ? manifest.GetGameByID(e.baseId) : null;
        // Without a chosen name, the fallback is numbered from 1, using the original slot for
        // installed entries and the target slot for new ones.
        string name = e.title.Length > 0 ? e.title : "HOMEBREW " + ((e.Installed ? e.from : e.slot) + 1);
        // Each innermost parenthesised group, together with the whitespace before it, is removed.
        // For example, "Game (World) (Rev 1)" becomes "Game".
        string official = baseGame != null
            ? Regex.Replace(Homebrew.Title(baseGame), @"\s*\([^()]*\)", string.Empty).Trim() : string.Empty;
        return official.Length > 0
            ? name + "  <size=70%><color=#B0B0B0>(" + official + ")</color></size>" : name;
    }

    /// <summary>
    /// Unticking a new entry deletes it outright, and unticking an installed one sends it back to
    /// its original slot as a pending removal. Ticking an installed one again is refused when the
    /// page is full. If a new entry has taken its original slot, that entry is moved to another
    /// free slot first.
    /// </summary>
    private void SetKeep(Entry e, bool on, Toggle tg)
    {
        if (!e.Installed)
        {
            if (!on)
            {
                entries.Remove(e);
                DrawList();
            }
            return;
        }
        if (on)
        {
            if (LiveCount() >= SlotLimit())
            {
                // Reverts the tick without firing onValueChanged again.
                tg.SetIsOnWithoutNotify(false);
                return;
            }
            Entry held = entries.Find(x => x != e && x.Live && x.slot == e.slot);
            if (held != null)
            {
                int free = FreeSlot(held);
                // The move is refused when there is nowhere to go, when the only candidate is the
                // contested slot itself, or when the occupier is an installed entry.
                if (free < 0 || free == e.slot || !held.CanMove)
                {
                    tg.SetIsOnWithoutNotify(false);
                    return;
                }
                held.slot = free;
            }
        }
        else
        {
            e.slot = e.from;
        }
        e.keep = on;
        DrawList();
    }

    private void ReadBoard(bool readFat)
    {
        // boardRead is set before any step is queued, so Update does not start a second read while
        // this one runs.
        entries.Clear();
        fatStale = false;
        boardRead = true;
        if (!readFat)
        {
            ApplyFat();
            return;
        }
        Add(Kind.BiosBinary, "get-fat", () =>
        {
            configManager.GetComponent<ConfigManager>().SetFat(
                bios.GetBiosResponseData(), bios.IsFatWide(), bios.FatRecords());
            ApplyFat();
        }, label: BKResources.HomebrewReadMsg);
        StartSteps(BKResources.HomebrewReadMsg, null);
    }

    private void ApplyFat()
    {
        entries.Clear();
        string[] fat = configManager.GetComponent<ConfigManager>().GetFat();
        // A slot counts as installed when its SlotId text appears in the file table. The rest of
        // the entry comes from the local store, so a slot written elsewhere shows with empty
        // fields.
        for (int slot = 0; slot < BKResources.HomebrewSlots; slot++)
        {
            if (fat == null || System.Array.IndexOf(fat, Homebrew.SlotId(slot).ToString()) < 0)
            {
                continue;
            }
            Homebrew.LocalSlot record = local.slots[slot];
            Entry entry = new Entry { from = slot, slot = slot, title = record.title,
                baseId = record.baseId, blocks = record.blocks, flip = record.flip };
            string pack = Homebrew.PackPath(localKey, slot);
            // The pack path is only kept when a local copy exists and the record has a size.
            if (record.blocks > 0 && System.IO.File.Exists(pack))
            {
                entry.pack = pack;
            }
            // The local store holds picture blocks as Base64 text. SlotRecord writes them the same
            // way.
            entry.grx = record.grx.Length > 0 ? System.Convert.FromBase64String(record.grx) : null;
            entry.image = record.image.Length > 0 && System.IO.File.Exists(record.image) ? record.image : null;
            entry.options = new GrxCodec.Options { fit = record.fit, sharp = record.sharp,
                dither = record.dither, panX = record.panX, panY = record.panY };
            entries.Add(entry);
        }
        DrawList();
    }

    // Picks a ZIP; the first base game whose roms it completes is added.
    public void AddZip()
    {
        if (Busy || interfaceDisabled || FreeSlot() < 0)
        {
            return;
        }
        StartCoroutine(PickZip());
    }

    /// <summary>
    /// Only the first picked file is used. Any error during extraction, or a ZIP without a complete
    /// match, shows the same message.
    /// </summary>
    private IEnumerator PickZip()
    {
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, null, null,
            BKResources.GamesLoadTitle, BKResources.GamesLoadButton);
        if (!FileBrowser.Success)
        {
            yield break;
        }
        string picked = FileBrowser.Result[0];
        Hashtable files = new Hashtable();
        try
        {
            string zdir = System.IO.Path.Combine(Homebrew.Dir, "add" + fileCount++);
            System.IO.Directory.CreateDirectory(zdir);
            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(picked))
            {
                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries, which have an empty Name, and macOS resource folders are
                    // skipped.
                    if (entry.Name.Length == 0 || entry.FullName.StartsWith("__MACOSX"))
                    {
                        continue;
                    }
                    // Files are keyed by their bare name, so equally named files from different
                    // folders overwrite each other and the last one wins.
                    string target = System.IO.Path.Combine(zdir, entry.Name);
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, true);
                    files[entry.Name] = target;
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("Homebrew: " + e);
            ShowInfo(BKResources.GamesNoRomsMsg);
            yield break;
        }

        List<string> names = new List<string>();
        foreach (object key in files.Keys)
        {
            names.Add((string)key);
        }
        // Only bases whose files are all present qualify, and the first of them is used.
        List<Homebrew.Match> matches = Homebrew.FindBases(manifest.manifest, names).FindAll(m => m.missing.Count == 0);
        if (matches.Count == 0)
        {
            ShowInfo(BKResources.GamesNoRomsMsg);
            yield break;
        }
        // The free slot is checked again because the list may have changed while the browser was
        // open.
        int slot = FreeSlot();
        if (slot < 0)
        {
            yield break;
        }
        string pack;
        int blocks;
        if (!BuildPack(matches[0].game, files, out pack, out blocks))
        {
            yield break;
        }
        // The title comes from the ZIP's file name with underscores turned into spaces. When
        // cleaning leaves nothing, the base game's manifest title is used instead.
        string title = Homebrew.CleanTitle(System.IO.Path.GetFileNameWithoutExtension(
            FileBrowserHelpers.GetFilename(picked)).Replace('_', ' '));
        if (title.Length == 0)
        {
            title = Homebrew.CleanTitle(Homebrew.Title(matches[0].game));
        }
        entries.Add(new Entry { slot = slot, title = title, baseId = Homebrew.GameId(matches[0].game),
            pack = pack, blocks = blocks });
        DrawList();
    }

    private bool BuildPack(XmlNode game, Hashtable files, out string pack, out int blocks)
    {
        // Each attempt writes a new pack file named with the counter, so a pack that is still
        // referenced is never overwritten.
        pack = System.IO.Path.Combine(Homebrew.Dir, "pack" + fileCount++ + ".bin");
        try
        {
            blocks = Homebrew.BuildPack(game, files, pack);
        }
        catch (System.Exception e)
        {
            Debug.Log("Homebrew: " + e);
            blocks = 0;
        }
        // A failed build and an empty pack are both reported as no match. Packs over MaxBlocks are
        // rejected with the size message.
        if (blocks == 0 || blocks > MaxBlocks)
        {
            ShowInfo(blocks == 0 ? BKResources.GamesNoRomsMsg
                : BKResources.HomebrewTooBig);
            return false;
        }
        return true;
    }

    private bool Horizontal(Entry e)
    {
        // The flip flag inverts the base game's own orientation: a horizontal game with flip set
        // is treated as vertical.
        return Homebrew.IsHorizontal(BaseGame(e)) != e.flip;
    }

    // Flips the orientation and redraws the stored picture for it.
    private void Turn(Entry e)
    {
        if (Busy)
        {
            return;
        }
        e.flip = !e.flip;
        // A turned game's name is limited to 15 characters.
        if (e.flip && e.title.Length > Homebrew.TitleLen)
        {
            e.title = e.title.Substring(0, Homebrew.TitleLen).TrimEnd();
        }
        // A stored picture is re-encoded from its source image with the saved options. When that
        // is not possible, the image reference is dropped as well, so DefaultBlock is used from
        // then on.
        if (e.grx != null)
        {
            e.grx = null;
            if (e.image != null && System.IO.File.Exists(e.image))
            {
                Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (image.LoadImage(System.IO.File.ReadAllBytes(e.image)))
                {
                    e.grx = GrxCodec.Convert(image.GetPixels32(), image.width, image.height,
                        Horizontal(e), e.options).block;
                }
                Destroy(image);
            }
            if (e.grx == null)
            {
                e.image = null;
            }
        }
        // Both flags are raised, because the menu pref written in Sync includes the flip value and
        // the picture is re-encoded.
        if (e.Installed)
        {
            e.titleChanged = true;
            e.pictureChanged = true;
        }
        DrawList();
    }

    private void OpenName(Entry e)
    {
        if (Busy)
        {
            return;
        }
        naming = e;
        nameInput.text = e.title;
        nameError.GetComponentInChildren<TMP_Text>().text = string.Empty;
        OpenDialog(namePanel);
    }

    public void SubmitName()
    {
        if (naming == null)
        {
            return;
        }
        // When cleaning leaves nothing, the dialog stays open with an error. An unchanged name
        // closes the dialog without marking the entry as changed.
        string name = Homebrew.CleanTitle(nameInput.text);
        if (name.Length == 0)
        {
            nameError.GetComponentInChildren<TMP_Text>().text = "Letters, digits, space . - + only";
            return;
        }
        if (name != naming.title)
        {
            naming.title = name;
            if (naming.Installed)
            {
                naming.titleChanged = true;
            }
        }
        naming = null;
        CloseDialog(namePanel);
        DrawList();
    }

    public void CancelName()
    {
        naming = null;
        CloseDialog(namePanel);
    }

    private XmlNode BaseGame(Entry e)
    {
        return manifest != null && e.baseId >= 0 ? manifest.GetGameByID(e.baseId) : null;
    }

    private bool DialogHorizontal()
    {
        return Horizontal(dialogEntry);
    }

    /// <summary>
    /// Pictures chosen in the dialog are always encoded with fit on and every other option left at
    /// its default.
    /// </summary>
    private static GrxCodec.Options FitOptions()
    {
        return new GrxCodec.Options { fit = true };
    }

    private void OpenPicture(Entry e)
    {
        if (Busy)
        {
            return;
        }
        dialogEntry = e;
        // A pending result from an earlier opening is discarded, so the preview starts from the
        // entry's current picture.
        pictureResult = null;
        DrawPicture();
        OpenDialog(addPanel);
    }

    public void ConfirmAdd()
    {
        Entry e = dialogEntry;
        if (e == null)
        {
            return;
        }
        // Without a newly chosen file, confirming changes nothing.
        if (pictureResult != null)
        {
            // The contents of the blocks are compared, so choosing a file that encodes identically
            // does not mark an installed entry as changed.
            bool same = e.grx != null && ((IStructuralEquatable)e.grx).Equals(pictureResult.block,
                StructuralComparisons.StructuralEqualityComparer);
            e.grx = pictureResult.block;
            e.image = pictureImage;
            e.options = FitOptions();
            if (e.Installed && !same)
            {
                e.pictureChanged = true;
            }
        }
        dialogEntry = null;
        CloseDialog(addPanel);
        DrawList();
    }

    public void CancelAdd()
    {
        dialogEntry = null;
        CloseDialog(addPanel);
    }

    public void ChoosePicture()
    {
        StartCoroutine(PickPicture());
    }

    private IEnumerator PickPicture()
    {
        FileBrowser.SetFilters(false, new FileBrowser.Filter("Pictures", ".png", ".jpg", ".jpeg"));
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, null, null,
            "Screenshot (PNG or JPG)", "Select");
        // The browser filters are put back to ZIP files, so AddZip's dialog shows archives again.
        FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
        FileBrowser.SetDefaultFilter(".zip");
        // The dialog may have been closed while the browser was open, in which case the picked
        // file is ignored.
        if (!FileBrowser.Success || dialogEntry == null)
        {
            yield break;
        }
        byte[] bytes = FileBrowserHelpers.ReadBytesFromFile(FileBrowser.Result[0]);
        Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!image.LoadImage(bytes))
        {
            Destroy(image);
            yield break;
        }
        pictureResult = GrxCodec.Convert(image.GetPixels32(), image.width, image.height,
            DialogHorizontal(), FitOptions());
        Destroy(image);
        // The chosen file is copied under a name built from the current ticks, so the entry keeps
        // a source that Turn can re-encode later.
        pictureImage = System.IO.Path.Combine(Homebrew.Dir, "picture"
            + System.DateTime.Now.Ticks + System.IO.Path.GetExtension(FileBrowser.Result[0]).ToLowerInvariant());
        System.IO.File.WriteAllBytes(pictureImage, bytes);
        DrawPicture();
    }

    private void DrawPicture()
    {
        bool horizontal = DialogHorizontal();
        // The preview is shown at 2.4 times the codec's size for the current orientation.
        previewImage.GetComponent<RectTransform>().sizeDelta =
            new Vector2(GrxCodec.Width(horizontal), GrxCodec.Height(horizontal)) * 2.4f;
        byte[] block;
        if (pictureResult != null)
        {
            block = pictureResult.block;
        }
        else
        {
            // The preview shows the pending result first, then the entry's own block, then the
            // default. Whichever it is, the block is decoded, so the preview shows what would be
            // written.
            block = dialogEntry.grx ?? DefaultBlock(dialogEntry);
        }
        byte[] pixels, palette;
        pixels = GrxCodec.Decode(block, horizontal, out palette);
        RawImage view = previewImage.GetComponent<RawImage>();
        view.color = Color.white;
        view.texture = GrxCodec.Preview(pixels, palette, horizontal, 3);
        addNote.GetComponent<TMP_Text>().text = "Best: " + GrxCodec.Width(horizontal) + " x " + GrxCodec.Height(horizontal)
            + ", up to 16 colours,\nBlack background or transparent PNG.\nOther sizes are scaled to fit.";
    }

    private byte[] DefaultBlock(Entry e)
    {
        // Flipped entries skip the picture stored for the base game and always use an encoded
        // default logo.
        byte[] stored = e.flip ? null : Homebrew.GamePicture(e.baseId, id => bios.LocalTarget(id));
        if (stored != null)
        {
            return stored;
        }
        bool horizontal = Horizontal(e);
        Texture2D logo = defaultPicture;
        if (logo == null || !logo.isReadable)
        {
            // If the logo cannot be read, a blank block of the same 8192 bytes that Sync copies is
            // returned.
            return new byte[GrxCodec.BlockSize];
        }
        return GrxCodec.Convert(logo.GetPixels32(), logo.width, logo.height, horizontal, FitOptions()).block;
    }

    private static string PrefKey(int k)
    {
        // Slot 0 maps to "kb1", slot 1 to "kb2", and so on.
        return "kb" + (k + 1);
    }

    public void Sync()
    {
        if (Busy || interfaceDisabled || !Changed())
        {
            return;
        }

        // Both layouts are indexed by slot and sized for the largest slot count. final holds who
        // will be in each slot, and previous holds who was in it.
        Entry[] final = new Entry[BKResources.HomebrewSlots];
        Entry[] previous = new Entry[BKResources.HomebrewSlots];
        foreach (Entry e in entries)
        {
            if (e.Live)
            {
                final[e.slot] = e;
            }
            if (e.Installed)
            {
                previous[e.from] = e;
            }
        }

        List<int> erase = new List<int>();
        List<int> upload = new List<int>();
        List<int> cleared = new List<int>();
        List<int> pictures = new List<int>();
        List<int> renamed = new List<int>();
        // Keeping the same entry in a slot only queues its picture or name updates. Any other
        // change erases the old occupier and uploads the new one with its picture. A slot left
        // empty is erased and cleared. For example, installed A dropped from slot 0 and new B
        // placed there gives erase 0, upload 0 and pictures 0.
        for (int slot = 0; slot < final.Length; slot++)
        {
            if (final[slot] != null && final[slot] == previous[slot])
            {
                if (final[slot].pictureChanged)
                {
                    pictures.Add(slot);
                }
                if (final[slot].titleChanged)
                {
                    renamed.Add(slot);
                }
                continue;
            }
            if (previous[slot] != null)
            {
                erase.Add(slot);
            }
            if (final[slot] != null)
            {
                upload.Add(slot);
                pictures.Add(slot);
            }
            else if (previous[slot] != null)
            {
                cleared.Add(slot);
            }
        }

        // Every pack is copied to a per-slot sync file before any command is queued. A missing
        // pack therefore aborts before the board is touched, and the later local save copies
        // exactly what was uploaded.
        string[] packs = new string[final.Length];
        foreach (int slot in upload)
        {
            Entry e = final[slot];
            if (e.pack == null || !System.IO.File.Exists(e.pack))
            {
                ShowInfo(BKResources.HomebrewError);
                return;
            }
            packs[slot] = System.IO.Path.Combine(Homebrew.Dir, "sync" + slot + ".bin");
            System.IO.File.Copy(e.pack, packs[slot], true);
        }

        int needed = 0;
        foreach (int slot in upload)
        {
            needed += final[slot].blocks;
        }
        int freeSectors = -1;
        int released = 0;
        // The space check runs only when something will be uploaded. If the reply does not match,
        // freeSectors stays -1 and the later comparison is skipped.
        if (needed > 0)
        {
            Add(Kind.Bios, "free", () =>
            {
                Match free = Regex.Match(bios.GetBiosResponse(), @"(\d+) used, (\d+) blocks free");
                if (free.Success)
                {
                    freeSectors = int.Parse(free.Groups[2].Value);
                }
                // When free space is short but slots are about to be erased, a cat step is
                // inserted to add up their hexadecimal SIZE values. For example, needing 30 with
                // 20 free and one erased slot of size 10 hex (16) gives 30 <= 36, so the sync
                // proceeds.
                if (erase.Count > 0 && freeSectors >= 0 && needed > freeSectors)
                {
                    List<Step> more = new List<Step>();
                    more.Add(new Step { kind = Kind.Bios, cmd = "cat", done = () =>
                    {
                        foreach (int slot in erase)
                        {
                            Match size = Regex.Match(bios.GetBiosResponse(),
                                @"ID:\s*" + Homebrew.SlotId(slot).ToString("X2") + @",\s*TYPE:\s*\w,\s*SIZE:\s*([0-9A-Fa-f]{2})");
                            if (size.Success)
                            {
                                released += System.Convert.ToInt32(size.Groups[1].Value, 16);
                            }
                        }
                    } });
                    Insert(more);
                }
            }, label: BKResources.HomebrewCheckMsg);
        }

        Add(Kind.Action, null, () =>
        {
            // Not enough space: the remaining steps are dropped, so nothing is written, and the
            // end callback is replaced so that the space error panel shows instead of the success
            // message.
            if (freeSectors >= 0 && needed > freeSectors + released)
            {
                steps.Clear();
                finished = () => ShowShared(spaceErrorPanel);
                return;
            }
            // The writes are built only after the space check: erases first, then uploads, then
            // menu prefs, then screenshots. Insert puts them all ahead of the local-save Action.
            List<Step> more = new List<Step>();
            foreach (int slot in erase)
            {
                more.Add(new Step { kind = Kind.Bios, cmd = "erase " + Homebrew.SlotId(slot) + ",1", label = BKResources.HomebrewRemoveMsg });
            }
            for (int n = 0; n < upload.Count; n++)
            {
                int slot = upload[n];
                more.Add(new Step { kind = Kind.Upload, cmd = "save " + Homebrew.SlotId(slot) + ","
                    + final[slot].blocks, path = packs[slot], size = 512 * final[slot].blocks,
                    label = "Uploading homebrew (" + (n + 1) + " of " + upload.Count + ")" });
            }
            string label = BKResources.HomebrewNamesMsg;
            foreach (int slot in cleared)
            {
                // A cleared slot has its menu pref set to 0.
                more.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(slot) + ",0", label = label });
            }
            foreach (int slot in upload)
            {
                more.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(slot) + ","
                    + Homebrew.PrefValue(final[slot].baseId, final[slot].title, final[slot].flip), label = label });
            }
            foreach (int slot in renamed)
            {
                more.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(slot) + ","
                    + Homebrew.PrefValue(final[slot].baseId, final[slot].title, final[slot].flip), label = label });
            }
            // The screenshot sector is read whole between spi-init and spi-close. Each slot's
            // 8192-byte block is patched in at that slot's ScreenOffset, and the whole sector is
            // sent back with update-sector.
            if (pictures.Count > 0)
            {
                int sector = Homebrew.ScreenSector;
                string path = System.IO.Path.Combine(Homebrew.Dir, "sector" + sector + ".bin");
                string outPath = System.IO.Path.Combine(Homebrew.Dir, "sector" + sector + "_out.bin");
                more.Add(new Step { kind = Kind.Bios, cmd = "spi-init" });
                more.Add(new Step { kind = Kind.Download, cmd = "get-sector " + sector, path = path,
                    label = "Reading screenshots..." });
                more.Add(new Step { kind = Kind.Bios, cmd = "spi-close", done = () =>
                {
                    byte[] bytes = System.IO.File.ReadAllBytes(path);
                    foreach (int slot in pictures)
                    {
                        System.Array.Copy(final[slot].grx ?? DefaultBlock(final[slot]), 0, bytes, Homebrew.ScreenOffset(slot), GrxCodec.BlockSize);
                    }
                    System.IO.File.WriteAllBytes(outPath, bytes);
                } });
                more.Add(new Step { kind = Kind.Upload, cmd = "update-sector " + sector, path = outPath, size = 512,
                    label = "Writing screenshots..." });
            }
            Insert(more);
        });

        // This runs only after every write has finished, because any failure clears the queue
        // before it is reached. The local store therefore records only what was actually written.
        Add(Kind.Action, null, () =>
        {
            foreach (int slot in upload)
            {
                Entry e = final[slot];
                // The uploaded pack becomes the local copy for that slot on this board.
                System.IO.File.Copy(packs[slot], Homebrew.PackPath(localKey, slot), true);
                local.slots[slot] = SlotRecord(e);
            }
            foreach (int slot in pictures)
            {
                // Slots whose only change is the picture still get a fresh record, since the
                // record carries the picture block.
                if (!upload.Contains(slot))
                {
                    local.slots[slot] = SlotRecord(final[slot]);
                }
            }
            foreach (int slot in renamed)
            {
                local.slots[slot] = SlotRecord(final[slot]);
            }
            // A cleared slot gets an empty record and loses its stored pack.
            foreach (int slot in cleared)
            {
                local.slots[slot] = new Homebrew.LocalSlot();
                if (System.IO.File.Exists(Homebrew.PackPath(localKey, slot)))
                {
                    System.IO.File.Delete(Homebrew.PackPath(localKey, slot));
                }
            }
            Homebrew.SaveLocal(localKey, local);
        });

        // The board reports back exactly what is stored now, and the page applies it.
        Add(Kind.BiosBinary, "get-fat", () =>
        {
            configManager.GetComponent<ConfigManager>().SetFat(
                bios.GetBiosResponseData(), bios.IsFatWide(), bios.FatRecords());
            ApplyFat();
        });
        // A closing spi-close ends the sequence after the final file-table read.
        Add(Kind.Bios, "spi-close");
        StartSteps(BKResources.HomebrewSyncMsg, () =>
        {
            // On success the page already shows the board's new table, applied by the get-fat
            // step.
            if (failure == null)
            {
                ShowInfo(BKResources.HomebrewFinished);
            }
            else
            {
                // The next connect re-reads what the board actually holds.
                boardRead = false;
                fatStale = true;
            }
        });
    }

    /// <summary>
    /// Snapshot of an entry for the local store. ApplyFat reads these fields back when rebuilding
    /// the list.
    /// </summary>
    private static Homebrew.LocalSlot SlotRecord(Entry e)
    {
        return new Homebrew.LocalSlot
        {
            title = e.title,
            baseId = e.baseId,
            blocks = e.blocks,
            grx = e.grx != null ? System.Convert.ToBase64String(e.grx) : string.Empty,
            image = e.image ?? string.Empty,
            fit = e.options.fit,
            sharp = e.options.sharp,
            dither = e.options.dither,
            panX = e.options.panX,
            panY = e.options.panY,
            flip = e.flip
        };
    }
}
