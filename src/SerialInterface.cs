/*
 * The serial link. ScanDevices lists the system's ports and the BOARD_SERIAL_PORT setting, and the
 * scan ends at once (BKManager waits one frame for it). ConnectDevice opens the named port and
 * starts the receive thread: each read becomes one queued chunk, and the data callback runs right
 * after. A failed open leaves the link down, so BKManager's connect timeout reports it.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

public class SerialInterface : ComLink {

    private const int BaudRate = 115200;

    private SerialPort port;
    private List<string> devices = new List<string>();

    public override void SendData(byte[] data) {
        try {
            port.Write(data, 0, data.Length);
        } catch (Exception e) {
            Debug.Log("Serial send: " + e.Message);
            Disconnect();
        }
    }

    public override void ScanDevices() {
        devices = new List<string>(SerialPort.GetPortNames());
        string board = Environment.GetEnvironmentVariable("BOARD_SERIAL_PORT");
        if (!string.IsNullOrEmpty(board) && !devices.Contains(board)) {
            devices.Add(board);
        }
    }

    public override bool IsActiveScan() {
        return false;
    }

    public override List<string> GetDeviceNames() {
        return devices;
    }

    public override void ConnectDevice(string name) {
        chunks.Clear();
        try {
            port = new SerialPort(name, BaudRate);
            port.Open();
            connected = true;
            SerialPort own = port;
            new Thread(() => Receive(own)) { IsBackground = true }.Start();
        } catch (Exception e) {
            Debug.Log("Serial: " + e.Message);
        }
    }

    public override void Disconnect() {
        connected = false;
        if (port != null) {
            port.Close();
        }
    }

    private void Receive(SerialPort own) {
        Pump(own.BaseStream, "Serial");
        // A newer connection may have replaced this one already
        if (port == own) {
            connected = false;
        }
    }

}
