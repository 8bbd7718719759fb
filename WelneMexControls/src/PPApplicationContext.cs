/*
 * One ApplicationContext is shared across the process and created on first use;
 * SingleInstanceManager sets its MainForm and runs the message loop on it, so the loop ends when
 * that form closes.
 */
using System.Windows.Forms;

namespace WelneMex.Controls
{
    public class PPApplicationContext : ApplicationContext
    {
        private static PPApplicationContext _me;

        private PPApplicationContext()
        {
        }

        public static PPApplicationContext Me
        {
            get
            {
                // Every call after the first returns the same instance.
                if (_me == null)
                {
                    _me = new PPApplicationContext();
                }
                return _me;
            }
        }
    }
}
