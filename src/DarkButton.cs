/*
 * Paints a flat button entirely by itself. The mouse overrides keep hover and pressed flags and
 * ask for a repaint. OnPaint turns those flags and Enabled into one fill, clears to the parent's
 * background, draws the fill and a one-pixel border, then draws centred single-line text.
 */
namespace VPNClient;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A flat owner-drawn button that fills with the colour of its state (normal, hover, pressed),
/// draws its border and centres its text, greyed when disabled.
/// </summary>
internal class DarkButton : Button
{
    private bool _hover;
    private bool _pressed;

    public Color FillColor { get; set; } = DarkTheme.CardBgAlt;
    public Color HoverFill { get; set; } = DarkTheme.InputBg;
    public Color PressFill { get; set; } = DarkTheme.InnerBg;
    public Color BorderColor { get; set; } = DarkTheme.CardBorder;

    public DarkButton()
    {
        // UserPaint hands all drawing to OnPaint, and the double-buffering flags draw off-screen
        // first, so the repaint on every mouse change does not flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also drops the pressed flag, so a press dragged off the button is not left drawn
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Disabled wins over pressed, and pressed over hover: a held button under the mouse uses
        // PressFill.
        Color fill = !Enabled ? DarkTheme.InnerBg : _pressed ? PressFill : _hover ? HoverFill : FillColor;
        e.Graphics.Clear(Parent?.BackColor ?? DarkTheme.AppBg);
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(Enabled ? BorderColor : DarkTheme.CardBorder))
        {
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            e.Graphics.FillRectangle(brush, rect);
            e.Graphics.DrawRectangle(pen, rect);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : DarkTheme.TextSecondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
