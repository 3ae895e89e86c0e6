/*
 * The serial link. ScanDevices lists the system's ports and the BOARD_SERIAL_PORT setting, and the
 * scan ends at once (BKManager waits one frame for it). ConnectDevice opens the named port and
 * starts the receive thread: each read becomes one queued chunk, and the data callback runs right
 * after. A failed open leaves the link down, so BKManager's connect timeout reports it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using UnityEngine;

public class SerialInterface : MonoBehaviour, IComInterface {

    private const int BaudRate = 115200;

    private SerialPort port;
    private volatile bool connected;
    private Action onData;
    private readonly ConcurrentQueue<byte[]> chunks = new ConcurrentQueue<byte[]>();
    private List<string> devices = new List<string>();

    public IComInterface GetInstance() {
        return this;
    }

    public void SendByte(byte b) {
        SendData(new byte[] { b });
    }

    public void SendData(byte[] data) {
        try {
            port.Write(data, 0, data.Length);
        } catch (Exception e) {
            Debug.Log("Serial send: " + e.Message);
            Disconnect();
        }
    }

    public void SendString(string s) {
        SendData(Encoding.ASCII.GetBytes(s));
    }

    public byte[] Read() {
        byte[] chunk;
        return chunks.TryDequeue(out chunk) ? chunk : null;
    }

    public string ReadString() {
        byte[] chunk = Read();
        return chunk == null ? string.Empty : Encoding.Latin1.GetString(chunk);
    }

    public bool Available() {
        return !chunks.IsEmpty;
    }

    public void SetOnDataCallback(Action callback) {
        onData = callback;
    }

    public void ScanDevices() {
        devices = new List<string>(SerialPort.GetPortNames());
        string board = Environment.GetEnvironmentVariable("BOARD_SERIAL_PORT");
        if (!string.IsNullOrEmpty(board) && !devices.Contains(board)) {
            devices.Add(board);
        }
    }

    public bool IsActiveScan() {
        return false;
    }

    public List<string> GetDeviceNames() {
        return devices;
    }

    public void ConnectDevice(string name) {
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

    public bool IsDeviceConnected() {
        return connected;
    }

    public void Disconnect() {
        connected = false;
        if (port != null) {
            port.Close();
        }
    }

    private void Receive(SerialPort own) {
        byte[] buffer = new byte[4096];
        try {
            int n;
            while (connected && (n = own.BaseStream.Read(buffer, 0, buffer.Length)) > 0) {
                chunks.Enqueue(buffer.AsSpan(0, n).ToArray());
                onData?.Invoke();
            }
        } catch (Exception e) {
            if (connected) {
                Debug.Log("Serial: " + e.Message);
            }
        }
        // A newer connection may have replaced this one already
        if (port == own) {
            connected = false;
        }
    }

}
