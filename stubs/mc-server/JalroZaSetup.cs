// Stand-in for the launcher's update installer, the file update.xml names: it installs nothing and exits.
internal static class JalroZaSetup
{
    private static void Main()
    {
    }
}
