using System.Media;

namespace OpenPrintManager.Core;

/// <summary>Short system sounds for finished snips, when <see cref="Settings.Sons"/> is on.</summary>
public static class Sfx
{
    /// <summary>
    /// Both sounds depend on the Sons setting. When it is off, neither method plays anything.
    /// </summary>
    public static void Snip(Settings st)
    {
        if (st.Sons) SystemSounds.Asterisk.Play();
    }

    public static void Bubble(Settings st)
    {
        if (st.Sons) SystemSounds.Exclamation.Play();
    }
}
