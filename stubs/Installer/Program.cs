// Stand-in for the product's Installer.exe (not in these sources), which InstallLib runs from its own folder:
// appends its arguments as one line (empty when none) to the machine folder's `installer` file.
namespace Installer
{
    class Program
    {
        static void Main(string[] args)
        {
            Machine.AppendLine("installer", string.Join(" ", args));
        }
    }
}
