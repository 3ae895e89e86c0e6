/*
 * Loads an online game manifest once at construction, then decodes raw high-score pages read from
 * ROM images into a table of the best score per game, and finally writes that table out as a
 * <games> XML document. The constructor sizes highScores from the last manifest game id, so
 * ParseRecord, ResetScores and GetScoresXml all index within that range. For each page,
 * ParseRecord reads the game's <scores> element. Its comma list holds values that are not counted,
 * and its parse attribute describes a generic BCD layout, while certain ROM ids use fixed decoders
 * instead. Call ParseRecord for every page before GetScoresXml; problems are reported once per ROM
 * through WarnPage.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using SimpleFileBrowser;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Dynamic;
using TMPro;
using IngameDebugConsole;

public class HSSTable
{
    /// <summary>
    /// Number of games detected for manifest count
    /// </summary>
    public int gameCount;
    /// <summary>
    /// Our manifest is an XML document which has custom tag & attribs that we use to detect supported games
    /// </summary>
    public XmlDocument manifest;
    /// <summary>
    /// Web request resulted in loadable XML document for manifest
    /// </summary>
    public bool isManifestValid;
    /// <summary>
    /// Output document, created when the manifest loaded, and rebuilt by each GetScoresXml call.
    /// </summary>
    XmlDocument xmlScores;
    // Suggests a problem (page fails to parse, parse field lists
    // too many entries) once: one warning per ROM per session.
    HashSet<int> badPages = new HashSet<int>();
    
    /// <summary>
    /// One past the highest plain manifest id and the length of highScores; it stays 0 when the
    /// manifest did not load, which makes ParseRecord reject every page.
    /// </summary>
    int maxRomID = 0;
    /// <summary>
    /// Best decoded score per ROM id, indexed directly by id; values only ever rise until
    /// ResetScores.
    /// </summary>
    int[] highScores = new int[0];

    /// <summary>
    /// Fixed sample loaded by the test paths in place of real scores.
    /// </summary>
    private string testXmlScores =
        "\n    <xml version = \"1.0\">" +
        "\n       <games>" +
        "\n       <game id = \"0\"  title=\"Nibbler (v9)\" upload=\"0\" initials=\"\">130450</game>" +
        "\n       <game id = \"1\"  title=\"Amidar\" upload=\"0\" initials=\"\">85640</game>\t" +
        "\n       <game id = \"3\"  title=\"Scramble\" upload=\"0\" initials=\"\">36120</game> " +
        "\n       <game id = \"4\"  title=\"Turtles\" upload=\"0\" initials=\"\">19540</game>" +
        "\n       <game id = \"6\"  title=\"Fantasy US\" upload=\"0\" initials=\"\">71230</game> " +
        "\n       <game id = \"7\"  title=\"Hangly-Man\" upload=\"0\" initials=\"\">128420</game>" +
        "\n       <game id = \"14\" title=\"Eyes\" upload=\"0\" initials=\"\">535760</game>" +
        "\n       <game id = \"15\" title=\"MR TNT\" upload=\"0\" initials=\"\">1980540</game>" +
        "\n       <game id = \"19\" title=\"Pac-Man\" upload=\"0\" initials=\"\">234000</game>" +
        "\n       <game id = \"20\" title=\"Pac-Man Plus\" upload=\"0\" initials=\"\">92320</game>" +
        "\n       </games>" +
        "\n    </xml>";

    /// <summary>
    /// Initializes a new instance of the <see cref="T:HSSTable"/> class.
    /// </summary>
    public HSSTable() 
    {
        manifest = new XmlDocument();
        // A null resolver keeps the downloaded document from fetching DTDs or external entities
        // while it loads.
        manifest.XmlResolver = null;
        try
        {
			// Load is tried only when some network is reachable; otherwise isManifestValid stays
			// false and the arrays stay empty.
			if (Application.internetReachability != NetworkReachability.NotReachable)
            {
                manifest.Load(BKResources.manifestURL);
                // Set only after Load returns, so a thrown load error leaves it false.
                isManifestValid = true;
            }
		}
        catch (Exception e) {
            Debug.Log("Error loading manifest xml: " + e.ToString());
        }

        if (isManifestValid == true) 
        {
            string lastRomID = manifest.DocumentElement.SelectSingleNode("//manifest/game[last()]").Attributes["id"].Value;

            // Test for alt ROMS
            if (lastRomID.Contains("-"))
            {
                // For an alt-ROM id such as "120-2" the part before the dash is used, giving 121,
                // one past it, as a plain "120" below does.
                maxRomID = int.Parse(lastRomID.Split('-')[0]) + 1;
            }
            else
            {
                maxRomID = int.Parse(lastRomID) + 1;
            }

            highScores = new int[maxRomID];

            // Counts only games whose app attribute is 1, so it can differ from maxRomID.
            gameCount = manifest.SelectNodes("//manifest/game[@app='1']").Count;

            Debug.Log("Game count: " + gameCount.ToString());
            Debug.Log("Last ID: " + maxRomID.ToString());

            xmlScores = new XmlDocument();
            xmlScores.LoadXml("<games></games>");
        }
    }

    /// <summary>
    /// Gets the scores XML.
    /// </summary>
    /// <returns>The scores XML.</returns>
    public XmlDocument GetScoresXml(bool test)
    {
        // The test branch loads the sample scores into a new document, so it works whether or not
        // the manifest loaded.
        if (test) 
        {
            xmlScores = new XmlDocument();
            xmlScores.LoadXml(testXmlScores);
        }
        else 
        {
            // Create a new XML document
            xmlScores = new XmlDocument();
            // A fresh document on each call means scores from earlier calls never pile up as
            // duplicate nodes.
            xmlScores.LoadXml("<games></games>");

            // Loop through highscores
            for (int i = 0; i < maxRomID; i++)
            {
                // Is there any values?
                if (highScores[i] > 0)
                {
					int id = i;

                    // Create a new game node in the xml
                    XmlElement xEle = xmlScores.CreateElement("game");

                    // Setup the StarGunner Hack
                    if (i == 8) 
                    {
                        // Slots 8 and 9 are written under each other's id, and the title is also
                        // looked up by the swapped id; the score still comes from slot i.
                        id = 9;
                    }

					// Setup the StarGunner Hack
					if (i == 9)
					{
						id = 8;
					}

					// Set attributes to the game node
					xEle.SetAttribute("id", id.ToString()); 
                    xEle.SetAttribute("title", GetGameByID(id).Attributes["title"].Value);
                    XmlAttribute attrForUpload = xmlScores.CreateAttribute("upload");
                    attrForUpload.Value = "0";
                    xEle.Attributes.Append(attrForUpload);
                    XmlAttribute attrForInitials = xmlScores.CreateAttribute("initials");
                    attrForInitials.Value = string.Empty;
                    xEle.Attributes.Append(attrForInitials);
                    // The score text is the stored best, while upload and initials always start as
                    // "0" and empty.
                    xEle.InnerText = highScores[i].ToString();

                    // Append as you go
                    xmlScores.SelectSingleNode("//games").AppendChild(xEle);
                }
            }
        }

        return xmlScores;
    }

    /// <summary>
    /// Gets the test scores xml. This is for dev mode mainly.
    /// </summary>
    /// <returns>The test scores xml.</returns>
    public XmlDocument GetTestScoresXml()
    {
        xmlScores.LoadXml(testXmlScores);
        return xmlScores;
    }

    /// <summary>
    /// Gets the game by identifier.
    /// </summary>
    /// <returns>The game by identifier.</returns>
    /// <param name="id">Identifier.</param>
    public XmlNode GetGameByID(string id) 
    {
        // The id is placed between double quotes in the XPath, so a string id like "120-2" matches
        // that alt-ROM entry exactly.
        return manifest.DocumentElement?.SelectSingleNode("//manifest/game[@id=\"" + id + "\"]");
    }

    /// <summary>
    /// Gets the game by identifier.
    /// </summary>
    /// <returns>The game by identifier.</returns>
    /// <param name="id">Identifier.</param>
    public XmlNode GetGameByID(int id)
    {
        return manifest.DocumentElement?.SelectSingleNode("//manifest/game[@id=\"" + id.ToString() + "\"]");
    }

    /// <summary>
    /// Gets the active games by directory name.
    /// </summary>
    /// <returns>The active games in that directory.</returns>
    /// <param name="name">Directory name.</param>
    public XmlNodeList GetGamesByDirName(string name)
    {
        // Returns only games whose dir matches and whose active attribute equals 1; when none
        // match, the list is empty rather than null.
        return manifest.DocumentElement.SelectNodes("//manifest/game[@dir=\"" + name + "\"][@active=1]");
    }

    /// <summary>
    /// Resets the scores.
    /// </summary>
    public void ResetScores()
    {
        // Zeroes every slot but leaves badPages alone, so warnings already shown stay suppressed.
        for (int i = 0; i < maxRomID; i++)
        {
            highScores[i] = 0;
        }
    }
        
    /// <summary>
    /// Parse BCD Record from ROM page
    /// </summary>
    /// <param name="page">Page.</param>
    public void ParseRecord(byte[] page) {
        // Byte 0 of the page, minus one, goes through BKResources.IndexToId to give the ROM id;
        // the score bytes start at index 1.
        int romID = BKResources.IndexToId(page[0]-1);
        // Logs the whole page as dash-separated hex in brackets, e.g. bytes 01 23 45 give
        // "[01-23-45]".
        Debug.Log("[" + BitConverter.ToString(page) + "]");

        int offset = 1;

        // Out-of-range ids, including every id while maxRomID is 0, return here before the
        // manifest is touched.
        if (romID < 0 || romID >= maxRomID) {
            // Game not under TorviRen
            return;
        }
        XmlNode game = GetGameByID(romID);
        if (game == null) {
            // Game was not found by the ID
            return;
        }
        XmlNode scoreRecord = game.SelectSingleNode("scores");
        if (scoreRecord == null) {
            // Page isn't valid
            // No <scores> element was parsed from manifest, skip scrape
            WarnPage(romID, game, "no <scores> element in the manifest, page skipped");
            return;
        }
        // Each value in the comma list stands for one entry, so the length of the list sets how
        // many entries are read from the page.
        string[] scores = scoreRecord.InnerText.Split(',');
        int topScoresCount = scores.Length;
        int badscore = 0;
        // These ROMs start at a fixed offset; a parse attribute with eight values below replaces
        // it.
        if (romID == 61) offset = 5;
        if (romID == 63) offset = 9;
        if (romID == 118) offset = 3;

        // Slots 0-3 are byte positions of the digit pairs within an entry, 4 is the digit-pair
        // count, 5 the multiplier, 6 the stride to the next entry and 7 the start offset; missing
        // values stay 0.
        int[] parse = new int[8];
        if (scoreRecord.Attributes["parse"] != null && scoreRecord.Attributes["parse"].Value != String.Empty) {
            string[] parsePattern = scoreRecord.Attributes["parse"].Value.Split(',');
            try {
                // A non-number, or more than eight values, throws; the page is then warned about
                // once and skipped.
                for (int i= 0; i < parsePattern.Length; i++)
                    parse[i] = int.Parse(parsePattern[i]);
                if (parsePattern.Length == 8)
                    offset = parse[7];
                    
            } catch (Exception e) {
                WarnPage(romID, game, "parse attribute " + e.Message + ", page skipped");
                return;
            }
        }

        try {
            // Each branch decodes one entry at offset and then advances offset by that layout's
            // stride.
            for (int n = 0; n < topScoresCount; n++) {
                int score;
                if (romID == 29) {
                    // Five digits, one per byte from offset+1, with the lowest weighted 10; the
                    // first entry is 20 bytes long and later ones are 6.
                    score = page[offset+1] * 10 + page[offset+2] * 100 + page[offset+3] * 1000 + page[offset+4] * 10000 + page[offset+5] * 100000;
                    if (n == 0) {
                        offset = offset + 20;
                    } else {
                        offset = offset + 6;
                    }
                } else if (romID == 46) {
                    // Two bytes are combined with weights 10 and 2560, so bytes 0x10 and 0x02 give
                    // 160 + 5120 = 5280.
                    score = page[offset] * 10 + page[offset+1] * 2560;
                    offset = offset + 6;
                } else if (romID == 41) {
                    // Five digit bytes, highest first, with an implied trailing zero; entries are
                    // 34 bytes apart.
                    score = page[offset] * 100000 + page[offset+1] * 10000 + page[offset+2] * 1000 + page[offset+3] * 100 + page[offset+4] * 10;
                    offset = offset + 34;
                } else if (romID == 49 ||
                    romID == 52)  {
                    // Digits are stored lowest first from offset+1, and a 0x24 in the top position
                    // counts as 0.
                    score = (page[offset+5] == 0x24 ? 0 : page[offset+5] * 100000)+ page[offset+4] * 10000 + page[offset+3] * 1000 + page[offset+2] * 100 + page[offset+1] * 10;
                    offset = offset + 6;
                } else if (romID == 60) {
                    // Six digit bytes, highest first, weighted from 1,000,000 down to 10.
                    score = page[offset] * 1000000 + page[offset+1] * 100000 + page[offset+2] * 10000 + page[offset+3] * 1000 + page[offset+4] * 100 + page[offset+5] * 10;
                    offset = offset + 16;
                } else if (romID == 61 || romID == 63) {
                    // Eight ASCII digits with spaces read as 0, so "  123450" gives 123450.
                    int score1 = (page[offset] == 0x20 ? 0 : page[offset] - '0');
                    int score2 = (page[offset+1] == 0x20 ? 0 : page[offset+1] - '0');
                    int score3 = (page[offset+2] == 0x20 ? 0 : page[offset+2] - '0');
                    int score4 = (page[offset+3] == 0x20 ? 0 : page[offset+3] - '0');
                    int score5 = (page[offset+4] == 0x20 ? 0 : page[offset+4] - '0');
                    int score6 = (page[offset+5] == 0x20 ? 0 : page[offset+5] - '0');
                    int score7 = (page[offset+6] == 0x20 ? 0 : page[offset+6] - '0');
                    int score8 = (page[offset+7] == 0x20 ? 0 : page[offset+7] - '0');
                    score = score1 * 10000000 + score2 * 1000000 + score3 * 100000 + score4 * 10000 + score5 * 1000 + score6 * 100 + score7 * 10 + score8;
                    offset = offset + 32;
                }
                else if (romID == 118) {
                    // Six ASCII digits with an implied trailing zero, so '0' '1' '2' '3' '4' '5'
                    // gives 123450.
                    int score1 = (page[offset] == 0x20 ? 0 : page[offset] - '0');
                    int score2 = (page[offset+1] == 0x20 ? 0 : page[offset+1] - '0');
                    int score3 = (page[offset+2] == 0x20 ? 0 : page[offset+2] - '0');
                    int score4 = (page[offset+3] == 0x20 ? 0 : page[offset+3] - '0');
                    int score5 = (page[offset+4] == 0x20 ? 0 : page[offset+4] - '0');
                    int score6 = (page[offset+5] == 0x20 ? 0 : page[offset+5] - '0');
                    score = score1 * 1000000 + score2 * 100000 + score3 * 10000 + score4 * 1000 + score5 * 100 + score6 * 10;
                    offset = offset + 16;
                }
                else if (romID == 181) { //valdiyes
                    // Eight digit bytes, highest first, with units last.
                    score = page[offset] * 10000000 + page[offset+1] * 1000000 + page[offset+2] * 100000 + page[offset+3] * 10000 + page[offset+4] * 1000 + page[offset+5] * 100 + page[offset+6] * 10  + page[offset+7];
                    offset = offset + 16;
                } else if (romID == 125) { //metlhunt
                    // Seven digit bytes from offset+1, with an implied trailing zero.
                    score = page[offset+1] * 10000000 + page[offset+2] * 1000000 + page[offset+3] * 100000 + page[offset+4] * 10000 + page[offset+5] * 1000 + page[offset+6] * 100 + page[offset+7] * 10;
                    offset = offset + 16;
                } else if (romID == 102) { //hyprgunj
                    // Six digit bytes, highest first, with units last.
                    score = page[offset] * 100000 + page[offset+1] * 10000 + page[offset+2] * 1000 + page[offset+3] * 100 + page[offset+4] * 10 + page[offset+5];
                    offset = offset + 6;
                } else {
                    // Generic layout: three or four BCD bytes are picked by the parse positions,
                    // and a 0 in slot 3 means no fourth byte, so that digit pair is 0.
                    int b1 = page[offset+parse[0]];
                    int b2 = page[offset+parse[1]];
                    int b3 = page[offset+parse[2]];
                    int b4 = (parse[3] == 0) ? 0 : page[offset+parse[3]];
                    // A -1 from ParseBCD marks a non-BCD entry, which is counted and treated as 0.
                    score = ParseBCD(b1, b2, b3, b4, parse[4], parse[5]);
                    if (score < 0) {
                        badscore += 1;
                        score = 0;
                    }
                    offset = offset + parse[6];
                }

                // A decoded score equal to any value in the manifest's scores list is not counted;
                // a list value that is not a number is logged and skipped.
                bool hasMatch = false;
                for (int x = 0; x < topScoresCount; x++) {
                    try {
                        if (score == int.Parse(scores[x])) {
                            hasMatch = true;
                        }
                    } catch (Exception e) {
                        Debug.Log(e.ToString());
                    }
                }

                if (hasMatch == false) {
                    // Keeps the highest score for this ROM across all pages and calls.
                    if (score > highScores[romID]) {
                        highScores[romID] = score;
                    }
                }
            }
        } catch (Exception e) {
            // Any failure, such as reading past the end of the page, abandons the rest of the
            // page; entries already kept in highScores stay.
            WarnPage(romID, game, "page does not fit parse=\"" + scoreRecord.Attributes["parse"]?.Value + "\" (" + e.GetType().Name + "), skipped");
            return;
        }
        // A nibble came out above 9 (<see cref="ParseBCD"/> sentinel).
        // The entry is still recorded as 0, so note that it happened.
        if (badscore > 0) {
            WarnPage(romID, game,
                badscore + " of " + topScoresCount + " entries not BCD, skipped");
        }
    // Logs the best score now stored, which may come from an earlier page.
    string title = game.Attributes["title"].Value;
        Debug.Log(title + " [" + romID.ToString() +  "] = " + highScores[romID]);
    }

    // Once per ROM per session, so an unsupported revision doesn't
    // spam the log every screen load.
    void WarnPage(int romID, XmlNode game, string why)
    {
        // HashSet.Add returns false for an id already warned, which ends the call.
        if (!badPages.Add(romID)) return;
        string title = game.Attributes["title"].Value;
        Debug.LogWarning(
            "HSS " + romID + " " + title + ": " + why);
    }

    /// <summary>
    /// Parses the Binary Coded Decimal values
    /// </summary>
    /// <returns>The BCD value, or -1 if a byte is not BCD.</returns>
    /// <param name="b1">Byte 1.</param>
    /// <param name="b2">Byte 2.</param>
    /// <param name="b3">Byte 3.</param>
    /// <param name="b4">Byte 4.</param>
    /// <param name="length">length.</param>
    /// <param name="multiplier">Multiplier.</param>
    private int ParseBCD(int b1, int b2, int b3, int b4, int length, int multiplier) {
        // With length 3, multiplier 10 and bytes 0x01, 0x23, 0x45, the pairs 1, 23 and 45 give 100000 +
        // 23000 + 450 = 123450.
        int digit1 = BCD(b1);
        int digit2 = BCD(b2);
        int digit3 = BCD(b3);
        int digit4 = BCD(b4);
        // The fourth byte is checked even when unused, so with length 3 or less a non-BCD fourth
        // byte still rejects the entry.
        if (digit1 < 0 || digit2 < 0 || digit3 < 0 || digit4 < 0) {
            return -1;
        }
        if (length == 4) {
            return digit1 * multiplier * 1000000 + digit2 * multiplier * 10000 + digit3 * multiplier  * 100+ digit4 * multiplier;
        } else if (length == 3) {
            return digit1 * multiplier * 10000 + digit2 * multiplier * 100 + digit3 * multiplier;
        } else {
            // Any length other than 3 or 4 uses only the first two pairs.
            return digit1 * multiplier * 100 + digit2 * multiplier;
        }
    }

    // One byte as two BCD digits, or -1 for any nibble above 9.
    private static int BCD(int b)
    {
        // 0x47 gives 47, while 0x4A gives -1 because its low nibble is 10.
        if ((b >> 4) > 9 || (b & 0x0F) > 9) return -1;
        return ((b >> 4) * 10) + (b & 0x0F);
    }
}
