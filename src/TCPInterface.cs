/*
 * The WiFi link: a raw TCP connection to the board at BKResources.WiFiAddress and WiFiPort, or at
 * BKResources.BoardAddress when that names this machine. ConnectDevice connects on a thread, which
 * then stays as the receive thread: each read becomes one queued chunk, and the data callback runs
 * right after. TCP has no scan; PairDevice connects by the fixed WiFi device name.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class TCPInterface : ComLink {

    private TcpClient client;
    private NetworkStream ns;

    public override void SendData(byte[] data) {
        try {
            ns.Write(data, 0, data.Length);
        } catch (Exception e) {
            Debug.Log("TCP send: " + e.Message);
            Disconnect();
        }
    }

    public override void ScanDevices() { }

    public override bool IsActiveScan() {
        return false;
    }

    public override List<string> GetDeviceNames() {
        return new List<string>();
    }

    public override void ConnectDevice(string name) {
        string host = BKResources.WiFiAddress;
        int port = BKResources.WiFiPort;
        Uri uri;
        if (BKResources.BoardAddress != null && Uri.TryCreate("tcp://" + BKResources.BoardAddress, UriKind.Absolute, out uri) && uri.IsLoopback) {
            host = uri.DnsSafeHost;
            port = uri.Port > 0 ? uri.Port : port;
        }
        chunks.Clear();
        new Thread(() => Receive(host, port)) { IsBackground = true }.Start();
    }

    public override void Disconnect() {
        connected = false;
        if (client != null) {
            client.Close();
        }
    }

    private void Receive(string host, int port) {
        TcpClient own = new TcpClient();
        client = own;
        try {
            own.NoDelay = true;
            own.Connect(host, port);
            ns = own.GetStream();
            connected = true;
            Pump(ns, "TCP");
        } catch (Exception) {
            // not reached: the link stays down and BKManager's connect timeout reports it
        }
        // A newer connection may have replaced this one already
        if (client == own) {
            connected = false;
        }
    }

}
