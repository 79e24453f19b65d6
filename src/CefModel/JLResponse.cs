/*
 * Envelope returned to page JavaScript: code (0 for success, -1 for failure in JLProcess), a type
 * tag such as procId or output, a text msg and free data. The newInstance overloads fill different
 * subsets, and WAVFormat extends it with WAV header fields.
 */
using System.Text;

namespace CefTools.CefModel
{
    public class JLResponse
    {

        /// <summary>
        /// Public so object initialisers and WAVFormat can construct it.
        /// </summary>
        public JLResponse()
        {
        }
        private JLResponse(int code,string type, string msg)
        {
            this.code = code;
            this.type = type;
            this.msg = msg;
        }

        public static JLResponse newInstance(int code, string msg)
        {
            return new JLResponse(code,null,msg);
        }
        public static JLResponse newInstance(int code, string type, string msg)
        {
            return new JLResponse(code,type,msg);
        }
        /// <summary>
        /// Chosen over the msg overload only when the third argument is not statically a string:
        /// newInstance(0, procId, process.Id) puts the int in data, while a string output line
        /// lands in msg.
        /// </summary>
        public static JLResponse newInstance(int code,string type,object data)
        {
            return new JLResponse() { code = code,type=type,data= data };
        }
        public static JLResponse newInstance(int code, string type, string msg,object data)
        {
            return new JLResponse() { code = code, type = type,msg=msg, data = data };
        }
       
        public static JLResponse newInstance(int code, object data)
        {
            return new JLResponse() { code = code, data = data };
        }
        /// <summary>
        /// 返回码
        /// </summary>
        public int code { get; set; }
  

        /// <summary>
        /// 消息类型
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// 返回消息
        /// </summary>
        public string msg { get; set; }


        /// <summary>
        /// 返回数据
        /// </summary>
        public object data { get; set; }


    }
    /// <summary>
    /// 音频格式信息
    /// </summary>
    class WAVFormat : JLResponse
    {
        /// <summary>
        /// 采样率
        /// </summary>
        public int SampleRate { get; set; }

        /// <summary>
        ///通道数, 1:单声道, 2:双声道
        /// </summary>
        public int Channels { get; set; }


        /// <summary>
        /// 位深, 8:8位,  16:16位
        /// </summary>
        public int BitsPerSample { get; set; }

        /// <summary>
        /// 编码格式
        /// </summary>
        public string Encoding { get; set; }
    }
}
