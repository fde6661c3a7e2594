using System.Windows.Input;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// One network in the list: its name, signal strength, security and connection state.
public sealed class WifiNetworkItem
{
    public WifiNetworkItem(WifiNetwork network, ICommand connect, ICommand disconnect)
    {
        Network           = network;
        ConnectCommand    = connect;
        DisconnectCommand = disconnect;
    }

    public WifiNetwork Network { get; }

    public string Name => Network.Ssid;
    public bool   IsConnected => Network.Connected;
    /// <summary>
    /// Every security kind other than Open counts as secured.
    /// </summary>
    public bool   IsSecured => Network.Security != WifiSecurity.Open;

    // Signal strength as a Wi-Fi glyph; one bar or fewer reads as the weakest signal.
    public string SignalGlyph => Network.Bars switch
    {
        <= 1 => "\uE872",
        2    => "\uE873",
        3    => "\uE874",
        _    => "\uE701",
    };

    // What the row says under the name: whether this is the network in use, and if not
    // whether it needs a password.
    public string Detail
    {
        get
        {
            // A connected network says so whatever its security.
            if (Network.Connected) return Loc.T("Connected");
            return Network.Security switch
            {
                WifiSecurity.Open       => Loc.T("Open"),
                WifiSecurity.Enterprise => Loc.T("Work or school network"),
                _                       => Loc.T("Secured"),
            };
        }
    }

    public ICommand ConnectCommand    { get; }
    public ICommand DisconnectCommand { get; }
}
