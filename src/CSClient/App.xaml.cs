using System.Windows;

namespace CSClient
{
    public partial class App : Application
    {
    }
}
