namespace MelviRix.Message
{
    // 008 names IMessageSender<Notification> in a using alias and calls nothing on it.
    public interface IMessageSender<T>
    {
    }

    public class Notification
    {
    }
}
