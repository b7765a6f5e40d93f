/*
 * Implements ITypeUtil so that GetSendSW returns 0 for any sample, while every other member throws
 * NotImplementedException when called.
 */
using System;

namespace ElviLor.Enc.Net;

public class TypeUtil : ITypeUtil {

    /// <summary>
    /// Ignores the sample, so the result is 0 for every input, null included.
    /// </summary>
    public int GetSendSW(object sample) {
        return 0;
    }

    /// <summary>
    /// Like every setter here, this throws before touching the sample, leaving it unchanged.
    /// </summary>
    public void SetSendSW(int sendSW, object sample) {
        throw new NotImplementedException();
    }

    public uint GetPacketCount(object sample) {
        throw new NotImplementedException();
    }

    public int GetSendEquip(object sample) {
        throw new NotImplementedException();
    }

    public void SetSendEquip(int sendEquip, object sample) {
        throw new NotImplementedException();
    }

    public void SetReceiveEquip(ushort receiveEquip, object sample) {
        throw new NotImplementedException();
    }

    public void SetCheckSum(object sample) {
        throw new NotImplementedException();
    }

    public void SetTopicID(object sample) {
        throw new NotImplementedException();
    }

    public void SetPacketSize(object sample) {
        throw new NotImplementedException();
    }

    public void SetDateTime(object sample) {
        throw new NotImplementedException();
    }

    public void SetStartCode(object sample) {
        throw new NotImplementedException();
    }

}
