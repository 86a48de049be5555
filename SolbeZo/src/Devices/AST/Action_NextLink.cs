namespace SolbeZo.Devices.AST;


/// <summary>
/// s_init and s_error are both 0, so they compare equal and ToString on 0 may give either name.
/// </summary>
enum eLinkManagerState
{
    s_init = 0,
    s_idle = 1,
    s_attaching = 2,
    s_srv_on = 3,
    s_error = 0,
    /// <summary>
    /// A working link is reported as s_srv_on.
    /// </summary>
    Connected = s_srv_on,
}

enum eLinkManagerActions
{
    e_stop_link = 0,
    e_reconnect = 1,
    e_chg_hostname = 2,
    e_button_link = 3,
    e_button_link_1 = 4,
    e_button_pairing = 5,
    e_button_pairing_1 = 6,
    e_debug = 7,
    /// <summary>
    /// Sent by name: "e videostream::{tx stream ip}::{channel letters}".
    /// </summary>
    videostream = 8
}
