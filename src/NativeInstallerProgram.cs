/*
 * Entry point that stops with an error box on 32-bit Windows, otherwise configures networking and
 * runs the installer wizard until it closes.
 */
using System;
using System.Windows.Forms;

namespace PriroDex.PublicInstaller {
  internal static class NativeInstallerProgram {
    [STAThread]
    static void Main() {
      if (!Environment.Is64BitOperatingSystem) {
        MessageBox.Show("PriroDex benötigt Windows 64 Bit.", "PriroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      // Networking is set up before the wizard exists, so its requests use that configuration.
      PublicRuntimeSupport.ConfigureNetwork();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new NativeInstallerWizard());
    }
  }
}
