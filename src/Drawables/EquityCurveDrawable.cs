namespace MT4Platform.Mobile.Drawables;

/// <summary>
/// Draws Values as one line scaled to the rectangle: the lowest value at the bottom, the highest
/// at the top, the points spread evenly from left to right.
/// </summary>
public class EquityCurveDrawable : IDrawable
{
    public double[] Values { get; set; } = Array.Empty<double>();

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        var values = Values;
        if (values.Length < 2) return;
        double min = values.Min(), max = values.Max();
        var range = max - min > 0 ? max - min : 1;
        var path = new PathF();
        for (int i = 0; i < values.Length; i++)
        {
            var x = dirtyRect.Left + dirtyRect.Width * i / (values.Length - 1);
            var y = dirtyRect.Bottom - (float)((values[i] - min) / range) * dirtyRect.Height;
            if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
        }
        canvas.StrokeColor = Color.FromArgb("#3B82F6");
        canvas.StrokeSize = 2;
        canvas.DrawPath(path);
    }
}
