/*
 * Holds the accepted upper-case type names: input file types checked for F# and S# arguments, and
 * QR image formats checked for QRF#, both with case-sensitive List.Contains.
 */
using System.Collections.Generic;

namespace FiskalizujEXE.support
{
    public static class Const
    {
        public static List<string> FileTypes = new List<string>
        {
            "TXT",
            "CSV",
            "JSON"
        };

        public static List<string> QrFileTypes = new List<string>
        {
            "PNG",
            "JPG",
            "IMG",
            "GIF",
            "WMF",
            "TIFF"
        };
    }

}
