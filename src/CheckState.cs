namespace MuseDesktop;

/// <summary>How one setup check came out. Named like System.Windows.Forms.CheckState; inside this
/// namespace this one wins.</summary>
internal enum CheckState
{
    Ok,
    Warn,
    Missing,
}
