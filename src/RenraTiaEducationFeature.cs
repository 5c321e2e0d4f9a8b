/*
 * Holds the process-wide switch for the education feature, set once at start-up from
 * RenraTia:Education:IsEnabled. It is on until something switches it off.
 */
namespace RenraTia;

public static class RenraTiaEducationFeature
{
    public static bool Enabled { get; private set; } = true;

    public static void SetEnabled(bool enabled)
    {
        Enabled = enabled;
    }
}
