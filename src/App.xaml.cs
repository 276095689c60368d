using System.Windows;

namespace BriveTia
{
    public partial class App : Application
    {
    }
}
