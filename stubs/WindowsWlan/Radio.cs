// Stand-in for the Windows Native Wi-Fi service (wlansvc) behind the WlanClient wrapper: a plain
// stand-in radio kept in one JSON file, which a run or a test writes and names in the environment
// variable WLAN_STANDIN_RADIO. The netsh stand-in (stubs/netsh) changes the same file. Example:
//   { "interfaces": [ { "name": "Wi-Fi", "description": "Stand-in WLAN adapter",
//       "state": "Connected", "ssid": "HomeNet", "profile": "HomeNet",
//       "profiles": { "HomeNet": "<?xml ...?><WLANProfile ...><name>HomeNet</name>...</WLANProfile>" },
//       "networks": [ { "ssid": "HomeNet", "linkQuality": 80, "secured": true },
//                     { "ssid": "3DD_1760123", "linkQuality": 60, "adHoc": false, "connectable": true } ] } ] }
// "state" is a Wlan.WlanInterfaceState name; "ssid" and "profile" name the current connection.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrinor.Disto.Networking.Windows
{
  internal class Radio
  {
    internal const string FileVariable = "WLAN_STANDIN_RADIO";

    private static readonly object _FileLock = new object();
    private static readonly JsonSerializerOptions _Json = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      WriteIndented = true,
      Converters = { new JsonStringEnumConverter() }
    };

    public List<RadioInterface> Interfaces { get; set; } = new List<RadioInterface>();

    internal static Radio Load(string p_Path)
    {
      lock (_FileLock)
      {
        return JsonSerializer.Deserialize<Radio>(File.ReadAllText(p_Path), _Json);
      }
    }

    /// <summary>
    /// Reads the file, applies the change to the named interface and writes the file back in one
    /// step (a renamed temporary file), so that a reader never sees half of it.
    /// </summary>
    internal static void Change(string p_Path, string p_Interface, System.Action<RadioInterface> p_Change)
    {
      lock (_FileLock)
      {
        Radio radio = Load(p_Path);
        p_Change(radio.Interfaces.First(i => i.Name == p_Interface));
        string temporary = p_Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(radio, _Json));
        File.Move(temporary, p_Path, true);
      }
    }
  }

  internal class RadioInterface
  {
    public string Name { get; set; }
    public string Description { get; set; }
    public Wlan.WlanInterfaceState State { get; set; } = Wlan.WlanInterfaceState.Disconnected;
    public string Ssid { get; set; }
    public string Profile { get; set; }
    public Dictionary<string, string> Profiles { get; set; } = new Dictionary<string, string>();
    public List<RadioNetwork> Networks { get; set; } = new List<RadioNetwork>();
  }

  internal class RadioNetwork
  {
    public string Ssid { get; set; }
    public uint LinkQuality { get; set; }
    public bool Secured { get; set; }
    public bool AdHoc { get; set; }
    public bool Connectable { get; set; } = true;
  }
}
