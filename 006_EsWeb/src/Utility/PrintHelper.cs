using System.Drawing;
using ESCore.BO.ES;

namespace EsWeb.Utility
{
    /// <summary>
    /// Print helpers of the web part: the watermark picture to and from the
    /// Base64 text the pages send (the conversions of ESWaterMarking).
    /// </summary>
    public static partial class PrintHelper
    {
        public static string ImageToBase64(Bitmap image)
        {
            return ESWaterMarking.ImageToBase64(image, ".png");
        }

        public static Bitmap Base64ToImage(string base64)
        {
            return ESWaterMarking.Base64ToImage(base64);
        }

        /// <summary>
        /// The print properties of a case as printing reads them (ESSheetPropRepo's RTSheetProp/RT/Sheet/Prop xml);
        /// a case whose template has none prints with an empty set.
        /// </summary>
        public static string Print_getCasePrintProp(string prop)
        {
            return string.IsNullOrWhiteSpace(prop) ? "<RTSheetProp/>" : prop;
        }
    }
}
