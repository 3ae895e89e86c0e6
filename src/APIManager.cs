/*
 * Holds the high-score table that the other managers share and the scores document last built
 * from it. The table, which loads the manifest, is created in Awake, so it exists before any Start
 * or Update reads it.
 */
using System.Xml;
using UnityEngine;

public class APIManager : MonoBehaviour {

    public HSSTable hssTable;
    public XmlDocument XmlScores;

    void Awake() {
        hssTable = new HSSTable();
    }

}
