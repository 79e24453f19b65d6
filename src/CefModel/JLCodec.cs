/*
 * Converts strings to byte arrays and back, in UTF-8 or UTF-16 little-endian. Each outcome comes
 * back as a JLResponseCodec instead of an exception. Success carries code 0 with the bytes or
 * string in data. Any exception gives code -1 with its message in msg.
 */
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace CefTools.CefModel
{
    class JLCodec
    {
        public ChromiumWebBrowser web;
        public JLCodec(ChromiumWebBrowser web)
        {
            this.web = web;
        }

        /// <summary>
        /// A null string makes GetBytes throw, which comes back as code -1. Example: "é" becomes
        /// the two bytes 0xC3 0xA9.
        /// </summary>
        public JLResponseCodec tranUTF8ToBytes(string str)
        {
            try {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
                return JLResponseCodec.newInstance(0, bytes);
            }catch(Exception e) {
                return JLResponseCodec.newInstance(-1, e.Message);
            }
        }

        public JLResponseCodec tranUnicodeToBytes(string str)
        {
            try {
                // Encoding.Unicode is UTF-16 little-endian, two bytes per basic-plane character,
                // so "A" gives 0x41 0x00.
                byte[] bytes = System.Text.Encoding.Unicode.GetBytes(str);
                return JLResponseCodec.newInstance(0, bytes);
            } catch (Exception e) {
                return JLResponseCodec.newInstance(-1, e.Message);
            }
        }

        public JLResponseCodec tranBytesToUTF8(byte[] bytes)
        {
            try {
                // Invalid UTF-8 sequences don't throw: the default decoder puts U+FFFD in their
                // place, so mainly a null array reaches the -1 path.
                string result = System.Text.Encoding.UTF8.GetString(bytes);
                // The cast to object selects the (code, data) overload. A plain string argument
                // would bind to the (code, msg) overload and put the text in msg instead of data.
                return JLResponseCodec.newInstance(0, (object)result);
            } catch (Exception e) {
                return JLResponseCodec.newInstance(-1, e.Message);
            }
        }

        public JLResponseCodec tranBytesToUnicode(byte[] bytes)
        {
            try {
                // An odd byte count leaves half a character at the end, which decodes to U+FFFD
                // rather than failing.
                string result = System.Text.Encoding.Unicode.GetString(bytes);
                return JLResponseCodec.newInstance(0, (object)result);
            } catch (Exception e) {
                return JLResponseCodec.newInstance(-1, e.Message);
            }
        }
    }

    class JLResponseCodec
    {
        public int code { get; set; }
        public string type { get; set; }
        public string msg { get; set; }
        public object data { get; set; }

        /// <summary>
        /// The private constructor makes the static newInstance overloads the only way to build a
        /// result. The two-argument overloads leave either data or msg null.
        /// </summary>
        private JLResponseCodec() { }
        public static JLResponseCodec newInstance(int code, object data, string msg)
        {
            JLResponseCodec codec = new JLResponseCodec();
            codec.code = code;
            codec.data = data;
            codec.msg = msg;
            return codec;
        }

        public static JLResponseCodec newInstance(int code, object data)
        {
            JLResponseCodec codec = new JLResponseCodec();
            codec.code = code;
            codec.data = data;
            return codec;
        }

        public static JLResponseCodec newInstance(int code, string msg)
        {
            JLResponseCodec codec = new JLResponseCodec();
            codec.code = code;
            codec.msg = msg;
            return codec;
        }


    }
}
