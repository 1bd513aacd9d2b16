namespace CanTest.UpdateProtocol
{
    /// <summary>
    /// Steps of the CAN update state machines (CanA1 uses handshake, eraseFlash, start, transData,
    /// finish and end; CanA2 all but finish).
    /// </summary>
    public enum UpdateState
    {
        handshake,
        handshake2,
        start,
        eraseFlash,
        transData,
        verify,
        reset,
        finish,
        end
    }

    /// <summary>
    /// Steps of the serial update (SerialPortA1).
    /// </summary>
    public enum UpdateStateSerialA1
    {
        handshake,
        eraseFlash,
        transData,
        finish,
        end
    }

    /// <summary>
    /// A1 and A2 are the indexes of their handshake replies in CanUpdateMain's probe array.
    /// </summary>
    public enum CanUpdateProtocol
    {
        A1 = 0,
        A2 = 1,
        None
    }
}
