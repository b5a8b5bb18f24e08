using System;
using System.IO;
using System.Windows.Forms;

namespace AuthManager
{
    public class Trace
    {
        private static bool bLog = false;
        private static string LogFileName;
        private static int IndentLevel = 0;
        private static String IndentSpaces = "";

        public static bool Init(string logFileName)
        {
            if (bLog)
            {
                if (logFileName == LogFileName)
                {
                    return true;
                }
            }
            try
            {
                StreamWriter sw = new StreamWriter(logFileName, true);
                sw.WriteLine("---------------- Contoso Install Log starts ----------------");
                sw.Close();
                bLog = true;
                LogFileName = logFileName;
            }
            catch
            {
                bLog = false;
                MessageBox.Show("Cannot open log file");
                throw;
            }
            return true;
        }

        public static void Write(string str)
        {
            if (bLog)
            {
                StreamWriter sw = new StreamWriter(LogFileName, true);
                String s = DateTime.Now.ToString("HH:mm:ss ");
                sw.WriteLine(s + IndentSpaces + str);
                sw.Close();
            }
        }

        public static void Write(string fmt, params Object[] args)
        {
            if (bLog)
            {
                Write(String.Format(fmt, args));
            }
        }

        public static void Enter(string str)
        {
            Write(str + " -->");
            IncreaseIndent();
        }

        public static void Enter(string fmt, params Object[] args)
        {
            Enter(String.Format(fmt, args));
        }

        public static void Exit(string str)
        {
            DecreaseIndent();
            Write("<-- " + str);
        }
        public static void Exit(string fmt, params Object[] args)
        {
            Exit(String.Format(fmt, args));
        }


        private static void IncreaseIndent()
        {
            IndentLevel += 2;
            IndentSpaces = new string(' ', IndentLevel);
        }

        private static void DecreaseIndent()
        {
            if (IndentLevel >= 2)
            {
                IndentLevel -= 2;
            }
            IndentSpaces = new string(' ', IndentLevel);
        }
    }
}
