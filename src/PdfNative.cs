/*
 * Describes failures when opening a PDF and the geometry of its pages. PdfOpenException turns a
 * numeric open error into a user-facing message, and PdfPageSize packs a page's size, rotation and
 * box edges into a keyed dictionary.
 */
using System;
using System.Collections.Generic;

namespace PdfWorkbench
{
    internal sealed class PdfOpenException : Exception
    {
        public readonly uint ErrorCode;
        /// <summary>
        /// Code 4 gets the password message; every other code is quoted inside a generic one.
        /// </summary>
        public PdfOpenException(uint code)
            : base(code == 4 ? "PDF 需要正确的打开密码。" : $"PDFium 无法打开此文件（错误 {code}）。")
        {
            ErrorCode = code;
        }
    }

    internal sealed class PdfPageSize
    {
        public double Width;
        public double Height;
        public int Rotation;
        public float Left;
        public float Bottom;
        public float Right;
        public float Top;

        /// <summary>
        /// Rotation is held in quarter turns and emitted in degrees, so a stored 3 becomes 270.
        /// </summary>
        public Dictionary<string, object> ToObject() => new Dictionary<string, object>
        {
            ["width"] = Width,
            ["height"] = Height,
            ["rotation"] = Rotation * 90,
            ["left"] = Left,
            ["bottom"] = Bottom,
            ["right"] = Right,
            ["top"] = Top
        };
    }
}
