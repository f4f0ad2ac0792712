// Stand-in for MahApps.Metro's MetroProgressBar: a plain ProgressBar.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroProgressBar : ProgressBar
    {
    }
}
