// Stand-in for FontAwesome.WPF (an icon control), which no registry here serves.
// A blank placeholder of the icon's size; the icon name is kept but nothing is drawn.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public class ImageAwesome : FrameworkElement
    {
        public string Icon { get; set; }
    }
}
