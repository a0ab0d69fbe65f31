using System.Windows;

namespace PhotoshopSlider;

/// <summary>The tray program: no main window; it ends through Exit or Shutdown.</summary>
public partial class App : Application
{
}
