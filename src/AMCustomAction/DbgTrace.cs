using System;
using System.Windows.Forms;

namespace AuthManager
{
    public class DbgTrace
    {
        public static bool Init(string x)
        {
            return false;
        }

        public static void Write(params Object[] x)
        {
        }
        public static void Enter(params Object[] x)
        {
        }

        public static void Exit(params Object[] x)
        {
        }
    }
}
