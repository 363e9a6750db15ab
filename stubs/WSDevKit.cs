// Stand-in for WSDevKit's EncryptUtils: it decodes nothing and hands the setting back unchanged,
// so App.config holds this machine's own plain settings (see README).
namespace NORVOVAN.DRARINO.TML.WSDevKit
{
    public static class EncryptUtils
    {
        public static string Decrypt(string data, string key)
        {
            return data;
        }
    }
}
