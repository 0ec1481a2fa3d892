namespace Fennorix
{
    /// <summary>
    /// The app's notification holder; nothing is read from it yet.
    /// </summary>
    public class AppNotification
    {
    }
}
