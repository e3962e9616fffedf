/*
 * Lists the parity, stop-bit and handshake choices for configuring a serial line.
 */
namespace Renvatec.Domain;

public enum SerialParity { None, Even, Odd, Mark, Space }
public enum SerialStopBits { One, OnePointFive, Two }
public enum SerialHandshake { None, XOnXOff, RequestToSend, RequestToSendXOnXOff }
