using System.Drawing;
using System.Windows.Forms;
using WelneMex.Log;

namespace WelneMex.Controls
{
    public class MessageDlg : Form
    {
        public Button btnOk = new Button { Text = "OK", Location = new Point(297, 70), DialogResult = DialogResult.OK };
        private readonly PictureBox _icon = new PictureBox { Location = new Point(12, 12), Size = new Size(32, 32) };
        private readonly Label _message = new Label { Location = new Point(56, 12), Size = new Size(316, 50) };

        public MessageDlg()
        {
            ClientSize = new Size(384, 105);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = btnOk;
            Controls.AddRange(new Control[] { _icon, _message, btnOk });
        }

        public string Message
        {
            get { return _message.Text; }
            set { _message.Text = value; }
        }

        public Image MsgIcon
        {
            get { return _icon.Image; }
            set { _icon.Image = value; }
        }

        public Image GetImageFromType(MessageType type)
        {
            switch (type)
            {
                case MessageType.Error:
                case MessageType.Critical:
                case MessageType.Exception:
                    return SystemIcons.Error.ToBitmap();
                case MessageType.Warn:
                    return SystemIcons.Warning.ToBitmap();
                case MessageType.Question:
                    return SystemIcons.Question.ToBitmap();
                default:
                    return SystemIcons.Information.ToBitmap();
            }
        }
    }
}
