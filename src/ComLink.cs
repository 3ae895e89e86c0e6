/*
 * What the three transports share: the queue of received chunks, the data callback and the link
 * flag. A transport's receive thread hands each chunk to Received, which queues it and runs the
 * callback; Read takes one chunk (null when none) and ReadString one chunk as text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public abstract class ComLink : MonoBehaviour, IComInterface {

    protected volatile bool connected;
    protected readonly ConcurrentQueue<byte[]> chunks = new ConcurrentQueue<byte[]>();
    private Action onData;

    public IComInterface GetInstance() {
        return this;
    }

    public void SendByte(byte b) {
        SendData(new byte[] { b });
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

    public bool IsDeviceConnected() {
        return connected;
    }

    // Queues what the stream gives until it ends or fails; a failure while linked is logged
    protected void Pump(Stream stream, string link) {
        byte[] buffer = new byte[4096];
        try {
            int n;
            while (connected && (n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                Received(buffer.AsSpan(0, n).ToArray());
            }
        } catch (Exception e) {
            if (connected) {
                Debug.Log(link + ": " + e.Message);
            }
        }
    }

    protected void Received(byte[] chunk) {
        chunks.Enqueue(chunk);
        onData?.Invoke();
    }

    public abstract void SendData(byte[] data);
    public abstract void ScanDevices();
    public abstract bool IsActiveScan();
    public abstract List<string> GetDeviceNames();
    public abstract void ConnectDevice(string name);
    public abstract void Disconnect();

}
