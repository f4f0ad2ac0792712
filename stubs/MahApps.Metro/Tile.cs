// Stand-in for MahApps.Metro's Tile: a plain Button that shows its content.
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class Tile : Button
    {
    }
}
