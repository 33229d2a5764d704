using System.ComponentModel;
using System.Windows;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Tells whether code runs inside the XAML designer, which is what the design-time
    /// constructors check.
    /// </summary>
    public static class ExtensionsForDesignTime
    {
        public static bool IsInDesignTime(this object o)
        {
            return DesignerProperties.GetIsInDesignMode(o as DependencyObject ?? new DependencyObject());
        }
    }
}
