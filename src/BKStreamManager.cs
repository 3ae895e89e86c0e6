/*
 * Moves data in XMODEM packets over the IComInterface given to SetHelper, in both directions,
 * sharing the static Xmodem state. For sending, SetFilePath opens the source file, and each
 * response byte from the kit is passed to SendData. SendData reads and sends the next packet,
 * resends on NAK, and sends EOT once packet_number reaches blocks. For receiving, StartReceive
 * clears the done flag and ReceiveData collects bytes until a full frame or EOT arrives.
 * ReceiveFrame then stores each data page in the static sector buffer, which GetPage reads back.
 */
using UnityEngine;
using System;
using System.IO;

public class BKStreamManager : MonoBehaviour {

    /// <summary>
    /// Static, so received pages outlive this component; it grows in 64 KB steps when a page would
    /// run past the end.
    /// </summary>
    public static byte[] sector = new byte[65536];
    public int packetSize = -1;
    public bool isReceiveRequest, isSendRequest, isSendError;
    public int receivedBytes;
    /// <summary>
    /// EOT is sent once packet_number, counted in 128-byte units, reaches this value; the last
    /// packet may run past it, padded with zeros.
    /// </summary>
    public int blocks;

    /// <summary>
    /// Shared by both directions: it holds outgoing packet data when sending and incoming frame
    /// bytes when receiving, and ReceiveData may enlarge it.
    /// </summary>
    private byte[] buffer = new byte[532];
    public byte mode = 1; // packet size mode: 1 = 128, 2 = 256, 3 = 512 bytes

    public bool receiveComplete { get; private set; }

    public IComInterface helper;
    private FileStream fs;

    /// <summary>
    /// pageIdx counts pages stored in the current receive, rxCnt counts bytes buffered toward the
    /// next frame, and eotSent marks a serial EOT still waiting for its reply.
    /// </summary>
    private int pageIdx;
    private int rxCnt;
    private bool eotSent;

    // special case for EOT & NAK (need to send twice)

    public void StartReceive() {
        // Must be called before each receive, because ReceiveData ignores all input once a
        // transfer is complete.
        receiveComplete = false;
    }

    public void Start() { }

    public void Update() { }

    public void SetHelper(IComInterface com) {
        helper = com;
    }

    public void SetFilePath(string path) {

        fs?.Dispose();
        fs = null;
        eotSent = false;
        // A failed open is only logged and fs stays null: the read loop in SendData is then
        // skipped, and ACKs return early.
        try {
            fs = File.OpenRead(path);
        } catch(Exception e) {
            Debug.Log(e.ToString());
        }

    }

    /// <summary>
    /// Called with each reply from the kit while sending; only response[0] decides the next step.
    /// </summary>
    public void SendData(byte[] response) {

        // After a serial EOT only its reply matters: ACK (6) ends the transfer by setting state 2,
        // NAK (21) sends EOT again, and any other byte is ignored.
        if (eotSent) {

            if (response[0] == 6) {
                eotSent = false;
                Xmodem.state = 2;
            } else if (response[0] == 21) {
                Debug.Log("RECEIVED NAK for EOT, sending it again");
                Xmodem.cmdXmodem[0] = 4;
                helper.SendData(Xmodem.cmdXmodem);
            }

            return;

        } else if (((Xmodem.packet_number == 0) && (response[0] == 'C')) || (response[0] == 6) || (response[0] == 21)) {

            // 'C' is accepted only before the first packet. The multiplier turns modes 2 and 3
            // into 256- and 512-byte packets.
            int multipleBy = 1;
            switch (mode) {
                case 2:
                    multipleBy = 2;
                    break;
                case 3:
                    multipleBy = 4;
                    break;
                default:
                    break;
            }

            if (response[0] == 'C') {
                Debug.Log("RECEIVED C");
                isSendError = false;
            } else if (response[0] == 21) {
                Debug.Log("RECEIVED NAK");
                // fall through, resend current packet
            } else if (response[0] == 6) {

                // no ACK for reboot
                if (fs == null) {
                    return;
                }

                // packet_number counts 128-byte units, so a 512-byte packet advances it by 4. With
                // blocks = 16, it goes 0, 4, 8, 12, 16 and EOT follows the fourth ACK.
                Xmodem.packet_number += multipleBy;
                if (Xmodem.packet_number >= blocks) {
                    SendEOT();
                    return;
                }

            }

            // On NAK the buffer is left unchanged, so the same packet is sent again.
            if (response[0] != 21) {

                int amt = 0;
                // Loops because Read can return fewer bytes than asked for; 0 means end of file.
                while ((amt < (128 * multipleBy)) && (fs != null)) {
                    int read = fs.Read(buffer, amt, (128 * multipleBy) - amt);
                    if (read == 0) {
                        break;
                    }
                    amt += read;
                }

                if (amt != 128 * multipleBy) {
                    Debug.Log("Read OVERRUN [" + Xmodem.packet_number + "] " + amt + " bytes");
                    Array.Clear(buffer, amt, (128 * multipleBy) - amt);
                }

            }

            Xmodem.Send(helper, buffer, mode, multipleBy);

        }

    }

