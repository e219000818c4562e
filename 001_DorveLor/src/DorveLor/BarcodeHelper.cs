/*
 * Generates barcode images with ZXing, or with a Code39Extended drawer for extended Code 39, saves
 * them as raster or SVG files, and decodes barcodes from bitmaps. Encode builds a Bitmap from the
 * content, type and size. It can read a font from an XML style string and centre a logo on QR
 * codes. EncodeAndSaveFile hands that bitmap to saveBarcodeFile, which picks the image format from
 * the file extension or re-encodes straight to SVG. Decode runs the shared BarcodeReader, whose
 * ResultFound handler fills m_oLastResults; LastParsedResult and GetResultFound read its newest
 * entry, so they reflect the latest Decode call on this instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using ZXing;
using ZXing.Client.Result;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;
using System.Drawing.Imaging;
using System.Xml;

namespace DorveLor
{
  public class BarcodeHelper
  {


        /// <summary>
        /// Numeric codes for the symbologies; CodeType2BarcodeFormat maps every member except
        /// kCode39Ex to a ZXing format, and Encode routes kCode39Ex to Code39Extended instead.
        /// </summary>
        public enum CESEnum_CodeType
        {
            kQRCode = 1,  //QR码
            kPDF417 = 2,  //PDF417
            kDataMatrix = 3, //DataMatrix
            kCode128 = 4,
            kCode39 = 5,
            kITF = 6,
            kEan13 = 7,
            kCode39Ex = 8


        }


        /// <summary>
        /// Reader configured in Init and reused by every Decode call, which overrides its
        /// PureBarcode and PossibleFormats options for the duration of the call.
        /// </summary>
        private BarcodeReader m_oBarcodeReader;
        /// <summary>
        /// Points reported through ResultPointFound; cleared at the start of each Decode and
        /// whenever a null point is reported.
        /// </summary>
        private IList<ResultPoint> m_oResultPoints;
        /// <summary>
        /// Results of the latest Decode, newest at index 0; filled by OnResultFound and by the
        /// fallback path in Decode.
        /// </summary>
        private IList<Result> m_oLastResults;
        /// <summary>
        /// When true, Decode restricts scanning to QR codes; when false, PossibleFormats is set to
        /// null.
        /// </summary>
        private bool m_bTryOnlyMultipleQRCodes;
        /// <summary>
        /// When true, Decode calls DecodeMultiple instead of the single-result Decode.
        /// </summary>
        private bool m_bTryMultipleBarcodes;
        private const bool kPDF417Trans2Utf7 = false;


        /// <summary>
        /// Constructor
        /// </summary>
        public BarcodeHelper()
        {
            // Init must run before any Decode, because Decode dereferences the reader and both
            // lists that Init creates.
            Init();
        }




    /// <summary>
    /// Returns the newest decoded result, or null when nothing has been decoded or the last Decode
    /// found nothing.
    /// </summary>
    private ZXing.Result LastResult()
        {
            if (m_oLastResults.Count < 1)
                return null;
            return m_oLastResults[0];
        }




    /// <summary>
    /// Parses the newest result into a typed ZXing ParsedResult such as a URI or plain text, or
    /// returns null if there is none.
    /// </summary>
    public ParsedResult LastParsedResult()
        {
            if (m_oLastResults.Count < 1)
                return null;
            return ResultParser.parseResult(m_oLastResults[0]);
        }



    /// <summary>
    /// Returns false only when Encode yields null; exceptions from Encode or from saving propagate,
    /// and the bitmap is disposed after it is saved.
    /// </summary>
    public bool EncodeAndSaveFile(string content, CESEnum_CodeType codeType,
    int width, int height, bool addLogoPic = false,
    string imagePath = "", string fileName = "",
    bool pureBarcode = false, string textStyle = "",
    int errorCorrectionLevel = 1, bool protectiveStrip = false)
        {
            // An EAN-13 code with a protective strip is widened to at least 212 pixels, e.g. 150
            // becomes 212. Doing this here as well as in Encode makes saveBarcodeFile, and so an
            // SVG export, get the same width.
            if (codeType == CESEnum_CodeType.kEan13 && protectiveStrip && width < 212)
                width = 212;

            Bitmap oBitmap = Encode(content, codeType, width, height,
                    addLogoPic, imagePath, pureBarcode, textStyle, errorCorrectionLevel, protectiveStrip);
            if (oBitmap != null)
            {
                // saveBarcodeFile does not reassign bmp, so the Dispose below still releases the
                // bitmap Encode created.
                saveBarcodeFile(ref oBitmap, content, codeType, width, height, fileName, pureBarcode);
                oBitmap.Dispose();
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Throws if the target directory does not exist. For .svg the bitmap is ignored and the
        /// content is re-encoded through EncodeToSvgFile, except for kCode39Ex, which breaks out
        /// with the PNG format still selected and saves the bitmap under the given name.
        /// </summary>
        public bool saveBarcodeFile
            (ref Bitmap bmp, string content, CESEnum_CodeType codeType, int width,
                int height, string fileName, bool pureBarcode = false)
        {
            // A bare file name yields an empty directory string, which Directory.Exists reports as
            // missing, so fileName must include a folder.
            var dir = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(dir))
            {
                throw new Exception(
                    string.Format(
                         ResourceExternal.LoadResString("R1001", "路径{0}不存在，不能保存二维码图片。"), 
                         dir));
            }


            ImageFormat imageFormat = ImageFormat.Png;

            // ToLower makes the extension match case-insensitive; unknown extensions, or none at
            // all, fall to the PNG default.
            var extension = Path.GetExtension(fileName).ToLower();
            switch (extension)
            {
                case ".bmp":
                    imageFormat = ImageFormat.Bmp;
                    break;
                case ".jpg":
                case ".jpeg":
                    imageFormat = ImageFormat.Jpeg;
                    break;
                case ".tiff":
                case ".tif":
                    imageFormat = ImageFormat.Tiff;
                    break;
                case ".svg":
                    {
                        if (codeType != CESEnum_CodeType.kCode39Ex)
                        {
                            EncodeToSvgFile(fileName, content, codeType, width, height, pureBarcode);
                            return true;
                        }

                        break;
                    }
                default:
                    imageFormat = ImageFormat.Png;
                    break;
            }

            bmp.Save(fileName, imageFormat);
            return true;

        }




    /// <summary>
    /// Builds the barcode bitmap. QR codes are encoded to a BitMatrix with margin 0 and cropped by
    /// deleteWhite; the other ZXing types are rendered by barcodeWriter.Write. The returned Bitmap
    /// belongs to the caller, who must dispose it.
    /// </summary>
    public Bitmap Encode(string content, CESEnum_CodeType codeType,
                  int width, int height, bool addLogoPic = false,
                  string imagePath = "", bool pureBarcode = false,
                  string textStyle = "", int errorCorrectionLevel = 1, bool protectiveStrip = false)
        {

            if (codeType == CESEnum_CodeType.kEan13 && protectiveStrip && width < 212)
                width = 212;

            string fontName = "Arial";
            float fontSize = 9;

            // textStyle is XML whose root/font element may carry fontName and fontSize attributes,
            // e.g. <root><font fontName="Arial" fontSize="12"/></root>. A missing attribute falls
            // back to Arial or 9, while malformed XML or a non-numeric size throws from LoadXml or
            // float.Parse.
            if (!string.IsNullOrEmpty(textStyle))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(textStyle);
                XmlElement xEl = xDoc.SelectSingleNode("root/font") as XmlElement;
                if (xEl != null)
                {
                    fontName = xEl.GetAttribute("fontName");
                    if (string.IsNullOrEmpty(fontName))
                        fontName = "Arial";
                    fontSize = string.IsNullOrEmpty(xEl.GetAttribute("fontSize"))
                         ? 9 : float.Parse(xEl.GetAttribute("fontSize"));
                }
            }

            // Extended Code 39 bypasses ZXing and is drawn at 96 dpi with the chosen font; the
            // logo, error correction and protective strip settings do not apply to it.
            if (codeType == CESEnum_CodeType.kCode39Ex)
            {
                var code39ExDrawer = new Code39Extended(content, width, height);
                code39ExDrawer.HumanReadable = !pureBarcode;
                code39ExDrawer.HumanReadableFont = fontName;
                code39ExDrawer.HumanReadableSize = fontSize;
                return code39ExDrawer.getBitmapImage(96f);
            }


            var barcodeWriter = new BarcodeWriter();
            barcodeWriter.Format = CodeType2BarcodeFormat(codeType);
            if (codeType == CESEnum_CodeType.kQRCode)
            {
                var options = new ZXing.Common.EncodingOptions();
                //设置二维码的边距
                options.Hints.Add(EncodeHintType.MARGIN, 0);

                ErrorCorrectionLevel ecLevel;
                // Maps 1 to 4 onto H, Q, M and L, so a lower number gives stronger error
                // correction; any other value also selects H.
                switch (errorCorrectionLevel)
                {
                    case 1: ecLevel = ErrorCorrectionLevel.H; break;
                    case 2: ecLevel = ErrorCorrectionLevel.Q; break;
                    case 3: ecLevel = ErrorCorrectionLevel.M; break;
                    case 4: ecLevel = ErrorCorrectionLevel.L; break;
                    default: ecLevel = ErrorCorrectionLevel.H; break;
                }
                options.Hints.Add(EncodeHintType.ERROR_CORRECTION, ecLevel);	//	设置二维码的容错性 
                barcodeWriter.Options = options;
            }
            else if (codeType == CESEnum_CodeType.kPDF417)
            {
                // PDF417 always uses non-compact mode and error-correction level 4, whatever
                // errorCorrectionLevel says.
                var options = new ZXing.PDF417.PDF417EncodingOptions();
                options.Compact = false;
                options.ErrorCorrection = ZXing.PDF417.Internal.PDF417ErrorCorrectionLevel.L4;
                barcodeWriter.Options = options;
            }
            else
            {
                barcodeWriter.Options = new ZXing.Common.EncodingOptions();
                // PureBarcode, which suppresses the human-readable text, is set only for the
                // linear types; DataMatrix keeps the default.
                if (codeType != CESEnum_CodeType.kDataMatrix)
                    barcodeWriter.Options.PureBarcode = pureBarcode;
            }


            // EAN-13 gets a fixed margin of 6, set after the options object is created so nothing
            // else overrides it.
            if (codeType == CESEnum_CodeType.kEan13)
                barcodeWriter.Options.Margin = 6;

            barcodeWriter.Options.Width = width;
            barcodeWriter.Options.Height = height;

            //显示条码信息

            var renderer = new BitmapRenderer();
            // Only the linear types get a text font; EAN-13 with a protective strip is drawn by
            // AlternateBitmapRenderer instead of the plain renderer.
            if (codeType == CESEnum_CodeType.kCode128 || codeType == CESEnum_CodeType.kCode39 || codeType == CESEnum_CodeType.kITF || codeType == CESEnum_CodeType.kEan13)
            {
                if (codeType == CESEnum_CodeType.kEan13 && protectiveStrip)
                    renderer = new AlternateBitmapRenderer();

                renderer.TextFont = new Font(fontName, fontSize, FontStyle.Regular);
            }
            barcodeWriter.Renderer = renderer;

            Bitmap map;
            if (codeType == CESEnum_CodeType.kQRCode)
            {

                // The QR content is first turned into UTF-8 bytes carried one per char by
                // GetEncodingString. Encode then returns the raw BitMatrix, so that deleteWhite
                // can crop it to the bounding rectangle of the dark modules.
                var matrix = barcodeWriter.Encode(GetEncodingString(content, "utf-8"));
                map = deleteWhite(matrix);
            }
            else
            {
                map = barcodeWriter.Write(content);
            }
            //如果是二维码
            if (codeType == CESEnum_CodeType.kQRCode && addLogoPic)
            {
                //判断图片是否存在
                if (!File.Exists(imagePath))
                {
                    throw new Exception(
                        string.Format(ResourceExternal.LoadResString(
                            "R1002", "文件{0}不存在，无法在二维码中间添加图片。"), imagePath));
                }
                //如果 存在的话，把这个图片 保存在 二维码 正中心 

                using (Image logo = Image.FromFile(imagePath))
                {
                    // The logo takes one fifth of each side, capped at 50 pixels, and is centred.
                    // For example, a 300×300 code gives 60, capped to 50, drawn at (125,125).
                    float logoWidth = map.Width;
                    float logoHeight = map.Height;

                    logoWidth =  logoWidth / 5;
                    logoHeight = logoHeight / 5;
                    //不超出50*50的大小
                    logoWidth = Math.Min(logoWidth,50);
                    logoHeight = Math.Min(logoHeight, 50);

                    float x,y;
                    x=(map.Width - logoWidth)/2;
                    y= (map.Height - logoHeight)/2;
                    using (Graphics g = Graphics.FromImage(map))
                    {
                        g.DrawImage(logo, x, y, logoWidth, logoHeight);
                        g.Save();
                        g.Dispose();
                    }
                }
            }

            return map;
        }
        /// <summary>
        /// Copies the matrix's enclosing rectangle, given as left, top, width and height, pixel for
        /// pixel into a bitmap one pixel larger on each axis. It then scales that copy back up to
        /// the matrix's full size, so the cropped code fills the requested area; e.g. rec
        /// {10,10,180,180} on a 200×200 matrix gives a 181×181 copy stretched to 200×200.
        /// </summary>
        private Bitmap deleteWhite(BitMatrix matrix)
        {
            int[] rec = matrix.getEnclosingRectangle();
            int resWidth = rec[2];
            int resHeight = rec[3];
            Bitmap resBitmap = new Bitmap(resWidth + 1, resHeight + 1);
            for (int i = 0; i < resHeight; i++)
            {
                for (int j = 0; j < resWidth; j++)
                {
                    if (matrix[j + rec[0], i + rec[1]])
                    {
                        resBitmap.SetPixel(j, i, Color.Black);
                    }
                    else
                    {
                        resBitmap.SetPixel(j, i, Color.White);
                    }
                }
            }
            return new Bitmap(resBitmap, matrix.Width, matrix.Height);
        }

        /// <summary>
        /// Checks the path, loads the image and decodes it; the loaded bitmap is disposed once
        /// Decode returns.
        /// </summary>
        public string DecodeFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new Exception(ResourceExternal.LoadResString("R1003", "Parameter error"));
            if (!File.Exists(path))
                throw new Exception(string.Format(ResourceExternal.LoadResString("R1004", "File not found: {0}"), path));

            using (var bitmap = (Bitmap)Image.FromFile(path))
            {
                return Decode(bitmap);
            }
        }

        /// <summary>
        /// Returns the decoded text, or a localized "No barcode recognized" message when nothing is
        /// found. When DecodeMultiple finds results, the returned string stays empty and the
        /// results are reachable only through m_oLastResults.
        /// </summary>
        public string Decode(Bitmap image)
        {
            bool istrymulti = m_bTryMultipleBarcodes;


            List<BarcodeFormat> barcodeFormatsToScan = null;
            // A null PossibleFormats lets the reader try every format, while the one-element list
            // limits it to QR.
            if (m_bTryOnlyMultipleQRCodes)
            {
                barcodeFormatsToScan = new List<BarcodeFormat>();
                barcodeFormatsToScan.Add(BarcodeFormat.QR_CODE);
            }
            string decoderContent = "";
            // The caller's PureBarcode setting is saved here because it is forced to true below;
            // the finally block restores it even when decoding throws.
            bool purebarcode = m_oBarcodeReader.Options.PureBarcode;
            try
            {
                m_oBarcodeReader.Options.PureBarcode = true;
                // Both lists are cleared, so LastResult and GetResultFound never report results
                // from an earlier image.
                m_oResultPoints.Clear();
                m_oLastResults.Clear();
                Result[] results = null;
                m_oBarcodeReader.Options.PossibleFormats = barcodeFormatsToScan;
                if (istrymulti)
                {
                    results = m_oBarcodeReader.DecodeMultiple(image);
                }
                else
                {
                    Result resSingle = m_oBarcodeReader.Decode(image);
                    if (resSingle != null)
                    {
                        results = new Result[] { resSingle };
                        decoderContent = GetResultText(resSingle);
                    }
                }
                // When the configured reader finds nothing, a MultiFormatReader with a hybrid
                // binarizer and no hints retries once. Its result is inserted by hand, because
                // this reader has no ResultFound event to do it.
                if (results == null)
                {
                    BinaryBitmap bitmap = new BinaryBitmap(new ZXing.Common.HybridBinarizer(new BitmapLuminanceSource(image)));
                    var tmpReader = new MultiFormatReader();
                    Result localResult = tmpReader.decode(bitmap);
                    if (localResult == null)
                    {
                        decoderContent = ResourceExternal.LoadResString("R1006", "No barcode recognized");
                        return decoderContent;
                    }
                    else
                    {
                        m_oLastResults.Insert(0, localResult);
                        // Windows line breaks are turned into \n only on this fallback path; the
                        // primary path returns GetResultText unchanged.
                        return localResult.Text.Replace("\r\n", "\n");
                    }
                }

            }
            finally
            {
                m_oBarcodeReader.Options.PureBarcode = purebarcode;
            }

            return decoderContent;
        }



    /// <summary>
    /// Writes an SVG rendering with BarcodeWriterSvg using the default margin, with no font,
    /// error-correction or EAN-13 strip settings. Content is passed as is, without the UTF-8
    /// re-encoding Encode applies to QR, and the file is written as UTF-8. CodeType2BarcodeFormat
    /// throws for kCode39Ex, which saveBarcodeFile never sends here.
    /// </summary>
    public void EncodeToSvgFile(string fileName,
    string content, CESEnum_CodeType codeType, int width,
      int height, bool pureBarcode = false)
        {
            var barcodeWriter = new BarcodeWriterSvg();
            barcodeWriter.Format = CodeType2BarcodeFormat(codeType);
            barcodeWriter.Options = new ZXing.Common.EncodingOptions
            {
                Height = height,
                Width = width,
                PureBarcode = pureBarcode,
            };

            // draw a barcode into a new SVG image
            SvgRenderer.SvgImage svgImage = barcodeWriter.Write(content);

            // save the image to a file
            File.WriteAllText(fileName, svgImage.Content, Encoding.UTF8);
        }




    /// <summary>
    /// Fills the ref outputs from the newest result and leaves all three unchanged when there is
    /// none. DecoderContent is the text plus a newline. When the parsed form has display text, a
    /// blank line, a localized label and that text are appended. Only in that case is a CODE_39
    /// result that Code39Extended recognizes renamed Code_39_Extended.
    /// </summary>
    public void GetResultFound(ref string codeTypeName, ref string DecoderContent, ref bool HasExtendedResult)
        {
            ZXing.Result result = LastResult();
            if (result == null)
                return;
            codeTypeName = result.BarcodeFormat.ToString();
            string resultStr = GetResultText(result);
            string resText = resultStr + Environment.NewLine;
            string resultDescribe = "";
            HasExtendedResult = this.HasExtendedResult(result, ref resultDescribe);
            if (!string.IsNullOrEmpty(resultDescribe))
            {
                resText = resText + "\r\n\r\n" + ResourceExternal.LoadResString("R1007", "Parsed result:") + "\r\n" + resultDescribe + Environment.NewLine + Environment.NewLine;
                if (result.BarcodeFormat == BarcodeFormat.CODE_39 && new Code39Extended().IsCode39Extended(resultStr))
                    codeTypeName = "Code_39_Extended";
            }
            DecoderContent = resText;
        }


        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Init()
        {
            // AutoRotate and TryInverted make the reader also try rotated and light-on-dark
            // images, and TryHarder spends more time to find harder codes.
            m_oBarcodeReader = new BarcodeReader { AutoRotate = true, TryInverted = true };
            m_oBarcodeReader.Options = new DecodingOptions { TryHarder = true };
            // The handlers must be attached before any Decode, since successful results reach
            // m_oLastResults only through OnResultFound.
            m_oBarcodeReader.ResultPointFound += OnResultPointFound;
            m_oBarcodeReader.ResultFound += OnResultFound;


            m_oResultPoints = new List<ResultPoint>();
            m_oLastResults = new List<Result>();
        }




        /// <summary>
        /// Returns an empty string for a null result; otherwise returns the result's own text,
        /// which may itself be null or empty.
        /// </summary>
        private string GetResultText(Result result)
        {
            if (result == null)
                return "";
            string resultText = result.Text;
            if (!string.IsNullOrEmpty(resultText))
            {
                resultText = resultText.Substring(0, resultText.Length);
            }
            return resultText;
        }


        /// <summary>
        /// Returns true when ZXing parses the result as anything other than plain text, such as a
        /// URI, and puts the parsed display text in displayResult. A null result gives false and an
        /// empty string.
        /// </summary>
        private bool HasExtendedResult(Result result, ref string displayResult)
        {
            displayResult = "";
            bool isExtended = false;
            if (result == null)
                return isExtended;
            ParsedResult parsedResult = ResultParser.parseResult(result);
            if (parsedResult != null)
            {
                isExtended = !(parsedResult is TextParsedResult);
                displayResult = parsedResult.DisplayResult;
                if (!string.IsNullOrEmpty(displayResult))
                    displayResult = displayResult.Substring(0, displayResult.Length);
                return isExtended;
            }
            isExtended = false;
            return isExtended;
        }




        /// <summary>
        /// A null point acts as a reset and clears the collected points.
        /// </summary>
        private void OnResultPointFound(ResultPoint point)
        {
            if (point == null)
            {
                m_oResultPoints.Clear();
                return;
            }
            m_oResultPoints.Add(point);
        }



        /// <summary>
        /// Inserting at index 0 keeps the newest result first, which is where LastResult reads it.
        /// </summary>
        private void OnResultFound(Result result)
        {
            m_oLastResults.Insert(0, result);
        }




        /// <summary>
        /// 值转换
        /// </summary>
        private BarcodeFormat CodeType2BarcodeFormat(CESEnum_CodeType codeType)
        {
            switch (codeType)
            {
                case CESEnum_CodeType.kQRCode:
                    return BarcodeFormat.QR_CODE;
                case CESEnum_CodeType.kPDF417:
                    return BarcodeFormat.PDF_417;
                case CESEnum_CodeType.kDataMatrix:
                    return BarcodeFormat.DATA_MATRIX;
                case CESEnum_CodeType.kCode39:
                    return BarcodeFormat.CODE_39;
                case CESEnum_CodeType.kCode128:
                    return BarcodeFormat.CODE_128;
                case CESEnum_CodeType.kITF:
                    return BarcodeFormat.ITF;
                case CESEnum_CodeType.kEan13:
                    return BarcodeFormat.EAN_13;
                // kCode39Ex and any undefined value throw with a localized message.
                default:
                    throw new Exception(
                        string.Format(
                            ResourceExternal.LoadResString("R1005", "不支持的码制{0}。"),
                            codeType));
            }
        }


        /// <summary>
        /// Converts the UTF-8 bytes of str to UTF-7 and reads those bytes back as UTF-8. Because
        /// UTF-7 output is ASCII, the result is str's UTF-7 form as text, e.g. "é" becomes "+AOk-".
        /// </summary>
        private string toLatin1(string str)
        {
            Encoding srcEncoding = new UTF8Encoding();
            Encoding dstEncoding = Encoding.UTF7;
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] temp = srcEncoding.GetBytes(str);
            byte[] result = Encoding.Convert(srcEncoding, dstEncoding, temp);
            str = utf8.GetString(result);
            return str;
        }


        /// <summary>
        /// Encodes the string in sEncode and maps each resulting byte to one char through
        /// ISO-8859-1, so the string carries the raw bytes one per char; e.g. with UTF-8, "é" gives
        /// the two chars "Ã©". ZXing's QR encoder uses ISO-8859-1 when given no CharacterSet hint,
        /// so these chars go back into the symbol as the original UTF-8 bytes.
        /// </summary>
        private string GetEncodingString(string srcString, string sEncode)
        {
            //Indicate the encoding of the source string.
            Encoding srcEncoding = Encoding.Unicode;
            //Indicate the encoding of the destination encoding.
            Encoding dstEncoding = Encoding.GetEncoding(sEncode);

            Encoding myEncoding1 = Encoding.GetEncoding("iso-8859-1");

            byte[] srcBytes = srcEncoding.GetBytes(srcString);

            // Get bytes according to the specified encoding in destination encoding. 
            byte[] dstBytes = Encoding.Convert(srcEncoding, dstEncoding, srcBytes);

            char[] dstChars = new char[myEncoding1.GetCharCount(dstBytes, 0, dstBytes.Length)];
            myEncoding1.GetChars(dstBytes, 0, dstBytes.Length, dstChars, 0);
            return new string(dstChars);
        }

        /// <summary>
        /// Reverses toLatin1 by treating the bytes of str as UTF-7 and decoding them, e.g. "+AOk-"
        /// back to "é".
        /// </summary>
        private string fmLatin1(string str)
        {
            Encoding utf8 = new UTF8Encoding();
            byte[] temp = utf8.GetBytes(str);
            byte[] result = Encoding.Convert(Encoding.UTF7, utf8, temp);
            str = utf8.GetString(result);
            return str;
        }

  }
}
