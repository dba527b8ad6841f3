namespace WpfApplication1 {
    using System.Windows;
    
    
    public partial class App : System.Windows.Application {
    }
}
