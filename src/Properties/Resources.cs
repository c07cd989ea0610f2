/*
 * The three bitmaps that the control's Load handler reads; each is a blank 16x16 placeholder PNG
 * embedded from Resources\, standing in for the missing art.
 */
using System.Drawing;

namespace FBTrafficMonitorLib.Properties
{
    internal class Resources
    {
        internal static Bitmap modem { get { return Load("modem"); } }
        internal static Bitmap arrow_up_green { get { return Load("arrow_up_green"); } }
        internal static Bitmap arrow_down_blue { get { return Load("arrow_down_blue"); } }

        private static Bitmap Load(string strName)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("FBTrafficMonitorLib.Resources." + strName + ".png"));
        }
    }
}
