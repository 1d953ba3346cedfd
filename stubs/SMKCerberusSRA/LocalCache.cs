// Stand-in for the licence cache SMKCerberusSRA.Net.LocalCache, which is not served.
// It always refuses: every key reads "false", as for a missing licence file, so offline
// guest mode is never granted.
namespace SMKCerberusSRA.Net
{
    public class LocalCache
    {
        public string selectElements(string itemName)
        {
            return "false";
        }
    }
}
