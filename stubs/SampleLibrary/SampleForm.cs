// Stands in for the caller's library under test, which the helper hosts.
using System.Resources;
using System.Windows.Forms;

namespace SampleLibrary
{
    public class SampleForm : Form
    {
        public SampleForm()
        {
            ResourceManager resources = new ResourceManager("SampleLibrary.Strings", GetType().Assembly);
            Text = resources.GetString("Title") + " " + GetType().Assembly.Location;
        }
    }
}
