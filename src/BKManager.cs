/*
 * Drives the main menu and the whole connection lifecycle to the kit. SetComMethod stores the
 * chosen IComInterface, and Update polls it every frame, turning its scan and connection flags
 * into steps. Connect starts a scan or opens the WiFi dialog. OnScanComplete fills the pair dialog
 * with device buttons, PairDevice starts the connection, and OnConnected hands over to BiosManager
 * for the ACK request; OnConnectionFailed resets the UI. All dialogs share one rule: opening one
 * disables the listed elements and dims the menu, and closing one restores them. The ack,
 * isConnecting and isTestMode flags decide when a lost link counts as a failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

public class BKManager : MonoBehaviour {

    public GameObject bleInterface, serialInterface, tcpInterface, biosManager, apiManager, configManager;
    public GameObject scoresInterface, profileInterface, menu, help, uploader;
    public GameObject pairPanel, wifiPanel, connectButton, buttons;
    public GameObject hssButton, adminButton, debugButton, versionText;
    public GameObject electric, number2, downloadPanel, firmMsgPanel, betaKeyPanel;
    public Sprite connectImage, disconnectImage;
    public UnityEngine.UI.Text statusText;

    /// <summary>
    /// Buttons switched by DisableElements and EnableElements; every entry must carry a Button
    /// component, or those loops throw on the null result of GetComponent.
    /// </summary>
    public GameObject[] elements;
    private GameObject prefab, deviceContainer;
    private string deviceName = "";
    private List<GameObject> deviceButtons = new List<GameObject>();
    /// <summary>
    /// Set by StartOutput once the link is up; while true, Update treats a dropped link as a
    /// disconnect, and OnConnectionFailed plays the disconnect sound instead of showing an error.
    /// </summary>
    private bool ack;
    private int deviceCount;
    private bool isScanning;
    private bool isConnecting;
    private bool isTestMode;
    private bool isDownloadDialog;
    private string errorMsg;
    /// <summary>
    /// Seconds spent in isConnecting, summed from Time.deltaTime and cleared by OnConnectionFailed.
    /// </summary>
    private float timeout;
    /// <summary>
    /// A resize is applied only after the window size has differed from lastWidth and lastHeight
    /// for more than one second of frames, tracked in resizeTime.
    /// </summary>
    private int lastWidth, lastHeight;
    private float resizeTime;
    /// <summary>
    /// Frames left for the number2 intro animation; it counts down from 60, about two seconds at
    /// the 30 fps target set in Start.
    /// </summary>
    private int animate2 = 60;
    /// <summary>
    /// The active transport chosen by SetComMethod; Update calls it every frame, so it has to be
    /// set before the first Update.
    /// </summary>
    private IComInterface helper;

    public void Start() {

        // The 30 fps cap also sets the pace of the frame-counted number2 animation.
        Application.targetFrameRate = 30;
        menu.SetActive(true);
        electric.SetActive(true);

        Debug.unityLogger.logEnabled = true;

        adminButton.SetActive(false);
        debugButton.SetActive(false);

        // These name lookups run only once, and GameObject.Find skips inactive objects, so the
        // prefab and container must be active in the scene at Start.
        prefab = GameObject.Find("DevicePrefab");
        deviceContainer = GameObject.Find("DeviceButtons");

        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;

        // Device buttons stay disabled until StartOutput marks the link as up.
        ToggleButtons(false);
        scoresInterface.GetComponent<ScoresInterface>().RefreshScores();
        profileInterface.GetComponent<ProfileInterface>().OnEnable();

        // Storing the starting size means the resize check in Update reacts only to later changes.
        lastWidth = Screen.width;
        lastHeight = Screen.height;

        Debug.Log("BKManager Started.");

    }

    // Called at runtime once per frame.
    public void Update() {

        // Example: the window is dragged to 1280 wide, so resizeTime grows each frame while the
        // size differs; after one second the height is forced to 1280 * 9 / 16 = 720, keeping the
        // window 16:9. Any frame at the stored size resets the timer.
        if ((Screen.width != lastWidth) || (Screen.height != lastHeight)) {
            resizeTime += Time.deltaTime;
            if (resizeTime > 1.0f) {
                lastWidth = Screen.width;
                lastHeight = Screen.height;
                int height = lastWidth * 9 / 16;
                Screen.SetResolution(lastWidth, height, false);
            }
        } else {
            resizeTime = 0.0f;
        }

        // DisableElements sets the menu alpha to exactly 0.1, so the strict > 0.1 test hides the
        // electric effect, and blocks the shortcut below, whenever a dialog is open.
        if (menu.activeSelf && menu.GetComponent<CanvasGroup>().alpha > 0.1f) {
            electric.SetActive(true);
        } else {
            electric.SetActive(false);
        }

        // open BETA KEY dialog with SHIFT + B
        if (menu.activeSelf && menu.GetComponent<CanvasGroup>().alpha > 0.1f) {
            if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) {
                if (Input.GetKeyDown(KeyCode.B)) {
                    betaKeyPanel.GetComponentInChildren<TMP_InputField>().text = string.Empty;
                    SetBetaKeyError(string.Empty);
                    OpenDialog(betaKeyPanel);
                }
            }
        }

        // DoAnimate2 runs on the first 60 frames only.
        if (animate2 != 0) {
            DoAnimate2();
            animate2--;
        }

        // isScanning latches the helper's active-scan flag. On the first frame where it is set and
        // the helper reports no scan, OnScanComplete runs once. For serial, StartScan sets the
        // flag itself, so completion can come on the very next frame.
        if (!isScanning) {
            isScanning = helper.IsActiveScan();
        } else if (isScanning && !helper.IsActiveScan()) {
            OnScanComplete();
        }

        // While connecting, each frame checks for success; otherwise deltaTime adds up until
        // ComConnectTimeout seconds (10) pass with no link.
        if (isConnecting && helper.IsDeviceConnected()) {
            OnConnected();
        } else if (isConnecting) {
            timeout += Time.deltaTime;
            if (timeout > BKResources.ComConnectTimeout) {
                OnConnectionFailed();
            }
        }

        // After the handshake, a lost link counts as a disconnect. Test mode is exempt because
        // StartTestMode sets ack with no device connected.
        if (ack && !isTestMode && !helper.IsDeviceConnected()) {
            OnConnectionFailed();
        }

        // hide everything except DownloadDialog
        if (!downloadPanel.GetComponent<Animator>().GetBool("isHidden") ||
            !firmMsgPanel.GetComponent<Animator>().GetBool("isHidden")) {
            // While either panel is shown, the elements are disabled every frame. They are
            // re-enabled only once, on the first frame both panels are hidden, tracked by
            // isDownloadDialog.
            DisableElements();
            isDownloadDialog = true;
        } else if (isDownloadDialog) {
            isDownloadDialog = false;
            EnableElements();
        }

    }

    public IComInterface GetComInstance() {
        return helper;
    }

    /// <summary>
    /// Method values are the ComMethod constants from BKResources. An unknown value leaves the
    /// previous helper in place, but BiosManager is still reconfigured.
    /// </summary>
    public void SetComMethod(int method) {

        switch (method) {
            case BKResources.ComMethodBluetoothLE:
                helper = bleInterface.GetComponent<BLEInterface>().GetInstance();
                break;
            case BKResources.ComMethodSerial:
                helper = serialInterface.GetComponent<SerialInterface>().GetInstance();
                break;
            case BKResources.ComMethodWiFi:
                helper = tcpInterface.GetComponent<TCPInterface>().GetInstance();
                break;
        }

        biosManager.GetComponent<BiosManager>().ConfigHelper();

    }

    public void SetComSpeed(int speed) {
        configManager.GetComponent<ConfigManager>().SetComSpeed(speed);
    }

    /// <summary>
    /// True only for a live link whose helper is the TCP transport.
    /// </summary>
    public bool IsWiFiConnected() {
        if (helper.IsDeviceConnected() && (helper is TCPInterface)) {
            return true;
        }
        return false;
    }

    // Called by UI
    public void Connect() {

        // Ignored while a scan or an ACK request is running, so repeated clicks cannot start
        // overlapping attempts.
        if (isScanning || biosManager.GetComponent<BiosManager>().isACKRequest) {
            return;
        }

        // In test mode this button exits test mode instead of connecting.
        if (isTestMode) {
            EndTestMode();
            return;
        }

        statusText.text = string.Empty;

        // With a live link, the button disconnects through BiosManager's coroutine. Otherwise a
        // new attempt starts with cleared state and the generic failure text as the default error.
        if (helper.IsDeviceConnected()) {
            StartCoroutine(biosManager.GetComponent<BiosManager>().ResetConnection());
        } else {

            ack = false;
            deviceName = string.Empty;
            errorMsg = BKResources.ComFailed;

            // The button stays disabled until StartOutput or OnConnectionFailed re-enables it.
            connectButton.GetComponent<Button>().interactable = false;

            if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi) {
                StartScan();
            } else {
                ShowWifiDialog();
            }

        }

    }

    // Called by UI
    public void PairDevice(GameObject btn) {

        // WiFi has no scan, so PairDevice always uses the fixed WiFi device name.
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi) {
            deviceName = BKResources.WiFiDeviceName;
        }

        // An empty name means the last scan found nothing, so this button rescans instead of
        // connecting.
        if (deviceName.Equals(string.Empty)) {

            btn.GetComponent<Button>().interactable = false;
            StartScan();

        } else {

            if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi) {
                CloseDialog(pairPanel);
            } else {
                CloseDialog(wifiPanel);
            }

            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnecting;
            connectButton.GetComponent<Button>().interactable = false;

            // From here, Update watches isConnecting and calls OnConnected or, after the timeout,
            // OnConnectionFailed.
            helper.ConnectDevice(deviceName);
            isConnecting = true;

            Debug.Log("Connecting: " + deviceName);

        }
    }

    public void SelectDevice(GameObject obj) {
        // The button label holds the device name that OnScanComplete wrote into it.
        deviceName = obj.GetComponentInChildren<TMP_Text>().text;
    }

    /// <summary>
    /// Turns the connect button into a red disconnect button, enables the device buttons, and sets
    /// ack so that Update watches for a dropped link.
    /// </summary>
    public void StartOutput() {

        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComDisconnect;
        connectButton.GetComponent<Button>().image.overrideSprite = disconnectImage;
        connectButton.GetComponent<Button>().image.color = Color.red;
        connectButton.GetComponent<Button>().interactable = true;

        ToggleButtons(true);

        ack = true;
        GameObject.Find("AudioConnected").GetComponentInChildren<AudioSource>().Play();

    }

    /// <summary>
    /// Shows the connected UI without a connection; Update's lost-link check is skipped while
    /// isTestMode is set.
    /// </summary>
    public void StartTestMode() {
        isTestMode = true;
        StartOutput();
    }

    /// <summary>
    /// StartOutput had set ack, so OnConnectionFailed here plays the disconnect sound instead of
    /// showing an error.
    /// </summary>
    public void EndTestMode() {
        isTestMode = false;
        biosManager.GetComponent<BiosManager>().EndTestMode();
        OnConnectionFailed();
    }

    // Opens dialog with ANIMATE GameObject
    public void OpenDialog(GameObject obj) {
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    // Called by Close button
    public void CloseDialog(GameObject obj) {
        // Closing the pair panel restores the connect button label, which StartScan may have
        // changed to the searching text.
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();

        if (obj.name.Equals("PairPanel")) {
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        }
    }

    public void SubmitBetaKey() {

        // Trim drops surrounding spaces. All three tests must pass, and because && short-circuits,
        // a null stored key or input that is not exactly four digits never reaches the hash.
        string input = betaKeyPanel.GetComponentInChildren<TMP_InputField>().text.Trim();
        string hashed = biosManager.GetComponent<BiosManager>().GetBetaKey();

        if ((hashed != null) && Regex.IsMatch(input, "^[0-9]{4}$") && HashBetaKey(input) == hashed) {
            CloseDialog(betaKeyPanel);
            biosManager.GetComponent<BiosManager>().SetBetaUpdate(true);
        } else {
            SetBetaKeyError("BETA KEY invalid.");
        }

    }

    public void CancelBetaKey() {
        CloseDialog(betaKeyPanel);
    }

    private void SetBetaKeyError(string msg) {
        // The error label is found by path: the panel's first child, then the BetaKeyErrorText
        // object under it.
        betaKeyPanel.transform.GetChild(0).Find("BetaKeyErrorText").GetComponentInChildren<TMP_Text>().text = msg;
    }

    // Returns the 4-digit BETA KEY for a given PIN: SHA256("BitKit2 beta " + pin), first 4 bytes big-endian mod 10000.
    private static string HashBetaKey(string pin) {
        using (SHA256 sha = SHA256.Create()) {
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("BitKit2 beta " + pin));
            uint value = ((uint) hash[0] << 24 | (uint) hash[1] << 16 | (uint) hash[2] << 8 | hash[3]) % 10000u;
            // D4 pads with zeros, so a value of 42 becomes 0042 and can match a four-character
            // stored key.
            return value.ToString("D4");
        }
    }

    public void ShowDownloadError() {
        OpenDialog(firmMsgPanel);
    }

    /// <summary>
    /// Builds score XML from the current table into APIManager, logs it, and switches from the menu
    /// to the uploader screen.
    /// </summary>
    public void testScores() {

        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;

        apiManager.GetComponent<APIManager>().XmlScores = hss.GetScoresXml(true);
        Debug.Log(apiManager.GetComponent<APIManager>().XmlScores.OuterXml);

        menu.SetActive(false);
        uploader.SetActive(true);

    }

    private void StartScan() {

        // The searching text is shown on the button only while the device is not yet paired.
        if (!configManager.GetComponent<ConfigManager>().Paired) {
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComSearch;
        }

        // Old device buttons are destroyed first, so a rescan never lists a device twice.
        foreach (GameObject obj in deviceButtons) {
            Destroy(obj);
        }
        deviceButtons.Clear();

        helper.ScanDevices();

        // Get list of serial ports available
        if (helper is SerialInterface) {
            // Setting the flag here makes Update treat the port listing as a scan that ends as
            // soon as the helper reports no active scan.
            isScanning = true;
        }

        Debug.Log("Started Scan...");

    }

    // Called when scan is finished (cool-off timeout)
    private void OnScanComplete() {

        isScanning = false;
        deviceCount = 0;

        List<string> list = helper.GetDeviceNames();
        Debug.Log("Found " + list.Count + " device(s)");

        foreach (string name in list) {

            Debug.Log("Found: " + name);

            // Add the device to a grid list of buttons
            GameObject button = Instantiate(prefab);
            deviceButtons.Add(button);

            button.transform.SetParent(deviceContainer.transform, false);
            button.GetComponentInChildren<TMP_Text>().text = name;

            // The first device found is preselected, so PairDevice can connect without an explicit
            // choice.
            if (deviceName.Equals(string.Empty)) {
                deviceName = name;
            }

            deviceCount++;

        }

        // With no devices, the search version of the dialog is shown and deviceName is cleared, so
        // its button rescans through PairDevice.
        if (deviceButtons.Count == 0) {
            ShowSearchDialog();
            deviceName = string.Empty;
        } else {
            ShowPairDialog();
        }

        // <Will be enabled when dialog is closed>
        DisableElements();

    }

    private void OnConnected() {

        try {

            Debug.Log("Connection Success");

            isConnecting = false;
            // isConnecting is cleared first, so Update does not call this again while the ACK
            // request runs.
            biosManager.GetComponent<BiosManager>().DoACKRequest();

        } catch (Exception e) {
            Debug.Log(e.Message);
        }

    }

    // Called when connection fails
    public void OnConnectionFailed() {

        Debug.Log("Connection Failed");

        isConnecting = false;
        timeout = 0.0f;

        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;
        connectButton.GetComponent<Button>().image.color = Color.green;
        connectButton.GetComponent<Button>().interactable = true;

        ToggleButtons(false);

        // Without a handshake, this is a failed attempt: a pending ACK request shows the retry
        // text, and otherwise errorMsg from Connect is shown. After a handshake, it is a plain
        // disconnect.
        if (ack == false) {
            if (biosManager.GetComponent<BiosManager>().isACKRequest) {
                statusText.text = BKResources.ComAckNak;
            } else {
                statusText.text = errorMsg;
            }
            GameObject.Find("AudioError").GetComponentInChildren<AudioSource>().Play();
        } else {
            GameObject.Find("AudioDisconnected").GetComponentInChildren<AudioSource>().Play();
        }

        // The flags are cleared last, so the next Connect starts fresh (the games page waits for a
        // new handshake before it asks the board) and Update's lost-link check stops.
        biosManager.GetComponent<BiosManager>().isACKRequest = false;
        biosManager.GetComponent<BiosManager>().isBiosReady = false;
        ack = false;

    }

    private void ToggleButtons(bool enabled) {
        // Only active Button components under buttons are changed, since GetComponentsInChildren
        // skips inactive ones by default.
        foreach (Button btn in buttons.GetComponentsInChildren<Button>()) {
            btn.interactable = enabled;
        }
    }

    private void DisableElements() {
        foreach (GameObject obj in elements) {
            obj.GetComponent<Button>().interactable = false;
        }
        // This 0.1 is the value that Update's > 0.1 tests read as a dialog being open.
        menu.GetComponent<CanvasGroup>().alpha = 0.1f;
    }

    private void EnableElements() {
        foreach (GameObject obj in elements) {
            obj.GetComponent<Button>().interactable = true;
        }
        menu.GetComponent<CanvasGroup>().alpha = 1f;
    }

    private void ShowPairDialog() {

        GameObject pairText = GameObject.Find("PairText");
        pairText.GetComponentsInChildren<TMP_Text>()[0].alpha = 1f;
        // Each 'N' in the text becomes the device count as a character; for counts 0 to 9 this is
        // the digit, e.g. 3 + 0x30 gives '3'.
        pairText.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.ComWinDiscovered.Replace('N', (char) (deviceCount + 0x30));
        pairText.GetComponentsInChildren<TMP_Text>()[1].alpha = 0f;

        GameObject pairConnect = GameObject.Find("ConnectButton");
        pairConnect.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        pairConnect.GetComponent<Button>().interactable = true;

        // The panel is shown through its Animator without calling DisableElements; OnScanComplete
        // disables the elements right after this.
        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    private void ShowSearchDialog() {

        GameObject pairText = GameObject.Find("PairText");
        // The labels swap so that the second PairText label, the one used when nothing was found,
        // is the visible one.
        pairText.GetComponentsInChildren<TMP_Text>()[0].alpha = 0f;
        pairText.GetComponentsInChildren<TMP_Text>()[1].alpha = 1f;

        GameObject pairConnect = GameObject.Find("ConnectButton");
        pairConnect.GetComponentInChildren<TMP_Text>().text = "SEARCH";
        pairConnect.GetComponent<Button>().interactable = true;

        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    private void ShowWifiDialog() {

        // WiFiConnect1 ends in a space, so the two halves join into one sentence.
        wifiPanel.GetComponentInChildren<TMP_Text>().text = BKResources.WiFiConnect1 + BKResources.WiFiConnect2;
        OpenDialog(wifiPanel);

    }

    private void DoAnimate2() {

        // Each frame shrinks number2 by 2.75 on x and y, clamped at 2.
        Vector3 currentSize = number2.transform.localScale;
        currentSize.x -= 2.75f;
        currentSize.y -= 2.75f;

        if (currentSize.x < 2f) {
            currentSize.x = 2f;
        }

        if (currentSize.y < 2f) {
            currentSize.y = 2f;
        }

        number2.transform.localScale = currentSize;

        // Alpha grows about sixfold per frame: from 0 it goes 0.00025, 0.00175, 0.01075, 0.06475,
        // 0.38875, then 2.33, after which the a < 1 test stops it. The small constant lets it
        // start from exactly 0.
        float a = number2.GetComponent<CanvasGroup>().alpha;
        if (a < 1f) {
            a += 5f * (a + .00005f);
        }
        number2.GetComponent<CanvasGroup>().alpha = a;

    }

}
