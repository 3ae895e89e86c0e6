/*
 * Keeps the app's link settings and what it knows of the board. The link method and the WiFi
 * stream speed live in PlayerPrefs; Start hands the method to BKManager.SetComMethod, so BKManager
 * and BiosManager have their helper before their first Update, and SetComMethod is the handler of
 * the settings control (its value is the ComMethod constant). The speed is a stream mode, 1 to 3
 * (128, 256 or 512 bytes a packet). The board's id (get-pref cex) is kept too; Paired is true once
 * a board has given one. The file table holds the board's FAT records as decimal id strings,
 * leaving out empty records (0xff, or 0xffff when wide).
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class ConfigManager : MonoBehaviour {

    public GameObject bkManager;
    /// <summary>
    /// The settings control; Start shows the kept method on it.
    /// </summary>
    public TMP_Dropdown methodDropdown;
    public Color redColor = Color.red;
    public string cex = string.Empty;

    public bool Paired {
        get { return cex.Length > 0; }
    }

    private int comMethod;
    private int comSpeed;
    private string[] fat;

    // Awake, because other scripts read cex in their OnEnable
    public void Awake() {
        comMethod = int.Parse(PlayerPrefs.GetString("ComMethod", BKResources.ComMethodSerial.ToString()));
        comSpeed = int.Parse(PlayerPrefs.GetString("ComSpeed", "2"));
        cex = PlayerPrefs.GetString("cex", string.Empty);
    }

    public void Start() {
        if (methodDropdown != null) {
            methodDropdown.SetValueWithoutNotify(comMethod);
        }
        bkManager.GetComponent<BKManager>().SetComMethod(comMethod);
    }

    // Called by UI
    public void SetComMethod(int method) {
        comMethod = method;
        PlayerPrefs.SetString("ComMethod", method.ToString());
        bkManager.GetComponent<BKManager>().SetComMethod(method);
        Debug.Log("Link method = " + method);
    }

    public int GetComMethod() {
        return comMethod;
    }

    public void SetComSpeed(int speed) {
        comSpeed = speed;
        PlayerPrefs.SetString("ComSpeed", speed.ToString());
        Debug.Log("WiFi stream speed = " + speed);
    }

    public int GetComSpeed() {
        return comSpeed;
    }

    public void SetCEX(string id) {
        cex = id;
        PlayerPrefs.SetString("cex", id);
    }

    /// <summary>
    /// A reply as BiosManager.TestFat builds it: two leading bytes, then 255 one-byte records.
    /// </summary>
    public void SetFat(byte[] data) {
        SetFat(data, false, BKResources.FatRecords);
    }

    /// <summary>
    /// Records start after the two leading bytes: one byte each, or 16-bit little-endian when
    /// wide (get-fat2).
    /// </summary>
    public void SetFat(byte[] data, bool wide, int records) {
        List<string> ids = new List<string>();
        for (int i = 0; i < records; i++) {
            int id = wide ? data[2 + 2 * i] | data[3 + 2 * i] << 8 : data[2 + i];
            if (id != (wide ? 0xffff : 0xff)) {
                ids.Add(id.ToString());
            }
        }
        fat = ids.ToArray();
    }

    /// <summary>
    /// Null until a file table has been set.
    /// </summary>
    public string[] GetFat() {
        return fat;
    }

}
