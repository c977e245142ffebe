namespace MuseDesktop;

/// <summary>The rail's flat icon button: a white glyph on the dark rail, no border, and a shade
/// under the pointer.</summary>
internal sealed class GxButton : Button
{
    /// <summary>The DeskBridge red: the rail edge, the title mark and the URL accent.</summary>
    public static readonly Color GxRed = Color.FromArgb(229, 37, 56);

    public GxButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.FromArgb(34, 34, 52);
        BackColor = Color.FromArgb(11, 11, 18);
        ForeColor = Color.White;
        Cursor = Cursors.Hand;
    }
}
