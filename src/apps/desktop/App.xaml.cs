using System.Windows;

namespace Assistant.App;

public partial class App : Application
{
}
