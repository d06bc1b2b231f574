/*
 * The launcher's built-in art: a vector logo, the tray icon, a plain banner placeholder (there is
 * no banner art), and theme images loaded from the cache without keeping the file open.
 */
using System; using System.Drawing; using System.IO; using System.Runtime.InteropServices; using System.Windows.Media; using System.Windows.Media.Imaging;
using Point=System.Drawing.Point;
using Pen=System.Drawing.Pen;
namespace ObdeDex {
public static class Branding {
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
    private static System.Windows.Media.Brush Color(string value) { return (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(value); }
    /// <summary>
    /// The only named image is the logo, "AppLogo".
    /// </summary>
    public static ImageSource Image(string name) { if(name!="AppLogo") throw new ArgumentException(name); return MakeLogo(); }
    public static Icon Icon() { return MakeTrayIcon(); }
    public static ImageSource Banner() { return new DrawingImage(new GeometryDrawing(Color("#10162C"),null,new RectangleGeometry(new System.Windows.Rect(0,0,960,300)))); }
    public static ImageSource LocalImage(string path) {
        SafePath.Check(path);
        using(var stream=File.OpenRead(path)){var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;}
    }
    private static ImageSource MakeLogo() {
        // A 32-unit square with a hexagon and inner lines, drawn as a vector image.
        var drawing=new GeometryDrawing(Color("#72CCFF"),new System.Windows.Media.Pen(Color("#252C4F"),2),Geometry.Parse("M 0,0 L 32,0 32,32 0,32 Z M 6,10 L 16,4 26,10 26,22 16,28 6,22 Z M 6,10 L 16,16 26,10 M 16,16 L 16,28"));
        return new DrawingImage(drawing);
    }
    /// <summary>
    /// Icon.FromHandle does not take ownership of the handle, so the icon is cloned before
    /// DestroyIcon frees the handle from GetHicon.
    /// </summary>
    private static Icon MakeTrayIcon() { using var bitmap=new Bitmap(32,32); using (var graph=System.Drawing.Graphics.FromImage(bitmap)) { graph.Clear(System.Drawing.Color.FromArgb(185,235,135)); using var pen=new Pen(System.Drawing.Color.FromArgb(23,39,22),2); graph.DrawPolygon(pen,new Point[]{new Point(7,11),new Point(16,6),new Point(25,11),new Point(25,22),new Point(16,27),new Point(7,22)}); graph.DrawLines(pen,new Point[]{new Point(7,11),new Point(16,16),new Point(25,11)}); graph.DrawLine(pen,16,16,16,27); } IntPtr handle=bitmap.GetHicon(); try { return (Icon)System.Drawing.Icon.FromHandle(handle).Clone(); } finally { DestroyIcon(handle); } }
}
public static class WindowFrame {
    /// <summary>
    /// With borderless, the system frame goes and the XAML's own title bar, minimise and close
    /// buttons stand in for it; the edges still resize the window.
    /// </summary>
    public static void Apply(System.Windows.Window window,bool borderless) {
        if(!borderless)return;
        window.WindowStyle=System.Windows.WindowStyle.None;
        System.Windows.Shell.WindowChrome.SetWindowChrome(window,new System.Windows.Shell.WindowChrome{CaptionHeight=0,ResizeBorderThickness=new System.Windows.Thickness(6),GlassFrameThickness=new System.Windows.Thickness(0)});
    }
}
}
