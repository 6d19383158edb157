using System.Windows;

namespace Transferly;

public partial class App : Application
{
}
