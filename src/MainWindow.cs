using System.Windows;

namespace Victoria
{
    /// <summary>
    /// Ventana principal del programa, que trabaja en segundo plano sin mostrarla.
    /// </summary>
    public class MainWindow : Window
    {
    }
}
