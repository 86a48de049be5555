/*
 * Carries raw received bytes as event data and offers an ASCII decoding of them.
 */
using System;
using System.Text;

namespace SolbeZo.Devices;

public class OnRxEventRags : EventArgs
{
    public byte[] ReceivedData { get; set; }
    public OnRxEventRags(byte[] ReceivedData)
    {
        this.ReceivedData = ReceivedData;
    }

    /// <summary>
    /// The string is decoded again on each read, and null bytes give null.
    /// </summary>
    public string ReceivedString => ReceivedData == null ? null : Encoding.ASCII.GetString(ReceivedData);
}
