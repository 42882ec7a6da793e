/*
 * Enables visual styles and runs MainForm over a new ProductAdapter.
 */
using System.Windows.Forms;

namespace RegistryForgeUltimate;

public static class Program
{
 [STAThread]
 public static void Main(){Application.EnableVisualStyles();Application.Run(new MainForm(new ProductAdapter()));}
}
