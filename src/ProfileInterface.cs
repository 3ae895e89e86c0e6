/*
 * Shows the connected board's id (ConfigManager's cex) in the profile text, or the note that no
 * board id is known.
 */
using UnityEngine;
using TMPro;

public class ProfileInterface : MonoBehaviour {

    public GameObject configManager;
    public GameObject idText;

    public void OnEnable() {
        string cex = configManager.GetComponent<ConfigManager>().cex;
        idText.GetComponent<TMP_Text>().text = string.IsNullOrEmpty(cex) ? BKResources.HSSBitKitID : cex;
    }

}
