// Stand-in for the outside LoadingCircle spinner control, rewritten here with only the members the program sets.
// While Active it turns for real: a timer at RotationSpeed ms moves the bright spoke round the NumberSpoke spokes.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class LoadingCircle : Control
{
    public enum StylePresets { MacOSX }

    private readonly Timer timer = new Timer();
    private int position;

    public LoadingCircle()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Color = Color.DarkGray;
        NumberSpoke = 12;
        SpokeThickness = 2;
        InnerCircleRadius = 5;
        OuterCircleRadius = 11;
        RotationSpeed = 80;
        timer.Tick += delegate { position = (position + 1) % Math.Max(1, NumberSpoke); Invalidate(); };
    }

    public Color Color { get; set; }
    public int NumberSpoke { get; set; }
    public int SpokeThickness { get; set; }
    public int InnerCircleRadius { get; set; }
    public int OuterCircleRadius { get; set; }

    public int RotationSpeed
    {
        get { return timer.Interval; }
        set { timer.Interval = Math.Max(1, value); }
    }

    public bool Active
    {
        get { return timer.Enabled; }
        set { timer.Enabled = value; Invalidate(); }
    }

    /// <summary>The MacOSX preset: twelve thin spokes on a small ring.</summary>
    public StylePresets StylePreset
    {
        get { return StylePresets.MacOSX; }
        set { NumberSpoke = 12; SpokeThickness = 2; InnerCircleRadius = 5; OuterCircleRadius = 11; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        PointF center = new PointF(Width / 2f, Height / 2f);
        for (int i = 0; i < NumberSpoke; i++)
        {
            // The spoke at the current position is brightest; the ones behind it fade out.
            int age = (position - i + NumberSpoke) % NumberSpoke;
            int alpha = Active ? 255 - age * 200 / NumberSpoke : 60;
            double angle = Math.PI * 2 * i / NumberSpoke;
            PointF from = new PointF(center.X + (float)(InnerCircleRadius * Math.Cos(angle)), center.Y + (float)(InnerCircleRadius * Math.Sin(angle)));
            PointF to = new PointF(center.X + (float)(OuterCircleRadius * Math.Cos(angle)), center.Y + (float)(OuterCircleRadius * Math.Sin(angle)));
            using (Pen pen = new Pen(Color.FromArgb(alpha, Color), SpokeThickness))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                e.Graphics.DrawLine(pen, from, to);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
