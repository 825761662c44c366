using System.Windows.Forms;

namespace WelsaTo
{
    internal sealed partial class LauncherForm
    {
    }
}
