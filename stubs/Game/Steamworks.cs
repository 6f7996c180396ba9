// Stand-in for Steamworks.NET: the player's persona name, as the host sets it ("" while Steam
// reports none).
namespace Steamworks
{
    public static class SteamFriends
    {
        static string persona = "";
        public static string GetPersonaName() { return persona; }
        public static void SetPersonaName(string name) { persona = name; }
    }
}
