/*
 * The Bluetooth LE link, through the phone's BLE stack (BleStack.BleCentral). ScanDevices runs a
 * timed scan of ScanTime seconds, IsActiveScan staying true meanwhile, and lists each board found
 * once. ConnectDevice connects on a thread; the stack's notifications become queued chunks, and
 * the data callback runs right after each one, on the stack's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using BleStack;

public class BLEInterface : ComLink {

    private const int ScanTime = 3;

    private readonly BleCentral ble = new BleCentral();
    private volatile bool scanning;
    private readonly List<string> devices = new List<string>();

    public override void SendData(byte[] data) {
        try {
            ble.Write(data);
        } catch (Exception e) {
            Debug.Log("BLE send: " + e.Message);
            Disconnect();
        }
    }

    public override void ScanDevices() {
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

    public override bool IsActiveScan() {
        return scanning;
    }

    public override List<string> GetDeviceNames() {
        lock (devices) {
            return new List<string>(devices);
        }
    }

    public override void ConnectDevice(string name) {
        chunks.Clear();
        new Thread(() => {
            connected = ble.Connect(name, Received, () => connected = false);
        }) { IsBackground = true }.Start();
    }

    public override void Disconnect() {
        connected = false;
        ble.Disconnect();
    }

}
