/*
 * A float rectangle laid out left, top, right, bottom for Direct2D, and an exception for failed
 * Direct2D calls.
 */
using System;
using System.Runtime.InteropServices;

namespace NorreTix
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct RectF4
    {
        public float L, T, R, B;
        public RectF4(float l, float t, float r, float b) { L = l; T = t; R = r; B = b; }
    }

    internal class Direct2DException : Exception
    {
        /// <summary>
        /// The HRESULT prints as eight hex digits, so -1 shows as FFFFFFFF.
        /// </summary>
        public Direct2DException(string what, int hr) : base(what + " failed: 0x" + hr.ToString("X8")) { }
    }
}
