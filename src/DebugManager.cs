/*
 * The debug panel. Its buttons only raise flags that BiosManager.Update polls: ReadDebug sets
 * doDebug, and BiosManager then reads "gd" and "gr" and hands the replies back to UpdateDebug (the
 * page in hex) and UpdatePC. StartTrace sets doTrace with traceStartPC taken from the typed hex
 * PC, or -1 when none is typed, which reads the trace buffer as it is. BiosManager reports the
 * trace's progress through UpdateTraceStatus.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using TMPro;

public class DebugManager : MonoBehaviour {

    public TMP_Text debugText, pcText, traceStatusText;
    public TMP_InputField traceInput;

    public bool doDebug, doTrace;
    public int traceStartPC = -1;

    // Called by UI
    public void ReadDebug() {
        doDebug = true;
    }

    // Called by UI
    public void StartTrace() {
        int pc;
        traceStartPC = int.TryParse(traceInput.text.Trim().TrimStart('$'), NumberStyles.HexNumber, null, out pc) ? pc : -1;
        doTrace = true;
    }

    /// <summary>
    /// The gd reply: two leading bytes, a page of 255 bytes, then LF CR '&gt;'.
    /// </summary>
    public void UpdateDebug(byte[] data) {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < 255; i++) {
            if (i % 16 == 0) {
                sb.Append(i == 0 ? "" : "\n").Append(i.ToString("X2")).Append(':');
            }
            sb.Append(' ').Append(data[2 + i].ToString("X2"));
        }
        debugText.text = sb.ToString();
    }

    /// <summary>
    /// The gr reply: two leading bytes, the PC low byte then high byte, then LF CR '&gt;'.
    /// </summary>
    public void UpdatePC(byte[] data) {
        pcText.text = "PC $" + (data[2] | data[3] << 8).ToString("X4");
    }

    public void UpdateTraceStatus(string status) {
        traceStatusText.text = status;
    }

}
