using System.Windows;

namespace IxvabexSetup;

public partial class App : Application
{
}
