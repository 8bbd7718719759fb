using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneMex.Controls
{
    public class TextInput : PromptDialog
    {
        /// <summary>
        /// Takes the text typed; false keeps the dialog open.
        /// </summary>
        public event Func<string, bool> ValidateInput;

        private readonly TextBox _textBox = new TextBox { Location = new Point(12, 36), Width = 360 };

        public TextInput()
        {
            Controls.Add(_textBox);
            ActiveControl = _textBox;
            _btnOk.Click += OnOk;
        }

        public string InputLabel
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }

        /// <summary>
        /// The text accepted with OK; empty when the dialog closed otherwise.
        /// </summary>
        public string Input { get; private set; } = string.Empty;

        private void OnOk(object sender, EventArgs e)
        {
            string text = _textBox.Text.Trim();
            if (ValidateInput != null && !ValidateInput(text))
            {
                _label.ForeColor = Color.Red;
                _label.Text = "'" + text + "' is not valid. Try again:";
                return;
            }
            Input = text;
            Close();
        }
    }
}
