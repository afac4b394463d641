using System.Drawing;
using System.Reflection;

namespace AutoUpdate.My.Resources
{
    internal class Resources
    {
        // download_FTP_00.gif is a blank placeholder: the original art is missing.
        internal static Bitmap download_FTP_00
        {
            get
            {
                return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("download_FTP_00.gif"));
            }
        }
    }
}
