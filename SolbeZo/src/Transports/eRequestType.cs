/*
 * Callbacks for parsing responses and signalling success, plus the request kinds sent to devices.
 * Output_write, Routing and SingleRoute alias Route (2), and Power aliases Standby (5). The values
 * run from 0 to 18 with no gaps.
 */
namespace SolbeZo.Transports;

public delegate void ParseResponse(byte[] response);
public delegate void CommunicatrionSucceed();

public enum eRequestType
{
    Unknown = 0,
    Poll = 1,
    Route = 2,
    GetRoot = 3,
    Reboot = 4,
    Standby = 5,
    Splice = 6,
    Mirror = 7,
    Rotation = 8,
    Edge = 9,
    Mode = 10,
    Sync = 11,
    Auth = 12,
    Output_write = Route,
    Routing = Route,
    SingleRoute = Route,
    Power = Standby,
    Composite = 13,
    ReceiveOnly = 14,
    SendAndReceive = 15,
    Online = 16,
    Response = 17,
    Command = 18
}
