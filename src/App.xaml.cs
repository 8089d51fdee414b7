using System.Windows;

namespace OpenClawInstaller
{
    public partial class App : Application
    {
    }
}
