/*
 * Tests FaldonClient by writing a faldon-game.txt script into a new temporary folder, making that
 * folder current, and checking the events and errors the client gives back. The constructor
 * switches the current folder and Dispose switches it back and deletes the folder, so each test
 * starts with no game file until it calls Game. Tests connect, send chat and read events with a
 * zero timeout, checking each event's type, fields and ToString text in the order the script lists
 * them.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using FaldonClientAPI.Events;
using Xunit;

namespace FaldonClientAPI.Tests
{
    /*
     * Every test plays its own faldon-game.txt through the stand-in from stubs/. The current folder
     * belongs to the whole process, so all tests stay in this one class, whose tests xunit runs one at a time.
     */
    public class FaldonClientTests : IDisposable
    {
        /// <summary>
        /// Saved before the constructor changes it, so Dispose can put the process-wide current
        /// folder back.
        /// </summary>
        readonly string _oldFolder = Environment.CurrentDirectory;
        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder with this prefix, so one
        /// test's game file is never seen by another.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("faldon-").FullName;

        public FaldonClientTests()
        {
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldFolder;
            // Runs after the current folder is restored, so the folder being deleted, with its
            // game file, is no longer current.
            Directory.Delete(_folder, true);
        }

        // Lines end in CR LF, so the stand-in's dropping of the CR is tried too.
        static void Game(params string[] lines)
        {
            // Example: Game("a", "b") writes "a\r\nb\r\n", and Game() with no lines writes just
            // "\r\n".
            File.WriteAllText("faldon-game.txt", string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        /// Keeps the client in its own frame, so no reference to it is left in the test once this
        /// returns and GC.Collect can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void OpenClient(bool dispose)
        {
            var client = new FaldonClient();
            if (dispose)  ((IDisposable)client).Dispose();
        }

        [Fact]
        public void DisposeReleasesTheClient()
        {
            // Splitting on the warning text gives one piece more than there are warnings, so 2
            // pieces means exactly one warning, from the client that was not disposed.
            var output = new StringWriter();
            var oldOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                OpenClient(true);
                OpenClient(false);
                GC.Collect();
                // Blocks until pending finalizers have run, so the warning is already in the
                // captured output when it is counted.
                GC.WaitForPendingFinalizers();
            }
            finally
            {
                // Restored in finally so later tests write to the real console even if a call
                // above throws.
                Console.SetOut(oldOutput);
            }
            // Only the client that was never disposed is left to the finalizer's warning.
            Assert.Equal(2, output.ToString().Split("Please call Dispose()").Length);
        }

        [Fact]
        public void ConnectReadsTheGameOrThrowsWithTheEnableApiHint()
        {
            using (var client = new FaldonClient())
            {
                // With no game file yet, Connect throws with a hint on enabling the API; once Game
                // writes a file, the same client connects.
                var e = Assert.Throws<Exception>(() => client.Connect());
                Assert.Contains("Settings -> Advanced -> Enable API", e.Message);

                Game("leave 0 Ann");
                client.Connect();
                Assert.Equal("Ann", client.TryGetNextEvent(0).Player.Name);
            }
        }

        [Fact]
        public void RequestConnectIsAnsweredByAConnectEvent()
        {
            using (var client = new FaldonClient())
            {
                client.RequestConnect();
                // RequestConnect does not throw on failure; the outcome arrives as a Connect event
                // with Failed set.
                Assert.True(client.TryGetNextEvent(0).Connect.Failed);

                Game("disconnect");
                client.RequestConnect();
                var fe = client.TryGetNextEvent(0);
                Assert.Equal(FaldonEventType.Connect, fe.EventType);
                Assert.False(fe.Connect.Failed);
                Assert.Equal("Connect event: connected", fe.ToString());
            }
        }

        [Fact]
        public void EventsComeInTheGamesOrder()
        {
            // Each line is a keyword, flags in decimal or 0x hex, a name and, for chat, the
            // message. The line starting with # yields no event, since the next event read is
            // Bob's enter. Per the asserts, 0x11 gives Citizen and Moderator, and 8 gives
            // Gamemaster.
            Game("chat Y 0x11 Ann Hello there", "# not an event", "enter 8 Bob", "leave 0 Bob", "disconnect");
            using (var client = new FaldonClient())
            {
                client.Connect();
                FaldonEvent fe;
                Assert.True(client.TryGetNextEvent(0, out fe));
                var chat = Assert.IsType<FaldonChatEvent>(fe);
                Assert.Equal(FaldonChatType.Yell, chat.ChatType);
                Assert.Equal("Ann", chat.Sender);
                Assert.Equal("Hello there", chat.Message);
                Assert.Equal(FaldonPlayerFlags.Citizen | FaldonPlayerFlags.Moderator, chat.SenderFlags);
                Assert.False(chat.SenderIsSelf);
                Assert.Equal("Chat event: Yell from 'Ann' (flags Citizen, Moderator): 'Hello there'", chat.ToString());

                var enter = client.TryGetNextEvent(0).Player;
                Assert.True(enter.DidEnterGame);
                Assert.Equal("Bob", enter.Name);
                Assert.Equal(FaldonPlayerFlags.Gamemaster, enter.NameFlags);
                var leave = client.TryGetNextEvent(0).Player;
                Assert.True(leave.DidLeaveGame);
                Assert.False(leave.DidEnterGame);

                fe = client.TryGetNextEvent(0);
                // A disconnect has no subclass of its own and comes back as a plain FaldonEvent.
                Assert.Equal(typeof(FaldonEvent), fe.GetType());
                Assert.Equal(FaldonEventType.Disconnect, fe.EventType);
                Assert.Equal("Disconnect event", fe.ToString());

                // Once the script is used up, the one-argument form returns null and the out form
                // returns false; a negative timeout throws.
                Assert.Null(client.TryGetNextEvent(0));
                Assert.False(client.TryGetNextEvent(0, out fe));
                Assert.Throws<ArgumentOutOfRangeException>(() => client.TryGetNextEvent(-1));
            }
        }

        [Fact]
        public void ChannelChatComesBackAsOwnChat()
        {
            // The entering player Me is the one every chat sent below is expected to come back
            // from.
            Game("enter 0x100 Me");
            using (var client = new FaldonClient())
            {
                // Sending before Connect throws, with a message starting "Failed to send chat".
                var e = Assert.Throws<Exception>(() => client.SendChatSay("too early"));
                Assert.StartsWith("Failed to send chat", e.Message);

                client.Connect();
                // Reads away the enter event so that each read in the loop gets the echo of the
                // chat just sent.
                client.TryGetNextEvent(0);
                var channels = new (Action<string> Send, FaldonChatType Type)[]
                {
                    (client.SendChatSay, FaldonChatType.Say), (client.SendChatYell, FaldonChatType.Yell),
                    (client.SendChatBroadcast, FaldonChatType.Broadcast), (client.SendChatWhisper, FaldonChatType.Whisper),
                    (client.SendChatGuild, FaldonChatType.Guild), (client.SendChatAlly, FaldonChatType.Ally)
                };
                foreach (var channel in channels)
                {
                    channel.Send("Hi " + channel.Type);
                    var chat = client.TryGetNextEvent(0).Chat;
                    Assert.Equal(channel.Type, chat.ChatType);
                    Assert.Equal("Hi " + channel.Type, chat.Message);
                    Assert.Equal("Me", chat.Sender);
                    Assert.True(chat.SenderIsSelf);
                }
                Assert.Throws<ArgumentNullException>(() => client.SendChat(FaldonChatType.Say, null));
            }
        }

        [Fact]
        public void TellComesBackWithTheRecipientAsSender()
        {
            // An empty script lets Connect succeed with no event queued ahead of the tell's echo.
            Game();
            using (var client = new FaldonClient())
            {
                client.Connect();
                // The echoed tell carries the recipient, Ann, as its Sender.
                client.SendChatTell("Ann", "psst");
                var chat = client.TryGetNextEvent(0).Chat;
                Assert.Equal(FaldonChatType.Tell, chat.ChatType);
                Assert.Equal("Ann", chat.Sender);
                Assert.Equal("psst", chat.Message);
                Assert.Throws<ArgumentNullException>(() => client.SendChatTell(null, "psst"));
            }
        }

        [Fact]
        public void NonAsciiTextComesBackUnchanged()
        {
            // Non-ASCII names and messages must come back unchanged both when read from the game
            // file and when sent.
            Game("chat S 0 Zoé Grüße aus 日本");
            using (var client = new FaldonClient())
            {
                client.Connect();
                var chat = client.TryGetNextEvent(0).Chat;
                Assert.Equal("Zoé", chat.Sender);
                Assert.Equal("Grüße aus 日本", chat.Message);

                client.SendChatSay("é ü 日本");
                Assert.Equal("é ü 日本", client.TryGetNextEvent(0).Chat.Message);
            }
        }
    }
}
