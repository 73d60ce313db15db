using System.Windows;

namespace mileMex {
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
