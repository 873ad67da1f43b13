/*
 * Gives typed access to four images embedded in the assembly. Each property looks its image up by
 * name on every read and casts it to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace Zalnevel.KidReportsOnboarding.Properties
{
    /// <summary>
    /// The images in Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("Zalnevel.KidReportsOnboarding.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// A name not found in the resources gives null here rather than an exception.
        /// </summary>
        internal static Bitmap ExitForm_24 => (Bitmap)resourceManager.GetObject("ExitForm_24");
        internal static Bitmap Submit_24 => (Bitmap)resourceManager.GetObject("Submit_24");
        internal static Bitmap kidreports_small => (Bitmap)resourceManager.GetObject("kidreports_small");
        internal static Bitmap kidreports_popup_2018 => (Bitmap)resourceManager.GetObject("kidreports_popup_2018");
    }
}
