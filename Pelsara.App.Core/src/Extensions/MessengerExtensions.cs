using CommunityToolkit.Mvvm.Messaging;

namespace Pelsara.App.Extensions;

public static class MessengerExtensions
{
    /// <summary>
    /// Sends a message with the runtime type of the message.
    /// </summary>
    /// <param name="messenger">The messenger instance.</param>
    /// <param name="message">The message to send.</param>
    /// <remarks>
    /// Use this when the message is only known as <see cref="object"/>. The message is sent
    /// as its runtime type, so recipients registered for that type receive it.
    /// </remarks>
    public static void SendTyped(this IMessenger messenger, object message)
    {
        var messageType = message.GetType();
        // Messenger.Send is generic, so a sender closed over the runtime type is built; sending as
        // object would reach only recipients registered for object.
        var sender = (IMessageSender)Activator.CreateInstance(typeof(MessageSender<>).MakeGenericType(messageType))!;
        sender.Send(messenger, message);
    }

    private interface IMessageSender
    {
        void Send(IMessenger messenger, object message);
    }

    /// <summary>
    /// The class constraint matches the one IMessenger.Send places on message types.
    /// </summary>
    private class MessageSender<TMessage> : IMessageSender where TMessage : class
    {
        public void Send(IMessenger messenger, object message)
        {
            messenger.Send((TMessage)message);
        }
    }
}
