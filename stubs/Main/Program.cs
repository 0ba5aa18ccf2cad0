/*
 * Stand-in for the game Main.exe: opens a blank window, so a launch from the launcher can be seen
 * and the updater meets a running game.
 */
internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new Form { Text = "Main.exe (stand-in del juego)", ClientSize = new Size(640, 480) });
}
