/*
 * The Bluetooth LE link, through the phone's BLE stack (BleStack.BleCentral). ScanDevices runs a
 * timed scan of ScanTime seconds, IsActiveScan staying true meanwhile, and lists each board found
 * once. ConnectDevice connects on a thread; the stack's notifications become queued chunks, and
 * the data callback runs right after each one, on the stack's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using BleStack;

public class BLEInterface : MonoBehaviour, IComInterface {

    private const int ScanTime = 3;

    private readonly BleCentral ble = new BleCentral();
    private volatile bool scanning, connected;
    private Action onData;
    private readonly ConcurrentQueue<byte[]> chunks = new ConcurrentQueue<byte[]>();
    private readonly List<string> devices = new List<string>();

    public IComInterface GetInstance() {
        return this;
    }

    public void SendByte(byte b) {
        SendData(new byte[] { b });
    }

    public void SendData(byte[] data) {
        try {
            ble.Write(data);
        } catch (Exception e) {
            Debug.Log("BLE send: " + e.Message);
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
        lock (devices) {
            devices.Clear();
        }
        scanning = true;
        ble.StartScan(name => {
            lock (devices) {
                if (!devices.Contains(name)) {
                    devices.Add(name);
                }
            }
        });
        new Thread(() => {
            Thread.Sleep(ScanTime * 1000);
            ble.StopScan();
            scanning = false;
        }) { IsBackground = true }.Start();
    }

    public bool IsActiveScan() {
        return scanning;
    }

    public List<string> GetDeviceNames() {
        lock (devices) {
            return new List<string>(devices);
        }
    }

    public void ConnectDevice(string name) {
        chunks.Clear();
        new Thread(() => {
            connected = ble.Connect(name, OnNotify, () => connected = false);
        }) { IsBackground = true }.Start();
    }

    public bool IsDeviceConnected() {
        return connected;
    }

    public void Disconnect() {
        connected = false;
        ble.Disconnect();
    }

    private void OnNotify(byte[] data) {
        chunks.Enqueue(data);
        onData?.Invoke();
    }

}
