/*
 * Lists the games and scores of APIManager's scores document: one row per game, cloned from the
 * row prefab under the list container, with the title in the row's first text and the score in
 * its second. The rows are rebuilt on each RefreshScores and whenever the view is shown.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using TMPro;

public class ScoresInterface : MonoBehaviour {

    public GameObject apiManager;
    public GameObject scoresList;
    public GameObject scorePrefab;

    private List<GameObject> rows = new List<GameObject>();

    void OnEnable() {
        RefreshScores();
    }

    public void RefreshScores() {
        foreach (GameObject row in rows)
            Destroy(row);
        rows.Clear();

        // No scores document yet (no board read, no test scores): the list stays empty.
        XmlDocument scores = apiManager.GetComponent<APIManager>().XmlScores;
        if (scores == null)
            return;

        foreach (XmlNode game in scores.SelectNodes("//games/game")) {
            GameObject row = Instantiate(scorePrefab);
            row.transform.SetParent(scoresList.transform, false);
            row.SetActive(true);
            TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>();
            texts[0].text = game.Attributes["title"].Value;
            texts[1].text = game.InnerText.Trim();
            rows.Add(row);
        }
    }

}
