/*
 * Owns one native client handle and exposes it as connect, event-polling and chat-sending methods.
 * The constructor creates the handle with fc_init, and disposal releases it with fc_uninit. The
 * other methods pass the same handle to a native call and turn a nonzero return code into an
 * exception. Event polling is the exception: it turns a nonzero code into a null result. Each
 * polled event is wrapped in the subclass that matches its native type.
 */
using System;

using FaldonClientAPI.Events;

namespace FaldonClientAPI
{
    public class FaldonClient : IDisposable
    {
        /* Faldon client encapsulation. */

        // Faldon client handle/state.

        unsafe NativeMethods.fc* _fc;

        #region High-level methods
        public unsafe FaldonClient()
        {

            /* Attempt to initialize or throw. */

            try
            {
                // Cleared before fc_init receives it by reference.
                _fc = null;
                int err = NativeMethods.fc_init(ref _fc, NativeMethods.FC_VERSION);
                // This generic Exception is not a DllNotFoundException, so the catch below lets it
                // pass through unchanged.
                if (0 != err)
                    throw new Exception("Failed to initialize the Faldon API.");                
            }
            catch (System.DllNotFoundException e)
            {
                throw new Exception("Couldn't load FaldonAPI.dll!", e);
            }
        }

        /// <summary>
        /// Private, so it is reachable only through IDisposable: callers use a using block or cast
        /// to IDisposable.
        /// </summary>
        unsafe void Dispose()
        {
            NativeMethods.fc_uninit(ref _fc);
        }

        void IDisposable.Dispose()
        {
            Dispose();
        }

        unsafe ~FaldonClient()
        {
            /*
             * Handle destruction if the caller isn't destroying us.  This notifies the caller,
             * cleans up, and calls Dispose.
             */
            if (_fc == null) return;

            Console.WriteLine("Please call Dispose() on FaldonClient when you are done with it!");
            Console.WriteLine("This library is NOT thread-safe and the garbage collector calls on an arbitrary thread.");
            Dispose();
        }

        public unsafe FaldonEvent TryGetNextEvent(int timeout)
        {
            // Zero is accepted; a negative timeout is rejected before any native call.
            if (timeout < 0)  throw new ArgumentOutOfRangeException("timeout");

            /* Poll for an event and return it, otherwise null. */

            NativeMethods.fc_event* fe;
            int err = NativeMethods.fc_event_get(_fc, timeout, out fe);
            // Any nonzero code yields null, so the caller cannot tell "no event yet" from a
            // failure.
            if (0 != err)
                return null;

            /* ...else, this is the new state, handle the event. */

            switch (NativeMethods.fc_event_type(fe))
            {
                case FaldonEventType.Connect:   return new FaldonConnectEvent(fe);
                case FaldonEventType.Chat:      return new FaldonChatEvent(fe);
                case FaldonEventType.Player:    return new FaldonPlayerEvent(fe);

                // Disconnect and any unrecognised type become a plain FaldonEvent, whose EventType
                // is still set.
                default:                        return new FaldonEvent(fe);
            }
        }

        /// <summary>
        /// Bool-returning form of the call above; true exactly when an event was obtained.
        /// </summary>
        public bool TryGetNextEvent(int timeout, out FaldonEvent fe)
        {
            fe = TryGetNextEvent(timeout);
            return (fe != null);
        }
        
        public unsafe void RequestConnect()
        {
            int err = NativeMethods.fc_request_connect(_fc);
            if (0 != err)
                throw new Exception("Error while requesting connect: " + err);
        }
        
        public unsafe void Connect()
        {
            int err = NativeMethods.fc_connect(_fc);
            if (0 != err)
                throw new Exception(string.Format("Unable to connect to Faldon client! " +
                    "Error {0}. Make sure to check Settings -> Advanced -> Enable API!", err));
        }

        public unsafe void SendChat(FaldonChatType type, string message)
        {
            // EncodeUtf8 throws ArgumentNullException for a null message before the native call is
            // made.
            int err = NativeMethods.fc_send_chat(_fc, type, NativeMethods.EncodeUtf8(message));
            if (0 != err)
                throw new Exception("Failed to send chat: " + err);
        }
        
        public void SendChatAlly(string message)        { SendChat(FaldonChatType.Ally, message); }
        public void SendChatBroadcast(string message)   { SendChat(FaldonChatType.Broadcast, message); }
        public void SendChatGuild(string message)       { SendChat(FaldonChatType.Guild, message); }
        public void SendChatSay(string message)         { SendChat(FaldonChatType.Say, message); }

        public unsafe void SendChatTell(string recipient, string message)
        {
            // The recipient is encoded before the message, so a null recipient throws first.
            int err = NativeMethods.fc_send_chat_tell(_fc, NativeMethods.EncodeUtf8(recipient), NativeMethods.EncodeUtf8(message));
            if (0 != err)
                throw new Exception("Failed to send chat tell: " + err);
        }
        
        public void SendChatWhisper(string message)     { SendChat(FaldonChatType.Whisper, message); }
        public void SendChatYell(string message)        { SendChat(FaldonChatType.Yell, message); }
        #endregion
    }
}
