// Stand-in for the application server's log API: writes each message with its type to the console
// and keeps the messages where a test can read them.
using System;
using System.Collections;

namespace GrassValley.Mseries.AppServerLog
{
    public enum EntryPtMsgType
    {
        eeMsg,
        eeWarning,
        eeError,
        eeException
    }

    public interface IAppServerLog
    {
        void LogMsg(EntryPtMsgType msgType, int code, string msg);
    }

    public class ConsoleLog : IAppServerLog
    {
        private ArrayList m_messages = new ArrayList();

        public void LogMsg(EntryPtMsgType msgType, int code, string msg)
        {
            string line = string.Format("{0}: {1}", msgType, msg);
            lock (m_messages)
            {
                m_messages.Add(line);
            }
            Console.WriteLine(line);
        }

        public bool Contains(string text)
        {
            return Count(text) > 0;
        }

        public int Count(string text)
        {
            int count = 0;
            lock (m_messages)
            {
                foreach (string line in m_messages)
                {
                    if (line.Contains(text))
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