    /// <summary>
    /// Called with each incoming datagram; null adds nothing but still runs the frame check.
    /// </summary>
    public void ReceiveData(byte[] msg) {

        if (receiveComplete) {
            return;
        }

        if (msg != null) {
            if (rxCnt + msg.Length > buffer.Length) {
                Array.Resize(ref buffer, rxCnt + msg.Length);
            }
            for (int i = 0; i < msg.Length; i++) {
                buffer[rxCnt + i] = msg[i];
            }
            rxCnt += msg.Length;
        }

        // Kick the state machine (mostly for the very first SOH after 'C')
        Xmodem.state = 1;
        // 133 bytes is one 128-byte XMODEM-CRC frame: start byte, two block-number bytes, 128 data
        // bytes and two CRC bytes.
        if (rxCnt >= 1 + 132 || IsEot()) {

            // rxCnt is cleared before ReceiveFrame, so the next datagram starts a new frame.
            int extra = rxCnt - (1 + 132);
            rxCnt = 0;
            ReceiveFrame();

            if ((extra > 0) && (Xmodem.state != 2)) {
                // EOT directly after the packet: handle it as its own frame
                if (buffer[1 + 132] == 4) {
                    // Moving the EOT to byte 0 makes it look like a fresh frame to Xmodem.Receive.
                    buffer[0] = 4;
                    ReceiveFrame();
                    return;
                }
                Debug.LogWarning("Xmodem: " + extra + " byte(s) after packet " + Xmodem.packet_number + " dropped");
            }

        }

    }

    /// <summary>
    /// Example: a datagram of just {4}, or {4, '\r', '\n'}, counts as EOT; {4, 'x'} does not.
    /// </summary>
    private bool IsEot() {
        // Buffered datagram that's a bare EOT (or EOT + trailing CR/LF)
        return (rxCnt >= 1 && rxCnt < 1 + 132 && buffer[0] == 4 && (rxCnt == 1 || buffer[1] == '\n' || buffer[1] == '\r'));
    }

    private void ReceiveFrame() {

        Xmodem.Receive(helper, buffer);
        if (Xmodem.state == 2) {
            receiveComplete = true;
            // Each stored page is 256 bytes, so 10 pages give receivedBytes = 2560.
            receivedBytes = pageIdx * 256;
            pageIdx = 0;
        } else if ((Xmodem.packet == 1) && (Xmodem.bank == 0)) {
            int ptr = (pageIdx++) * 256;
            // Example: page 256 has ptr 65536, past the first 65536 bytes, so sector grows to
            // 131072.
            if (ptr + 256 > sector.Length) {
                Array.Resize(ref sector, sector.Length + 64 * 1024);
            }
            for (int i = 0; i < Xmodem.page.Length; i++) {
                sector[ptr + i] = Xmodem.page[i];
            }
        }

    }

    public void GetPage(int idx, byte[] page) {
        // Reads back page idx as ReceiveFrame stored it; page needs at least 256 bytes, and sector
        // must reach idx * 256 + 255.
        int ptr = idx * 256;
        for (int i = 0; i < 256; i++) {
            page[i] = sector[ptr + i];
        }
    }

    private void SendEOT() {

        Xmodem.cmdXmodem[0] = 4;
        helper.SendData(Xmodem.cmdXmodem);

        // Special case for EOT & NAK (need to send twice on Serial)

        if (helper is SerialInterface) {
            eotSent = true;
        } else {
            // Other transports finish without waiting. fs is closed either way, so later ACKs hit
            // the fs == null return in SendData.
            Xmodem.state = 2;
        }

        fs.Dispose();
        fs = null;

    }

}
