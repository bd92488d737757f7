/*
 * Calls the user32 SetAutoRotation export with false for a first argument of "0" or true for "1",
 * then logs the returned flag.
 */
using System.Runtime.InteropServices;
using StaticTools;

namespace SetAutoRotation
{
    class Program
    {
        /// <summary>
        /// The entry point is a "#" number, so the export is bound by ordinal rather than by name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "#2507")]
        static extern bool SetAutoRotation(bool bEnable);

        static void Main(string[] args)
        {
            // No arguments, or a first argument other than "0" or "1", makes no call and writes no
            // log.
            if (args != null && args.Length > 0)
            {
                if (args[0]=="0")
                {
                    bool bRet = SetAutoRotation(false);
                    Tools.ShowLog("SetAutoRotation false result:" + bRet.ToString(), "_SetAutoRotation", false);
                }else if (args[0] == "1")
                {
                    bool bRet = SetAutoRotation(true);
                    Tools.ShowLog("SetAutoRotation true result:" + bRet.ToString(), "_SetAutoRotation", false);
                }
            }
        }
    }
}
