using System;
using System.Globalization;

namespace QuateLor.WardenGameMode.Example
{
    /// <summary>
    /// Loads the plug-in into a server world of the stand-ins, lets a new character make its first
    /// spawn, and prints what the player then sees. The world UID may be given as the argument.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            long worldUid = args.Length > 0 ? long.Parse(args[0], CultureInfo.InvariantCulture) : 20260801L;
            Host host = new(worldUid);
            host.RunFrames(10);
            Player player = host.Spawn(new PlayerProfile(1001L), "Wanderer");
            host.RunFrames(10);

            Console.WriteLine($"World {worldUid}: {player.GetPlayerName()} stands at {player.transform.position}, " +
                $"facing {player.transform.rotation.eulerAngles.y:0} degrees.");
            Console.WriteLine($"PvP: {(player.IsPVPEnabled() ? "on" : "off")}");
            TMPro.TextMeshProUGUI label = Host.SafeZoneLabel();
            if (label != null)
            {
                Console.WriteLine($"Label under the small map: '{label.text}', {(label.gameObject.activeSelf ? "shown" : "hidden")}");
            }
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                Console.WriteLine($"Map pin '{pin.m_name}' at {pin.m_pos}");
            }
            Console.WriteLine($"Warden markers on the small map: {Minimap.instance.m_pinRootSmall.childCount}");
            host.Quit();
        }
    }
}
