/*
 * Two plain mutable holders: an integer point with x and y, and an integer size with w and h. Each
 * is set through its constructor and can be changed afterwards.
 */
using CefSharp.WinForms;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;

namespace CefTools.CefModel
{
    public class JLCefPoint
    {
        public JLCefPoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; set; }
        public int y { get; set; }
    }

    public class JLCefSize
    {
        public JLCefSize(int w, int h)
        {
            this.w = w;
            this.h = h;
        }

        public int w { get; set; }
        public int h { get; set; }
    }
}
