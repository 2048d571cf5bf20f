using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;
namespace DeviceBattery;


/// <summary>
/// Rect is already in canvas units, so Cx and Cy give the key's centre in the same space as
/// KeyMap.Canvas.
/// </summary>
public sealed record KeySlot(int Slot, string Name, int Code, RectangleF Rect)
{
    public double Cx => Rect.X + Rect.Width / 2f;
    public double Cy => Rect.Y + Rect.Height / 2f;
}
