namespace NorveRix
{
    /// <summary>
    /// Receives the events posted on the EventBus.
    /// </summary>
    public interface IEventNotification
    {
        void Notify(string eventName, object eventArg);
    }
}
