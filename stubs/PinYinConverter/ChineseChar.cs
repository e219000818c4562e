// A stand-in for Microsoft.International.Converters.PinYinConverter (ChineseChar), which NuGet
// does not serve; written from its one caller (012 FSet.ESF_pinyin), which takes the first letter
// of the first reading. The reading is found from the character's GB2312 code: the first-level
// characters are stored in pinyin order, so the code range gives the initial letter. Only that
// letter is known, so each reading holds the initial alone. Characters outside the first level
// are refused, as the real class refuses characters it does not know.
using System.Collections.ObjectModel;
using System.Text;

namespace Microsoft.International.Converters.PinYinConverter
{
    public class ChineseChar
    {
        // The first GB2312 code (row*256+cell, from 0xB0A1) of each initial letter, in order.
        private static readonly int[] Starts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6,
            0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
        private const string Letters = "ABCDEFGHJKLMNOPQRSTWXYZ";

        public ReadOnlyCollection<string> Pinyins { get; }

        public ChineseChar(char ch)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            byte[] b = Encoding.GetEncoding("gb2312").GetBytes(ch.ToString());
            int code = b.Length == 2 ? b[0] * 256 + b[1] : 0;
            if (code < Starts[0] || code >= Starts[Starts.Length - 1])
                throw new System.ArgumentException("Not a first-level Chinese character: " + ch);
            int i = 0;
            while (code >= Starts[i + 1]) i++;
            Pinyins = new ReadOnlyCollection<string>(new[] { Letters[i].ToString() });
        }
    }
}
