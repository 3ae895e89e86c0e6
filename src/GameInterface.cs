/*
 * Runs the game-sync screen. It lists the games installed on the connected machine from the FAT
 * that ConfigManager holds, matches user-picked ROM zips against the manifest catalog, and queues
 * games to add or remove. Update polls the device every frame and, once a sync starts, advances
 * SyncGames one step per frame: pack-limit check, one bundle per added game, free-space check,
 * then erase or format and save commands sent one at a time through BiosManager. The lists romIDS,
 * addIDS, removeIDS and availIDS hold the selection state; the UI toggles edit them and the sync
 * reads them. At startup it also clears old extracted ROMs, downloads filler bins that are missing
 * or invalid, and fills the catalog and remix lists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Text.RegularExpressions;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
 
using TMPro;
using SimpleFileBrowser;
using Leguar.SegmentDisplay;

public class GameInterface: MonoBehaviour {

	public GameObject bkManager;
	public GameObject biosManager;
	public GameObject apiManager;
	public GameObject configManager;
	public GameObject installedView;
	public GameObject romsPanel;
	public GameObject progressPanel;
	public GameObject infoPanel;
	public GameObject romInfoPanel;
	public GameObject spaceErrorPanel;
	public SegmentDisplay segmentRemove;
	public SegmentDisplay segmentAdd;
	public GameObject installedList;
	public GameObject availableList;
	public GameObject gameList;
	public GameObject remixList;
	public GameObject romInfoList;
	public GameObject installedText;
	public GameObject freeText;
	public GameObject freeBar;
	// Segment colors of the free-space bar.
	public Color segmentGreen = new Color32(46, 209, 46, 255);
	public Color segmentYellow = new Color32(255, 210, 4, 255);
	public Color segmentRed = new Color32(224, 16, 16, 255);
	public Color segmentOff = new Color32(255, 255, 255, 38);
	public GameObject emptyText;
	public GameObject addButton;
	public GameObject zipButton;
	public GameObject syncButton;
	public GameObject resetButton;
	public GameObject remixButton;
	public GameObject[] elements;
	
	/// <summary>
	/// Holds the installed rows first (romCount of them), then the added rows in addIDS order.
	/// SortUpOption and SortDownOption depend on this layout.
	/// </summary>
	private List<GameObject> installedButtons = new List<GameObject>();
	private List<GameObject> availableButtons = new List<GameObject>();
	private List<GameObject> mameInfoItems = new List<GameObject>();
	private List<GameObject> remixItems = new List<GameObject>();
	private List<GameObject> romInfoItems = new List<GameObject>();
	/// <summary>
	/// romIDS holds installed ids that are still checked, removeIDS installed ids that are
	/// unchecked, addIDS queued additions in upload order, and availIDS checked entries in the scan
	/// dialog.
	/// </summary>
	private List<string> romIDS = new List<string>();
	private List<string> removeIDS = new List<string>();
	private List<string> addIDS = new List<string>();
	private List<string> availIDS = new List<string>();
	// Free sectors from the BIOS "free" report; -1 means unknown, so no space check.
	private int freeSectors = -1;
	private bool isFatLoaded = false;
	private HSSTable manifest;
	private int romCount = 0;
	/// <summary>
	/// validSets and invalidSets map game id to that game's file table from the latest zip scan and
	/// are cleared on each scan. activeSets keeps the file table of every queued game so
	/// CreateGameBundle can still find it later.
	/// </summary>
	private Hashtable validSets = new Hashtable();
	private Hashtable invalidSets = new Hashtable();
	private Hashtable activeSets = new Hashtable();
	/// <summary>
	/// Each "save" command uses the next entry of targets, in order. Erase and format commands have
	/// no target.
	/// </summary>
	private List<string> commands = new List<string>();
	private List<string> targets = new List<string>();
	private List<string> failedTitles = new List<string>();
	private List<string> packNeedBios = new List<string>();
	private List<string> packTooLarge = new List<string>();
	/// <summary>
	/// neededSectors sums the block counts of queued saves. releasedSectors is what the removals
	/// free, measured from the "cat" report.
	/// </summary>
	private int neededSectors = 0;
	private int releasedSectors = 0;
	private int cmdIndex = 0;
	/// <summary>
	/// -1 means idle. The sync then runs 1 (bundling), 4 (limit and space decision), 5 (waiting for
	/// "cat"), 6 (adding removal commands), 2 (sending) and 3 (waiting for spi-close).
	/// </summary>
	private int syncState = -1;
	private int targetIdx = 0;
	private int downloaded = 0;
	private int bundled = 0;
	private GameObject selectedOption;
	private string remixName;
	private bool interfaceDisabled = false;
	/// <summary>
	/// Kept in a field so OnDestroy can unsubscribe the same delegate instance that Start
	/// subscribed.
	/// </summary>
	private System.Action onTestFat;

	/// <summary>
	/// Clears the installed rows and all selection and sync progress. Setting isFatLoaded to false
	/// makes Update rebuild the list once the BIOS reports ready again. activeSets and freeSectors
	/// are left as they are.
	/// </summary>
	private void Reset() {
		foreach (var obj in installedButtons) {
			Destroy(obj);
		}
		installedButtons.Clear();
		romIDS.Clear();
		removeIDS.Clear();
		addIDS.Clear();
		availIDS.Clear();
		syncState = -1;
		commands.Clear();
		targets.Clear();
		selectedOption = null;
		isFatLoaded = false;
		cmdIndex = 0;
		targetIdx = 0;
		downloaded = 0;
		bundled = 0;
	}

    private void OnDestroy() {
		BiosManager.OnTestFat -= onTestFat;
    }

    void Start() {
		isFatLoaded = false;
		onTestFat = () => {
			Reset();
		};
		BiosManager.OnTestFat += onTestFat;
		
		manifest = apiManager.GetComponent<APIManager>().hssTable;
		FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
		FileBrowser.SetDefaultFilter(".zip");

		// Wiping the roms folder at launch keeps sets extracted in earlier runs out of new scans.
		try {
			// Remove existing extracted ROM files
			string romDir = Path.Combine(Application.persistentDataPath, "roms");
			if (Directory.Exists(romDir))
				Directory.Delete(romDir, true);
			Directory.CreateDirectory(romDir);
		} catch (Exception e) {Debug.Log(e.ToString());}

		try {
			// Download missing filler files
			string binDir = Path.Combine(Application.persistentDataPath, "bin");
			if (!Directory.Exists(binDir))
				Directory.CreateDirectory(binDir);

			string url = BKResources.binURL;
			List<string> binFiles = new List<string>();
			// Rebuild the filler CRC table from the manifest
			RomDecode.fillerCrcs.Clear();
			XmlNodeList fillerNodes = manifest.manifest.SelectNodes("//manifest/game/rom[starts-with(@name,\"=\")]");
			foreach (XmlNode fillerNode in fillerNodes) {
				string fillerName = fillerNode.Attributes["name"].Value.Replace("=", string.Empty);
				if (!RomDecode.zeropad.ContainsKey(fillerName) && !GfxDedup.IsPart(fillerName) && fillerNode.Attributes["crc"] != null)
					RomDecode.fillerCrcs[fillerName] = fillerNode.Attributes["crc"].Value;
			}
			foreach (XmlNode rom in fillerNodes) {
				// binFiles is deduplicated because several games share a filler. A file is queued
				// only when persistentDataPath/<name>.bin fails IsFillerValid, which is the path
				// DownloadFiles writes to.
				string name = rom.Attributes["name"].Value.Replace("=", String.Empty);
				// Skip zero-pad fillers and additive GFX parts (GfxDedup), which never ship as standalone bin files.
				if (!RomDecode.zeropad.ContainsKey(name) && !GfxDedup.IsPart(name)
					&& !binFiles.Contains(name + ".bin") && !RomDecode.IsFillerValid(Path.Combine(Application.persistentDataPath, name + ".bin"), name))
					binFiles.Add(name + ".bin");
			}
				
			// When downloads are needed, the elements stay disabled until DownloadFiles re-enables
			// them and closes the dialog. Otherwise they are enabled at once.
			if (binFiles.Count != 0) {
				progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.GamesInitMsg;
				OpenDialog(progressPanel);
				UpdateProgressBar(0.0f, BKResources.GamesDownloadMsg);
				downloaded = 0;
				StartCoroutine(DownloadFiles(url, binFiles));
			}
			else
				EnableElements();
			
			// Runs right after the coroutine starts, so the catalog and remix lists are built
			// while downloads are still in flight.
			UpdateGameList();
			UpdateRemixList();
		}
		catch (Exception e) {Debug.Log(e.ToString());}
	}

	void Update() {
		BiosManager bm = biosManager.GetComponent<BiosManager>();
		// A disconnected device outside test mode disables the interface. ToggleInterface makes
		// sure that only the first such frame resets state.
		if (!bkManager.GetComponent<BKManager>().GetComInstance().IsDeviceConnected() && !bm.isTestMode) {
			ToggleInterface(false);
		}
		else if (!isFatLoaded && bm.isBiosReady) {
			ToggleInterface(true);
			UpdateInstalledGames();
			isFatLoaded = true;
			if (bm.isTestMode) {
				UpdateFreeText(string.Empty);
			}
			else if (!bm.isBiosRequest) {
				StartCoroutine(WaitFreeRequest());
			}
		}

		remixButton.GetComponent<Button>().interactable = !bkManager.GetComponent<BKManager>().IsWiFiConnected();

		// Once a sync has started, its state machine advances one step per frame.
		if (syncState != -1)
			SyncGames();
			
		UpdateSegmentDisplay(segmentRemove, removeIDS.Count);
		UpdateSegmentDisplay(segmentAdd, addIDS.Count);
	}

	/*********************** GENERAL ***********************/

	public void ToggleInterface(bool enable) {
		zipButton.GetComponent<CanvasGroup>().interactable = enable;
		resetButton.GetComponent<CanvasGroup>().interactable = enable;
		emptyText.GetComponent<TMP_Text>().text = (enable) ? BKResources.GamesEmpty : BKResources.GamesNoConnect;
		emptyText.GetComponent<CanvasGroup>().alpha = (enable) ? 0f : 1f;
		
		// interfaceDisabled makes sure the reset runs only on the first disabled call, not every
		// frame while the device stays disconnected. Enabling only clears the flag; Update
		// rebuilds the list.
		if (!enable && !interfaceDisabled) {
			// A sync cut short by the disconnect closes its progress panel.
			if (syncState != -1)
				CloseDialog(progressPanel);
			Reset();
			UpdateFreeText(string.Empty);
			interfaceDisabled = true;
			ToggleViewActions();
		}
		else
			interfaceDisabled = !enable;
	}

	public void ToggleInstalledGames(bool on) {
		ToggleGames(installedButtons, on);
	}

	public void ToggleAvailableGames(bool on) {
		ToggleGames(availableButtons, on);
	}

	/// <summary>
	/// Setting isOn on a Unity Toggle fires its onValueChanged listeners when the value changes.
	/// Rows without a Toggle are skipped.
	/// </summary>
	public void ToggleGames(List<GameObject> buttons, bool on) {
		foreach (var obj in buttons) {
			if (obj.GetComponentInChildren<Toggle>() != null)
				obj.GetComponentInChildren<Toggle>().isOn = on;
		}
	}

	/// <summary>
	/// Used for added rows: the id leaves addIDS and the row is destroyed. Its activeSets entry
	/// stays.
	/// </summary>
	public void RemoveOption(GameObject option) {
		string id = GetOptionID(option);

		addIDS.Remove(id);
		installedButtons.Remove(option);
		Destroy(option);
		ToggleViewActions();
	}

	private void ToggleOptionRow(GameObject obj, bool show) {
        obj.transform.Find("RemoveButton").gameObject.SetActive(show);
        obj.transform.Find("SortUpButton").gameObject.SetActive(show);
        obj.transform.Find("SortDownButton").gameObject.SetActive(show);
	}

	/// <summary>
	/// Installed and available rows flip their checkbox. An added row becomes the single selected
	/// row, showing its remove and sort buttons, and the previous selection's buttons are hidden.
	/// </summary>
	public void ToggleOption(GameObject option) {
		if (option.name.Contains("InstalledPrefab") || option.name.Contains("AvailablePrefab"))
			option.GetComponentInChildren<Toggle>().isOn = !option.GetComponentInChildren<Toggle>().isOn;
		else if (option.name.Contains("AddedPrefab")) {
			if (selectedOption != null)
				ToggleOptionRow(selectedOption, false);
			
			selectedOption = option;
			ToggleOptionRow(option, true);
		}
	}

	public void OnOptionChanged(GameObject option) {
		string id = GetOptionID(option);
		bool on = option.GetComponentInChildren<Toggle>().isOn;
		Color fontColor = Color.white;
		
		// For an installed row, unchecking moves the id from romIDS to removeIDS and turns it red.
		// Rechecking moves it back and restores white.
		if (option.name.Contains("InstalledPrefab")) {
			if (romIDS.Contains(id) && !on) {
				romIDS.Remove(id);
				removeIDS.Add(id);
				fontColor = configManager.GetComponent<ConfigManager>().redColor;
			}
			else if (!romIDS.Contains(id) & on) {
				romIDS.Add(id);
				
				if (removeIDS.Contains(id))
					removeIDS.Remove(id);
			}
		}
		else if (!on) {
			fontColor = Color.gray;
			availIDS.Remove(id);
		}
		else {
			fontColor = Color.white;
			
			if (!availIDS.Contains(id))
				availIDS.Add(id);
		}
		option.GetComponentsInChildren<TMP_Text>()[0].color = fontColor;
		ToggleViewActions();
	}

	private void ToggleViewActions() {
		// Which panel is updated depends on installedView's alpha being exactly 1. The installed
		// view handles sync and the check buttons; the other branch handles the scan dialog.
		if (installedView.GetComponent<CanvasGroup>().alpha == 1f) {
			GameObject CheckAllButton = installedView.transform.Find("ViewPanel").transform.Find("CheckAll").gameObject;
			GameObject UncheckAllButton = installedView.transform.Find("ViewPanel").transform.Find("UncheckAll").gameObject;
			
			if (interfaceDisabled) {
				CheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
				UncheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
				installedText.GetComponent<TMP_Text>().text = string.Empty;
				syncButton.GetComponent<Button>().interactable = false;
				
				return;
			}
			
			if (addIDS.Count > 0 || removeIDS.Count > 0)
				syncButton.GetComponent<Button>().interactable = true;
			else
				syncButton.GetComponent<Button>().interactable = false;
				
			// CheckAll is dimmed when no installed game is unchecked. UncheckAll is dimmed when no
			// installed game is checked.
			if (romIDS.Count == 0) {
				CheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
				UncheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
			}
			else {
				if (removeIDS.Count == 0)
					CheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
				else
					CheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
					
				UncheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
			}
		}
		else {
			GameObject CheckAllButton = romsPanel.transform.Find("Panel").transform.Find("CheckAll").gameObject;
			GameObject UncheckAllButton = romsPanel.transform.Find("Panel").transform.Find("UncheckAll").gameObject;
			
			if (availIDS.Count > 0) {
				addButton.GetComponent<Button>().interactable = true;
				
				// CheckAll is dimmed once every valid scanned set is checked.
				if (availIDS.Count == validSets.Keys.Count)
					CheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
				else
					CheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
					
				UncheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
			}
			else {
				addButton.GetComponent<Button>().interactable = false;
				CheckAllButton.GetComponent<CanvasGroup>().alpha = 1f;
				UncheckAllButton.GetComponent<CanvasGroup>().alpha = 0.2f;
			}
		}
	}

	public void SortUpOption(GameObject obj) {
		string id = GetOptionID(obj);

		// Only added games are orderable; keep the ID list in step, return if it cannot move.
		int idx = addIDS.IndexOf(id);
		if (idx == 0)
			return;
		addIDS.Remove(id);
		addIDS.Insert(idx - 1, id);

		// The offset skips the installed rows. Example: romCount 3 and addIDS [a,b,c]; moving b
		// gives idx 1, addIDS becomes [b,a,c], and row 4 moves to index 3.
		idx += romCount;
		GameObject opt = installedButtons[idx];
		installedButtons.Remove(opt);
		installedButtons.Insert(idx - 1, opt);

		// Sibling indices are reassigned for every row so the on-screen order matches
		// installedButtons.
		for (int i = 0; i < installedButtons.Count; i++)
			installedButtons[i].transform.SetSiblingIndex(i);
	}

	public void SortDownOption(GameObject obj) {
		string id = GetOptionID(obj);

		// Only added games are orderable; keep the ID list in step, return if it cannot move.
		int idx = addIDS.IndexOf(id);
		// The last added game cannot move down, so the method returns.
		if (idx + 1 == addIDS.Count)
			return;
		addIDS.Remove(id);
		addIDS.Insert(idx + 1, id);

		idx += romCount;
		GameObject opt = installedButtons[idx];
		installedButtons.Remove(opt);
		installedButtons.Insert(idx + 1, opt);

		for (int i = 0; i < installedButtons.Count; i++)
			installedButtons[i].transform.SetSiblingIndex(i);
	}
	
	private void UpdateProgressBar(float value, string msg) {
		progressPanel.GetComponentInChildren<Slider>().value = value;
		// The percentage is truncated: 0.457 shows "45%". An empty msg leaves the previous status
		// line.
		progressPanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100.0f)).ToString() + "%";
		
		if (msg != string.Empty)
			progressPanel.GetComponentsInChildren<TMP_Text>()[2].text = msg;
	}

    public void OpenDialog(GameObject obj) {
		DisableElements();
		obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj) {
		obj.GetComponent<Animator>().SetBool("isHidden", true);
		EnableElements();
		
		// Closing the missing-files dialog returns to the scan list only when that list had more
		// to offer. Example: one valid and one invalid set reopens it; a single invalid set alone
		// just closes.
		if (obj.name.Contains("RomInfo")) {
			if (validSets.Count > 0 && invalidSets.Count > 0 || invalidSets.Count > 1)
				OpenDialog(romsPanel);
		}
    }

    public void CancelDialog(GameObject obj) {
		CloseDialog(obj);
    }

	public void DisableElements() {
		foreach (GameObject element in elements) {
			element.GetComponent<CanvasGroup>().alpha = 0.1f;
			element.GetComponent<CanvasGroup>().interactable = false;
		}
	}

	public void EnableElements() {
		foreach (GameObject element in elements) {
			element.GetComponent<CanvasGroup>().alpha = 1f;
			element.GetComponent<CanvasGroup>().interactable = true;
		}
	}

	/// <summary>
	/// After Reset, the FAT is fetched again and WaitFatRequest rebuilds the list and free space.
	/// In test mode the list stays cleared.
	/// </summary>
	public void Refresh() {
		Reset();
		if (biosManager.GetComponent<BiosManager>().isTestMode) return;
		biosManager.GetComponent<BiosManager>().DoBiosRequest("get-fat", true);
		StartCoroutine(WaitFatRequest());
	}

	public void SyncGames() {
		// Update calls SyncGames only when syncState is not -1, so the -1 step runs from the Sync
		// button. In test mode the method only logs and the sync never starts.
		if (syncState == -1 && biosManager.GetComponent<BiosManager>().isTestMode) {
			Debug.Log("Test mode: no sync (" + addIDS.Count + " to add: " + string.Join(",", addIDS) + ", " + removeIDS.Count + " to remove: " + string.Join(",", removeIDS) + ")");
			return;
		}
		switch (syncState) {
		case -1:
			// Size check first (no flash writes); refuse if any chosen pack would not fit the installed BIOS.
			List<string> needBios = new List<string>();
			List<string> tooLarge = new List<string>();
			// This uses manifest sizes only. Packs of unknown size count as 0 and pass here; state
			// 1 checks them again after bundling.
			FitPackLimit(addIDS, needBios, tooLarge);
			if (needBios.Count > 0 || tooLarge.Count > 0) {
				infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = PackLimitMsg(needBios, tooLarge);
				OpenDialog(infoPanel);
				return;
			}
			commands.Clear();
			targets.Clear();
			failedTitles.Clear();
			packNeedBios.Clear();
			packTooLarge.Clear();
			neededSectors = 0;
			releasedSectors = 0;
			syncState = 1;
			bundled = 0;
			OpenDialog(progressPanel);
			progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.GamesSyncMsg;
			UpdateProgressBar(0.0f, (addIDS.Count > 0) ? BKResources.GamesPrepareMsg : BKResources.GamesRemoveMsg);
			break;
		case 1:
			// Build one bundle at a time (yielding between games) so the UI stays responsive on large syncs.
			if (bundled < addIDS.Count) {
				string id = addIDS[bundled];
				string filename = CreateGameBundle(id);
				XmlNode game = manifest.GetGameByID(id);
				// A bundle counts as one block unless a size is known. A compressed pack counts
				// whole 65536-byte units of its file, truncated: a 200000-byte file gives 3.
				// Otherwise the manifest blocks attribute is used. An empty value means no save is
				// queued.
				string blocks = "1";
				if (filename.Equals(string.Empty)) {
					blocks = string.Empty;
					failedTitles.Add(game.Attributes["title"].Value);
				}
				else if (game != null && GetPackLZWindow(game, out int lzVersion) > 0) {
					blocks = (filename.Equals(string.Empty)) ? string.Empty : (FileBrowserHelpers.GetFilesize(filename) / 65536).ToString();
				}
				else if (game != null && game.Attributes["blocks"] != null && !game.Attributes["blocks"].Value.Equals(string.Empty)) {
					blocks = game.Attributes["blocks"].Value;
				}
				// The real size is checked against the installed BIOS limit. Over 64 goes to the
				// too-large list, otherwise to the BIOS-upgrade list, and the save is dropped.
				int packSectors;
				if (!blocks.Equals(string.Empty) && int.TryParse(blocks, out packSectors)
						&& packSectors > BKResources.PackSectorLimit(biosManager.GetComponent<BiosManager>().biosVersion)) {
					(packSectors > BKResources.MaxPackSectors ? packTooLarge : packNeedBios).Add(game.Attributes["title"].Value);
					blocks = string.Empty;
				}
				if (!blocks.Equals(string.Empty)) {
					targets.Add(filename);
					commands.Add("save " + id + "," + blocks);
					// Math.Max makes a "0" block count still add one sector to the space total.
					neededSectors += Math.Max(1, int.Parse(blocks));
				}
				UpdateProgressBar((float)bundled / (float)addIDS.Count, BKResources.GamesPrepareMsg);
				bundled++;
			}
			else {
				// Every added game has been bundled.
				syncState = 4;
			}
			break;
		case 4:
			// Any pack over the limit aborts the whole sync before anything is erased or written.
			if (packNeedBios.Count > 0 || packTooLarge.Count > 0) {
				commands.Clear();
				targets.Clear();
				syncState = -1;
				CloseDialog(progressPanel);
				infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = PackLimitMsg(packNeedBios, packTooLarge);
				OpenDialog(infoPanel);
				break;
			}
			// Known free space that the upload cannot fit: ask the BIOS "cat" for the sizes of the
			// installed games, so the removals release their measured sizes.
			if (removeIDS.Count > 0 && freeSectors >= 0 && neededSectors > freeSectors) {
				UpdateProgressBar(0.0f, BKResources.GamesCheckMsg);
				biosManager.GetComponent<BiosManager>().DoBiosRequest("cat");
				syncState = 5;
			}
			else
				syncState = 6;
			break;
		case 5:
			if (!biosManager.GetComponent<BiosManager>().isBiosRequest) {
				// The measured slot sizes are used once the "cat" request has finished.
				releasedSectors = GetReleasedSectors(biosManager.GetComponent<BiosManager>().GetBiosResponse());
				syncState = 6;
			}
			break;
		case 6:
			// With freeSectors unknown (-1) the check is skipped. Example: free 10, released 3 and
			// needed 14 gives 14 > 13, so the space-error dialog opens and nothing is sent.
			if (freeSectors >= 0 && neededSectors > freeSectors + releasedSectors) {
				commands.Clear();
				targets.Clear();
				syncState = -1;
				CloseDialog(progressPanel);
				OpenDialog(spaceErrorPanel);
				break;
			}
			// Removing every installed game with no homebrew present: format instead of erasing one by one.
			if (removeIDS.Count == romCount && removeIDS.Count > 0 && !HomebrewInstalled()) {
				commands.Insert(0, "format 0");
			}
			else {
				// Inserting at index 0 in reverse puts the removals before the saves in removeIDS
				// order: [a,b] gives erase a, erase b, then the saves.
				for (int i = removeIDS.Count - 1; i >= 0; i--) {
					commands.Insert(0, "erase " + removeIDS[i] + ",1");
				}
			}
			syncState = 2;
			if (removeIDS.Count > 0)
				UpdateProgressBar(0.0f, BKResources.GamesRemoveMsg);
			break;
		case 2:
			// Wait for the previous command's response before sending the next one.
			if (cmdIndex < commands.Count && !biosManager.GetComponent<BiosManager>().isBiosRequest && !biosManager.GetComponent<BiosManager>().isUpdateRequest) {
				string cmd = commands[cmdIndex++];
				if (cmd.Contains("save")) {
					string savePath = targets[targetIdx];
					string step = (++targetIdx).ToString() + " of " + targets.Count.ToString();
					UpdateProgressBar(0.0f, "Uploading games (" + step + ")");
					// The block count after the comma sets the expected upload length: "save 12,3"
					// expects 1536. A missing or bad count still expects 512.
					int saveSectors = 1;
					string[] cmdParts = cmd.Split(',');
					if (cmdParts.Length > 1)
						int.TryParse(cmdParts[1].Trim(), out saveSectors);
					int expectedLen = 512 * Math.Max(1, saveSectors);
					biosManager.GetComponent<BiosManager>().DoUpdateRequest(savePath, cmd, expectedLen, "ProgressBar_Games");
				}
				else {
					biosManager.GetComponent<BiosManager>().DoBiosRequest(cmd);
					// Erase commands come first in the list, so cmdIndex over removeIDS.Count
					// tracks their progress.
					UpdateProgressBar((float)cmdIndex / (float)removeIDS.Count, string.Empty);
				}
			}
			else if (cmdIndex == commands.Count && !biosManager.GetComponent<BiosManager>().isBiosRequest && !biosManager.GetComponent<BiosManager>().isUpdateRequest) {
				syncState = 3;
				biosManager.GetComponent<BiosManager>().DoBiosRequest("spi-close");
				CloseDialog(progressPanel);
				infoPanel.GetComponentInChildren<TMP_Text>().text = (failedTitles.Count == 0) ? BKResources.GamesFinished : BKResources.GamesFinished + "\n" + BKResources.GamesNotBuilt + FailedList();
				OpenDialog(infoPanel);
			}
			break;
		case 3:
			// Wait for the final spi-close acknowledgement before the refresh switches mode.
			if (!biosManager.GetComponent<BiosManager>().isBiosRequest) {
				// Refresh calls Reset, which sets syncState back to -1 and reloads the FAT.
				Refresh();
				Debug.Log("Sync finished.");
			}
			break;
		}
	}

	public void AddZip() {
		DisableElements();
		StartCoroutine(ShowLoadDialogCoroutine());
	}

	/// <summary>
	/// Each picked zip is extracted to roms/&lt;name before the first dot&gt;, so "pack.v2.zip"
	/// becomes "pack". Nested zips are extracted to their own folders and replace the outer folder
	/// in the scan list. Sets already listed are dropped, and the counts decide which dialog opens.
	/// </summary>
	IEnumerator ShowLoadDialogCoroutine() {
		yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, BKResources.GamesLoadTitle, BKResources.GamesLoadButton);
		
		List<string> dirs = new List<string>();
		
		validSets.Clear();
		invalidSets.Clear();
		dirs.Clear();
		
		if (FileBrowser.Success) {
			for (int i = 0; i < FileBrowser.Result.Length; i++) {
				string[] nameParts = FileBrowserHelpers.GetFilename(FileBrowser.Result[i]).Split(".");
				string zipDir = UnzipFile(FileBrowser.Result[i], nameParts[0]);
				
				if (!zipDir.Equals(string.Empty)) {
					dirs.Add(nameParts[0]);
					
					//Check if extracted folder has sub zip files, if so, unzip the subfolders
					//i.e. rom/bemani/games/MAME_ROM_ARCADE.zip
					try {
						foreach (FileSystemEntry entry in FileBrowserHelpers.GetEntriesInDirectory(zipDir, true)) {
							if (entry.Extension.ToLower().Equals(".zip")) {
								dirs.Remove(nameParts[0]);
								string subfolder = entry.Name.Replace(entry.Extension, string.Empty);
								string subzipDir = UnzipFile(entry.Path, subfolder);
								
								if (!subzipDir.Equals(String.Empty)) {
									dirs.Add(subfolder);
								}
							}
						}
					}
					catch (Exception e) {Debug.Log(e.ToString());}
				}
			}

			ScanRomSets(dirs);
			
			// Games already installed or queued are not offered again.
			List<string> removeList = new List<string>();
			foreach (string key in validSets.Keys) {
				if (IsGameListed(key))
					removeList.Add(key);
			}
			
			foreach (string key in removeList){
				validSets.Remove(key);
			}

			if (validSets.Count == 1 && invalidSets.Count == 0) {
				// Exactly one valid game selected: add it directly, honouring the pack limit.
				List<string> needBios = new List<string>();
				List<string> tooLarge = new List<string>();
				foreach (string key in validSets.Keys) {
					List<string> one = new List<string>();
					one.Add(key);
					if (FitPackLimit(one, needBios, tooLarge).Count != 0) {
						addIDS.Add(key);
						activeSets[key] = validSets[key];
					}
				}
				EnableElements();
				UpdateInstalledGames();
				if (needBios.Count > 0 || tooLarge.Count > 0) {
					infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = PackLimitMsg(needBios, tooLarge);
					OpenDialog(infoPanel);
				}
			}
			else if (validSets.Count == 0 && invalidSets.Count == 1) {
				// Exactly one invalid game: show its missing-file list directly.
				string romKey = string.Empty;
				foreach (string key in invalidSets.Keys) {
					romKey = key; // collection has exactly one entry; take its key
				}
				ShowRomDetails(romKey);
			}
			else if (removeList.Count > 0 && validSets.Count == 0 && invalidSets.Count == 0) {
				infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.GamesDuplicateMsg;
				OpenDialog(infoPanel);
			}
			else if (validSets.Count == 0 && invalidSets.Count == 0) {
				infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.GamesNoRomsMsg;
				OpenDialog(infoPanel);
			}
			else {
				UpdateAvailableGames();
				addButton.GetComponentInChildren<Button>().interactable = (validSets.Count > 0);
				OpenDialog(romsPanel);
			}
		}
		else
			EnableElements();
	}

	/// <summary>
	/// Each checked game is tested alone, so one oversized pack does not keep the others out of
	/// addIDS.
	/// </summary>
	public void AddGames() {
		CloseDialog(romsPanel);

		// Games whose pack does not fit the installed BIOS stay out of the list.
		List<string> needBios = new List<string>();
		List<string> tooLarge = new List<string>();
		foreach (var obj in availableButtons) {
			var toggle = obj.GetComponentInChildren<Toggle>();
			if (toggle != null && toggle.isOn) {
				string id = GetOptionID(obj);
				List<string> one = new List<string>();
				one.Add(id);
				if (FitPackLimit(one, needBios, tooLarge).Count != 0) {
					addIDS.Add(id);
					activeSets[id] = validSets[id];
				}
			}
		}
		UpdateInstalledGames();
		if (needBios.Count > 0 || tooLarge.Count > 0) {
			infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = PackLimitMsg(needBios, tooLarge);
			OpenDialog(infoPanel);
		}
	}

	public void ShowUnavailableDetails(GameObject obj) {
		CloseDialog(romsPanel);

		string id = GetOptionID(obj);
		ShowRomDetails(id);
	}

	// Saves the chosen remix zip from the server to a user-selected file.
	public void DownloadRemix(GameObject obj) {
		remixName = obj.GetComponentsInChildren<TMP_Text>()[0].text;
		StartCoroutine(ShowSaveDialogCoroutine());
	}

	IEnumerator ShowSaveDialogCoroutine() {
		// The save dialog is pre-filled with the remix name, and the download is streamed straight
		// into the chosen file.
		yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, remixName, "Save As", "Save");

		if (FileBrowser.Success) {
			Debug.Log(FileBrowser.Result[0]);

			using (UnityWebRequest uwr = new UnityWebRequest(BKResources.remixURL + remixName, UnityWebRequest.kHttpVerbGET)) {
				uwr.downloadHandler = new DownloadHandlerFile(FileBrowser.Result[0]);
				yield return uwr.SendWebRequest();
			}
		}
	}

	/// <summary>
	/// Lists every file whose table value is an empty string, meaning it was not found.
	/// Alternatives separated by "|" are shown as "a or b". The id is expected to be in
	/// invalidSets.
	/// </summary>
	private void ShowRomDetails(string id) {
		XmlNode game = manifest.GetGameByID(id);
		
		foreach (GameObject obj in romInfoItems) {
			Destroy(obj);
		}
		romInfoItems.Clear();
		
		GameObject romInfoContent = romInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
		Hashtable fileset = (Hashtable)invalidSets[id];
		foreach (string key in fileset.Keys) {
			string fileExist = (string)fileset[key];
			
			if (fileExist == string.Empty) {
				var clone = Instantiate(GameObject.Find("RomInfoPrefab"));
				clone.transform.SetParent(romInfoContent.transform, false);
				clone.GetComponentsInChildren<TMP_Text>()[0].text = key.Replace("|", " or ");
				clone.GetComponentsInChildren<TMP_Text>()[0].text += " is missing (" + game.Attributes["zip"].Value + ")";
				romInfoItems.Add(clone);
			}
		}
		
		romInfoList.GetComponent<ScrollRect>().verticalNormalizedPosition = 0.0f;
		OpenDialog(romInfoPanel);
	}

	/// <summary>
	/// The id is the second text on a row, set by AddGamePrefab. The first text is the title.
	/// </summary>
	private string GetOptionID(GameObject obj) {
		return obj.GetComponentsInChildren<TMP_Text>()[1].text;
	}

	/// <summary>
	/// Waits for "get-fat" to finish, then passes the raw bytes and their layout flags to
	/// ConfigManager, rebuilds the list, and chains the free-space query.
	/// </summary>
	IEnumerator WaitFatRequest() {
		while (biosManager.GetComponent<BiosManager>().isBiosRequest) {
			yield return null;
		}
		
		byte[] response = biosManager.GetComponent<BiosManager>().GetBiosResponseData();

		configManager.GetComponent<ConfigManager>().SetFat(response, biosManager.GetComponent<BiosManager>().IsFatWide(), biosManager.GetComponent<BiosManager>().FatRecords());
		UpdateInstalledGames();

		yield return WaitFreeRequest();
		yield break;
	}

	/// <summary>
	/// Sends "free" and waits for the reply before parsing it.
	/// </summary>
	IEnumerator WaitFreeRequest() {
		BiosManager bios = biosManager.GetComponent<BiosManager>();
		bios.DoBiosRequest("free");

		while (bios.isBiosRequest) {
			yield return null;
		}

		UpdateFreeText(bios.GetBiosResponse());
	}

	private void UpdateFreeText(string response) {
		if (freeText == null) return;
		string text = string.Empty;
		int total = 0;
		freeSectors = -1;
		// Example: "30 used, 10 blocks free" gives "25% FREE", freeSectors 10 and total 40. A
		// reply that does not match, or a total of 0, leaves freeSectors at -1, which skips the
		// space check in SyncGames and hides the bar.
		Match m = Regex.Match(response, @"(\d+) used, (\d+) blocks free");
		if (m.Success) {
			int used = int.Parse(m.Groups[1].Value);
			int free = int.Parse(m.Groups[2].Value);
			if (used + free > 0) {
				text = ((free * 100) / (used + free)).ToString() + "% FREE";
				freeSectors = free;
				total = used + free;
			}
		}
		TMP_Text ft = freeText.GetComponent<TMP_Text>();
		ft.text = text;
		// Size the backing bar to the label width.
		if (freeBar != null && text.Length > 0) {
			ft.ForceMeshUpdate();
			RectTransform bar = freeBar.GetComponent<RectTransform>();
			// Converts the label's rendered width into the bar's own scale so the bar spans the
			// text.
			float target = ft.textBounds.size.x * ft.rectTransform.localScale.x / bar.localScale.x;
			bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
		}
		UpdateFreeBar(freeSectors, total);
	}

	// Segmented free-space bar: up to 1 lit block red, 2-3 yellow, 4 or more green; hidden when unknown.
	private void UpdateFreeBar(int free, int total) {
		if (freeBar == null) return;
		freeBar.SetActive(total > 0);
		if (total <= 0) return;
		Image[] blocks = freeBar.GetComponentsInChildren<Image>(true);
		// Rounds the free share of the block count up. With 10 blocks and 10 of 40 free,
		// (100+39)/40 = 3 blocks are lit in yellow. Zero free lights none.
		int fill = (free * blocks.Length + total - 1) / total;
		Color on = (fill > 3) ? segmentGreen : (fill > 1) ? segmentYellow : segmentRed;
		for (int i = 0; i < blocks.Length; i++)
			blocks[i].color = (i < fill) ? on : segmentOff;
    }

	// Sectors the removals release, from the hex "ID: .., TYPE: ., SIZE: .." lines of the "cat" report;
	// a removed game missing from the report falls back to its manifest estimate.
	private int GetReleasedSectors(string response) {
		Dictionary<int, int> slots = new Dictionary<int, int>();
		// ID and SIZE are parsed as hex: ID 0C with SIZE 03 records slot 12 as 3. A repeated ID
		// keeps its last size.
		foreach (Match m in Regex.Matches(response, @"ID:\s*([0-9A-Fa-f]{2,3}),\s*TYPE:\s*\w,\s*SIZE:\s*([0-9A-Fa-f]{2})")) {
			slots[Convert.ToInt32(m.Groups[1].Value, 16)] = Convert.ToInt32(m.Groups[2].Value, 16);
		}
		int released = 0;
		// Removing every game formats the FAT: every reported game slot is released.
		if (removeIDS.Count == romCount && slots.Count > 0 && !HomebrewInstalled()) {
			foreach (KeyValuePair<int, int> slot in slots) {
				if (BKResources.IsGameId(slot.Key)) released += slot.Value;
			}
			return released;
		}
		// Removal ids are decimal strings, matched against the numeric slot keys.
		foreach (string id in removeIDS) {
			int slotId, size;
			if (int.TryParse(id, out slotId) && slots.TryGetValue(slotId, out size))
				released += size;
			else
				released += GetGameBlocks(id);
		}
		return released;
	}

	// True when any homebrew slot (ids 186..193) is installed.
	private bool HomebrewInstalled() {
		string[] ids = configManager.GetComponent<ConfigManager>().GetFat();
		// A null FAT counts as no homebrew installed.
		for (int i = 0; i < BKResources.HomebrewSlots; i++) {
			if (ids != null && Array.IndexOf(ids, (BKResources.HomebrewFirst + i).ToString()) >= 0)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Takes the manifest blocks count, at least 1. A missing or unparseable value gives 1.
	/// </summary>
	private int GetGameBlocks(string id) {
		int blocks = 1;
		XmlNode game = manifest.GetGameByID(id);
		if (game != null && game.Attributes["blocks"] != null)
			int.TryParse(game.Attributes["blocks"].Value, out blocks);
		return Math.Max(1, blocks);
	}

	private string UnzipFile(string path, string dirname) {
		// Any path containing ".zip" in any case is accepted. The destination is recreated empty,
		// and any failure returns an empty string, which callers skip.
		if (path.ToLower().Contains(".zip")) {
			try {
				string destFolder = Path.Combine(Application.persistentDataPath, "roms/" + dirname);
				
				if (Directory.Exists(destFolder))
					Directory.Delete(destFolder, true);

				Directory.CreateDirectory(destFolder);
				
				ZipFile.ExtractToDirectory(path, destFolder);
				
				return destFolder;
			}
			catch(Exception e) {Debug.Log(e.ToString());}
		}
		
		return string.Empty;
	}
	
	private void ScanRomSets(List<string> dirs) {
		foreach (string dirname in dirs) {
			string path = Path.Combine(Application.persistentDataPath, Path.Combine("roms", dirname));
			bool added = false;
			// Match is given the manifest, the folder name, the file map and a CRC callback that
			// reads each file whole. Complete matches become valid sets. Incomplete ones are
			// reported as invalid only when matched by name.
			foreach (RomSetMatch.Result m in RomSetMatch.Match(manifest.manifest, dirname, ListEntries(path),
					filePath => RomSetMatch.Crc32(File.ReadAllBytes(filePath)))) {
				string id = m.game.Attributes["id"].Value;

				// Outside the editor, games flagged app="0" are skipped.
				if (!Application.isEditor && m.game.Attributes["app"]?.Value == "0") continue;

				// Games whose id the installed BIOS does not take are skipped.
				if (int.TryParse(id, out int gameId)
						&& !BKResources.BiosTakesId(gameId, biosManager.GetComponent<BiosManager>().biosVersion)) {
					Debug.Log("Add Game: " + m.game.Attributes["title"]?.Value + " (id " + gameId + ") needs BIOS 14");
					continue;
				}

				if (m.complete) {
					validSets[id] = m.files;
					added = true;
					if (!m.named)
						Debug.Log("Merged set " + dirname + ": " + m.game.Attributes["dir"].Value + " found");
				}
				else if (m.named) {
					invalidSets[id] = m.files;
					foreach (string missing in m.missing)
						Debug.Log("Rom file " + missing + " not found in " + dirname);
				}
			}

			// A folder that produced no valid set is deleted.
			if (!added && Directory.Exists(path))
				Directory.Delete(path, true);
		}

		// An id that is complete in any folder is no longer reported as invalid.
		foreach (string key in validSets.Keys) {
			invalidSets.Remove(key);
		}
	}

	/// <summary>
	/// Maps each file's relative name to its path, going down one folder level ("sub/file"). Deeper
	/// files are not listed, and a repeated key keeps the later path.
	/// </summary>
	private Dictionary<string, string> ListEntries(string path) {
		var map = new Dictionary<string, string>();
		FileSystemEntry[] entries = FileBrowserHelpers.GetEntriesInDirectory(path, true);
		if (entries == null) return map;
		foreach (FileSystemEntry entry in entries) {
			if (!entry.IsDirectory) map[entry.Name] = entry.Path;
			else {
				FileSystemEntry[] sub = FileBrowserHelpers.GetEntriesInDirectory(entry.Path, true);
				if (sub == null) continue;
				foreach (FileSystemEntry s in sub)
					if (!s.IsDirectory) map[entry.Name + "/" + s.Name] = s.Path;
			}
		}
		return map;
	}

	/// <summary>
	/// Builds bin/&lt;name&gt;.bin by appending every manifest rom in order, after RomDecode.Reset.
	/// Filler names lose their "=" before decoding. Any exception returns an empty string, which
	/// SyncGames records as a failed title.
	/// </summary>
	private string CreateGameBundle(string id) {
		try {
			XmlNode game = manifest.GetGameByID(id);
			string name = game.Attributes["name"].Value;
			XmlNodeList roms = game.SelectNodes("rom");
			string binPath = Path.Combine(Application.persistentDataPath, "bin");
			string filename = FileBrowserHelpers.CreateFileInDirectory(binPath, name + ".bin");
			Hashtable fileset = (Hashtable)activeSets[id];

			RomDecode.Reset();
			foreach (XmlNode rom in roms) {
				string romName = rom.Attributes["name"].Value;
				// GfxDedup parts are built from their source roms and appended as is.
				if (romName.StartsWith("=") && GfxDedup.IsPart(romName.Substring(1))) {
					byte[] part = GfxDedup.PartFor(romName.Substring(1), game,
						r => File.ReadAllBytes((string)fileset[MatchFilename(r.Attributes["name"].Value, fileset)]));
					FileBrowserHelpers.AppendBytesToFile(filename, part, part.Length);
					continue;
				}
				if (romName.StartsWith("="))
					romName = romName.Substring(1);
				// For "a|b" names, the first alternative present in the file table supplies the
				// file. The decoder always gets the first alternative as the rom name.
				string file = MatchFilename(romName, fileset);
				// Decode the rom file and append it to the bundle.
				RomDecode.Decode((string)fileset[file], filename, romName.Split('|')[0], name);
			}

			// Games flagged packlz are uploaded compressed.
			int window = GetPackLZWindow(game, out int version);
			// When compression succeeds, the .bz path replaces the raw bundle's path. When it
			// fails, the empty string marks the game as failed.
			if (window > 0)
				filename = CompressBundle(filename, binPath, name, window, version);
			
			return filename;
		}
		catch(Exception e) {
			Debug.LogError("Error bundling game binary: " + e.ToString());
			return string.Empty;
		}
	}

	// For the warning dialog: up to five failed titles, then "and N more".
	private string FailedList() {
		// Example: seven titles show the first five, then " and 2 more".
		if (failedTitles.Count <= 5)
			return string.Join(", ", failedTitles);
		return string.Join(", ", failedTitles.GetRange(0, 5)) + " and " + (failedTitles.Count - 5).ToString() + " more";
	}

	// Size of a catalog pack from the manifest alone, for the space check before any upload; 0 when unknown.
	private int ManifestSectors(XmlNode game) {
		if (game == null) return 0;
		// A sectors attribute takes priority. Blocks is used only for uncompressed packs, because
		// a compressed size is known only after bundling.
		if (game.Attributes["sectors"] != null && int.TryParse(game.Attributes["sectors"].Value, out int s))
			return s;
		if (GetPackLZWindow(game, out int lzVersion) == 0 && game.Attributes["blocks"] != null && int.TryParse(game.Attributes["blocks"].Value, out int b))
			return b;
		return 0;
	}

	// Keeps ids whose pack fits the installed BIOS; the rest go to needBios, or to tooLarge when over 64 sectors.
	private List<string> FitPackLimit(List<string> ids, List<string> needBios, List<string> tooLarge) {
		int sectorLimit = BKResources.PackSectorLimit(biosManager.GetComponent<BiosManager>().biosVersion);
		List<string> fit = new List<string>();
		foreach (string id in ids) {
			XmlNode game = manifest.GetGameByID(id);
			int sectors = ManifestSectors(game);
			if (sectors <= sectorLimit)
				fit.Add(id);
			else
				(sectors > BKResources.MaxPackSectors ? tooLarge : needBios).Add(game.Attributes["title"]?.Value ?? id);
		}
		return fit;
	}

	/// <summary>
	/// One line per non-empty list, joined by newlines. The result is empty when both lists are
	/// empty.
	/// </summary>
	private string PackLimitMsg(List<string> needBios, List<string> tooLarge) {
		List<string> msg = new List<string>();
		if (needBios.Count > 0)
			msg.Add(BKResources.GamesNeedBios + string.Join(", ", needBios));
		if (tooLarge.Count > 0)
			msg.Add(BKResources.GamesTooLarge + string.Join(", ", tooLarge));
		return string.Join("\n", msg);
	}

	// PackLZ window for a game (0 when not flagged packlz); version returns for decode-back and the log.
	private int GetPackLZWindow(XmlNode game, out int version) {
		version = 0;
		if (game == null || game.Attributes["packlz"] == null) return 0;
		return PackLZ2.Window(game.Attributes["packlz"].Value, out version);
	}

	// Compresses the pack, checks that it decodes back to the raw pack, and writes it padded to sectors.
	private string CompressBundle(string rawPath, string binPath, string name, int window, int version) {
		byte[] raw = File.ReadAllBytes(rawPath);
		byte[] comp = PackLZ2.Compress(version, raw, window);
		byte[] back = PackLZ2.Decompress(version, comp);
		// A null or mismatched round trip returns an empty string, so SyncGames lists the game as
		// failed instead of uploading it.
		if (back == null || !back.AsSpan().SequenceEqual(raw)) {
			Debug.LogError("PackLZ: " + name + " does not decode back to its pack; not uploaded");
			return string.Empty;
		}
		string path = Path.Combine(binPath, name + ".bz");
		File.WriteAllBytes(path, PackLZ.PadToSectors(comp));
		// The logged sector counts round up by 65536 bytes: 100000 bytes gives 2.
		Debug.Log("PackLZ " + version + ": " + name + " " + raw.Length + " -> " + comp.Length + " bytes, "
			+ ((raw.Length + 65535) / 65536) + " -> " + ((comp.Length + 65535) / 65536) + " sectors");
		return path;
	}

	// A 2-digit seven-segment display: small counts pad with a leading zero, larger ones show full digits.
	private void UpdateSegmentDisplay(SegmentDisplay segment, int value) {
		// Example: 7 shows as "07".
		if (value < 10) {
			segment[0].SetChar('0');
			segment[1].SetChar(value.ToString()[0]);
		}
		else
			segment.SetText(value.ToString());
	}
	
	/// <summary>
	/// Counts added rows as well as installed ones, since both live in installedButtons.
	/// </summary>
	private bool IsGameListed(string id) {
		List<string> ids = new List<string>();
		foreach (GameObject obj in installedButtons) {
			ids.Add(GetOptionID(obj));
		}
		
		return ids.Contains(id);
	}
	
	/// <summary>
	/// The template is found by its scene object name and cloned under the container. It returns
	/// null for non-game ids, homebrew slots and ids missing from the manifest, and callers skip
	/// those ids.
	/// </summary>
	private GameObject AddGamePrefab(GameObject container, string name, string id) {
		GameObject prefab = GameObject.Find(name);
		int gameID;
		
		if (int.TryParse(id, out gameID) && BKResources.IsGameId(gameID)) {
			// Homebrew slots (ids 186..193) are not listed.
			if (Homebrew.IsSlotId(gameID))
				return null;
			XmlNode game = manifest.GetGameByID(gameID);
			if (game != null) {
				var clone = Instantiate(prefab);
				clone.transform.SetParent(container.transform, false);
				clone.GetComponentsInChildren<TMP_Text>()[0].text = game.Attributes["title"].Value;
				clone.GetComponentsInChildren<TMP_Text>()[1].text = id;
				return clone;
			}
			else
				Debug.Log("Game Not Found: " + gameID);
		}
		return null;
	}

	/// <summary>
	/// Rebuilds the rows from the FAT, then appends the added games in green. romCount records how
	/// many installed rows come first; sorting uses it as an offset and the sync uses it to detect
	/// that every game is being removed.
	/// </summary>
	private void UpdateInstalledGames() {
		GameObject romInstalledContent = installedList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
		
		romIDS.Clear();
		removeIDS.Clear();
		foreach (var obj in installedButtons) {
			Destroy(obj);
		}
		installedButtons.Clear();
		foreach (string id in configManager.GetComponent<ConfigManager>().GetFat()) {
			GameObject clone = AddGamePrefab(romInstalledContent, "InstalledPrefab", id);

			if (clone != null) {
				installedButtons.Add(clone);
				romIDS.Add(id);
			}
		}
		
		foreach (string id in addIDS) {
			GameObject clone = AddGamePrefab(romInstalledContent, "AddedPrefab", id);
			
			if (clone != null) {
				installedButtons.Add(clone);
				clone.GetComponentsInChildren<TMP_Text>()[0].color = Color.green;
			}
		}
		
		//if Installed games is empty
		if (installedButtons.Count == 0)
			emptyText.GetComponent<CanvasGroup>().alpha = 1f;
		else
			emptyText.GetComponent<CanvasGroup>().alpha = 0f;

		Canvas.ForceUpdateCanvases();
		// Added games are the actionable ones: scroll to them when present, otherwise to the top.
		installedList.GetComponent<ScrollRect>().verticalNormalizedPosition = (addIDS.Count > 0) ? 0.0f : 1.0f;
		installedText.GetComponent<TMP_Text>().text = "(" + romIDS.Count + ")";
		romCount = romIDS.Count;
		ToggleGames(installedButtons, true);
		ToggleViewActions();
	}
	
	/// <summary>
	/// Lists the valid sets, then the invalid ones in red, sorts them by title and matches the
	/// sibling order to the sorted list.
	/// </summary>
	private void UpdateAvailableGames() {
		GameObject availableContent = availableList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
		
		foreach (var obj in availableButtons) {
			Destroy(obj);
		}
		availableButtons.Clear();
		foreach (string key in validSets.Keys) {
			GameObject clone = AddGamePrefab(availableContent, "AvailablePrefab", key);
			
			if (clone != null) {
				availableButtons.Add(clone);
			}
		}
		foreach (string key in invalidSets.Keys) {
			GameObject clone = AddGamePrefab(availableContent, "UnavailablePrefab", key);
			
			if (clone != null) {
				availableButtons.Add(clone);
				clone.GetComponentsInChildren<TMP_Text>()[0].color = configManager.GetComponent<ConfigManager>().redColor;
			}
		}
		
		availableButtons.Sort(new SortByAlpha());
		
		for (int i = 0; i < availableButtons.Count; i++) {
			availableButtons[i].transform.SetSiblingIndex(i);
		}
		availableList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1.0f;
		ToggleGames(availableButtons, true);
		ToggleViewActions();
	}
	
	/// <summary>
	/// Compares ids as text, so "10" sorts before "9".
	/// </summary>
	private class SortByRomID : IComparer<GameObject> {
		public int Compare(GameObject a, GameObject b) {
			string aid = a.GetComponentsInChildren<TMP_Text>()[1].text;
			string bid = b.GetComponentsInChildren<TMP_Text>()[1].text;

			return aid.CompareTo(bid);
		}
	}

	/// <summary>
	/// Compares the first text on each row: the title or the zip name.
	/// </summary>
	private class SortByAlpha : IComparer<GameObject> {
		public int Compare(GameObject a, GameObject b) {
			string aText = a.GetComponentsInChildren<TMP_Text>()[0].text;
			string bText = b.GetComponentsInChildren<TMP_Text>()[0].text;

			return aText.CompareTo(bText);
		}
	}

	private void UpdateGameList() {
		GameObject gameContent = gameList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
		
		foreach (var obj in mameInfoItems) {
			Destroy(obj);
		}
		mameInfoItems.Clear();

        // Only active games with a non-empty description are listed, each showing its zip name and
        // description.
        foreach (XmlNode game in manifest.manifest.SelectNodes("//manifest/game[@active=1]")) {
            if (game != null) {
            	XmlNode description = game.SelectSingleNode("description");
				if (description != null && !description.InnerText.Equals(string.Empty)) {
					var clone = Instantiate(GameObject.Find("MamePrefab"));
					clone.transform.SetParent(gameContent.transform, false);
					clone.GetComponentsInChildren<TMP_Text>()[0].text = game.Attributes["zip"].Value;
					clone.GetComponentsInChildren<TMP_Text>()[1].text = description.InnerText;
					mameInfoItems.Add(clone);
				}
            }
        }
		
		mameInfoItems.Sort(new SortByAlpha());
		
		for (int i = 0; i < mameInfoItems.Count; i++) {
			mameInfoItems[i].transform.SetSiblingIndex(i);
		}
	}

	private void UpdateRemixList() {
		GameObject remixContent = remixList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

		foreach (var obj in remixItems) {
			Destroy(obj);
		}
		remixItems.Clear();

		// Each active remix shows its zip name and its text. The zip name is what DownloadRemix
		// requests.
		foreach (XmlNode remix in manifest.manifest.SelectNodes("//manifest/remixes/remix[@active=1]")) {
			if (remix != null) {
				var clone = Instantiate(GameObject.Find("RemixPrefab"));
				clone.transform.SetParent(remixContent.transform, false);
				clone.GetComponentsInChildren<TMP_Text>()[0].text = remix.Attributes["zip"].Value;
				clone.GetComponentsInChildren<TMP_Text>()[1].text = remix.InnerText;
				remixItems.Add(clone);
			}
		}

		remixItems.Sort(new SortByAlpha());
		
		for (int i = 0; i < remixItems.Count; i++) {
			remixItems[i].transform.SetSiblingIndex(i);
		}
	}
	
	/// <summary>
	/// Each file is downloaded to a .part file and moved into place only after it validates. The
	/// counter advances even on failure, so the bar reaches 100% and the dialog always closes.
	/// </summary>
	IEnumerator DownloadFiles(string url, List<string> filenames) {
        foreach (string filename in filenames) {
			string path = Path.Combine(Application.persistentDataPath, filename);
			string part = path + ".part";
			// No redirects: only status 200 with a valid filler file counts, so an error page never becomes a bin.
			UnityWebRequest uwr = new UnityWebRequest(url.TrimEnd('/') + "/" + filename, UnityWebRequest.kHttpVerbGET);
			uwr.redirectLimit = 0;
			uwr.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
            yield return uwr.SendWebRequest();

			// The result and status are read before Dispose releases the request.
			bool ok = uwr.result == UnityWebRequest.Result.Success && uwr.responseCode == 200;
			string fail = uwr.responseCode.ToString() + " " + uwr.error;
			uwr.Dispose();
			try {
				if (ok && RomDecode.IsFillerValid(part, Path.GetFileNameWithoutExtension(filename)))
				{
					if (File.Exists(path)) File.Delete(path);
					File.Move(part, path);
				}
				else {
					Debug.LogError("Download failed: " + filename + " (" + fail + ")");
					if (File.Exists(part)) File.Delete(part);
				}
			}
			catch(Exception e){Debug.LogError("Download failed: " + filename + " " + e.Message);}

			downloaded++;
			UpdateProgressBar((float)downloaded / (float)filenames.Count, string.Empty);
        }
		
		EnableElements();
		CloseDialog(progressPanel);
    }

	/// <summary>
	/// Returns the first "|" alternative present in the file table, or null when there is none.
	/// </summary>
	private string MatchFilename(string filename, Hashtable fileset) {
		Debug.Log("FILE=" + filename);
		foreach (string file in filename.Split('|')) {
			if (fileset.Contains(file))
				return file;
		}
		return null;
	}
}
