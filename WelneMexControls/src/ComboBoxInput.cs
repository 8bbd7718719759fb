using System.Drawing;
using System.Windows.Forms;

namespace WelneMex.Controls
{
    public class ComboBoxInput : PromptDialog
    {
        private readonly ComboBox _comboBox = new ComboBox { Location = new Point(12, 36), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };

        public ComboBoxInput()
        {
            Controls.Add(_comboBox);
            ActiveControl = _comboBox;
            _btnOk.Click += (s, e) => Close();
        }

        public string LblText
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }

        public ComboBox.ObjectCollection Items => _comboBox.Items;

        public int SelectedIndex
        {
            get { return _comboBox.SelectedIndex; }
            set { _comboBox.SelectedIndex = value; }
        }

        public object SelectedItem => _comboBox.SelectedItem;
    }
}
