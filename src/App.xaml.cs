using System.Text.Json;
using System.Windows;

namespace MuSupervisor;

public partial class App : Application
{
}
