/*
 * Base form for the main window, with three virtual hooks that SingleInstanceManager calls:
 * HandleArguments at the first and later launches, ShowAndBringToFront, and DoLastTimeTasks at
 * exit.
 */
namespace WelneMex.Controls
{
    public class MainFormBase : System.Windows.Forms.Form
    {
        public MainFormBase()
        {
        }

        public virtual void HandleArguments(string[] args, bool fromFirstInstance)
        {
        }

        public virtual void ShowAndBringToFront()
        {
            // Show comes first so that a hidden form is visible before it is activated and raised.
            this.Show();
            this.Activate();
            this.BringToFront();
        }

        public virtual void DoLastTimeTasks()
        {
        }
    }
}
