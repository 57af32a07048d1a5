/*
 * Holds an id, an ip and a mask as three public strings.
 */
namespace LuaEngine
{
    public class ACL
    {
        public string id;
        public string ip;
        public string mask;
    }
}
