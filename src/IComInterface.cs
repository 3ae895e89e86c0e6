/*
 * The link to the board as BKManager, BiosManager and BKStreamManager use it, whichever transport
 * carries it. Received bytes wait in a queue of chunks: Read takes one chunk (null when none),
 * ReadString takes one chunk as text, and the data callback runs on the receive thread each time
 * a chunk arrives. A scan fills the device list while IsActiveScan is true.
 */
using System;
using System.Collections.Generic;

public interface IComInterface {

    void SendByte(byte b);
    void SendData(byte[] data);
    void SendString(string s);
    byte[] Read();
    string ReadString();
    bool Available();
    void SetOnDataCallback(Action callback);
    void ScanDevices();
    bool IsActiveScan();
    List<string> GetDeviceNames();
    void ConnectDevice(string name);
    bool IsDeviceConnected();
    void Disconnect();

}
