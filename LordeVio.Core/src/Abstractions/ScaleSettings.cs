/*
 * Holds the scale's serial-port settings as one immutable record, plus an Enabled switch.
 */
using System.IO.Ports;

namespace LordeVio.Core.Abstractions;

public sealed record ScaleSettings(
    string PortName,
    int BaudRate,
    Parity Parity,
    int DataBits,
    StopBits StopBits,
    bool Enabled);
