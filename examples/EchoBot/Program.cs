using System;

using FaldonClientAPI;

namespace EchoBot
{
    class Program
    {
        /* A small bot: greets players who enter the game and echoes tells back to their sender. */

        static int Main()
        {
            using (var client = new FaldonClient())
            {
                client.RequestConnect();

                FaldonEvent fe = client.TryGetNextEvent(5000);
                if (fe == null || fe.Connect == null || fe.Connect.Failed)
                {
                    Console.WriteLine("The connection failed.");
                    return 1;
                }

                // Prints every event until the game disconnects or goes quiet for 5 seconds.
                do
                {
                    Console.WriteLine(fe);

                    if (fe.Player != null && fe.Player.DidEnterGame && !fe.Player.NameFlags.HasFlag(FaldonPlayerFlags.Self))
                        client.SendChatSay("Welcome, " + fe.Player.Name + "!");
                    if (fe.Chat != null && fe.Chat.ChatType == FaldonChatType.Tell && !fe.Chat.SenderIsSelf)
                        client.SendChatTell(fe.Chat.Sender, fe.Chat.Message);
                }
                while (fe.EventType != FaldonEventType.Disconnect && client.TryGetNextEvent(5000, out fe));
            }
            return 0;
        }
    }
}
