using System.Windows.Forms;

namespace NordeTia
{
    public partial class MainForm : Form
    {
    }
}
