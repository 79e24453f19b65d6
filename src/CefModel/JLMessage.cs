/*
 * Routes string messages from native code to JavaScript callbacks registered under names. The
 * static queue maps each name to the callbacks of every JLMessage instance. Each instance's
 * bindMessages records the one callback it has bound per name, so several instances can listen on
 * a name but none twice. sendMessage reaches the live callbacks of one name, and sendMessageToAll
 * those of all names. Each callback gets the result of JLResponse.newInstance(0, message).
 */
using CefSharp;
using System;
using System.Collections.Generic;

namespace CefTools.CefModel
{
    class JLMessage
    {
        private static JLMessage message = null;
        private static Dictionary<string, List<IJavascriptCallback>> queue = new Dictionary<string, List<IJavascriptCallback>>();
        private Dictionary<string, IJavascriptCallback> bindMessages = new Dictionary<string, IJavascriptCallback>();
        public JLMessage()
        {

        }

        public void test()
        {
            Console.WriteLine("ok");
        }

        /// <summary>
        /// Returns false for a null, non-executable or disposed callback, or when this instance
        /// already bound the name. Example: instance A binds "login", so queue["login"] is [a].
        /// Instance B binds "login" and the list becomes [a, b]. A binding "login" again returns
        /// false.
        /// </summary>
        public bool bindMessage(string name,IJavascriptCallback callback)
        {
            if (callback == null)
            {
                return false;
            }

            if (!callback.CanExecute || callback.IsDisposed)
            {
                return false;
            }

            if (queue.ContainsKey(name))
            {
                List<IJavascriptCallback> list = queue[name];
                if (bindMessages.ContainsKey(name))
                {
                    return false;
                }
                list.Add(callback);
                bindMessages.Add(name, callback);
                return true;
            }
            else
            {
                List<IJavascriptCallback> list = new List<IJavascriptCallback>();
                list.Add(callback);
                queue[name] = list;
                bindMessages.Add(name, callback);
                return true;
            }
        }

        /// <summary>
        /// Removes only this instance's callback. The name stays in queue, possibly with an empty
        /// list. It returns true even when nothing was bound.
        /// </summary>
        public bool unBindMessage(string name)
        {
            if (!bindMessages.ContainsKey(name))
            {
                return true;
            }
            IJavascriptCallback cba = bindMessages[name];
            bindMessages.Remove(name);
            queue[name].Remove(cba);
            return true;
        }

        /// <summary>
        /// Callbacks that are disposed or can't execute stay in the lists and are skipped, not
        /// removed. A callback bound under several names receives the message once per name.
        /// </summary>
        public bool sendMessageToAll(string message)
        {
            foreach(KeyValuePair<string, List<IJavascriptCallback>> item in queue)
            {
                foreach (IJavascriptCallback cba in item.Value)
                {

                    if (cba != null)
                    {
                        if (cba.CanExecute && !cba.IsDisposed)
                        {
                            cba.ExecuteAsync(JLResponse.newInstance(0, message));
                        }

                    }
                }
            }
            return true;
        }

        /// <summary>
        /// An unknown name returns true without sending anything. ExecuteAsync isn't awaited, so
        /// true only means the calls were started.
        /// </summary>
        public bool sendMessage(string name,string message)
        {
            if (!queue.ContainsKey(name))
            {
                return true;
            }
            foreach(IJavascriptCallback cba in queue[name])
            {
                if (cba != null)
                {
                    if (cba.CanExecute && !cba.IsDisposed)
                    {
                        cba.ExecuteAsync(JLResponse.newInstance(0, message));
                    }
                }
            }
            return true;
        }
    }
}
