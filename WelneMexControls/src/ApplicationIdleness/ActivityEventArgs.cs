/*
 * Event data holding one ActivityMessages value, set when the object is built and read-only
 * afterwards.
 */
namespace WelneMex.Controls.ApplicationIdleness
{
    public class ActivityEventArgs : System.EventArgs
    {
        private ActivityMessages _Message;
        public ActivityEventArgs(ActivityMessages message)
        {
            _Message = message;
        }
        public ActivityMessages Message
        {
            get { return _Message; }
        }
    }
}
