// Stand-in for the maker's GPIOButtonManager library (not in these sources): the tablet's GPIO laptop/slate button.
// Toggling it flips the machine folder's `slatemode` (0 slate, 1 laptop; missing: 1), which GetSystemMetrics reads.
using System;

namespace GPIOButtonManager
{
    public static class GPIOButtonManagerClass
    {
        public static readonly Guid GUID_GPIOBUTTONS_LAPTOPSLATE_INTERFACE = new Guid("317fc439-3f77-41c8-b09e-08ad63272aa3");

        public static bool ToggleButtons(Guid buttonInterface, ref string errorMessage)
        {
            if (buttonInterface != GUID_GPIOBUTTONS_LAPTOPSLATE_INTERFACE)
            {
                errorMessage = "no GPIO button device for interface " + buttonInterface;
                return false;
            }
            Machine.Write("slatemode", Machine.Read("slatemode", "1") == "0" ? "1" : "0");
            return true;
        }
    }
}
